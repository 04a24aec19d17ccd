namespace Pdv.Dados.Repositorios;

/// <summary>
/// Dados de <b>entrada</b> para gravar um usuário em <c>tb_usuario</c>.
/// </summary>
public sealed record UsuarioParaGravar(
    int Id,
    string Nome,
    string Email,
    string SenhaMd5,
    int CodEmpresa,
    int CodLoja,
    int CodPerfilUsuario,
    bool Ativo);
