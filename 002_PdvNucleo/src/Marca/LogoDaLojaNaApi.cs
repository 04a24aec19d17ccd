namespace Pdv.Nucleo.Marca;

/// <summary>
/// All fields after Perfil default to an empty string, so a missing address field reads as "" and
/// not as null.
/// </summary>
public sealed record LogoDaLojaNaApi(
    string UrlDoLogo,
    int Perfil,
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
