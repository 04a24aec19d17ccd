/*
 * Immutable record of nullable date-range, client, number and vehicle criteria; vehicle defaults
 * null.
 */
namespace Pdv.Nucleo.Venda;

public sealed record FiltroOrdensServico(
    DateTime? Inicio, DateTime? Fim,
    long? CodCliente, long? Numero, long? CodVeiculo = null);
