/*
 * Fiscal document models; each member's integer value is fixed explicitly.
 */
namespace Pdv.Fiscal;

public enum ModeloFiscal
{
    Nfe = 55,
    Nfce = 65
}
