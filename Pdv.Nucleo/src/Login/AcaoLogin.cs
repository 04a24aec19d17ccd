/*
 * The three possible outcomes of a login decision.
 */
namespace Pdv.Nucleo.Login;

public enum AcaoLogin
{
    Entrar,
    Recusar,
    Encerrar
}
