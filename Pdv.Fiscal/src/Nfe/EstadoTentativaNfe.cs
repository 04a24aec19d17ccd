/*
 * Attempt states, written to JSON by name; Enviando is the default zero value.
 */
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

[JsonConverter(typeof(JsonStringEnumConverter<EstadoTentativaNfe>))]
public enum EstadoTentativaNfe
{
    Enviando,
    Autorizada,
    Denegada,
    Rejeitada,
    Abandonada,
    Indeterminada
}
