using System;
using System.Collections.Generic;
using System.Linq;
using Pdv.Dados;

#nullable enable

namespace Pdv.Nucleo.Venda;

/// <summary>Um pagamento lançado, do jeito que aparece na visão geral: o dia, a hora (se houver), o documento e o valor.</summary>
public sealed record PagamentoDaVisaoGeral(DateTime Dia, int? Hora, bool? Cancelada, DocumentoDaVisaoGeral Documento, decimal Valor);

/// <summary>Os descontos dados num mês do ano.</summary>
public sealed record DescontoDoMes(int Mes, decimal Valor);

/// <summary>O que um mês do ano soma na visão geral: as vendas lançadas, os cancelamentos e os descontos.</summary>
public sealed record MesDaVisaoGeral(int Mes, decimal Vendas, decimal Cancelamentos, decimal Descontos);

/// <summary>Uma hora do dia e o que foi lançado nela.</summary>
public sealed record HoraDaVisaoGeral(int Hora, decimal Valor);

/// <summary>Um dia da visão geral e o que foi lançado nele.</summary>
public sealed record DiaDaVisaoGeral(DateTime Dia, decimal Valor);

/// <summary>
/// O que a visão geral mostra: o dia de hoje (o que foi finalizado sem documento fiscal e o que foi transmitido com ele), os meses do ano,
/// as 24 horas do dia e os últimos <see cref="VisaoGeral.DiasDoGraficoPorDia"/> dias (o que não teve lançamento aparece zerado).
/// </summary>
public sealed record DadosVisaoGeral(DateTime Hoje, decimal FinalizadasHoje, decimal TransmitidasHoje, IReadOnlyList<MesDaVisaoGeral> Meses, IReadOnlyList<HoraDaVisaoGeral> Horas, IReadOnlyList<DiaDaVisaoGeral> Dias);

/// <summary>
/// As regras da visão geral, todas fora do banco: recebem os pagamentos e os descontos já lidos e montam o resumo.
/// </summary>
public static class VisaoGeral
{
    /// <summary>Quantos dias antes de hoje o gráfico das horas começa.</summary>
    public const int DiasDoGraficoPorHora = 30;

    /// <summary>Quantos dias o gráfico dos dias cobre: hoje e mais 14 pra trás.</summary>
    public const int DiasDoGraficoPorDia = 15;

    /// <summary>A primeira data que entra no gráfico das horas: <see cref="DiasDoGraficoPorHora"/> dias antes de hoje.</summary>
    public static DateTime InicioDasHoras(DateTime hoje) => hoje.Date.AddDays(-DiasDoGraficoPorHora);

    /// <summary>A primeira data dos últimos <see cref="DiasDoGraficoPorDia"/> dias; tudo antes desse dia não entra nos dias.</summary>
    public static DateTime InicioDosDias(DateTime hoje) => hoje.Date.AddDays(-(DiasDoGraficoPorDia - 1));

    /// <summary>A primeira data do ano.</summary>
    public static DateTime InicioDoAno(DateTime hoje) => new DateTime(hoje.Year, 1, 1);

    /// <summary>A data final do ano (a última do ano).</summary>
    public static DateTime FimDoAno(DateTime hoje) => new DateTime(hoje.Year, 12, 31);

    /// <summary>
    /// A primeira data que a visão geral precisa ler: a menor entre o primeiro dia do ano e o começo do gráfico das horas.
    /// </summary>
    public static DateTime InicioDaLeitura(DateTime hoje)
    {
        var inicioDoAno = InicioDoAno(hoje);
        var inicioDasHoras = InicioDasHoras(hoje);

        // Early in January the hours window reaches into last year. For example, on 10 January it
        // starts on 11 December, so the read must begin there and not on 1 January.
        return inicioDoAno < inicioDasHoras ? inicioDoAno : inicioDasHoras;
    }

