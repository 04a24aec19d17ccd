/*
 * Whether a discount is an amount or a percentage; Valor is the default.
 */
namespace Pdv.Nucleo.Venda;

public enum TipoDesconto
{
    Valor,
    Percentual
}
