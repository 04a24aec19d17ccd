/*
 * Declares data records: QuitacaoAntiga holds a lot number, date, payment-form code, paid and
 * change totals, its QuitadoAntigo list, a ResidualAntigo and an optional HaverDoRecebimento,
 * while QuitacaoAntigaGravada holds the ids, residual title code, cash-movement id and
 * registration timestamp that go with a recorded one.
 */
using System;
using System.Collections.Generic;

namespace Pdv.Dados.Repositorios
{
    public sealed record HaverDoRecebimento(long CodCliente, decimal Valor);

    /// <summary>
    /// Record equality compares Quitados by list reference, not by element, so two instances with
    /// equal but separate lists are not equal.
    /// </summary>
    public sealed record QuitacaoAntiga
    {
        public long NumLote { get; init; }
        public DateTime DataQuitacao { get; init; }
        public int CodFormaPagamento { get; init; }
        public decimal TotalPago { get; init; }
        public decimal TotalTroco { get; init; }
        public IReadOnlyList<QuitadoAntigo> Quitados { get; init; }
        public ResidualAntigo Residual { get; init; }
        public HaverDoRecebimento Haver { get; init; }

        /// <summary>
        /// Haver defaults to null, so callers with no HaverDoRecebimento may omit it; no argument
        /// is checked for null.
        /// </summary>
        public QuitacaoAntiga(
            long NumLote,
            DateTime DataQuitacao,
            int CodFormaPagamento,
            decimal TotalPago,
            decimal TotalTroco,
            IReadOnlyList<QuitadoAntigo> Quitados,
            ResidualAntigo Residual,
            HaverDoRecebimento Haver = null)
        {
            this.NumLote = NumLote;
            this.DataQuitacao = DataQuitacao;
            this.CodFormaPagamento = CodFormaPagamento;
            this.TotalPago = TotalPago;
            this.TotalTroco = TotalTroco;
            this.Quitados = Quitados;
            this.Residual = Residual;
            this.Haver = Haver;
        }

        /// <summary>
        /// Because the record is not positional, this hand-written Deconstruct is what lets callers
        /// unpack all eight values positionally, with Haver possibly null.
        /// </summary>
        public void Deconstruct(
            out long NumLote,
            out DateTime DataQuitacao,
            out int CodFormaPagamento,
            out decimal TotalPago,
            out decimal TotalTroco,
            out IReadOnlyList<QuitadoAntigo> Quitados,
            out ResidualAntigo Residual,
            out HaverDoRecebimento Haver)
        {
            NumLote = this.NumLote;
            DataQuitacao = this.DataQuitacao;
            CodFormaPagamento = this.CodFormaPagamento;
            TotalPago = this.TotalPago;
            TotalTroco = this.TotalTroco;
            Quitados = this.Quitados;
            Residual = this.Residual;
            Haver = this.Haver;
        }
    }

    public sealed record QuitacaoAntigaGravada(
        IReadOnlyList<long> IdsQuitados,
        long IdResidual,
        long CodTituloResidual,
        long IdMovimentoCaixa,
        DateTime DtaCadastro);
}
