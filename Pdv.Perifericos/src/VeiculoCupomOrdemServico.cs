/*
 * Vehicle data for a service-order receipt, where only the plate is non-nullable.
 */
namespace Pdv.Perifericos;

public sealed record VeiculoCupomOrdemServico(string Placa, string? Marca, string? Modelo, string? Cor);
