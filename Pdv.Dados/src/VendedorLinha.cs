/*
 * Immutable record pairing CodVendedor with Nome; two instances are equal when both match.
 */
namespace Pdv.Dados.Repositorios;

public sealed record VendedorLinha(long CodVendedor, string Nome);
