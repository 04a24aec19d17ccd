/*
 * Uppercase string constants naming the kinds of cash movement.
 */
namespace Pdv.Nucleo.Caixa;

public static class TipoMovimento
{
    public const string Abertura = "ABERTURA";
    public const string Fechamento = "FECHAMENTO";
    public const string Sangria = "SANGRIA";
    public const string Suprimento = "SUPRIMENTO";

    public const string Recebimento = "RECEBIMENTO";
}
