namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Resultado do cálculo de um item da NF-e.
/// </summary>
public sealed record ItemNfeCalculado
{
    /// <summary>Sequência 1..n na nota.</summary>
    public int NumItem { get; init; }

    /// <summary>Chave do produto (quando aplicável).</summary>
    public long CodProduto { get; init; }

    // ---------- Primários (CPROD, CEAN, NCM, CEST, CFOP, CST, unidade) ----------
    /// <summary>Código interno do produto.</summary>
    public string CodInternoProduto { get; init; } = "";
    /// <summary>GTIN/EAN informado.</summary>
    public string CodEan { get; init; } = "";
    /// <summary>Descrição do produto (XProd).</summary>
    public string DesDescricaoProduto { get; init; } = "";
    /// <summary>Unidade comercial.</summary>
    public string DesUnidadeProduto { get; init; } = "";
    /// <summary>NCM do item.</summary>
    public string NumNcm { get; init; } = "";
    /// <summary>
    /// Defaults to empty when the product has no CEST.
    /// </summary>
    public string NumCest { get; init; } = "";
    /// <summary>CFOP do item (saída).</summary>
    public string NumCfop { get; init; } = "";
    /// <summary>CST ICMS do item.</summary>
    public string NumCst { get; init; } = "";
    /// <summary>
    /// Unlike most strings here, this has no initializer, so it is null unless set; callers must
    /// handle null as well as empty.
    /// </summary>
    public string DesObservacao { get; init; }

    /// <summary>
    /// These codes default to 0 when not set, so 0 cannot be told apart from "not informed".
    /// </summary>
    public long CodOrigemProduto { get; init; }
    public long CodIcmsSituacaoTributaria { get; init; }
    public long CodIpiSituacaoTributaria { get; init; }
    public long CodPisSituacaoTributaria { get; init; }
    public long CodCofinsSituacaoTributaria { get; init; }
    public long TpoCalculoIcms { get; init; }
    public long TpoCalculoIcmsSt { get; init; }
    public long TpoCalculoPis { get; init; }
    public long TpoCalculoCofins { get; init; }
    /// <summary>Modalidade de determinação da BC do ICMS-ST.</summary>
    public int ValModBcst { get; init; } = 2;

    /// <summary>
    /// Quantities and money are doubles, and record equality compares them exactly, so two items
    /// whose values differ only by rounding are not equal.
    /// </summary>
    public double QtdItem { get; init; }
    public double ValUnitario { get; init; }
    /// <summary>
    /// Nothing in this record enforces a relation between Subtotal, QtdItem and ValUnitario;
    /// whatever the builder sets is kept as is.
    /// </summary>
    public double Subtotal { get; init; }
    /// <summary>Desconto informado na linha (absoluto).</summary>
    public double ValDesconto { get; init; }
    /// <summary>Desconto do item.</summary>
    public double ValDescontoItem { get; init; }
    /// <summary>Percentual de desconto.</summary>
    public double ValDescontoPerc { get; init; }
    /// <summary>
    /// Freight and insurance default to 0 and are stored per item.
    /// </summary>
    public double ValFrete { get; init; }
    public double ValSeguro { get; init; }
    /// <summary>Acréscimo do item.</summary>
    public double ValAcrescimo { get; init; }

    /// <summary>Base de cálculo do ICMS.</summary>
    public double ValVbc { get; init; }
    /// <summary>Percentual de redução da base de cálculo do ICMS.</summary>
    public double ValPredbc { get; init; }
    /// <summary>Alíquota do ICMS.</summary>
    public double AliqIcms { get; init; }
    /// <summary>ICMS calculado na linha.</summary>
    public double ValIcms { get; init; }
    /// <summary>
    /// Values of ICMS already withheld; 0 when no withholding applies.
    /// </summary>
    public double ValBaseIcmsRetido { get; init; }
    public double ValIcmsRetido { get; init; }
    /// <summary>Valor do ICMS-ST.</summary>
    public double ValIcmsst { get; init; }
    /// <summary>MVA aplicado (ST).</summary>
    public double ValMva { get; init; }
    /// <summary>
    /// Reduction values for ICMS and ICMS-ST, separate from the base reduction percentage in
    /// ValPredbc.
    /// </summary>
    public double ValRedIcms { get; init; }
    public double ValRedIcmsst { get; init; }
    /// <summary>Valor do FCP.</summary>
    public double ValFcp { get; init; }
    public double ValAliqFcp { get; init; }
    /// <summary>Alíquota interestadual do ICMS.</summary>
    public double ValAliqIcmsInter { get; init; }
    public double ValVbcSt { get; init; }
    public double ValAliqMva { get; init; }
    public double ValAliqMvaSt { get; init; }
    public double ValMvaSt { get; init; }
    /// <summary>
    /// Interstate split fields; they stay 0 when the operation does not use them.
    /// </summary>
    public double ValFcpUfDest { get; init; }
    public double ValIcmsUfDest { get; init; }
    public double ValIcmsUfRemet { get; init; }
    public double ValPicmsDest { get; init; }
    public double ValPicmsInter { get; init; }
    public double ValPicmsDiferido { get; init; }
    public double ValIcmsDiferido { get; init; }
    /// <summary>ICMS da operação.</summary>
    public double ValIcmsOperacao { get; init; }
    /// <summary>
    /// Simples Nacional credit percentage and value; they stay 0 for other regimes.
    /// </summary>
    public double ValPcredSn { get; init; }
    public double ValVcredIcmsSn { get; init; }

