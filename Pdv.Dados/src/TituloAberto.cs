/*
 * Immutable record of one open installment: its position, dates, days overdue and amounts, with
 * interest defaulting to zero and last payment date to null.
 */
using System;

namespace Pdv.Dados.Repositorios
{
    public sealed record TituloAberto(
        long Id,
        long IdTituloCapa,
        int NumParcela,
        int QtdParcela,
        DateTime? DtaEmissao,
        DateTime? DtaVencimento,
        int DiasAtraso,
        decimal ValParcela,
        decimal ValRestante,
        decimal ValJurosTotal = 0m,
        DateTime? DtaUltimoPagamento = null
    );
}
