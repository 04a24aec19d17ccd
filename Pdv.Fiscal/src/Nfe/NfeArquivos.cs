/*
 * Two immutable records carry NFe data through JSON: one payment entry, with optional card and TEF
 * fields, and the output for a denied note, holding its key, number, series, protocol, emission
 * time and XML. Each JsonPropertyName attribute fixes the JSON name apart from the C# property
 * name.
 */
using System.Text.Json;

namespace Pdv.Fiscal.Nfe;

public sealed record PagamentoRegistroNfe
{
    [System.Text.Json.Serialization.JsonPropertyName("codFormaPagamento")]
    public long CodFormaPagamento { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("valPagamento")]
    public decimal ValPagamento { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("valTroco")]
    public decimal ValTroco { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("dtaVencimento")]
    public string DtaVencimento { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("numDias")]
    public int NumDias { get; init; }

    /// <summary>
    /// A payment read from JSON without this field keeps the initializer value 1, not 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("numParcela")]
    public int NumParcela { get; init; } = 1;

    /// <summary>
    /// The card and TEF fields are nullable, so they stay null when absent, while the non-nullable
    /// fields fall back to zero, false or empty.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("numCnpjAdministradora")]
    public string? NumCnpjAdministradora { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("codOperadoraCartao")]
    public long? CodOperadoraCartao { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("codAutorizacaoCartao")]
    public string? CodAutorizacaoCartao { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("desTefPaymentId")]
    public string? DesTefPaymentId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("numTefProvedor")]
    public int? NumTefProvedor { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("flgTefEstornado")]
    public bool FlgTefEstornado { get; init; }
}

public sealed record DenegacaoNfeSaida
{
    [System.Text.Json.Serialization.JsonPropertyName("chave")]
    public string Chave { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("numNF")]
    public long NumNF { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("numSerie")]
    public long NumSerie { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("protocolo")]
    public string Protocolo { get; init; } = "";

    /// <summary>
    /// The emission time is kept as the text it arrives in and is not parsed into a date.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("dhEmi")]
    public string DhEmi { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("xml")]
    public string Xml { get; init; } = "";
}
