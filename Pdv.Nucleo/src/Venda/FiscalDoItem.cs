/*
 * Immutable fiscal data for one sale item: tax code, CFOP, ICMS, PIS and COFINS situation codes
 * with their rates and base reductions, IBS, CBS and IS rates, benefit code and ANP fuel data. As
 * a positional record it compares by value, and changed copies are made with `with`, which leaves
 * the original untouched.
 */
namespace Pdv.Nucleo.Venda;

// Snapshot fiscal de um item de venda (imposto, CFOP, CSTs e alíquotas).
// Read-only. Valor fiscal puro.
public sealed record FiscalDoItem(
    long CodImposto,
    string NumCfop,
    int CodIcmsSituacaoTributaria,
    int CodOrigemProduto,
    decimal AliqIcms,
    decimal PerReducaoBc,
    decimal PerReducaoBcSt,
    int TpoCalculoIcms,
    int TpoCalculoIcmsSt,
    int CodPisSituacaoTributaria,
    decimal ValAliqPis,
    int CodCofinsSituacaoTributaria,
    decimal ValAliqCofins,
    decimal ValAliqIbsEstadual,
    decimal ValAliqIbsMunicipal,
    decimal ValAliqCbs,
    decimal ValAliqIs,
    string NumCst,
    string NumClassTrib,
    decimal PercReducaoAliquota,
    string CodBeneficioFiscal,
    // Combustível: código e descrição ANP do produto.
    string CodigoAnp,
    string DescricaoAnp)
{
    /// <summary>
    /// Shared default with every number zero and every string empty rather than null. Sharing one
    /// instance is possible because the record has no setters. Any instance holding these same
    /// values compares equal to Vazio.
    /// </summary>
    public static readonly FiscalDoItem Vazio = new(
        CodImposto: 0,
        NumCfop: "",
        CodIcmsSituacaoTributaria: 0,
        CodOrigemProduto: 0,
        AliqIcms: 0M,
        PerReducaoBc: 0M,
        PerReducaoBcSt: 0M,
        TpoCalculoIcms: 0,
        TpoCalculoIcmsSt: 0,
        CodPisSituacaoTributaria: 0,
        ValAliqPis: 0M,
        CodCofinsSituacaoTributaria: 0,
        ValAliqCofins: 0M,
        ValAliqIbsEstadual: 0M,
        ValAliqIbsMunicipal: 0M,
        ValAliqCbs: 0M,
        ValAliqIs: 0M,
        NumCst: "",
        NumClassTrib: "",
        PercReducaoAliquota: 0M,
        CodBeneficioFiscal: "",
        CodigoAnp: "",
        DescricaoAnp: "");
}
