/*
 * Immutable record holding one person's full registration data, compared by value.
 */
namespace Pdv.Dados.Repositorios;

/// <summary>
/// Only Cep, Complemento, CidadeNome, CidadeUf and Nascimento are declared nullable, while
/// CodCidade is a plain long.
/// </summary>
public sealed record PessoaCompleta(
    long CodPessoa,
    long CodInterno,
    string Nome,
    string Fantasia,
    string Cpf,
    string Rg,
    string TpoPessoa,
    string? Cep,
    string Endereco,
    string NumeroEndereco,
    string? Complemento,
    string Bairro,
    long CodCidade,
    string? CidadeNome,
    string? CidadeUf,
    string Email,
    string Contato,
    string Telefone,
    string Celular,
    DateTime? Nascimento,
    string Observacao);
