/*
 * Immutable record pairing a name with a decimal value.
 */
namespace Pdv.Perifericos
{
    public sealed record VendedorFechamento( string Nome,
                                             decimal Valor)
    {
    }
}
