/*
 * Async user lookup by email and the senhaMd5 value; cancellable.
 */
namespace Pdv.Nucleo.Login;

public delegate Task<UsuarioDaApi> BuscarUsuarioNaApi(string email, string senhaMd5, CancellationToken ct);
