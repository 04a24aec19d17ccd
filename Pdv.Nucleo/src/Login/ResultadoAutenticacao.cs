/*
 * Separates rejected credentials from network failure, so the two can be handled differently.
 */
namespace Pdv.Nucleo.Login;

public enum ResultadoAutenticacao
{
    Ok,
    CredencialInvalida,
    FalhaDeRede
}
