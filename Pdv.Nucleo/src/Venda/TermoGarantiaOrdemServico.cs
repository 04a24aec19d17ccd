/*
 * Immutable record holding a term code together with its description and text.
 */
namespace Pdv.Nucleo.Venda;

public sealed record TermoGarantiaOrdemServico(long CodTermoGarantia, string Descricao, string Texto);
