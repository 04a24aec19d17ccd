/*
 * Holds the header totals and fields of a sale in an immutable sealed record that System.Text.Json
 * maps to and from JSON using the fixed key in each JsonPropertyName attribute, so renaming a C#
 * property leaves the JSON unchanged. Values are set only at creation or in a with-expression, and
 * two instances are equal when every property matches.
 */
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Totais e campos da capa da venda.
/// </summary>
public sealed record CapaRegistroNfe
{
    /// <summary>
    /// Código da natureza da operação.
    /// </summary>
    [JsonPropertyName("codNaturezaOperacao")]
    public long CodNaturezaOperacao { get; init; }

    /// <summary>
    /// Indica retirada na loja.
    /// </summary>
    [JsonPropertyName("flgRetiradaNaLoja")]
    public bool FlgRetiradaNaLoja { get; init; }

    /// <summary>
    /// Starts as an empty string, so a payload without this key yields an empty value rather than
    /// null.
    /// </summary>
    [JsonPropertyName("obsVenda")]
    public string ObsVenda { get; init; } = "";

    /// <summary>
    /// Uses the same empty-string default as ObsVenda.
    /// </summary>
    [JsonPropertyName("desInfCpl")]
    public string DesInfCpl { get; init; } = "";

    /// <summary>
    /// Like every amount below, it stays 0 when its key is missing; the record derives no amount
    /// from the others, so each total is kept exactly as supplied.
    /// </summary>
    [JsonPropertyName("valTotal")]
    public decimal ValTotal { get; init; }

    [JsonPropertyName("valVnf")]
    public decimal ValVnf { get; init; }

    [JsonPropertyName("valDesconto")]
    public decimal ValDesconto { get; init; }

    [JsonPropertyName("valFrete")]
    public decimal ValFrete { get; init; }

    [JsonPropertyName("valSeguro")]
    public decimal ValSeguro { get; init; }

    [JsonPropertyName("valAcrescimo")]
    public decimal ValAcrescimo { get; init; }

    [JsonPropertyName("valVbc")]
    public decimal ValVbc { get; init; }

    [JsonPropertyName("valIcms")]
    public decimal ValIcms { get; init; }

    [JsonPropertyName("valIcmsDesonerado")]
    public decimal ValIcmsDesonerado { get; init; }

    [JsonPropertyName("valVbcSt")]
    public decimal ValVbcSt { get; init; }

    [JsonPropertyName("valIcmsSt")]
    public decimal ValIcmsSt { get; init; }

    [JsonPropertyName("valSt")]
    public decimal ValSt { get; init; }

    [JsonPropertyName("valIpi")]
    public decimal ValIpi { get; init; }

    [JsonPropertyName("valPis")]
    public decimal ValPis { get; init; }

    [JsonPropertyName("valCofins")]
    public decimal ValCofins { get; init; }

    [JsonPropertyName("valFcp")]
    public decimal ValFcp { get; init; }

    [JsonPropertyName("valVbcFcpSt")]
    public decimal ValVbcFcpSt { get; init; }

    [JsonPropertyName("valFcpSt")]
    public decimal ValFcpSt { get; init; }

    [JsonPropertyName("valFcpUfDest")]
    public decimal ValFcpUfDest { get; init; }

    [JsonPropertyName("valIcmsUfDest")]
    public decimal ValIcmsUfDest { get; init; }

    [JsonPropertyName("valIcmsUfRemet")]
    public decimal ValIcmsUfRemet { get; init; }

    [JsonPropertyName("valPicmsDest")]
    public decimal ValPicmsDest { get; init; }

    [JsonPropertyName("valPicmsInter")]
    public decimal ValPicmsInter { get; init; }

    [JsonPropertyName("valBcMonoRet")]
    public decimal ValBcMonoRet { get; init; }

    [JsonPropertyName("valVicmsMonoRet")]
    public decimal ValVicmsMonoRet { get; init; }

    [JsonPropertyName("valAliqInterestadual")]
    public decimal ValAliqInterestadual { get; init; }

    [JsonPropertyName("valAliqInternoDest")]
    public decimal ValAliqInternoDest { get; init; }

    [JsonPropertyName("valTotalSimplesNacional")]
    public decimal ValTotalSimplesNacional { get; init; }

    /// <summary>
    /// With default serializer options each amount must arrive as a JSON number, so a quoted value
    /// such as "1.50" fails to read.
    /// </summary>
    [JsonPropertyName("valTroco")]
    public decimal ValTroco { get; init; }
}
