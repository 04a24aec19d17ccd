using System;
using Pdv.Nucleo;

namespace Pdv.Nucleo.Venda;

// Precificação do item no caixa: promoção em vigor, a base do desconto (volta a tabela se a
// promoção venceu), o menor preço permitido para desconto e a aplicação da etiqueta de
// balança sobre o preço vigente.
public static class PrecificacaoItem
{
    // Promoção em vigor hoje.
    public static bool PromocaoVigente(ProdutoParaVenda p, DateTime hoje) =>
        p.ValVendaPromocao > 0m
        && (p.InicioPromocao ?? DateTime.MinValue).Date <= hoje.Date
        && (p.FimPromocao ?? DateTime.MinValue).Date >= hoje.Date;

    // Preço vigente e a base do desconto: valor da promoção se ela está em vigor, senão a tabela.
    public static decimal PrecoBase(ProdutoParaVenda p, DateTime hoje) =>
        PromocaoVigente(p, hoje) ? p.ValVendaPromocao : p.ValVenda;

    // Menor preço permitido para desconto atual: se há promoção em vigor começa dela, depois
    // testa os preços de venda (tabela e segundo), com duas casas.
    public static decimal MenorPrecoPermitido(ProdutoParaVenda p, DateTime hoje)
    {
        decimal menor = 0m;
        if (PromocaoVigente(p, hoje))
            menor = RoundAbnt.Arredondar(p.ValVendaPromocao, 2);

        // Zero prices are skipped, so the result is 0 only when none is positive. With promotion
        // 9.90, table 10.00 and second price 8.50, the result is 8.50.
        foreach (decimal pv in (decimal[])[p.ValVenda, p.ValVendaDois])
        {
            decimal cand = RoundAbnt.Arredondar(pv, 2);
            if (cand > 0m && (menor == 0m || cand < menor))
                menor = cand;
        }

        return menor;
    }

    // Etiqueta de balanca sobre o preco vigente.
    //
    // Etiqueta com TOTAL e sem peso: Qtd = Total / Preco (3 casas). Nas empresas 1676 e 32151,
    // produto nao pesado, o TOTAL da etiqueta vira a quantidade (Total * 1000), fora da formula.
    //
    // Demais etiquetas: produto pesado usa o PESO (3 casas); nao pesado usa Peso * 1000.
    public static ValoresDaEtiqueta AplicarEtiqueta(
        EtiquetaDesmembrada etiqueta,
        ProdutoParaVenda p,
        DateTime hoje,
        long codEmpresa)
    {
        decimal precoBase = PrecoBase(p, hoje);

        // This branch is taken only with a total and a zero weight. For a total of 15.00 at a
        // price of 10.00, the quantity is 1.500.
        if (p.ValVenda > 0m && etiqueta.Total > 0m && etiqueta.Peso == 0m)
        {
            if (codEmpresa is 1676L or 32151L
                && !p.EhPesado)
            {
                // The total goes straight into the quantity, so 2.5 becomes 2500 while the price
                // stays the current one.
                return new ValoresDaEtiqueta(etiqueta.Total * 1000m, precoBase, etiqueta.Total,
                    QtdForaDaFormula: true);
            }

            return new ValoresDaEtiqueta(RoundAbnt.Arredondar(etiqueta.Total / precoBase, 3), precoBase,
                etiqueta.Total);
        }

        // For a product that is not weighed, a weight of 0.350 becomes a quantity of 350.
        decimal frente = p.EhPesado ? RoundAbnt.Arredondar(etiqueta.Peso, 3) : etiqueta.Peso * 1000m;
        // The label total is kept only when it is positive; otherwise the fixed total is null.
        return new ValoresDaEtiqueta(frente, precoBase, etiqueta.Total > 0m ? etiqueta.Total : null);
    }

    // Total liquido de um item contra o preco vigente:
    //   total_item := Round(qtd * (Preco - Round(Preco * Perc / 100, 2)), 2)
    // No desconto em valor, o desconto unitario e o proprio valor informado.
    public static decimal TotalDoItem(decimal qtd, decimal valUnitario, decimal desconto,
        TipoDesconto tipo)
    {
        // A percentage discount is rounded per unit before multiplying. At price 10 with 15% the
        // unit discount is 1.50, and 3 units give 25.50. A value discount is also taken per unit,
        // not per line.
        decimal descontoUnitario = tipo == TipoDesconto.Percentual
            ? RoundAbnt.Arredondar(valUnitario * desconto / 100m, 2)
            : desconto;

        return RoundAbnt.Arredondar(qtd * (valUnitario - descontoUnitario), 2);
    }
}
