using System.Globalization;
using System.Text.RegularExpressions;

namespace Pdv.Nucleo.Financeiro;

/// <summary>
/// Cálculos puros do antigo quitador de contas a receber, em <c>decimal</c>, testáveis sem banco.
/// </summary>
public static class CalculoRecebimentoAntigo
{
    /// <summary>
    /// The culture is fixed so that notes written here always parse back the same way, whatever
    /// culture the thread uses.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Líquido de um título aberto: a parcela mais o acréscimo, menos o desconto.
    /// </summary>
    public static decimal LiquidoEditado(decimal valParcela, decimal valAcrescimo, decimal valDesconto)
        => valParcela + valAcrescimo - valDesconto;

    /// <summary>
    /// Reproduz o laço de quitação parcial do antigo: os títulos vão somando pelo
    /// <i>valor do título</i>, e o que não cabe no que efetivamente foi pago é descontado
    /// do título em que o acumulado passa do total pago.
    /// </summary>
    /// <param name="selecionados">Títulos marcados, na ordem em que o usuário os marcou.</param>
    /// <param name="totalPago">Total efetivamente pago na tela de pagamento.</param>
    /// <remarks>
    /// <list type="bullet">
    /// <item>Enquanto o acumulado não passa do total pago, o título é quitado inteiro.</item>
    /// <item>No título em que o acumulado passa do total pago, a falta é tirada do valor do
    /// título e da parcela, e ele é marcado como cortado.</item>
    /// <item>Os títulos que vierem <i>depois</i> do corte são devolvidos como desmarcados.</item>
    /// </list>
    /// A comparação é dura: o valor acumulado precisa passar do que foi pago.
    /// </remarks>
    public static ResultadoDoCorte Cortar(
        IEnumerable<TituloParaCorte> selecionados,
        decimal totalPago)
    {
        // A null sequence throws. An empty one returns empty lists with shortfall 0.
        ArgumentNullException.ThrowIfNull(selecionados);
        var quitados = new List<TituloCortado>();
        var desmarcados = new List<long>();
        decimal acumulado = 0m;
        decimal falta = 0m;
        // This stays 0 when no cut happens, so callers cannot tell "no cut" apart from a title
        // whose code is 0.
        long codTituloDoCorte = 0;
        bool cortou = false;

        foreach (var titulo in selecionados)
        {
            // After the first cut, every later title goes only to the unselected list, whatever
            // its value.
            if (cortou)
            {
                // Os títulos que vêm depois do corte ficam de fora da quitação.
                desmarcados.Add(titulo.CodTitulo);
                continue;
            }

            // The running sum adds title values, not instalments, so the cut point depends on
            // ValTitulo alone.
            acumulado += titulo.ValTitulo;
            decimal valRecebido = titulo.ValTitulo;
            decimal valParcela = titulo.ValParcela;

            // The comparison is strict, so an accumulated total equal to what was paid settles
            // that title whole and nothing is cut. Example: titles of 100 and 50 with 120 paid
            // give 150 > 120, so the shortfall is 30 and the second title is received at 20.
            if (acumulado > totalPago)
            {
                // The shortfall is set only on the cut title. When every title fits within the
                // amount paid, it stays 0 and no title is marked as cut.
                falta = acumulado - totalPago;
                valRecebido = titulo.ValTitulo - falta;
                // The instalment drops by the same shortfall as the title value, so the two stay
                // aligned for the cut title.
                valParcela = titulo.ValParcela - falta;
                codTituloDoCorte = titulo.CodTitulo;
                cortou = true;
            }

            quitados.Add(new TituloCortado(
                titulo.CodTitulo,
                valRecebido,
                valParcela,
                valRecebido,
                titulo.ValTitulo,
                cortou));
        }

        return new ResultadoDoCorte(quitados, falta, codTituloDoCorte, desmarcados);
    }

    /// <summary>Um título marcado, como entra no corte.</summary>
    public sealed record TituloParaCorte(
        long CodTitulo,
        decimal ValTitulo,
        decimal ValParcela);

    /// <summary>
    /// O título como sai do corte. Quando <see cref="Cortado"/>, o <see cref="ValRecebido"/> é o
    /// valor do título menos a <see cref="ResultadoDoCorte.Falta"/>, e o
    /// <see cref="ValParcela"/> acompanha.
    /// </summary>
    public sealed record TituloCortado(
        long CodTitulo,
        decimal ValTitulo,
        decimal ValParcela,
        decimal ValRecebido,
        decimal ValTituloOriginal,
        bool Cortado);

    /// <summary>
    /// O resultado do corte: os títulos no jeito que saem dele, a falta, o título em que o corte
    /// aconteceu, e os que foram desmarcados.
    /// </summary>
    public sealed record ResultadoDoCorte(
        IReadOnlyList<TituloCortado> Quitados,
        decimal Falta,
        long CodTituloDoCorte,
        IReadOnlyList<long> Desmarcados);

    /// <summary>
    /// A observação do título reduzido pelo corte: o texto original seguido do valor de antes
    /// do corte.
    /// </summary>
    public static string ObservacaoDoCorte(string obsOriginal, decimal valorAntesDoCorte)
        => obsOriginal
           + " - Valor Original: "
           + valorAntesDoCorte.ToString("#,##0.00", PtBr)
           + " (Redução devido a quitaçao Parcial)";

