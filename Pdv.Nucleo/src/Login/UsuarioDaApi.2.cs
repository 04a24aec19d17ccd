/*
 * User record from the API. SenhaAlterada, PoliticaSenha and UsuarioAdmin are ints, not bools.
 */
namespace Pdv.Nucleo.Login;

public sealed record UsuarioDaApi(
    int CodUsuario,
    string Nome,
    string Email,
    int CodPerfil,
    int SenhaAlterada,
    int PoliticaSenha,
    decimal CodRegistro,
    int UsuarioAdmin,
    string Token,
    string SessaoOnline,
    bool VerificarErp);
