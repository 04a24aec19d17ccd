/*
 * Async, cancellable fetch of the financial status check.
 */
namespace Pdv.Nucleo.Login;

public delegate Task<ConsultaSituacaoFinanceira> BuscarSituacaoFinanceiraNaApi(CancellationToken ct);
