/*
 * Holds a name, an identification number, address parts and a city code in an immutable record
 * whose properties map to fixed JSON keys through System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

public sealed record EntregaRegistroNfe
{
    [JsonPropertyName("desNome")]
    public string DesNome { get; init; }

    [JsonPropertyName("numCpfCnpj")]
    public string NumCpfCnpj { get; init; }

    [JsonPropertyName("desEndereco")]
    public string DesEndereco { get; init; } = "";

    [JsonPropertyName("numEndereco")]
    public string NumEndereco { get; init; } = "";

    /// <summary>
    /// With no initializer, this stays null when the JSON omits it, unlike the address fields that
    /// default to an empty string.
    /// </summary>
    [JsonPropertyName("desComplemento")]
    public string DesComplemento { get; init; }

    [JsonPropertyName("desBairro")]
    public string DesBairro { get; init; } = "";

    [JsonPropertyName("numCep")]
    public string NumCep { get; init; } = "";

    /// <summary>
    /// Stays 0 when the key is missing.
    /// </summary>
    [JsonPropertyName("codCidade")]
    public int CodCidade { get; init; }
}