    /// <summary>
    /// A observação do que sobra de um título cortado: <c>' - PARCIAL'</c> depois do texto quando
    /// o usuário já tinha escrito alguma coisa, e só <c>'PARCIAL'</c> quando não tinha nada.
    /// </summary>
    public static string ObservacaoDoResidual(string obsOriginal)
        => obsOriginal.Trim().Length > 0 ? obsOriginal + " - PARCIAL" : "PARCIAL";

    /// <summary>
    /// A observação gravada ao fim da quitação:
    /// <c>LOTE: &lt;lote&gt; -- TOTAL PAGO: &lt;pago&gt; -- TOTAL TROCO: &lt;troco&gt; --
    /// VALOR RESTANTE: &lt;restante&gt; -- COD FORMA DE PAGAMENTO UTILIZADA: &lt;forma&gt;</c>
    /// </summary>
    public static string ObservacaoDoPagamento(
        long numLote,
        decimal totalPago,
        decimal totalTroco,
        decimal valorRestante,
        int codFormaPagamento)
        => "LOTE: " + numLote.ToString(PtBr)
           + " -- TOTAL PAGO: " + totalPago.ToString("#,##0.00", PtBr)
           + " -- TOTAL TROCO: " + totalTroco.ToString("#,##0.00", PtBr)
           + " -- VALOR RESTANTE: " + valorRestante.ToString("#,##0.00", PtBr)
           + " -- COD FORMA DE PAGAMENTO UTILIZADA: " + codFormaPagamento.ToString(PtBr);

    /// <summary>
    /// This accepts only the pt-BR shape "1.234,56", with an optional minus sign, ending at " --"
    /// or at the end of the text. That is the format ObservacaoDoPagamento writes.
    /// </summary>
    private static readonly Regex RestanteNoTexto =
        new(@"VALOR RESTANTE: (-?\d{1,3}(?:\.\d{3})*,\d{2})(?: --|$)",
            RegexOptions.CultureInvariant);

    /// <summary>
    /// O <c>VALOR RESTANTE</c> que <see cref="ObservacaoDoPagamento"/> grava, lido de volta do
    /// texto da observação; <see langword="null"/> quando o texto não o traz.
    /// </summary>
    public static decimal? RestanteDaObservacao(string desObsPagamento)
    {
        // A null note is treated as empty text and yields null.
        Match match = RestanteNoTexto.Match(desObsPagamento ?? "");
        return match.Success
            ? decimal.Parse(match.Groups[1].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
                                                   | NumberStyles.AllowThousands, PtBr)
            : null;
    }

    /// <summary>Uma linha do lote, como entra na recomposição.</summary>
    public sealed record LinhaDoLote(
        decimal ValTitulo,
        decimal ValAcrescimo,
        DateTime? DtaVencimento,
        DateTime DtaQuitacao,
        string DesObsPagamento);

    /// <summary>
    /// A recomposição de um lote: o valor de cada título, o total dos títulos, o restante
    /// aplicado e se houve recomposição.
    /// </summary>
    public sealed record LoteRecomposto(
        IReadOnlyList<decimal> ValorDoTitulo,
        decimal TotalTitulos,
        decimal? TotalRestante,
        bool Recomposto);

    /// <summary>
    /// Recompõe o lote a partir do <c>VALOR RESTANTE</c> de cada linha. Se alguma linha não traz
    /// o restante, ou o lote está vazio, devolve os valores dos títulos sem recompor.
    /// </summary>
    public static LoteRecomposto RecomporLote(IReadOnlyList<LinhaDoLote> linhas)
    {
        // A null list throws before any note is parsed.
        ArgumentNullException.ThrowIfNull(linhas);

        var restantePorLinha = linhas
            .Select(l => RestanteDaObservacao(l.DesObsPagamento))
            .ToList();

        // All() is true on an empty list, so the count check is what sends an empty batch down the
        // path without recomposition.
        bool temRestante = linhas.Count > 0 && restantePorLinha.All(r => r is not null);

        if (!temRestante)
            return new LoteRecomposto(
                linhas.Select(l => l.ValTitulo).ToList(),
                linhas.Sum(l => l.ValTitulo),
                null,
                false);

        // O total do lote recebe o maior dos restantes; a última linha recebe o seu próprio.
        decimal maiorRestante = Math.Max(0m, restantePorLinha.Max()!.Value);
        // Negative remainders are clamped to 0. The last line gets its own remainder only when the
        // largest remainder is positive. Example: remainders 30 and 10 add 10 to the last title
        // and 30 to the batch total.
        decimal restante = maiorRestante > 0m
            ? Math.Max(0m, restantePorLinha[^1]!.Value)
            : 0m;

        var valores = new List<decimal>();

        for (int i = 0; i < linhas.Count; i++)
        {
            var l = linhas[i];
            bool ultima = i == linhas.Count - 1;
            // O acréscimo sai das linhas quitadas depois do vencimento.
            bool antecipada = l.DtaVencimento is { } v && l.DtaQuitacao.Date > v.Date;
            valores.Add(l.ValTitulo
                + (ultima ? restante : 0m)
                - (antecipada ? l.ValAcrescimo : 0m));
        }

        // The total uses the largest remainder, not the last line's, so it can differ from the sum
        // of the per-title values.
        return new LoteRecomposto(
            valores,
            linhas.Sum(l => l.ValTitulo) + maiorRestante,
            maiorRestante,
            true);
    }
}
