/*
 * Outcome values that JSON writes by member name, so renaming a member changes the stored text.
 */
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

[JsonConverter(typeof(JsonStringEnumConverter<DesfechoNfe>))]
public enum DesfechoNfe
{
    Autorizada,
    Denegada,
    Rejeitada,
    ForaDoSchema,
    SefazIndisponivel,
    NumeroJaUsado,
    NumeroInutilizado,
    Indeterminada
}
