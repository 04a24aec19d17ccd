/*
 * Immutable record pairing a NumCupom string with a decimal value.
 */
namespace Pdv.Perifericos
{
    public sealed record TrocaFechamento( string NumCupom,
                                           decimal Valor)
    {
    }
}
