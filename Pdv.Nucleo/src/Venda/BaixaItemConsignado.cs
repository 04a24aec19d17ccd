namespace Pdv.Nucleo.Venda;

/// <summary>
/// Informa, para um item de venda de remessa consignada, a quantidade que está
/// sendo faturada/baixada nesta venda, permitindo faturar uma parcela e
/// deixar o restante aberto no consignado.
/// </summary>
/// <param name="CodItem">Código interno do item de venda referenciado em <c>vendas_itens_gerenciador</c>.</param>
/// <param name="QtdFaturar">Quantidade a baixar/faturar nesta venda.</param>
public sealed record BaixaItemConsignado(long CodItem, decimal QtdFaturar);
