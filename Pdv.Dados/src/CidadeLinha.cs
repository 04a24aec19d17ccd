/*
 * Immutable city records with value equality; the second adds a nullable CodIbge.
 */
namespace Pdv.Dados.Repositorios;

public sealed record CidadeLinha(long CodCidade, string Nome, string Uf);

public sealed record CidadeIbgeLinha(long CodCidade, string Nome, string Uf, int? CodIbge);
