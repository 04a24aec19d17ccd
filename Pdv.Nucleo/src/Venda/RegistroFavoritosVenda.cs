/*
 * Immutable records that group sections, each with a product count and an optional image, together
 * with a list of sale products.
 */
namespace Pdv.Nucleo.Venda;

public sealed record SecaoFavorita(long CodSecao, string Descricao, int QuantidadeProdutos, byte[]? Imagem);

public sealed record CatalogoFavoritos(
    IReadOnlyList<SecaoFavorita> Secoes,
    IReadOnlyList<ProdutoParaVenda> Produtos);
