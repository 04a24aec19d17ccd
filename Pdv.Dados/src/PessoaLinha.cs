namespace Pdv.Dados.Repositorios;

/// <summary>
/// Linha de pessoa pronta para a UI.
/// </summary>
public sealed record PessoaLinha(
    long CodPessoa,
    long CodInterno,
    string Nome,
    string Fantasia,
    string Cpf,
    string Endereco,
    string Complemento,
    string Bairro,
    string Cep,
    string Cidade,
    string Uf,
    string Observacao,
    string TpoPessoa);
