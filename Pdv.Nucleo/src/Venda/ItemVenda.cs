namespace Pdv.Nucleo.Venda;

/// <summary>
///  Um item de venda, com a quantidade, os preços, os descontos e os dados fiscais.
/// </summary>
public sealed class ItemVenda
{
    /// <summary>
    /// Position of the line in the sale, taken from the caller as given.
    /// </summary>
    public required int Seq { get; init; }

    public string CodInterno { get; init; } = "";
    public required long CodPlu { get; init; }
    public long CodPai { get; init; }

    public string CodEan { get; init; } = "";

    public string Descricao { get; set; } = "";

    public string Unidade { get; init; } = "";
    public string DesTamanho { get; init; } = "";
    public string DesCor { get; init; } = "";
    public string DesMarca { get; init; } = "";
    public decimal Qtd { get; set; }

    public decimal ValVendaBruto { get; set; }
    /// <summary>Bruto menos o desconto por unidade.</summary>
    public decimal ValVenda { get; set; }
    /// <summary>
    /// Line total after unit discount and the sale-level discount and surcharge, rounded to two
    /// places.
    /// </summary>
    public decimal ValTotalItem { get; set; }

    /// <summary>O desconto por unidade do item.</summary>
    public decimal ValDescontoItem { get; set; }
    /// <summary>
    /// Sale-level amounts shared out to this line; they enter the total once, not per unit.
    /// </summary>
    public decimal ValDescontoVenda { get; set; }
    public decimal ValAcrescimoVenda { get; set; }

    /// <summary>O desconto por unidade que não é de fidelidade.</summary>
    public decimal ValDescontoProprio { get; set; }

    public decimal PercFidelidade { get; set; }

    /// <summary>
    ///  Se o desconto é de faixa de quantidade (oferta) ou de venda em atacado: com isso
    ///  a fidelidade só entra se for maior.
    /// </summary>
    public bool DescontoDeFaixa { get; set; }
    /// <summary>
    ///  O desconto foi informado em valor (<c>TipoDesconto.Valor</c>).
    /// </summary>
    public bool DescontoEmValor { get; set; }

    public decimal ValVendaPromocao { get; init; }
    public decimal ValVenda1 { get; init; }
    public decimal ValVenda2 { get; init; }
    public decimal ValCusto { get; init; }

    public bool FlgMovimentaEstoque { get; set; }
    public bool FlgValorDifCadastro { get; init; }
    public bool FlgDescricaoAdicional { get; init; }
    public bool FlgDerivadoCombustivel { get; init; }
    public string TpoRegistro { get; init; } = "";

    public long CodImposto { get; init; }
    public long CodNcm { get; init; }
    public string Ncm { get; init; } = "";
    public long CodCest { get; init; }
    public string Cest { get; init; } = "";

    /// <summary>
    ///  Os impostos do item, montados na bipagem (<c>FiscalDoItem</c>).
    /// </summary>
    public FiscalDoItem Fiscal { get; init; } = FiscalDoItem.Vazio;

    /// <summary>
    ///  Preenchidos quando o item vem de um documento de pré-venda.
    /// </summary>
    public long CodPreVendaLocal { get; set; }
    public long CodPreVendaErp { get; set; }
    public long CodItemPreVenda { get; set; }
    public string TpoPreVenda { get; set; } = "";

    public bool FlgTransformado { get; set; }

    /// <summary>
    ///  O item veio de um documento de pré-venda.
    /// </summary>
    public bool VeioDeDocumento => CodPreVendaLocal > 0;

    public bool EntrouSemTpoCalculoIcms { get; set; }

    /// <summary>
    /// True for items from a document or entered without an ICMS calculation type.
    /// </summary>
    public bool TpoCalculoIcmsComoNuloNoLegado => VeioDeDocumento || EntrouSemTpoCalculoIcms;