    public double AliqIcmsSituacaoTributaria { get; init; }
    /// <summary>ICMS desonerado.</summary>
    public double ValIcmsDesonerado { get; init; }

    /// <summary>
    /// Single-phase withheld ICMS fields; they default to 0.
    /// </summary>
    public double ValBcMonoRet { get; init; }
    public double AliqAdremIcmsRet { get; init; }
    public double ValVicmsMonoRet { get; init; }
    public double ValPautaIcms { get; init; }

    /// <summary>
    /// FCP-ST base, value and rate are kept apart from the plain FCP fields above.
    /// </summary>
    public double ValVbcFcpSt { get; init; }
    public double ValFcpSt { get; init; }
    public double ValAliqFcpSt { get; init; }

    /// <summary>
    /// No initializer, so this stays null when no relief reason is set, rather than the empty
    /// string the other text fields get.
    /// </summary>
    public string MotDesoneracaoIcms { get; init; }

    /// <summary>
    /// IPI rate and value; both stay 0 when IPI does not apply.
    /// </summary>
    public double AliqIpi { get; init; }
    public double ValIpi { get; init; }
    /// <summary>
    /// Defaults to true, so freight goes into the IPI base unless a builder sets this to false.
    /// </summary>
    public bool FlgFreteNaBaseIpi { get; init; } = true;

    /// <summary>
    /// PIS and COFINS each keep their own base, so the two bases may differ.
    /// </summary>
    public double ValPisVbc { get; init; }
    public double ValAliqPis { get; init; }
    public double ValPis { get; init; }
    public double ValCofinsVbc { get; init; }
    public double ValAliqCofins { get; init; }
    public double ValCofins { get; init; }

    /// <summary>
    /// Defaults to empty, not null, when no benefit code applies.
    /// </summary>
    public string CodBeneficioFiscal { get; init; } = "";

    // ---------- Reforma tributária (IBS, CBS e IS) ----------
    /// <summary>Código de classificação tributária (cClassTrib).</summary>
    public string NumClassTrib { get; init; }
    /// <summary>CST do IBS/CBS.</summary>
    public string NumCstIbscbs { get; init; }
    /// <summary>Alíquota do IBS estadual.</summary>
    public double ValAliqIbsEstadual { get; init; }
    /// <summary>Alíquota do IBS municipal.</summary>
    public double ValAliqIbsMunicipal { get; init; }
    /// <summary>Alíquota da CBS.</summary>
    public double ValAliqCbs { get; init; }
    /// <summary>Redução da alíquota.</summary>
    public double PercReducaoAliquota { get; init; }
    /// <summary>vBC do IBS/CBS (base aplicada).</summary>
    public double ValVbcIbscbs { get; init; }
    /// <summary>Alíquota do Imposto Seletivo.</summary>
    public double ValAliqIs { get; init; }
    /// <summary>IBS estadual em valor monetário (vIBSUF).</summary>
    public double ValIbsEstadual { get; init; }
    /// <summary>IBS municipal em valor (vIBSMun).</summary>
    public double ValIbsMunicipal { get; init; }
    /// <summary>CBS em valor (vCBS).</summary>
    public double ValCbs { get; init; }

    // ---------- Campos do layout do XML ----------
    /// <summary>Sequência da linha.</summary>
    public int Seq { get; init; }
    /// <summary>Tipo do registro.</summary>
    public string TpoRegistro { get; init; } = "";
    /// <summary>CFOP retornado pela regra.</summary>
    public string NumCfopRegra { get; init; } = "";
    /// <summary>Valor da tag <c>cProd</c> no XML.</summary>
    public string CProdXml { get; init; } = "";
    /// <summary>Valor da tag <c>cEAN</c> no XML.</summary>
    public string CEanXml { get; init; } = "";
    /// <summary>Modalidade de determinação da BC do ICMS.</summary>
    public int ModBc { get; init; } = 3;
    /// <summary>Redução da BC do ICMS-ST %.</summary>
    public double PRedBcSt { get; init; }
    /// <summary>Valor estimado de tributos do item.</summary>
    public double VTotTrib { get; init; }

    // ---------- Grupos XML (opcionais por item) ----------
    /// <summary>Nome do grupo ICMS no XML, ex.: <c>ICMS102</c>, <c>ICMSSN900</c>, <c>ICMS90</c>.</summary>
    public string GrupoIcms { get; init; } = "";
    /// <summary>
    /// An empty string here means the item has no group of that kind; only a non-empty value names
    /// one.
    /// </summary>
    public string GrupoPis { get; init; } = "";
    public string GrupoCofins { get; init; } = "";
    public string GrupoIpi { get; init; } = "";
    public string GrupoIbsCbs { get; init; } = "";
}
