/*
 * Equipment kinds for service orders; Generico is the default value 0.
 */
namespace Pdv.Nucleo.Venda;

public enum EquipamentoOrdemServico
{
    Generico,
    Celular,
    Informatica,
    Oficina
}
