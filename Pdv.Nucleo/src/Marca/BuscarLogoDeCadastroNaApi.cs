/*
 * Async fetch returning reseller branding data, with its optional logo; cancellable.
 */
using Pdv.Nucleo.Login;

namespace Pdv.Nucleo.Marca;

public delegate Task<MarcaDaRevenda> BuscarLogoDeCadastroNaApi(CancellationToken ct);