    /// <summary>
    /// Monta a visão geral. Um pagamento cancelado só soma nos cancelamentos do mês (se for do ano de hoje); um pagamento sem a informação de cancelamento
    /// não conta. Os demais somam nos totais de hoje (sem documento fiscal ou fiscal), nas vendas do mês, na hora (a partir de <see cref="InicioDasHoras"/>)
    /// e no dia (a partir de <see cref="InicioDosDias"/>). Os descontos somam no mês deles.
    /// </summary>
    public static DadosVisaoGeral Montar(DateTime hoje, IEnumerable<PagamentoDaVisaoGeral> pagamentos, IEnumerable<DescontoDoMes> descontos)
    {
        // An empty sequence is valid and gives everything zeroed, but a null one throws.
        ArgumentNullException.ThrowIfNull(pagamentos);
        ArgumentNullException.ThrowIfNull(descontos);

        // The time of day is dropped so that comparing with each payment's date works, and so that
        // the returned Today is a pure date.
        hoje = hoje.Date;
        var inicioDasHoras = InicioDasHoras(hoje);
        var inicioDosDias = InicioDosDias(hoje);

        decimal finalizadasHoje = 0, transmitidasHoje = 0;
        // The size is 13 so that DateTime.Month (1..12) can be used directly as the index. Slot 0
        // is never filled or read.
        var vendasMes = new decimal[13];
        var canceladasMes = new decimal[13];
        var descontosMes = new decimal[13];
        var horas = new decimal[24];
        var dias = new decimal[DiasDoGraficoPorDia];

        foreach (var pagamento in pagamentos)
        {
            var dia = pagamento.Dia.Date;
            if (pagamento.Cancelada == true)
            {
                // Cancellations from other years are dropped, so only the current year's months
                // receive them.
                if (dia.Year == hoje.Year)
                {
                    canceladasMes[dia.Month] += pagamento.Valor;
                }
                continue;
            }
            // Only payments explicitly marked as not cancelled get past here. The true case has
            // already left above, so a null cancellation flag drops the payment from every total.
            if (pagamento.Cancelada != false)
            {
                continue;
            }

            if (dia == hoje)
            {
                // A payment whose document is neither of these two kinds stays out of today's
                // totals but still counts in the month, the hour and the day.
                if (pagamento.Documento == DocumentoDaVisaoGeral.SemDocumentoFiscal)
                {
                    finalizadasHoje += pagamento.Valor;
                }
                else if (pagamento.Documento == DocumentoDaVisaoGeral.Fiscal)
                {
                    transmitidasHoje += pagamento.Valor;
                }
            }
            if (dia.Year == hoje.Year)
            {
                vendasMes[dia.Month] += pagamento.Valor;
            }
            // The hours chart adds up the last 30 days plus today into 24 slots, not just today. A
            // payment with no hour, or an hour outside 0..23, still counts in the month and the
            // day.
            if (dia >= inicioDasHoras && pagamento.Hora is { } hora && hora is >= 0 and <= 23)
            {
                horas[hora] += pagamento.Valor;
            }
            // Dates after today are left out, which keeps the index below 15.
            if (dia >= inicioDosDias && dia <= hoje)
            {
                // The offset always falls in 0..14. Example: for today on the 15th, the window
                // starts on the 1st, so a payment on the 15th goes to index 14 and one on the 1st
                // to index 0.
                dias[(dia - inicioDosDias).Days] += pagamento.Valor;
            }
        }

        foreach (var desconto in descontos)
        {
            // A month outside 1..12 is ignored instead of going past the end of the array.
            if (desconto.Mes is >= 1 and <= 12)
            {
                descontosMes[desconto.Mes] += desconto.Valor;
            }
        }

        var meses = Enumerable.Range(1, 12)
            .Select(m => new MesDaVisaoGeral(m, vendasMes[m], canceladasMes[m], descontosMes[m]))
            .ToList();
        var horasDoDia = Enumerable.Range(0, 24)
            .Select(h => new HoraDaVisaoGeral(h, horas[h]))
            .ToList();
        var diasDoPeriodo = Enumerable.Range(0, DiasDoGraficoPorDia)
            .Select(i => new DiaDaVisaoGeral(inicioDosDias.AddDays(i), dias[i]))
            .ToList();

        return new DadosVisaoGeral(hoje, finalizadasHoje, transmitidasHoje, meses, horasDoDia, diasDoPeriodo);
    }
}
