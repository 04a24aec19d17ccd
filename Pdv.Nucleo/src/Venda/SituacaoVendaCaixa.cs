/*
 * Status filter for cash-register sales; Todas, the default, applies no filter.
 */
namespace Pdv.Nucleo.Venda;

public enum SituacaoVendaCaixa
{
    Todas,
    Ativas,
    Canceladas
}
