/*
 * Async, cancellable fetch of the store logo record.
 */
namespace Pdv.Nucleo.Marca;

public delegate Task<LogoDaLojaNaApi> BuscarLogoDaLojaNaApi(CancellationToken ct);
