/*
 * Outcome of a registration check: accepted, refused, or needs confirmation.
 */
namespace Pdv.Nucleo.Venda;

public enum VeredictoRegistro
{
    Ok,
    Recusado,
    Confirmar
}
