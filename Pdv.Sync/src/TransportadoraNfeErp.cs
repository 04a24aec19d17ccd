namespace Pdv.Sync.Api;

/// <summary>
/// Dados de transportadora para a NFe na API externa.
/// </summary>
public sealed record TransportadoraNfeErp(
    long CodPessoa,
    string Nome,
    string CpfCnpj,
    string Ie,
    string Endereco,
    long? CodCidade,
    string Cidade,
    string Uf);
