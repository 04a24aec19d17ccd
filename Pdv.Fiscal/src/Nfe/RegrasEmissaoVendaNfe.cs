/*
 * Defines immutable input records for issuing a sale as an NF-e: the sale carries its emitter,
 * item and payment lists, sale-level totals and an optional dictionary of tax classes, while each
 * item carries product, tax and value data.
 */
namespace Pdv.Fiscal.Nfe;

/// <summary>
/// The last three positional parameters are optional, so callers may omit them and get null for
/// ClassesTributarias and 0 for NumCaixa and NumCupom.
/// </summary>
public sealed record VendaNfe(
    EmitenteLocalNfe                                Emitente,
    IReadOnlyList<ItemVendaNfe>                     Itens,
    IReadOnlyList<PagamentoVendaNfe>                Pagamentos,
    double                                          ValDesconto,
    double                                          ValAcrescimo,
    double                                          ValTotal,
    string                                          Observacao,
    IReadOnlyDictionary<long, ClassTribNfe>?        ClassesTributarias = null,
    int                                             NumCaixa = 0,
    long                                            NumCupom = 0)
{
    /// <summary>
    /// IndPres is not a constructor parameter; it stays 1 unless set with an object initializer or
    /// a with expression.
    /// </summary>
    public int IndPres { get; init; } = 1;
}

/// <summary>
/// Every parameter after CodImposto has a default, so an item can be built from only Seq,
/// CodProduto and CodImposto.
/// </summary>
public sealed record ItemVendaNfe(
    int     Seq,
    long    CodProduto,
    long    CodImposto,
    long?   IdClassTrib             = null,
    bool    FlgProducaoPropria      = false,
    bool    FlgDerivadoCombustivel  = false,
    string  CodInterno              = "",
    string  CodEan                  = "",
    string  Descricao               = "",
    string  Unidade                 = "",
    string  Ncm                     = "",
    string  Cest                    = "",
    double  Quantidade              = 0,
    double  ValUnitario             = 0,
    double  Subtotal                = 0,
    double  ValDesconto             = 0,
    double  ValDescontoVenda        = 0,   // desconto de venda (PV_VENDA_PRODUTO_DESCONTO_COD.VAL_DESCONTO)
    double  ValAcrescimoVenda       = 0,   // acréscimo de venda (PV_VENDA_PRODUTO_ACRESCIMO_COD.VAL_ACRESCIMO)
    string  Observacao              = "")
{
    /// <summary>
    /// TpoRegistro is init-only and defaults to an empty string when not set.
    /// </summary>
    public string TpoRegistro { get; init; } = "";
}
