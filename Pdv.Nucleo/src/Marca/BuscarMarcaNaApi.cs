/*
 * Async, cancellable fetch of the reseller branding data.
 */
using Pdv.Nucleo.Login;

namespace Pdv.Nucleo.Marca;

public delegate Task<MarcaDaRevenda> BuscarMarcaNaApi(CancellationToken ct);
