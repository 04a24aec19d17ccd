using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>Quantos itens a troca de tabela mudou, quantos não têm preço nela e quantos o desconto impediu.</summary>
public sealed record TrocaTabelaPreco(int Trocados, int SemPreco, int Mantidos);

/// <summary>
/// Regras dos itens em tela dos documentos (orçamento, pré-venda, consignado, OS): preço por
/// quantidade, rateio do desconto/acréscimo geral e troca da tabela de preço.
/// </summary>
public static class ItensDocumentoTela
{
    /// <summary>
    /// A faixa atingida pela quantidade somada da família (o PLU e os irmãos do mesmo pai) vira o
    /// desconto por unidade dos itens dela. Desconto digitado e preço fixo ficam como estão.
    /// </summary>
    public static void AplicarPrecoPorQuantidade(IReadOnlyList<ItemOrcamentoTela> itens, long codPlu, long codPai,
        IReadOnlyList<FaixaPrecoQtd> faixas)
    {
        var familia = itens.Where(i => i.Produto.CodPlu == codPlu || (codPai > 0 && i.Produto.CodPai == codPai)).ToList();
        var qtd = familia.Sum(i => i.Quantidade);
        var faixa = faixas.Where(f => f.QtdMinima <= qtd).MaxBy(f => f.QtdMinima);
        foreach (var item in familia.Where(i => !i.PrecoFixo && (i.DescontoItem == 0 || i.DescontoPorQuantidade)))
        {
            var bruto = item.ValUnitarioBruto;
            item.DescontoItem = faixa is not null && bruto > faixa.ValPreco ? RoundAbnt.Arredondar(bruto - faixa.ValPreco, 2) : 0m;
            item.DescontoPorQuantidade = item.DescontoItem > 0;
            item.RestaurarTextos();
        }
    }

    /// <summary>Zera o desconto e o acréscimo geral rateados nos itens.</summary>
    public static void DesfazerDescontoAcrescimoGeral(IEnumerable<ItemOrcamentoTela> itens)
    {
        foreach (var item in itens)
        {
            item.DescontoVenda = 0m;
            item.AcrescimoVenda = 0m;
        }
    }

    /// <summary>Rateia os valores gerais por todos os itens, proporcional ao subtotal de cada um.</summary>
    public static void RatearDescontoAcrescimoGeral(IReadOnlyList<ItemOrcamentoTela> itens, decimal valDesconto,
        decimal valAcrescimo) => RatearDescontoAcrescimoNoSubconjunto(itens, _ => true, valDesconto, valAcrescimo);

    /// <summary>
    /// Rateia os valores gerais só pelos itens que <paramref name="recebe"/> escolhe, proporcional ao
    /// subtotal; o último deles absorve a sobra do arredondamento. Os demais ficam sem rateio.
    /// </summary>
    public static void RatearDescontoAcrescimoNoSubconjunto(IReadOnlyList<ItemOrcamentoTela> itens,
        Func<ItemOrcamentoTela, bool> recebe, decimal valDesconto, decimal valAcrescimo)
    {
        DesfazerDescontoAcrescimoGeral(itens);
        var alvo = itens.Where(recebe).ToList();
        var baseRateio = alvo.Sum(i => i.Subtotal);
        if (alvo.Count == 0 || baseRateio <= 0) return;
        valDesconto = RoundAbnt.Arredondar(valDesconto, 2);
        valAcrescimo = RoundAbnt.Arredondar(valAcrescimo, 2);
        foreach (var item in alvo)
        {
            item.DescontoVenda = RoundAbnt.Arredondar(item.Subtotal * valDesconto / baseRateio, 2);
            item.AcrescimoVenda = RoundAbnt.Arredondar(item.Subtotal * valAcrescimo / baseRateio, 2);
        }
        alvo[^1].DescontoVenda += valDesconto - alvo.Sum(i => i.DescontoVenda);
        alvo[^1].AcrescimoVenda += valAcrescimo - alvo.Sum(i => i.AcrescimoVenda);
    }

    /// <summary>
    /// Cada item passa ao bruto da tabela escolhida (2 = preço 2, qualquer outra = preço 1). Sem preço
    /// na tabela, ou se o desconto do item passaria do preço novo, o item fica como está.
    /// </summary>
    public static TrocaTabelaPreco TrocarTabelaPreco(IReadOnlyList<ItemOrcamentoTela> itens, int tabela)
    {
        int trocados = 0, semPreco = 0, mantidos = 0;
        foreach (var item in itens.Where(i => !i.PrecoFixo))
        {
            var novo = TabelaPreco.Bruto(item.Produto.ValVenda, item.Produto.ValVendaDois, tabela);
            if (novo <= 0) { semPreco++; continue; }
            var antigo = item.ValUnitarioBruto;
            item.ValUnitarioBruto = novo;
            if (item.Total <= 0) { item.ValUnitarioBruto = antigo; mantidos++; }
            else if (novo != antigo) trocados++;
            item.RestaurarTextos();
        }
        return new TrocaTabelaPreco(trocados, semPreco, mantidos);
    }

    /// <summary>O aviso da troca de tabela: vazio quando todos os itens puderam trocar.</summary>
    public static string AvisoTabelaPreco(int tabela, TrocaTabelaPreco r)
    {
        var avisos = new List<string>(2);
        if (r.SemPreco > 0) avisos.Add($"{r.SemPreco} item(ns) sem preço na tabela {(tabela == 2 ? 2 : 1)} mantiveram o preço atual.");
        if (r.Mantidos > 0) avisos.Add($"{r.Mantidos} item(ns) mantiveram o preço atual: o desconto passaria do preço novo.");
        return string.Join("\n", avisos);
    }

    /// <summary>Volta cada item ao bruto com que entrou na tela.</summary>
    public static void DesfazerTabelaPreco(IEnumerable<ItemOrcamentoTela> itens)
    {
        foreach (var item in itens.Where(i => !i.PrecoFixo && i.ValUnitarioBruto != i.BrutoDeAbertura))
        {
            item.ValUnitarioBruto = item.BrutoDeAbertura;
            item.RestaurarTextos();
        }
    }

    /// <summary>O produto montado com os dados gravados no item, quando o cadastro local não o tem mais.</summary>
    public static ProdutoParaVenda ProdutoDoItem(ItemOrcamento i) => new(i.CodPlu, 0, i.CodInterno, i.CodEan,
        i.Descricao, i.Unidade, i.ValUnitarioBruto, 0m, 0m, null, null, i.ValCusto, false, false,
        i.FlgDescricaoAdicional, "", i.CodImposto, i.CodNcm, i.Ncm ?? "", i.CodCest, i.Cest ?? "", false, 0,
        "", "", i.Marca ?? "");
}
