/*
 * How a cancellation is refunded; Troca is the default value 0.
 */
namespace Pdv.Nucleo.Venda;

public enum TipoEstornoCancelamento
{
    Troca,
    Haver,
    Cashback
}
