/*
 * Screen contexts that decide which shortcut table applies. The values are 0, 1 and 3, so 2 has no
 * name.
 */
namespace Pdv.Nucleo.Atalhos;

public enum ContextoTela
{
    Venda,
    Agendamento,
    VendasEmEspera = 3
}
