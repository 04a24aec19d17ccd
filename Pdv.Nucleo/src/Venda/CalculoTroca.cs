namespace Pdv.Nucleo.Venda;

/// <summary>
/// Absolute amounts for the returned portion. These are not per-unit values.
/// </summary>
public readonly record struct AjustesDevolucaoParcial(
    decimal SubtotalBase,
    decimal ValDescontoVenda,
    decimal ValAcrescimoVenda);

/// <summary>
/// Matemática pura das trocas/devoluções/reimpressões a partir de uma venda
/// existente. A consulta das linhas no banco fica em outra camada; daqui só
/// saem as contas, testáveis sem banco. O desconto/acréscimo geral do cupom se
/// RATEIA entre os itens, para que a soma dos itens bata com o total do cupom.
/// </summary>
public static class CalculoTroca
{
    /// <summary>
    /// Valor unitário bruto de uma linha da venda de origem. Se o valor unitário
    /// gravado for zero, o bruto unitário se deriva de Subtotal / Quantidade mais
    /// o desconto unitário (nunca negativo). Sem subtotal ou quantidade, zero.
    /// </summary>
    public static decimal ValorUnitarioBrutoDaVendaOrigem(
        decimal valorUnitario,
        decimal subtotal,
        decimal quantidade,
        decimal descontoUnitario)
    {
        // A recorded unit price wins. The derivation only runs when the stored price is zero or
        // negative.
        if (valorUnitario > 0m) return valorUnitario;
        if (subtotal <= 0m || quantidade <= 0m) return 0m;
        // Example: subtotal 18.00 with qtd 2 and desconto unitário 1.00 gives 10.00. A negative
        // unit discount is ignored rather than lowering the gross.
        return subtotal / quantidade + Math.Max(0m, descontoUnitario);
    }

    /// <summary>
    /// Ajustes PROPORCIONAIS de uma devolução/troca PARCIAL: o fator é aplicado
    /// ao bruto e ao Desconto/Acréscimo GERAL da origem.
    /// <para>
    /// Depois do arredondamento ABNT, o cupom da devolução tem de somar EXATAMENTE
    /// <paramref name="valorLiquido"/>: se faltar, o desconto cede primeiro e o
    /// resto vira acréscimo; se sobrar, o acréscimo cede primeiro e o resto vira
    /// desconto.
    /// </para>
    /// </summary>
    public static AjustesDevolucaoParcial RatearAjustesDaDevolucao(
        decimal subtotalBaseOriginal,
        decimal descontoVendaOriginal,
        decimal acrescimoVendaOriginal,
        decimal fator,
        decimal valorLiquido)
    {
        if (subtotalBaseOriginal <= 0m) throw new ArgumentOutOfRangeException(nameof(subtotalBaseOriginal));
        if (descontoVendaOriginal < 0m) throw new ArgumentOutOfRangeException(nameof(descontoVendaOriginal));
        if (acrescimoVendaOriginal < 0m) throw new ArgumentOutOfRangeException(nameof(acrescimoVendaOriginal));
        // fator is the returned share of the original line, so it must be in (0, 1]. A value of 1
        // gives the whole line.
        if (fator <= 0m || fator > 1m) throw new ArgumentOutOfRangeException(nameof(fator));
        if (valorLiquido <= 0m) throw new ArgumentOutOfRangeException(nameof(valorLiquido));

        // Each part is rounded separately, so the identity can miss by a few cents. The adjustment
        // below exists to close that gap.
        decimal subtotalBase = RoundAbnt.Arredondar(subtotalBaseOriginal * fator, 2);
        decimal descontoVenda = RoundAbnt.Arredondar(descontoVendaOriginal * fator, 2);
        decimal acrescimoVenda = RoundAbnt.Arredondar(acrescimoVendaOriginal * fator, 2);

        // A identidade do cupom: total = bruto − desconto + acréscimo. Ela nem sempre
        // fecha uma vez arredondada cada parcela; a diferença é absorvida pelo desconto
        // e pelo acréscimo.
        decimal valorRecalculado = RoundAbnt.Arredondar(subtotalBase - descontoVenda + acrescimoVenda, 2);
        decimal diferenca = RoundAbnt.Arredondar(valorLiquido - valorRecalculado, 2);
        if (diferenca > 0m)
        {
            // A shortfall is taken from the discount first, and only the part the discount cannot
            // cover turns into surcharge. Because of this order neither field ever goes negative.
            decimal abate = Math.Min(descontoVenda, diferenca);
            descontoVenda -= abate;
            acrescimoVenda += diferenca - abate;
        }
        else if (diferenca < 0m)
        {
            // An excess is taken from the surcharge first, and whatever is left is added to the
            // discount. The result still satisfies bruto − desconto + acréscimo = valorLiquido
            // exactly.
            decimal grao = -diferenca;
            decimal abate = Math.Min(acrescimoVenda, grao);
            acrescimoVenda -= abate;
            descontoVenda += grao - abate;
        }

        return new AjustesDevolucaoParcial(subtotalBase, descontoVenda, acrescimoVenda);
    }

    /// <summary>
    /// Líquido de uma linha da venda de origem. Parte do Subtotal quando ele foi
    /// gravado; senão deriva-se Qtd × (valor unitário − desconto unitário). Em
    /// seguida tira o desconto da venda e soma o acréscimo da venda.
    /// </summary>
    public static decimal SubtotalLiquidoDaVendaOrigem(
        decimal subtotal, decimal quantidade, decimal valorUnitario,
        decimal descontoUnitario, decimal descontoVenda, decimal acrescimoVenda)
        => RoundAbnt.Arredondar(
            (subtotal > 0m ? subtotal : (valorUnitario - descontoUnitario) * quantidade)
            - descontoVenda + acrescimoVenda,
            2);
}