    /// <summary>Monta o item a partir do produto e dos valores da bipagem ou da digitação.</summary>
    public static ItemVenda Registrar(
        int seq,
        ProdutoParaVenda produto,
        decimal qtd,
        decimal valUnitario,
        decimal desconto,
        TipoDesconto tipoDesconto,
        decimal valTotal,
        bool promocaoVigente,
        FiscalDoItem fiscal,
        string? descricaoAdicional = null,
        bool? valorDifCadastro = null,
        OrigemDoEan origemEan = OrigemDoEan.Bipagem)
    {
        // Price and total are rounded before use, but the unit price here is the unrounded total
        // over quantity; a zero quantity throws.
        decimal bruto = RoundAbnt.Arredondar(valUnitario, 2);
        decimal total = RoundAbnt.Arredondar(valTotal, 2);
        decimal valVenda = total / qtd;

        // For a percentage discount, the per-unit value is the rounded gross minus the rounded
        // net, e.g. 10.00 - 8.99 = 1.01; a value discount is kept as typed.
        decimal descItem = desconto <= decimal.Zero ? decimal.Zero
            : tipoDesconto == TipoDesconto.Percentual ? RoundAbnt.Arredondar(bruto, 2) - RoundAbnt.Arredondar(valVenda, 2)
            : desconto;

        // An explicit argument wins; otherwise the price is compared with the promotional price
        // only while the promotion is current.
        bool difCadastro = valorDifCadastro
            ?? (promocaoVigente
                ? RoundAbnt.Arredondar(valUnitario, 2) != RoundAbnt.Arredondar(produto.ValVendaPromocao, 2)
                : RoundAbnt.Arredondar(valUnitario, 2) != RoundAbnt.Arredondar(produto.ValVenda, 2));
        return new ItemVenda
        {
            Seq = seq,
            CodPlu = produto.CodPlu,
            CodPai = produto.CodPai,
            CodInterno = produto.CodInterno,
            CodEan = EanParaItem(produto.CodEan, origemEan),
            Descricao = descricaoAdicional ?? produto.Descricao,
            Unidade = produto.Unidade,
            DesTamanho = produto.DesTamanho,
            DesCor = produto.DesCor,
            DesMarca = produto.DesMarca,
            Qtd = qtd,
            ValVendaBruto = bruto,
            ValVenda = valVenda,
            ValTotalItem = total,
            ValDescontoItem = descItem,
            ValDescontoProprio = descItem,
            DescontoEmValor = desconto > decimal.Zero && tipoDesconto == TipoDesconto.Valor,
            ValVendaPromocao = promocaoVigente ? produto.ValVendaPromocao : decimal.Zero,
            ValVenda1 = produto.ValVenda,
            ValVenda2 = produto.ValVendaDois,
            ValCusto = produto.ValCusto,
            FlgValorDifCadastro = difCadastro,
            FlgDescricaoAdicional = descricaoAdicional != null,
            FlgDerivadoCombustivel = produto.FlgDerivadoCombustivel,
            TpoRegistro = produto.TpoRegistro,
            CodImposto = produto.CodImposto,
            CodNcm = produto.CodNcm,
            Ncm = produto.Ncm,
            CodCest = produto.CodCest,
            Cest = produto.Cest,
            Fiscal = fiscal,
        };
    }

    /// <summary>
    ///  O valor, em reais, do percentual de fidelidade sobre o bruto do item.
    /// </summary>
    public static decimal DescontoDeFidelidade(decimal valVendaBruto, decimal percentual)
        => percentual <= decimal.Zero ? decimal.Zero : RoundAbnt.Arredondar(valVendaBruto * percentual / 100m, 2);

    public void MarcarDescontoDeFidelidade(decimal percentual)
    {
        PercFidelidade = percentual;
        // Only the part of the item discount above the loyalty amount counts as own discount,
        // never below zero: 2.00 item, 1.50 loyalty leaves 0.50.
        ValDescontoProprio = Math.Max(decimal.Zero, ValDescontoItem - DescontoDeFidelidade(ValVendaBruto, percentual));
    }

    /// <summary>Re-deriva <c>ValDescontoItem</c> do desconto próprio com o percentual de fidelidade já marcado.</summary>
    public void RecomporDesconto()
    {
        // The discount is rebuilt first because the canonical total reads it.
        ValDescontoItem = DescontoItemCom(PercFidelidade);
        RecalcularTotalCanonico();
    }

