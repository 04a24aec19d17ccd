/*
 * Immutable records that carry item, payment and customer-address data for a printed receipt; only
 * the item record derives a value, the discount to print.
 */
namespace Pdv.Perifericos;

public sealed record ItemCupom(
    string CodInterno, string Descricao, decimal Qtd, string Unidade,
    decimal ValUnitario, decimal ValDesconto, decimal ValTotal, decimal Economizou,
    decimal ValDescontoVenda = 0m, decimal? ValDescontoLinha = null)
{
    /// <summary>
    /// An explicit line discount wins even when zero; otherwise the unit discount is scaled by
    /// quantity and the sale share is added, e.g. 0.50 × 3 + 1.00 = 2.50.
    /// </summary>
    public decimal DescontoImpresso => ValDescontoLinha ?? ValDesconto * Qtd + ValDescontoVenda;
}
public sealed record FormaCupom(string DesForma, decimal ValRecebido, DateTime DtaVencimento);
public sealed record EnderecoClienteCupom(string? Fantasia, string? Endereco, string? Numero, string? Complemento, string? Bairro, string? Cep, string? Cidade, string? Uf, string? Telefone, string? Celular);
