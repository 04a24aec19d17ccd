/*
 * Async fetch of a permission profile by its code; cancellable.
 */
namespace Pdv.Nucleo.Login;

public delegate Task<PerfilDaApi> BuscarPerfilNaApi(int codPerfil, CancellationToken ct);
