namespace Pdv.Nucleo.Venda;

/// <summary>
/// Vínculo opcional de uma venda a uma ordem de serviço local.
/// </summary>
public sealed record VinculoOrdemServico(long CodOsLocal);
