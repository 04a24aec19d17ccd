namespace Pdv.Nucleo.Venda;

/// <summary>
/// O plano de explosão de um kit: os componentes viram itens da venda, e a quantidade de cada
/// componente é exatamente <c>QTD_ITEM × totalKit</c>.
/// </summary>
/// <param name="QtdKit">Quantas unidades do kit estão sendo lançadas.</param>
/// <param name="Linhas">Os componentes, em ordem de cadastro.</param>
/// <param name="Faltando">
/// Quantos componentes ficaram de fora, a partir do primeiro sem cadastro no PDV (ou com
/// quantidade zerada). Zero quando a explosão foi completa; é isso que torna
/// <see cref="Completo"/> falso.
/// </param>
public sealed record PlanoKit(decimal QtdKit, IReadOnlyList<LinhaKit> Linhas, int Faltando)
{
    /// <summary>Toda a composição cabe no caixa.</summary>
    public bool Completo => Faltando == 0;
}

/// <param name="Produto">O cadastro do componente no PDV.</param>
/// <param name="Quantidade">Já multiplicada pela quantidade do kit — <c>qtdItem × qtdKit</c>.</param>
/// <param name="PrecoUnitario">O preço de gravação do componente (ver <see cref="ExplosaoKit.PrecoDoComponente"/>).</param>
public sealed record LinhaKit(ProdutoParaVenda Produto, decimal Quantidade, decimal PrecoUnitario);

/// <summary>Cálculo da explosão de um kit.</summary>
public static class ExplosaoKit
{
    /// <summary>A quantidade do kit, truncada e com piso 1.</summary>
    public static decimal QuantidadeDoKit(decimal digitada)
    {
        // Fractions are dropped and zero or negative input becomes one kit, so 2.7 gives 2 and -1
        // gives 1.
        var qtd = Math.Truncate(digitada);
        return qtd <= 0 ? 1 : qtd;
    }

    /// <summary>O código a buscar para um componente: o EAN, e na falta dele o código interno.</summary>
    public static string CodigoDoComponente(ComponenteKit componente) =>
        componente is null ? throw new ArgumentNullException(nameof(componente))
        : componente.CodEan.Trim().Length > 0 ? componente.CodEan.Trim()
        : componente.CodInterno.Trim();

    /// <summary>
    /// O preço de gravação do componente: o preço de venda da composição, ou, se não houver, o
    /// preço-base do produto (<see cref="PrecificacaoItem"/>).
    /// </summary>
    public static decimal PrecoDoComponente(ComponenteKit componente, ProdutoParaVenda produto, DateTime hoje)
    {
        if (componente is null) throw new ArgumentNullException(nameof(componente));
        if (produto is null) throw new ArgumentNullException(nameof(produto));

        // A sale price of zero or below on the composition counts as absent and falls back to the
        // product's base price for the given date.
        return componente.ValVenda > 0 ? componente.ValVenda : PrecificacaoItem.PrecoBase(produto, hoje);
    }

    /// <summary>
    /// Monta o plano de explosão para <paramref name="quantidadeDigitada"/> unidades do kit.
    /// <paramref name="produtos"/> tem que corresponder, índice a índice, a
    /// <paramref name="componentes"/>. O <c>null</c> marca um componente sem cadastro, e daí em
    /// diante a explosão para.
    /// </summary>
    public static PlanoKit Montar(
        IReadOnlyList<ComponenteKit> componentes, IReadOnlyList<ProdutoParaVenda?> produtos, decimal quantidadeDigitada, DateTime hoje)
    {
        if (componentes is null) throw new ArgumentNullException(nameof(componentes));
        if (produtos is null) throw new ArgumentNullException(nameof(produtos));
        // The two lists are paired by index, so a count mismatch would attach the wrong product to
        // a component.
        if (produtos.Count != componentes.Count)
            throw new ArgumentException("Um cadastro (ou null) para cada componente.", nameof(produtos));

        var qtd = QuantidadeDoKit(quantidadeDigitada);
        var linhas = new List<LinhaKit>(componentes.Count);

        for (var i = 0; i < componentes.Count; i++)
        {
            var componente = componentes[i];
            var produto = produtos[i];
            // The per-kit component quantity times the kit quantity: QtdItem 3 with 2 kits gives
            // 6.
            var quantidade = componente.QtdItem * qtd;

            // Sem cadastro (ou com quantidade zerada, que dá no mesmo): para neste ponto.
            if (produto is null || quantidade <= 0)
                return new PlanoKit(qtd, linhas, componentes.Count - i);

            linhas.Add(new LinhaKit(produto, quantidade, PrecoDoComponente(componente, produto, hoje)));
        }

        // Only reached when every component had a product and a positive quantity.
        return new PlanoKit(qtd, linhas, 0);
    }
}
