/*
 * Immutable row of amounts for one form, plus a derived difference.
 */
namespace Pdv.Perifericos
{
    public sealed record LinhaCego( string Forma,
                               int TpoForma,
                               decimal Recebimento,
                               decimal Venda,
                               decimal Sistema,
                               decimal Digitado)
    {
        /// <summary>
        /// Recomputed on each read; Digitado 90 with Sistema 100 gives -10.
        /// </summary>
        public decimal Diferenca => Digitado - Sistema;
    }
}
