/*
 * Async, cancellable download of a logo from the given URL.
 */
namespace Pdv.Nucleo.Marca;

public delegate Task<DownloadDoLogo> BaixarLogoDaLoja(string url, CancellationToken ct);
