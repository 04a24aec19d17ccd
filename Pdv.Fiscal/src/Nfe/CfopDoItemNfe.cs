namespace Pdv.Fiscal.Nfe;

/// <summary>O CFOP de um item: o que o operador digitou na tela, ou o da regra fiscal cadastrada.</summary>
internal sealed record CfopDoItemNfe(string NumCfop, string NumCfopRegra, bool Digitado, RecusaNfe? Recusa);

/// <summary>O CFOP de um item da venda.</summary>
internal static class CfopNfe
{
    /// <summary>
    /// O item com CFOP digitado usa o digitado; o resto segue a regra fiscal. A regra sem o CFOP
    /// da coluna, ou com um código que não existe no ERP, gera uma recusa.
    /// </summary>
    public static CfopDoItemNfe Calcular(
        ImpostoItemNfe regra,
        CondicoesNotaNfe nota,
        IReadOnlyDictionary<long, string> cfops,
        IReadOnlyDictionary<int, string> cfopPorItem,
        ItemVendaNfe item,
        int nItem)
    {
        // A blank typed entry counts as none typed.
        var digitado = Digitado(cfopPorItem, nItem);
        var dentro = nota.DentroDoEstado;
        var codigo = CodigoDaRegra(regra, dentro, nota.TpoInscricaoEstadual);
        var produto = RegraFiscalNfe.Produto(item);
        // An inscrição type of "9" selects the non-contribuinte column. Any other value, including
        // null, counts as contribuinte.
        var coluna = Coluna(dentro, nota.TpoInscricaoEstadual);

        // Even when the rule has no CFOP, the typed value is kept and the refusal travels with it.
        if (codigo is null)
        {
            return SemCfopDaRegra(digitado, new RecusaNfe("V06", $"{produto}: a regra fiscal \"{regra.Descricao.Trim()}\" não tem CFOP {coluna} cadastrado.", nItem, "CFOP"));
        }

        if (!cfops.TryGetValue(codigo.Value, out var texto) || string.IsNullOrWhiteSpace(texto))
        {
            return SemCfopDaRegra(digitado, new RecusaNfe("V06", $"{produto}: o CFOP {coluna} da regra fiscal \"{regra.Descricao.Trim()}\" (código {codigo.Value}) não foi encontrado no ERP.", nItem, "CFOP"));
        }

        var num = texto.Trim();
        // NumCfopRegra always holds the rule's CFOP, even when the typed one overrides it.
        return new CfopDoItemNfe(digitado ?? num, num, digitado is not null, null);
    }

    /// <summary>O da coluna do ERP: dentro do estado, fora do estado para contribuinte ou para não contribuinte.</summary>
    public static long? CodigoDaRegra(ImpostoItemNfe regra, bool dentroDoEstado, string? tpoInscricaoEstadual) => dentroDoEstado
        ? regra.CodCfopDentro
        : tpoInscricaoEstadual == "9" ? regra.CodCfopForaNaoContribuinte : regra.CodCfopForaContribuinte;

    private static string? Digitado(IReadOnlyDictionary<int, string> cfopPorItem, int nItem) =>
        cfopPorItem.TryGetValue(nItem, out var digitado) && !string.IsNullOrWhiteSpace(digitado) ? digitado.Trim() : null;

    /// <summary>O item sem CFOP da regra: fica com o digitado, se houver, e leva a recusa.</summary>
    private static CfopDoItemNfe SemCfopDaRegra(string? digitado, RecusaNfe recusa) =>
        new(digitado ?? "", "", digitado is not null, recusa);

    /// <summary>A coluna da regra fiscal no texto da recusa: dentro do estado, de fora do estado para contribuinte ou para não contribuinte.</summary>
    private static string Coluna(bool dentroDoEstado, string? tpoInscricaoEstadual) => dentroDoEstado
        ? "de dentro do estado"
        : tpoInscricaoEstadual == "9" ? "de fora do estado para não contribuinte" : "de fora do estado para contribuinte";
}
