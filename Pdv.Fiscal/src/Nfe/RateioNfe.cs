/*
 * Splits a sale's surcharge, freight, insurance and discount into per-item amounts for the NF-e.
 * Ratear chains four steps, and each returns fresh item copies with only its own field set through
 * `with`. Surcharge and discount are proportional: the decimal ABNT-rounding path runs first, and
 * when it returns null the double truncation path takes over. Freight and insurance are equal
 * shares, and each path then moves the rounding remainder onto one item.
 */
using Pdv.Nucleo.Venda;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Rateio de acrescimo, frete, seguro e desconto entre os itens da NF-e.
/// </summary>
internal static class RateioNfe
{
    /// <summary>
    /// The steps run in the order surcharge, freight, insurance, discount. totalProduto reaches
    /// only the proportional steps and is used only by their fallback.
    /// </summary>
    public static ItemNfeCalculado[] Ratear(IReadOnlyList<ItemNfeCalculado> itens, double totalProduto, double acrescimo, double frete, double seguro, double desconto) =>
        Desconto(Seguro(Frete(Acrescimo(itens, totalProduto, acrescimo), frete), seguro), totalProduto, desconto);

    /// <summary>Acrescimo proporcional ao subtotal; na falta do calculo do PDV, pelo do ERP sobre o subtotal sem IPI.</summary>
    public static ItemNfeCalculado[] Acrescimo(IReadOnlyList<ItemNfeCalculado> itens, double totalProduto, double valor)
    {
        var subtotais = itens.Select(i => i.Subtotal).ToArray();
        // The fallback weighs each item by its subtotal minus IPI, while the decimal path weighs
        // by the full subtotal.
        var partes = ProporcionalDoPdv(subtotais, valor)
            ?? ProporcionalDoErp([.. itens.Select(i => i.Subtotal - i.ValIpi)], totalProduto, valor);
        return itens.Select((item, n) => item with { ValAcrescimo = partes[n] }).ToArray();
    }

    /// <summary>Desconto proporcional ao subtotal.</summary>
    public static ItemNfeCalculado[] Desconto(IReadOnlyList<ItemNfeCalculado> itens, double totalProduto, double valor)
    {
        var subtotais = itens.Select(i => i.Subtotal).ToArray();
        var partes = ProporcionalDoPdv(subtotais, valor) ?? ProporcionalDoErp(subtotais, totalProduto, valor);
        return itens.Select((item, n) => item with { ValDesconto = partes[n] }).ToArray();
    }

    /// <summary>Frete dividido em partes iguais.</summary>
    public static ItemNfeCalculado[] Frete(IReadOnlyList<ItemNfeCalculado> itens, double valor)
    {
        var partes = Igual(itens.Count, valor);
        return itens.Select((item, n) => item with { ValFrete = partes[n] }).ToArray();
    }

    /// <summary>Seguro dividido em partes iguais.</summary>
    public static ItemNfeCalculado[] Seguro(IReadOnlyList<ItemNfeCalculado> itens, double valor)
    {
        var partes = Igual(itens.Count, valor);
        return itens.Select((item, n) => item with { ValSeguro = partes[n] }).ToArray();
    }

