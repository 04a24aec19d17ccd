/*
 * Fiscal functions that can be requested; CancelarCupom is the default value 0.
 */
namespace Pdv.Nucleo.Venda;

public enum FuncaoFiscal
{
    CancelarCupom,
    CancelarItem,
    Desconto,
    Fechamento,
    Sangria,
    AbrirGaveta,

    LiberacaoDeCliente
}
