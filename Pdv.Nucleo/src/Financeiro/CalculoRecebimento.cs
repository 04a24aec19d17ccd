namespace Pdv.Nucleo.Financeiro;

/// <summary>
/// Funções puras de cálculo do recebimento de títulos — sem I/O, sem banco.
/// </summary>
public static class CalculoRecebimento
{
    /// <summary>
    /// Encargos financeiros (juros e multa) na baixa de um título.
    /// Diferente de <see cref="Acrescimo"/>, que é o valor por atraso exibido na tela.
    /// </summary>
    public static decimal EncargosFinanceiroNovo(
        decimal valParcela,
        decimal valRestante,
        decimal valJurosJaCobrado,
        DateTime? dtaVencimento,
        DateTime? dtaUltimoPagamento,
        DateTime dtaPagamento,
        decimal jurosMensal,
        decimal multa)
    {
        // Paying on or before the due date, or having no due date, carries no charge.
        if (dtaVencimento is not { } vencimento
            || (dtaPagamento.Date - vencimento.Date).Days <= 0)
            return 0m;

        // Charges accrue on the smaller of installment and remaining amount, so a partly paid
        // installment is charged only on what is left.
        decimal valBase = valRestante < valParcela ? valRestante : valParcela;
        if (valBase <= 0)
            return 0m;

        // Pagamento parcial com juros já cobrado: a contagem de dias volta a partir do
        // último pagamento (se tiver), nunca antes do vencimento.
        var temJurosCobrado = valJurosJaCobrado > 0;
        var inicioContagem = vencimento.Date;
        if (temJurosCobrado && dtaUltimoPagamento is { } ultimoPagamento
            && ultimoPagamento > vencimento)
            inicioContagem = ultimoPagamento.Date;

        decimal valJuros = 0m;
        int diasCorridos = (dtaPagamento.Date - inicioContagem).Days;
        // Monthly rate over 30 days, rounded at each step. Example: base 100, 3% a month, 10 days:
        // 3 / 30 = 0.1 per day, times 10 = 1.00.
        if (diasCorridos > 0 && jurosMensal > 0)
            valJuros = Math.Round(
                Math.Round(
                    Math.Round(valBase * jurosMensal / 100m, 10, MidpointRounding.AwayFromZero) / 30m,
                    10, MidpointRounding.AwayFromZero) * diasCorridos,
                2, MidpointRounding.AwayFromZero);

        // The fine is applied only once. After interest has been charged on an earlier payment, it
        // is not added again.
        decimal valMulta = 0m;
        if (!temJurosCobrado && multa > 0)
            valMulta = Math.Round(multa, 2, MidpointRounding.AwayFromZero);

        return valJuros + valMulta;
    }

    /// <summary>
    /// Acréscimo por atraso, com juro diário sobre um divisor de 30 dias.
    /// Zero se não há atraso ou se não há juros nem multa.
    /// </summary>
    public static decimal Acrescimo(decimal valParcela, int diasAtraso, decimal jurosMensal, decimal multa)
    {
        // Example: installment 100, fine 2, 3% a month, 10 days: 102 × 1% + 2 = 3.02. The fine is
        // added to the base before interest.
        if (diasAtraso <= 0 || (jurosMensal <= 0 && multa <= 0))
            return 0m;

        var juroDiarioPercentual = jurosMensal / 30m;
        return Math.Round(
            (valParcela + multa) * (juroDiarioPercentual * diasAtraso) / 100m + multa,
            2, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Saldo a pagar de um título na tela: restante + acréscimo − desconto.
    /// </summary>
    public static decimal Saldo(decimal valRestante, decimal acrescimo, decimal desconto)
        => Math.Round(valRestante + acrescimo - desconto, 2, MidpointRounding.ToEven);

    /// <summary>
    /// Título selecionado para rateio, com o saldo a pagar.
    /// </summary>
    public sealed record TituloParaRateio(long IdTituloItem, decimal Saldo);

    public sealed record ParteRateada(long IdTituloItem, decimal ValRecebido, bool Parcial);

    /// <summary>
    /// Pays titles in the given order, each in full while the total allows. Example: balances 50
    /// and 80 with 100 paid give 50 in full and 50 partial. A total of zero or less returns an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<ParteRateada> Ratear(IEnumerable<TituloParaRateio> selecionados, decimal totalPago)
    {
        var partes = new List<ParteRateada>();
        decimal acumulado = 0m;

        foreach (var titulo in selecionados)
        {
            // Once the payment is used up, the remaining titles get no entry at all.
            if (acumulado >= totalPago)
                break;

            if (acumulado + titulo.Saldo <= totalPago)
            {
                partes.Add(new ParteRateada(titulo.IdTituloItem, titulo.Saldo, false));
                acumulado += titulo.Saldo;
            }
            else
            {
                // At most one partial entry is created, and it takes exactly what is left of the
                // total.
                partes.Add(new ParteRateada(titulo.IdTituloItem, totalPago - acumulado, true));
                acumulado = totalPago;
            }
        }
        return partes;
    }
}