    /// <summary>
    ///  O que o desconto desse item seria com esse percentual: o proprio e a fidelidade se somam, e num
    ///  desconto de faixa de quantidade ou de venda em atacado a fidelidade so entra se for maior.
    /// </summary>
    public decimal DescontoItemCom(decimal percFidelidade)
    {
        decimal daFidelidade = DescontoDeFidelidade(ValVendaBruto, percFidelidade);
        // Tier discounts take the larger of the two, e.g. own 1.00 and loyalty 0.80 give 1.00;
        // otherwise they add to 1.80.
        return DescontoDeFaixa ? Math.Max(ValDescontoProprio, daFidelidade) : ValDescontoProprio + daFidelidade;
    }

    /// <summary>O que um desconto por unidade dá na linha.</summary>
    public static decimal DescontoDaLinha(decimal qtd, decimal descontoUnitario)
        => RoundAbnt.Arredondar(qtd * descontoUnitario, 2);

    /// <summary>
    ///  O desconto da linha mais o que foi rateado da venda, somado depois do arredondamento da linha.
    /// </summary>
    public static decimal DescontoTotal(decimal qtd, decimal descontoUnitario, decimal descontoVenda)
        => DescontoDaLinha(qtd, descontoUnitario) + descontoVenda;

    /// <summary>O subtotal da linha com o preço unitário já descontado e arredondado.</summary>
    public static decimal SubtotalDaLinha(decimal qtd, decimal bruto, decimal descontoUnitario)
        => RoundAbnt.Arredondar(qtd * RoundAbnt.Arredondar(bruto - descontoUnitario, 2), 2);

    /// <summary>
    /// Net unit price and line total are both rebuilt from gross and unit discount, discarding any
    /// total set at registration.
    /// </summary>
    public void RecalcularTotalCanonico()
    {
        ValVenda = RoundAbnt.Arredondar(ValVendaBruto - ValDescontoItem, 2);
        ValTotalItem = TotalCanonico(Qtd, ValDescontoItem);
    }

    /// <summary>
    /// The unit price is rounded before multiplying, so 3 units at 9.999 gross, no discount, give 3
    /// x 10.00 = 30.00, not 30.00 from 29.997.
    /// </summary>
    public decimal TotalCanonico(decimal qtd, decimal descontoUnitario)
        => RoundAbnt.Arredondar((qtd * RoundAbnt.Arredondar(ValVendaBruto - descontoUnitario, 2)) - ValDescontoVenda + ValAcrescimoVenda, 2);

    public void AlterarQuantidade(decimal qtd)
    {
        // Quantity is kept to three decimals before the total is rebuilt.
        Qtd = RoundAbnt.Arredondar(qtd, 3);
        RecalcularTotalCanonico();
    }

    /// <summary>
    /// Troca o desconto por unidade digitado na linha: a fidelidade sai e o total volta à forma canônica.
    /// </summary>
    public void AlterarDescontoUnitario(decimal desconto)
    {
        // Typing a discount drops loyalty and the tier flag, so the new value is the whole unit
        // discount.
        ValDescontoProprio = RoundAbnt.Arredondar(desconto, 2);
        PercFidelidade = decimal.Zero;
        DescontoDeFaixa = false;
        DescontoEmValor = ValDescontoProprio > decimal.Zero;
        RecomporDesconto();
    }

    /// <summary>Prefixos de EAN-13 que não vão para o item na bipagem.</summary>
    private static readonly string[] PrefixosReservados = ["72", "14", "65", "71", "68", "788", "781", "489", "921", "537"];

    /// <summary>
    /// Prefixos de EAN-13 que não vão para o item quando ele vem de um documento.
    /// </summary>
    private static readonly string[] PrefixosDoDocumento = ["79", "72"];

    /// <summary>
    /// Returns an empty string for a code failing the check digit, and for an EAN-13 with a prefix
    /// reserved for the given origin.
    /// </summary>
    internal static string EanParaItem(string codEan, OrigemDoEan origem)
    {
        string ean = codEan.Trim();
        if (!Gtin.Valido(ean)) return "";

        // Só um EAN-13 com prefixo reservado para a origem fica de fora.
        bool ehReservado = ean.Length == 13 &&
            origem switch { OrigemDoEan.Bipagem => PrefixosReservados.Any(ean.StartsWith), OrigemDoEan.Documento => PrefixosDoDocumento.Any(ean.StartsWith), _ => false };
        return ehReservado ? "" : ean;
    }
}
