namespace Pdv.Nucleo.Marca;

/// <summary>
/// Resposta do GET da logo da loja; LogoLido null quando a resposta nao confirmou a leitura. The
/// address fields default to an empty string, so a missing one reads as "" and not as null.
/// </summary>
public sealed record LogoDaLojaNaApi(
    int IdLoja,
    string? UrlLogo,
    string? DtaAlteracao,
    bool? LogoLido,
    string Nome = "",
    string Documento = "",
    string Endereco = "",
    string Bairro = "",
    string Numero = "",
    string Cidade = "",
    string Estado = "",
    string Cep = "",
    string Telefone = "",
    string Email = "",
    string InscricaoEstadual = "");
