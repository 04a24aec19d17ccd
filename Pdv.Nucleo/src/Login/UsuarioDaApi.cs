namespace Pdv.Nucleo.Login;

/// <summary>
/// Snapshot dos dados públicos do usuário devolvidos pelo endpoint de autenticação da API.
/// SenhaMd5 propositalmente ausente — nunca deve sair do banco.
/// </summary>
/// <param name="Id">Código do usuário</param>
public sealed record UsuarioDaApi(
    int Id,
    string Nome,
    string Email,
    int CodEmpresa,
    int CodLoja,
    int CodPerfilUsuario,
    bool Ativo
);
