/*
 * Numbered from 1, so default(TipoOperacaoTroca), which is 0, matches no named member.
 */
namespace Pdv.Nucleo.Venda;

public enum TipoOperacaoTroca
{
    Troca = 1,
    Haver = 2,
    Sangria = 3
}
