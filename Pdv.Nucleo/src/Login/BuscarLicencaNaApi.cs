/*
 * Async, cancellable fetch of the license check, supplied by the caller.
 */
namespace Pdv.Nucleo.Login;

public delegate Task<ConsultaLicenca> BuscarLicencaNaApi(CancellationToken ct);
