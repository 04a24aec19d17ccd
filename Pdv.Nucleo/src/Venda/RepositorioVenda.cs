/*
 * Declares immutable records: one pairs an OrcamentoResumo with discount, surcharge, items and
 * optional payments; the other holds one item's codes, quantity, prices, cost, discounts, subtotal
 * and flags.
 */
namespace Pdv.Nucleo.Venda;

/// <summary>
/// Formas may be omitted, leaving it null.
/// </summary>
public sealed record OrcamentoDetalhe(
    OrcamentoResumo Resumo,
    decimal ValDesconto,
    decimal ValAcrescimo,
    IReadOnlyList<ItemOrcamento> Itens,
    IReadOnlyList<PagamentoOrcamento>? Formas = null);

public sealed record ItemOrcamentoEspelho(
    long CodItemErp,
    long CodPlu,
    decimal Qtd,
    decimal ValUnitario,
    decimal ValCusto,
    decimal ValDescontoItem,
    decimal ValDescontoVenda,
    decimal ValAcrescimoVenda,
    decimal Subtotal,
    string DescricaoProduto,
    bool Transformado,
    string StatusCondicional = "",
    decimal QtdDevolvida = 0m);
