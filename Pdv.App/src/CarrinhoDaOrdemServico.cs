using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>
/// Os itens de uma ordem de serviço viram as linhas da venda no faturamento. Cada item precisa de cadastro
/// ativo no local. O carrinho sai pronto daqui: <see cref="ItemVenda.Registrar"/> monta cada item e depois
/// passam por cima os descontos, os acréscimos e o total que a ordem já tinha distribuído entre os itens.
/// </summary>
public static class CarrinhoDaOrdemServico
{
    /// <summary>
    /// Devolve a mensagem com os itens sem cadastro ativo no local ("Código - Nome"), ou null quando todos
    /// têm cadastro.
    /// </summary>
    public static string? ItensSemCadastro(
        IReadOnlyList<Pdv.Nucleo.Venda.ItemOrdemServico> itens,
        IReadOnlyDictionary<long, ProdutoParaVenda> cadastros)
    {
        ArgumentNullException.ThrowIfNull(itens);
        ArgumentNullException.ThrowIfNull(cadastros);
        // An item counts as missing when its CodPlu has no entry in the map. Duplicates that share
        // code and name are listed only once.
        var faltantes = itens.Where(i => !cadastros.ContainsKey(i.CodPlu))
            .Select(i => i.CodInterno.Trim() + " - " + i.Descricao.Trim())
            .Distinct().ToList();
        if (faltantes.Count > 0)
        {
            return "Os itens " + string.Join(", ", faltantes) +
                   " não têm cadastro ativo; atualize a carga antes de faturar.";
        }
        return null;
    }

    /// <summary>
    /// Monta o carrinho da ordem: <see cref="ItensSemCadastro"/> aplicado, um <see cref="ItemVenda"/> por item
    /// e os descontos, acréscimos e total de cada item da ordem passados por cima.
    /// </summary>
    public static CarrinhoVenda Montar(
        IReadOnlyList<Pdv.Nucleo.Venda.ItemOrdemServico> itens,
        IReadOnlyDictionary<long, ProdutoParaVenda> cadastros,
        IReadOnlyDictionary<long, FiscalDoItem> fiscais)
    {
        ArgumentNullException.ThrowIfNull(fiscais);
        // The check runs before anything is built, so one missing item throws with the full list
        // and no partial cart is ever returned.
        var faltante = ItensSemCadastro(itens, cadastros);
        if (faltante != null)
        {
            throw new InvalidOperationException(faltante);
        }

        var carrinho = new CarrinhoVenda();
        foreach (var item in itens)
        {
            // The indexer cannot fail here, because the check above already guaranteed every
            // CodPlu is in the map.
            var cadastro = cadastros[item.CodPlu];
            var descricao = item.Descricao.Trim();
            // The order's own text is kept only when it is non-empty and differs from the
            // registered name. An empty or identical description leaves null, so the product's
            // name is used.
            string? personalizada = descricao.Length > 0 && !descricao.Equals(cadastro.Descricao.Trim(), StringComparison.Ordinal)
                ? descricao
                : null;
            // The discount type is Valor because the per-unit discount comes from the order as an amount.
            // Items with no fiscal record fall back to FiscalDoItem.Vazio rather than failing.
            var venda = ItemVenda.Registrar(
                carrinho.ProximaSeq,
                cadastro,
                item.Qtd,
                item.ValUnitarioBruto,
                item.DescontoItemPorUnidade,
                TipoDesconto.Valor,
                item.ValLiquidoItem,
                PrecificacaoItem.PromocaoVigente(cadastro, DateTime.Now),
                fiscais.TryGetValue(item.CodPlu, out var fiscal) ? fiscal : FiscalDoItem.Vazio,
                descricaoAdicional: personalizada,
                null,
                OrigemDoEan.OrdemServico);
            // A OS já distribuiu esses valores entre os itens na própria ordem:
            // a venda herda os mesmos centavos, sem segunda aproximação.
            venda.ValDescontoVenda = item.ValDescontoRateio;
            venda.ValAcrescimoVenda = item.ValAcrescimoRateio;
            venda.ValTotalItem = item.Total;
            // The totals are overwritten after Registrar and before Adicionar, so any figure the
            // cart derives on adding sees the order's values.
            carrinho.Adicionar(venda);
        }

        return carrinho;
    }
}
