namespace Pdv.Nucleo.Venda;

using System;

/// <summary>
/// Agregado de baixa de um item consignado, usado para mostrar o saldo aberto
/// do item.
/// </summary>
/// <param name="CodItem">Código interno do item de venda do consignado, na tabela <c>vendas_itens_gerenciador</c>.</param>
/// <param name="QtdDevolvida">Quantidade já baixada do item.</param>
/// <param name="Status">Status do consignado; null quando não existe linha de consignado para o <paramref name="CodItem"/>.</param>
/// <param name="DtaDevolucao">Data em que a quantidade foi baixada pela última vez.</param>
/// <param name="ValDescontoVenda">Desconto que a(s) venda(s) cuja baixa casa com este item aplicaram ao item original da remessa.</param>
/// <param name="ValAcrescimoVenda">Idem para acréscimo.</param>
public sealed record LinhaBaixa(
    long CodItem,
    decimal QtdDevolvida,
    string? Status,
    DateTime? DtaDevolucao,
    decimal ValDescontoVenda,
    decimal ValAcrescimoVenda);
