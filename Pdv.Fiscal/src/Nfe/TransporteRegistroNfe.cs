/*
 * Holds one transport record as an immutable record bound to JSON keys through System.Text.Json
 * attributes. The initializers act as defaults only when a key is absent. Strings without an
 * initializer, and the nullable numbers, stay null in that case, so readers must handle null for
 * those fields.
 */
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

public sealed record TransporteRegistroNfe
{
    /// <summary>
    /// A missing key yields "9" here, not an empty string.
    /// </summary>
    [JsonPropertyName("numModFrete")] public string NumModFrete { get; init; } = "9";
    [JsonPropertyName("codTransportadora")] public long? CodTransportadora { get; init; }
    /// <summary>
    /// No initializer, so this is null when the key is absent.
    /// </summary>
    [JsonPropertyName("numCpfCnpj")] public string NumCpfCnpj { get; init; }
    [JsonPropertyName("numIe")] public string NumIe { get; init; } = "";
    [JsonPropertyName("desEndereco")] public string DesEndereco { get; init; }
    /// <summary>
    /// Nullable, so a JSON null or a missing key leaves it null instead of 0.
    /// </summary>
    [JsonPropertyName("codCidade")] public int? CodCidade { get; init; }
    [JsonPropertyName("desUf")] public string DesUf { get; init; }
    [JsonPropertyName("desPlaca")] public string DesPlaca { get; init; } = "";
    [JsonPropertyName("desUfVeiculo")] public string DesUfVeiculo { get; init; }
    [JsonPropertyName("numRntc")] public string NumRntc { get; init; } = "";
    [JsonPropertyName("qtdVolume")] public int QtdVolume { get; init; }
    [JsonPropertyName("numVolume")] public int NumVolume { get; init; }
    [JsonPropertyName("desEspecie")] public string DesEspecie { get; init; } = "UNIDADE";
    [JsonPropertyName("desMarca")] public string DesMarca { get; init; } = "NENHUM";
    /// <summary>
    /// Both weights default to 0 when their keys are missing.
    /// </summary>
    [JsonPropertyName("valPesoBruto")] public decimal ValPesoBruto { get; init; }
    [JsonPropertyName("valPesoLiquido")] public decimal ValPesoLiquido { get; init; }
}
