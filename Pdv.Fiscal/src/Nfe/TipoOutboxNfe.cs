/*
 * Entry kinds, written to JSON by member name rather than number.
 */
using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

[JsonConverter(typeof(JsonStringEnumConverter<TipoOutboxNfe>))]
public enum TipoOutboxNfe
{
    Autorizada,
    Denegada,
    Ilegivel
}
