namespace Pdv.Dados.Repositorios;

/// <summary>
/// Linha de <c>tb_usuario</c> com os dados usados na validação de login.
/// </summary>
public sealed record UsuarioLinha(
    int Id,
    string DesEmail,
    string DesSenha,
    int CodEmpresa,
    int CodLoja,
    int CodPerfilUsuario,
    int CodRevenda,
    bool FlgCancelado,
    bool FlgBloqueado,
    bool FlgInadimplente,
    bool FlgStatus,
    string DesTipoLicenca,
    string DtaVencimentoTrial);
