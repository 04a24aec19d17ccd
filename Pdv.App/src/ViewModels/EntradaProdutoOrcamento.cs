/*
 * Immutable record pairing a product with quantity, unit value and total.
 */
namespace Pdv.App.ViewModels;

/// <summary>
/// Total is stored as passed, not computed from the other values.
/// </summary>
public sealed record EntradaProdutoOrcamento(
    ProdutoAmigavel Produto,
    decimal Quantidade,
    decimal ValorUnitario,
    decimal Total);
