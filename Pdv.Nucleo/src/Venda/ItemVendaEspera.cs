namespace Pdv.Nucleo.Venda;

/// <summary>
/// Item de uma venda em espera: o snapshot do carrinho no instante da pausa.
/// Carrega todos os campos necessários para regravar o <c>itm_venda</c> sem
/// depender do estado atual da sessão.
/// </summary>
public sealed record ItemVendaEspera(
    // Identificação do item na venda de origem (itm_item)
    long CodItem,
    long CodPlu,
    // Qtd gravada
    decimal Qtd,
    // Preço de venda original
    decimal ValUnitario,
    // Desconto individual já aplicado (pode ser 0)
    decimal ValDescontoItem,
    // Desconto rateado
    decimal ValDescontoVenda,
    // Acréscimo rateado
    decimal ValAcrescimoVenda,
    // Custo do insumo no momento da venda
    decimal ValCusto,
    // Valor total do item
    decimal Subtotal,
    // Metadados para reexibição no carrinho
    string Descricao,
    string CodInterno,
    string CodEan,
    string Unidade,
    bool TemCadastro
);
