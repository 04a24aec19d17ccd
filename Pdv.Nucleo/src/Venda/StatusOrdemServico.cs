/*
 * Immutable record pairing a numeric status code with its description text.
 */
namespace Pdv.Nucleo.Venda;

public sealed record StatusOrdemServico(long CodStatus, string Descricao);
