/*
 * Carries one destination record as an immutable record, with each property bound to a camel-case
 * JSON key through System.Text.Json attributes. Each string property starts as an empty string, so
 * a key absent from the JSON leaves "" rather than null. Value-based record equality lets two
 * copies with the same fields compare equal.
 */
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

public sealed record DestinatarioRegistroNfe
{
    [JsonPropertyName("codCliente")]
    public long CodCliente { get; init; }

    [JsonPropertyName("tpoPessoa")]
    public string TpoPessoa { get; init; } = "";

    [JsonPropertyName("numCpf")]
    public string NumCpf { get; init; } = "";

    [JsonPropertyName("numRg")]
    public string NumRg { get; init; } = "";

    [JsonPropertyName("tpoInscricaoEstadual")]
    public string TpoInscricaoEstadual { get; init; } = "";

    /// <summary>
    /// Defaults to false when the key is missing from the JSON.
    /// </summary>
    [JsonPropertyName("flgConsumidorFinal")]
    public bool FlgConsumidorFinal { get; init; }

    [JsonPropertyName("numInscricaoSuframa")]
    public string NumInscricaoSuframa { get; init; } = "";

    [JsonPropertyName("codPais")]
    public string CodPais { get; init; } = "";

    [JsonPropertyName("desEndereco")]
    public string DesEndereco { get; init; } = "";

    [JsonPropertyName("numEndereco")]
    public string NumEndereco { get; init; } = "";

    [JsonPropertyName("desComplemento")]
    public string DesComplemento { get; init; } = "";

    [JsonPropertyName("desBairro")]
    public string DesBairro { get; init; } = "";

    [JsonPropertyName("numCep")]
    public string NumCep { get; init; } = "";

    /// <summary>
    /// Unlike CodPais, this is numeric, so default options reject a quoted JSON string for this
    /// key.
    /// </summary>
    [JsonPropertyName("codCidade")]
    public int CodCidade { get; init; }

    [JsonPropertyName("desEmail")]
    public string DesEmail { get; init; } = "";
}
