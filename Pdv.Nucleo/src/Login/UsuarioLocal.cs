namespace Pdv.Nucleo.Login;

/// <summary>
/// Cache do último usuário logado neste PC, usado para login offline.
/// Guarda os dados necessários para validar a senha localmente (via SenhaMd5)
/// e montar a sessão, sem precisar de acesso à API.
/// </summary>
/// <param name="Id">Código do usuário</param>
/// <param name="Email">Email do usuário</param>
/// <param name="SenhaMd5">Senha do usuário em MD5 hexadecimal</param>
/// <param name="CodEmpresa">Código da empresa</param>
/// <param name="CodLoja">Código da loja</param>
/// <param name="CodPerfilUsuario">ID do perfil de acesso do usuário</param>
/// <param name="CodRevenda">Cód. da revenda ao qual a loja pertence</param>
/// <param name="LojaCancelada">Flag de loja cancelada</param>
/// <param name="LojaBloqueada">Flag de loja bloqueada</param>
/// <param name="LojaInadimplente">Flag de loja inadimplente</param>
/// <param name="Ativo">O próprio cadastro do usuário está ativo?</param>
/// <param name="LojaBloqueadaPelaRevenda">Flag de loja bloqueada pela revenda</param>
/// <param name="TipoLicenca">Tipo da licença da loja</param>
/// <param name="VencimentoTrial">Vencimento da licença trial, vazio quando não é licença trial</param>
public sealed record UsuarioLocal(
    int Id,
    string Email,
    string SenhaMd5,
    int CodEmpresa,
    int CodLoja,
    int CodPerfilUsuario,
    int CodRevenda,
    bool LojaCancelada,
    bool LojaBloqueada,
    bool LojaInadimplente,
    bool Ativo,
    bool LojaBloqueadaPelaRevenda = false,
    string TipoLicenca            = "",
    string VencimentoTrial        = ""
);
