using Pdv.Dados;

namespace Pdv.Nucleo.Venda;

/// <summary>Um item devolvido: o subconjunto de <see cref="ItemVenda"/> que entra num cupom de
/// troca/devolução. Um tipo dedicado documenta a intenção e impede o uso acidental de campos que não
/// fazem sentido nesse contexto; os valores são copiados do item de origem, de modo que uma mutação
/// posterior no carrinho não altera o item devolvido.</summary>
public sealed record ItemDevolucao(
    long   CodPlu,
    string Descricao,
    decimal Qtd,            // quantidade efetiva desse item da troca
    decimal ValUnitario,
    decimal SubtotalBase,   // (unitário − desconto unitário) × Qtd
    decimal ValorLiquido,    // valor total do item de origem
    decimal ValCusto = 0m,
    decimal ValDesconto = 0m,
    decimal ValDescontoVenda = 0m,
    decimal ValAcrescimoVenda = 0m,
    // Dados fiscais copiados de ItemVenda.Fiscal, não compartilhados com o item de origem.
    string NumCfop = "", string NumCst = "", string NumNcm = "", string NumCest = "",
    decimal AliqIcms = 0m,
    string DesPisCst = "", decimal ValAliqPis = 0m,
    string DesCofinsCst = "", decimal ValAliqCofins = 0m)
{
    /// <summary>Projeta um item de venda no carrinho de troca/devolução: copia os campos de
    /// <see cref="ItemVenda"/> que existem igual aqui e DERIVA o subtotal base como
    /// <c>(ValVendaBruto − ValDescontoItem) × Qtd</c>.
    /// Falhar rápido em null — chamador é interno do projeto, não borda externa.</summary>
    public static ItemDevolucao De(ItemVenda item)
    {
        // A null item throws before any field is read. Item.Fiscal is not checked, so a null
        // Fiscal fails further down.
        ArgumentNullException.ThrowIfNull(item);
        // Gross unit price minus the line's own per-unit discount, multiplied by quantity.
        // Example: 10.00 − 1.50 = 8.50 per unit, × 3 = 25.50. Only ValDescontoItem is subtracted
        // here; ValDescontoVenda and ValAcrescimoVenda are copied as they are and play no part in
        // this number. A fractional Qtd carries straight into the result.
        var bruto    = (item.ValVendaBruto - item.ValDescontoItem) * item.Qtd;
        // Every field is read from item when De runs, so if the sold line is changed in the cart
        // afterwards, this return record keeps the old values. SubtotalBase and ValorLiquido are
        // two separate numbers: sale-level discount and surcharge are not subtracted from
        // SubtotalBase.
        return new ItemDevolucao(
            item.CodPlu, item.Descricao, item.Qtd, item.ValVendaBruto, bruto, item.ValTotalItem,
            item.ValCusto, item.ValDescontoItem, item.ValDescontoVenda, item.ValAcrescimoVenda,
            item.Fiscal.NumCfop,
            NumCst:                     item.Fiscal.CodIcmsSituacaoTributaria.ToString(),
            NumNcm:                     item.Ncm,
            NumCest:                    item.Cest,
            AliqIcms:                   item.Fiscal.AliqIcms,
            DesPisCst:                  item.Fiscal.CodPisSituacaoTributaria.ToString(),
            ValAliqPis:                 item.Fiscal.ValAliqPis,
            DesCofinsCst:               item.Fiscal.CodCofinsSituacaoTributaria.ToString(),
            ValAliqCofins:              item.Fiscal.ValAliqCofins);
    }
}

/// <summary>O carrinho de troca/devolução a registrar. Campos do cabeçalho guardam o que ficou DECIDIDO
/// na tela de troca (cliente, forma de pagamento).</summary>
public sealed record TrocaParaRegistrar(
    TipoOperacaoTroca             Tipo,
    string                        Motivo,
    IReadOnlyList<ItemDevolucao>  Itens,
    long?                         CodCliente        = null,
    int?                          CodFormaPagamento = null);

/// <summary>O resultado do registro de uma troca/devolução: venda, números de cupom, valor total e os
/// identificadores dos registros gerados (comprovante, haver e movimento de caixa), quando houver.</summary>
public sealed record TrocaRegistrada(
    long    CodVenda,
    long    NumCupom,
    long    NumCupomTroca,
    decimal ValorTotal,
    long?   IdComprovanteTroca,
    long?   IdHaver,
    long?   IdMovimentoCaixa);
