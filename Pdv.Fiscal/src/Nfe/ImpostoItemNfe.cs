/*
 * Holds one tax configuration for an NF-e item as an immutable record whose values are fixed at
 * initialization. Because it is a sealed record, two instances are equal when every property value
 * matches. Unset properties take their defaults, which differ from field to field.
 */
namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Imposto de item de NF-e (<c>imposto_item_nfe</c>).
/// </summary>
public sealed record ImpostoItemNfe
{
    public long    Id                              { get; init; }
    public long    ImpostoCapa                     { get; init; }
    /// <summary>
    /// Nullable, so the flag has three states: true, false, or null when never set.
    /// </summary>
    public bool?   FlgPadrao                       { get; init; }
    public string  Descricao                       { get; init; } = "";
    /// <summary>
    /// The CFOP codes are nullable, so a missing code stays null rather than becoming 0.
    /// </summary>
    public long?   CodCfopDentro                   { get; init; }
    public long?   CodCfopForaContribuinte         { get; init; }
    public long?   CodCfopForaNaoContribuinte      { get; init; }
    public long?   CodCfopExportacao               { get; init; }
    public int     CodOrigemProduto                { get; init; }
    public long    CodIcmsSituacaoTributaria       { get; init; }
    public long    CodIpiSituacaoTributaria        { get; init; }
    public long    CodPisSituacaoTributaria        { get; init; }
    public long    CodCofinsSituacaoTributaria     { get; init; }
    public long    TpoCalculoIcms                  { get; init; }
    public long    TpoCalculoIcmsSt                { get; init; }
    public long    TpoCalculoPis                   { get; init; }
    public long    TpoCalculoCofins                { get; init; }
    public double  AliqPis                         { get; init; }
    public double  AliqCofins                      { get; init; }
    public double  AliqIpi                         { get; init; }
    public bool    FlgSomaIpiBaseCalculo           { get; init; }
    public bool    FlgSomaIpiBaseCalculoSt         { get; init; }
    /// <summary>
    /// This flag and FlgCalculaFcp default to true when an initializer omits them; every other bool
    /// flag defaults to false.
    /// </summary>
    public bool    FlgFreteNaBaseIpi               { get; init; } = true;
    public bool    FlgCalculaFcp                   { get; init; } = true;
    public bool    FlgExclusaoIcmsBasePisCofins    { get; init; }
    public double  AliqAdremIcmsRet                { get; init; }
    /// <summary>
    /// Has no initializer, so it is null when not set, whereas Descricao and CodBeneficioFiscal
    /// start as empty strings.
    /// </summary>
    public string  MotDesoneracaoIcms              { get; init; }
    public double  ValPicmsDiferido                { get; init; }
    public string  CodBeneficioFiscal              { get; init; } = "";
    public long?   CodClassTrib                    { get; init; }
}
