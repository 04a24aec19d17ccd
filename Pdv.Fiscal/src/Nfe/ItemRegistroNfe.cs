/*
 * Holds one invoice line's product, quantity, price, discount and tax figures as an immutable
 * record that System.Text.Json reads from and writes to camelCase JSON, with each property's JSON
 * name fixed by its attribute. It has no methods and computes nothing, so every amount, rate and
 * code is whatever the producer put in the JSON or in an object initializer. Record equality
 * compares all properties, and changed copies come from `with` expressions, since the init-only
 * setters block assignment after construction.
 */
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Sealed, so no derived type can add members that the inherited equality and `with` copying would
/// have to handle.
/// </summary>
public sealed record ItemRegistroNfe
{
    /// <summary>
    /// Whether the JSON key must match this exact casing depends on the serializer options in use,
    /// because the attribute fixes the name but not how strictly it is compared.
    /// </summary>
    [JsonPropertyName("numItem")]                           public long    NumItem                           { get; init; }
    [JsonPropertyName("codProduto")]                        public long    CodProduto                        { get; init; }
    /// <summary>
    /// The empty-string initializer is kept when the key is absent from the JSON, because the
    /// deserializer runs initializers before filling properties; an explicit JSON null still sets
    /// the property to null.
    /// </summary>
    [JsonPropertyName("codInternoProduto")]                 public string  CodInternoProduto                 { get; init; } = "";
    [JsonPropertyName("codEan")]                            public string  CodEan                            { get; init; } = "";
    [JsonPropertyName("desDescricaoProduto")]               public string  DesDescricaoProduto               { get; init; } = "";
    [JsonPropertyName("desUnidadeProduto")]                 public string  DesUnidadeProduto                 { get; init; } = "";
    [JsonPropertyName("numNcm")]                            public string  NumNcm                            { get; init; } = "";
    [JsonPropertyName("numCest")]                           public string  NumCest                           { get; init; } = "";
    [JsonPropertyName("numCfop")]                           public string  NumCfop                           { get; init; } = "";
    /// <summary>
    /// Code fields typed as string keep their text as sent, so a value such as "060" keeps its
    /// leading zero. With default options a bare JSON number for a string property throws a
    /// JsonException instead of being converted.
    /// </summary>
    [JsonPropertyName("numCst")]                            public string  NumCst                            { get; init; } = "";
    /// <summary>
    /// Unlike the strings above, this has no initializer, so an absent key leaves it null and
    /// readers must handle that.
    /// </summary>
    [JsonPropertyName("desObservacao")]                     public string  DesObservacao                     { get; init; }
    /// <summary>
    /// Codes typed as long need JSON numbers: with default options a quoted value such as "1"
    /// throws unless number handling allows reading numbers from strings, and an explicit null
    /// throws because long is not nullable.
    /// </summary>
    [JsonPropertyName("codOrigemProduto")]                  public long    CodOrigemProduto                  { get; init; }
    [JsonPropertyName("codIcmsSituacaoTributaria")]         public long    CodIcmsSituacaoTributaria         { get; init; }
    [JsonPropertyName("codIpiSituacaoTributaria")]          public long    CodIpiSituacaoTributaria          { get; init; }
    [JsonPropertyName("codPisSituacaoTributaria")]          public long    CodPisSituacaoTributaria          { get; init; }
    [JsonPropertyName("codCofinsSituacaoTributaria")]       public long    CodCofinsSituacaoTributaria       { get; init; }
    [JsonPropertyName("tpoCalculoIcms")]                    public long    TpoCalculoIcms                    { get; init; }
    [JsonPropertyName("tpoCalculoIcmsSt")]                  public long    TpoCalculoIcmsSt                  { get; init; }
    [JsonPropertyName("tpoCalculoPis")]                     public long    TpoCalculoPis                     { get; init; }
    [JsonPropertyName("tpoCalculoCofins")]                  public long    TpoCalculoCofins                  { get; init; }
    /// <summary>
    /// Defaults to 2 when the key is absent, unlike the other numeric fields, which default to 0.
    /// It is an int rather than a long, so a JSON value outside the int range fails to deserialize.
    /// </summary>
    [JsonPropertyName("valModBcst")]                        public int     ValModBcst                        { get; init; } = 2;
    /// <summary>
    /// Quantities and amounts use decimal, which keeps base-ten fractions exact, so 0.10 plus 0.20
    /// is exactly 0.30. No rule here links quantity, unit price and subtotal: with QtdItem 2 and
    /// ValUnitario 1.50, Subtotal is still whatever was supplied, not a derived 3.00.
    /// </summary>
    [JsonPropertyName("qtdItem")]                           public decimal QtdItem                           { get; init; }
    [JsonPropertyName("valUnitario")]                       public decimal ValUnitario                       { get; init; }
    [JsonPropertyName("subtotal")]                          public decimal Subtotal                          { get; init; }
    /// <summary>
    /// The three discount fields are stored independently, and nothing here checks that the
    /// percentage agrees with either amount.
    /// </summary>
    [JsonPropertyName("valDesconto")]                       public decimal ValDesconto                       { get; init; }
    [JsonPropertyName("valDescontoItem")]                   public decimal ValDescontoItem                   { get; init; }
    [JsonPropertyName("valDescontoPerc")]                   public decimal ValDescontoPerc                   { get; init; }
    [JsonPropertyName("valFrete")]                          public decimal ValFrete                          { get; init; }
    [JsonPropertyName("valSeguro")]                         public decimal ValSeguro                         { get; init; }
    [JsonPropertyName("valAcrescimo")]                      public decimal ValAcrescimo                      { get; init; }
    /// <summary>
    /// Each tax group keeps its base, rate and resulting amount as separate stored values. Changing
    /// a rate with a `with` copy does not recompute the matching amount.
    /// </summary>
    [JsonPropertyName("valVbc")]                            public decimal ValVbc                            { get; init; }
    [JsonPropertyName("valPredbc")]                         public decimal ValPredbc                         { get; init; }
    [JsonPropertyName("aliqIcms")]                          public decimal AliqIcms                          { get; init; }
    [JsonPropertyName("valIcms")]                           public decimal ValIcms                           { get; init; }
    [JsonPropertyName("valBaseIcmsRetido")]                 public decimal ValBaseIcmsRetido                 { get; init; }
    [JsonPropertyName("valIcmsRetido")]                     public decimal ValIcmsRetido                     { get; init; }
    [JsonPropertyName("valIcmsst")]                         public decimal ValIcmsst                         { get; init; }
    [JsonPropertyName("valMva")]                            public decimal ValMva                            { get; init; }
    [JsonPropertyName("valRedIcms")]                        public decimal ValRedIcms                        { get; init; }
    [JsonPropertyName("valRedIcmsst")]                      public decimal ValRedIcmsst                      { get; init; }
    [JsonPropertyName("valFcp")]                            public decimal ValFcp                            { get; init; }
    [JsonPropertyName("valAliqFcp")]                        public decimal ValAliqFcp                        { get; init; }
    [JsonPropertyName("valAliqIcmsInter")]                  public decimal ValAliqIcmsInter                  { get; init; }
    [JsonPropertyName("valVbcSt")]                          public decimal ValVbcSt                          { get; init; }
    [JsonPropertyName("valAliqMva")]                        public decimal ValAliqMva                        { get; init; }
    [JsonPropertyName("valAliqMvaSt")]                      public decimal ValAliqMvaSt                      { get; init; }
    [JsonPropertyName("valMvaSt")]                          public decimal ValMvaSt                          { get; init; }
    [JsonPropertyName("valFcpUfDest")]                      public decimal ValFcpUfDest                      { get; init; }
    [JsonPropertyName("valIcmsUfDest")]                     public decimal ValIcmsUfDest                     { get; init; }
    [JsonPropertyName("valIcmsUfRemet")]                    public decimal ValIcmsUfRemet                    { get; init; }
    [JsonPropertyName("valPicmsDest")]                      public decimal ValPicmsDest                      { get; init; }
    [JsonPropertyName("valPicmsInter")]                     public decimal ValPicmsInter                     { get; init; }
    [JsonPropertyName("valPicmsDiferido")]                  public decimal ValPicmsDiferido                  { get; init; }
    [JsonPropertyName("valIcmsDiferido")]                   public decimal ValIcmsDiferido                   { get; init; }
    [JsonPropertyName("valIcmsOperacao")]                   public decimal ValIcmsOperacao                   { get; init; }
    [JsonPropertyName("valPcredSn")]                        public decimal ValPcredSn                        { get; init; }
    [JsonPropertyName("valVcredIcmsSn")]                    public decimal ValVcredIcmsSn                    { get; init; }
    [JsonPropertyName("aliqIcmsSituacaoTributaria")]        public decimal AliqIcmsSituacaoTributaria        { get; init; }
    [JsonPropertyName("valIcmsDesonerado")]                 public decimal ValIcmsDesonerado                 { get; init; }
    [JsonPropertyName("valBcMonoRet")]                      public decimal ValBcMonoRet                      { get; init; }
    [JsonPropertyName("aliqAdremIcmsRet")]                  public decimal AliqAdremIcmsRet                  { get; init; }
    [JsonPropertyName("valVicmsMonoRet")]                   public decimal ValVicmsMonoRet                   { get; init; }
    [JsonPropertyName("valPautaIcms")]                      public decimal ValPautaIcms                      { get; init; }
    [JsonPropertyName("valVbcFcpSt")]                       public decimal ValVbcFcpSt                       { get; init; }
    [JsonPropertyName("valFcpSt")]                          public decimal ValFcpSt                          { get; init; }
    [JsonPropertyName("valAliqFcpSt")]                      public decimal ValAliqFcpSt                      { get; init; }
    /// <summary>
    /// Has no initializer, so an absent key leaves it null, while CodBeneficioFiscal below becomes
    /// an empty string. Code that compares these two fields should not treat null and empty the
    /// same way without checking.
    /// </summary>
    [JsonPropertyName("motDesoneracaoIcms")]                public string  MotDesoneracaoIcms                { get; init; }
    [JsonPropertyName("aliqIpi")]                           public decimal AliqIpi                           { get; init; }
    [JsonPropertyName("valIpi")]                            public decimal ValIpi                            { get; init; }
    /// <summary>
    /// Defaults to true when the key is absent, so only an explicit JSON false turns it off. With
    /// default options a quoted "false" is rejected rather than parsed.
    /// </summary>
    [JsonPropertyName("flgFreteNaBaseIpi")]                 public bool    FlgFreteNaBaseIpi                 { get; init; } = true;
    [JsonPropertyName("valPisVbc")]                         public decimal ValPisVbc                         { get; init; }
    [JsonPropertyName("valAliqPis")]                        public decimal ValAliqPis                        { get; init; }
    [JsonPropertyName("valPis")]                            public decimal ValPis                            { get; init; }
    [JsonPropertyName("valCofinsVbc")]                      public decimal ValCofinsVbc                      { get; init; }
    [JsonPropertyName("valAliqCofins")]                     public decimal ValAliqCofins                     { get; init; }
    [JsonPropertyName("valCofins")]                         public decimal ValCofins                         { get; init; }
    /// <summary>
    /// Its empty-string default means an absent key and an empty JSON string look the same after
    /// deserialization.
    /// </summary>
    [JsonPropertyName("codBeneficioFiscal")]                public string  CodBeneficioFiscal                { get; init; } = "";
    // — Reforma Tributária —
    [JsonPropertyName("numClassTrib")]                      public string  NumClassTrib                      { get; init; }
    /// <summary>
    /// Like NumClassTrib above it, this has no initializer, so it is null whenever the JSON omits
    /// it. That makes these two the only group fields whose absence can be told apart from an empty
    /// value.
    /// </summary>
    [JsonPropertyName("numCstIbscbs")]                      public string  NumCstIbscbs                      { get; init; }
    /// <summary>
    /// These rate and amount fields fall back to 0 when absent, so a record deserialized from JSON
    /// without them shows zero rates rather than missing ones.
    /// </summary>
    [JsonPropertyName("valAliqIbsEstadual")]                public decimal ValAliqIbsEstadual                { get; init; }
    [JsonPropertyName("valAliqIbsMunicipal")]               public decimal ValAliqIbsMunicipal               { get; init; }
    [JsonPropertyName("valAliqCbs")]                        public decimal ValAliqCbs                        { get; init; }
    [JsonPropertyName("percReducaoAliquota")]               public decimal PercReducaoAliquota               { get; init; }
    [JsonPropertyName("valVbcIbscbs")]                      public decimal ValVbcIbscbs                      { get; init; }
    [JsonPropertyName("valAliqIs")]                         public decimal ValAliqIs                         { get; init; }
    [JsonPropertyName("valIbsEstadual")]                    public decimal ValIbsEstadual                    { get; init; }
    [JsonPropertyName("valIbsMunicipal")]                   public decimal ValIbsMunicipal                   { get; init; }
    /// <summary>
    /// The last stored amount of the group. Like the other amounts, it holds no link to
    /// ValVbcIbscbs or ValAliqCbs, so any consistency between them depends on whoever fills the
    /// record.
    /// </summary>
    [JsonPropertyName("valCbs")]                            public decimal ValCbs                            { get; init; }
}
