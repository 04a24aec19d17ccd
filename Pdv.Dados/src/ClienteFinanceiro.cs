/*
 * Immutable record of a customer's identity, address, contacts, block flag, alert text, seller
 * code and loyalty discount percentage; only the first four values must be given, the rest default
 * to empty text, false or zero.
 */
using Dapper;

namespace Pdv.Dados.Repositorios
{
    /// <summary>
    /// As a positional record, two instances are equal when every field matches, and
    /// with-expressions produce changed copies.
    /// </summary>
    public sealed record ClienteFinanceiro(
        long   CodPessoa,
        long   CodInterno,
        string Nome,
        string Cpf,
        string Fantasia       = "",
        string Endereco       = "",
        string Complemento    = "",
        string Bairro         = "",
        string Cep            = "",
        string Cidade         = "",
        string Uf             = "",
        string Observacao     = "",
        bool   FlgBloqueado   = false,
        string DesAlertaPdv   = "",
        long   CodVendedor    = 0,
        decimal PercDescontoFidelidade = 0,
        string Telefone       = "",
        string Celular        = ""
    );
}
