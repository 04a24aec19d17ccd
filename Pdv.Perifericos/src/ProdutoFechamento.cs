/*
 * Immutable record pairing a description with a quantity and value.
 */
namespace Pdv.Perifericos
{
    public sealed record ProdutoFechamento(string Descricao,
                                            decimal Quantidade,
                                            decimal Valor)
    {
    }
}