    /// <summary>
    /// Rateio proporcional em decimal, com arredondamento ABNT. Devolve null quando algum valor
    /// nao cabe no calculo.
    /// </summary>
    internal static double[]? ProporcionalDoPdv(IReadOnlyList<double> subtotais, double valor)
    {
        // A zero, negative or NaN value, or an empty list, yields all zeros without any decimal
        // work.
        if (!(valor > 0) || subtotais.Count == 0)
            return new double[subtotais.Count];
        // Infinite, NaN or magnitudes of 1e13 and above return null so the caller falls back; an
        // overflow caught below has the same result.
        if (!Cabe(valor) || subtotais.Any(s => !Cabe(s)))
            return null;
        try
        {
            var decimais = subtotais.Select(s => ArredondamentoErp.ParaDecimal(s)).ToArray();
            var total = RoundAbnt.Arredondar(ArredondamentoErp.ParaDecimal(valor), 2);
            return PartesDoPdv(decimais, total).Select(p => ArredondamentoErp.ParaDouble(p)).ToArray();
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private static decimal[] PartesDoPdv(decimal[] subtotais, decimal valor)
    {
        var partes = new decimal[subtotais.Length];
        var soma = subtotais.Sum();
        if (soma > 0m)
        {
            // percentual is the value as a percentage of the subtotal sum. For example, three
            // subtotals of 10 sharing 10.00 give 33.33...%, so each part rounds to 3.33.
            var percentual = valor / soma * 100m;
            for (var i = 0; i < partes.Length; i++)
                partes[i] = RoundAbnt.Arredondar(subtotais[i] * percentual / 100m, 2);
        }

        // Continuing the example, the parts sum to 9.99, and the 0.01 left over goes to the last
        // item with a positive subtotal, giving 3.33, 3.33, 3.34. When no subtotal is positive,
        // every part stays zero and the whole value lands on the last item.
        var ultimo = UltimoComValor(subtotais);
        partes[ultimo] += valor - partes.Sum();
        // If the correction left that part negative, it is zeroed and the excess is taken from the
        // parts walking backwards, each giving at most what it holds.
        var excesso = -partes[ultimo];
        if (excesso > 0m)
        {
            partes[ultimo] = 0m;
            for (var i = partes.Length - 1; i >= 0 && excesso > 0m; i--)
            {
                var abatido = Math.Min(partes[i], excesso);
                if (abatido <= 0m)
                    continue;
                partes[i] -= abatido;
                excesso -= abatido;
            }
        }
        return partes;
    }

    private static int UltimoComValor(decimal[] subtotais)
    {
        for (var i = subtotais.Length - 1; i >= 0; i--)
        {
            if (subtotais[i] > 0m)
                return i;
        }
        return subtotais.Length - 1;
    }

    private static bool Cabe(double valor) => double.IsFinite(valor) && Math.Abs(valor) < 1e13;

    /// <summary>Rateio proporcional com truncamento em duas casas; a sobra vai ao primeiro item.</summary>
    internal static double[] ProporcionalDoErp(IReadOnlyList<double> bases, double totalProduto, double valor)
    {
        var partes = new double[bases.Count];
        if (!(valor > 0) || partes.Length == 0)
            return partes;

        var restante = valor;
        for (var i = 0; i < partes.Length; i++)
        {
            // Each share is the base times valor/totalProduto, truncated to two places. Only
            // positive shares are subtracted from restante, which is truncated again after each
            // subtraction.
            var parte = ArredondamentoErp.Trunc(2, bases[i] * (valor / totalProduto) * 100d / 100d);
            if (parte > 0)
            {
                partes[i] = parte;
                restante = ArredondamentoErp.Trunc(2, restante - parte);
            }
            else
            {
                partes[i] = 0;
            }
        }

        // A positive leftover goes to the first item. Otherwise the negated overshoot is taken
        // whole from the first item large enough to absorb it, which subtracts nothing when
        // restante is exactly zero.
        if (restante > 0)
        {
            partes[0] += restante;
        }
        else
        {
            restante *= -1;
            for (var i = 0; i < partes.Length; i++)
            {
                if (partes[i] >= restante)
                {
                    partes[i] -= restante;
                    break;
                }
            }
        }
        return partes;
    }

    /// <summary>Divisao em partes iguais truncadas em duas casas; a sobra vai ao primeiro item.</summary>
    internal static double[] Igual(int quantidade, double valor)
    {
        var partes = new double[quantidade];
        if (quantidade == 0 || !(valor > 0))
            return partes;

        var restante = valor;
        // When the equal share truncates to zero, for example 0.02 over three items, every item
        // gets 0 and the whole 0.02 falls to the first item.
        var parte = ArredondamentoErp.Trunc(2, valor / quantidade);
        for (var i = 0; i < partes.Length; i++)
        {
            if (parte > 0)
            {
                partes[i] = parte;
                restante = ArredondamentoErp.Trunc(2, restante - parte);
            }
            else
            {
                partes[i] = 0;
            }
        }

        if (restante > 0)
        {
            partes[0] += restante;
        }
        else if (restante < 0)
        {
            var excesso = Math.Abs(restante);
            for (var i = 0; i < partes.Length; i++)
            {
                if (partes[i] >= excesso)
                {
                    partes[i] -= excesso;
                    break;
                }
            }
        }
        return partes;
    }
}
