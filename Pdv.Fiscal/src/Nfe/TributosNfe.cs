using System.Globalization;

namespace Pdv.Fiscal.Nfe;

/// <summary>Regras de IPI, PIS, COFINS e IBS/CBS de um item.</summary>
internal static class TributosNfe
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>IPI do item: CST, alíquota e flag de frete na base vêm da regra; o valor é recalculado.</summary>
    public static ItemNfeCalculado AlimentarIpi(ItemNfeCalculado item, ImpostoItemNfe regra)
    {
        // Two steps are needed because ValorIpi reads the new rate and freight flag, which must be
        // set on the record first.
        ItemNfeCalculado comIpi = item with
        {
            CodIpiSituacaoTributaria = regra.CodIpiSituacaoTributaria,
            AliqIpi = regra.AliqIpi,
            FlgFreteNaBaseIpi = regra.FlgFreteNaBaseIpi,
            GrupoIpi = GrupoIpi(regra.CodIpiSituacaoTributaria)
        };
        // The IPI value is always recomputed from the rule and never taken from the incoming item.
        return comIpi with { ValIpi = ValorIpi(comIpi) };
    }

    /// <summary>Recalcula o IPI do item, com a flag de frete na base da regra, quando houver regra.</summary>
    public static ItemNfeCalculado RecalcularIpi(ItemNfeCalculado item, ImpostoItemNfe? regra)
    {
        // With no rule, the existing freight flag is kept and only the value is recomputed.
        ItemNfeCalculado comIpi = regra is null ? item : item with { FlgFreteNaBaseIpi = regra.FlgFreteNaBaseIpi };
        return comIpi with { ValIpi = ValorIpi(comIpi) };
    }

    private static double ValorIpi(ItemNfeCalculado item)
    {
        double baseIpi = item.FlgFreteNaBaseIpi ? item.ValFrete : 0;
        // IPI base is subtotal, plus freight only when the flag is set, plus surcharge, minus
        // discount. For example, 100 + 0 + 5 - 10 = 95, and at 10% the IPI is 9.50, truncated.
        double vbc = item.Subtotal + baseIpi + item.ValAcrescimo - item.ValDesconto;
        return ArredondamentoErp.Trunc(2, item.AliqIpi * vbc / 100);
    }

    /// <summary>Grupo do IPI: CST 00, 49, 50 e 99 são tributados (IPITrib); 01-05 e 51-55 não tributados (IPINT); o resto não existe no leiaute.</summary>
    public static string GrupoIpi(long cst) => cst switch
    {
        0 or 49 or 50 or 99 => "IPITrib",
        >= 1 and <= 5 or >= 51 and <= 55 => "IPINT",
        _ => ""
    };

    /// <summary>PIS e COFINS do item, conforme a regra fiscal; CST 08 fica zerado.</summary>
    public static ItemNfeCalculado AlimentarPisCofins(ItemNfeCalculado item, ImpostoItemNfe regra)
    {
        // A single truncated base serves both PIS and COFINS; CST 08 then clears base, rate and
        // value on its own side only.
        double baseCalculo = ArredondamentoErp.Trunc(2, ArredondamentoErp.BaseCalculoPisCofins(
            item.Subtotal, item.ValIcms, regra.FlgExclusaoIcmsBasePisCofins));
        double vbc = baseCalculo;
        double alqPis = regra.AliqPis;
        double valPis = ArredondamentoErp.Trunc(2, alqPis * vbc / 100);
        if (regra.CodPisSituacaoTributaria == 8)
        {
            vbc = 0;
            alqPis = 0;
            valPis = 0;
        }
        double vbcCofins = baseCalculo;
        double alqCofins = regra.AliqCofins;
        double valCofins = ArredondamentoErp.Trunc(2, alqCofins * vbcCofins / 100);
        if (regra.CodCofinsSituacaoTributaria == 8)
        {
            vbcCofins = 0;
            alqCofins = 0;
            valCofins = 0;
        }

        return item with
        {
            CodPisSituacaoTributaria = regra.CodPisSituacaoTributaria,
            TpoCalculoPis = regra.TpoCalculoPis,
            ValPisVbc = vbc,
            ValAliqPis = alqPis,
            ValPis = valPis,
            GrupoPis = GrupoPis(regra.CodPisSituacaoTributaria),
            CodCofinsSituacaoTributaria = regra.CodCofinsSituacaoTributaria,
            TpoCalculoCofins = regra.TpoCalculoCofins,
            ValCofinsVbc = vbcCofins,
            ValAliqCofins = alqCofins,
            ValCofins = valCofins,
            GrupoCofins = GrupoCofins(regra.CodCofinsSituacaoTributaria)
        };
    }

    /// <summary>
    /// Com a regra de exclusão do ICMS da base de PIS/COFINS e ICMS no item, recalcula base e valores sem o ICMS. CST 08 fica como está.
    /// </summary>
    public static ItemNfeCalculado AplicarExclusaoIcmsBasePisCofins(ItemNfeCalculado item, ImpostoItemNfe regra)
    {
        // Returns the item unchanged when there is no rule, the flag is off, or the ICMS is zero
        // or below.
        if (regra is null || !regra.FlgExclusaoIcmsBasePisCofins || item.ValIcms <= 0) return item;
        double baseSemIcms = ArredondamentoErp.Trunc(2, ArredondamentoErp.BaseCalculoPisCofins(item.Subtotal, item.ValIcms, true));
        if (item.CodPisSituacaoTributaria != 8)
            item = item with { ValPisVbc = baseSemIcms, ValPis = ArredondamentoErp.Trunc(2, item.ValAliqPis * baseSemIcms / 100) };
        if (item.CodCofinsSituacaoTributaria != 8)
            item = item with { ValCofinsVbc = baseSemIcms, ValCofins = ArredondamentoErp.Trunc(2, item.ValAliqCofins * baseSemIcms / 100) };
        return item;
    }

    /// <summary>CST 01/02 viram PISAliq, 04-09 PISNT, 49-56, 60-67, 70-75 e 98/99 PISOutr; o resto não tem grupo.</summary>
    public static string GrupoPis(long cst) => SufixoPisCofins(cst) is { Length: > 0 } sufixo ? "PIS" + sufixo : "";

    /// <summary>CST 01/02 viram COFINSAliq, 04-09 COFINSNT, 49-56, 60-67, 70-75 e 98/99 COFINSOutr; o resto não tem grupo.</summary>
    public static string GrupoCofins(long cst) => SufixoPisCofins(cst) is { Length: > 0 } sufixo ? "COFINS" + sufixo : "";

    /// <summary>
    /// An empty suffix means the CST has no layout group; RecusaPisCofins relies on that to refuse
    /// it.
    /// </summary>
    private static string SufixoPisCofins(long cst) => cst switch
    {
        >= 1 and <= 2 => "Aliq",
        >= 4 and <= 9 => "NT",
        >= 49 and <= 56 or >= 60 and <= 67 or >= 70 and <= 75 or 98 or 99 => "Outr",
        _ => ""
    };

    /// <summary>Classe tributária do item: a do produto, senão a da regra, entre as classes do PDV; nula se não houver.</summary>
    public static ClassTribNfe? ResolverClassTrib(
        long? idClassTribProduto, ImpostoItemNfe? regra, IReadOnlyDictionary<long, ClassTribNfe> classes)
    {
        // The product's class takes precedence over the rule's, the same order RecusaClassTrib
        // uses.
        long? id = idClassTribProduto ?? regra?.CodClassTrib;
        return id is null || !classes.TryGetValue(id.Value, out ClassTribNfe? classe) ? null : classe;
    }

    /// <summary>Com a reforma ligada e uma classe tributária que o PDV não tem: o item é recusado com a causa.</summary>
    public static RecusaNfe? RecusaClassTrib(
        ItemNfeCalculado item, bool reformaLigada, long? idClassTribProduto, ImpostoItemNfe? regra,
        IReadOnlyDictionary<long, ClassTribNfe> classes)
    {
        if (!reformaLigada) return null;
        long? id = idClassTribProduto ?? regra?.CodClassTrib;
        // No id at all means no refusal; only an id missing from the PDV classes is refused.
        if (id is not { } achado || classes.ContainsKey(achado)) return null;
        // When the product has no class, the id came from the rule, so the message names the rule
        // as its source.
        string origem = idClassTribProduto is null ? $"da regra fiscal {regra?.Descricao.Trim()}" : "do cadastro do produto";
        return new RecusaNfe("CLASS_TRIB_AUSENTE",
            $"{Produto(item)}: a classificação tributária (IBS/CBS) {id} {origem} não foi encontrada no PDV. " +
            "Faça a carga dos dados e tente de novo.", item.NumItem, Campo: "cClassTrib");
    }

    /// <summary>IBS e CBS do item: sem reforma ligada ou sem classe, zera; senão apura a base e os valores com as alíquotas
    /// da classe e a redução.</summary>
    public static ItemNfeCalculado CalcularIbsCbs(ItemNfeCalculado item, bool reformaLigada, ClassTribNfe? classe)
    {
        // Clearing every IBS/CBS field leaves an empty group, so the item stays out of the header
        // sums and out of VNfTot.
        if (!reformaLigada || classe is null) return SemIbsCbs(item);

        // Base do IBS/CBS: subtotal menos desconto, mais frete, seguro e acréscimo, menos IPI, PIS, COFINS e ICMS.
        double vbcIbsCbs = item.Subtotal;
        // Each term is applied only when positive, so negative discounts or taxes never enlarge or
        // shrink the base in the wrong direction.
        if (item.ValDesconto > 0) vbcIbsCbs -= item.ValDesconto;
        if (item.ValFrete > 0) vbcIbsCbs += item.ValFrete;
        if (item.ValSeguro > 0) vbcIbsCbs += item.ValSeguro;
        if (item.ValAcrescimo > 0) vbcIbsCbs += item.ValAcrescimo;
        if (item.ValIpi > 0) vbcIbsCbs -= item.ValIpi;
        if (item.ValPis > 0) vbcIbsCbs -= item.ValPis;
        if (item.ValCofins > 0) vbcIbsCbs -= item.ValCofins;
        if (item.ValIcms > 0) vbcIbsCbs -= item.ValIcms;
        // The base never goes below zero.
        if (vbcIbsCbs < 0) vbcIbsCbs = 0;

        // As alíquotas do item ficam cheias; a redução entra só no cálculo dos valores.
        double aliqEstadual = classe.AliqIbsEstadual, aliqMunicipal = classe.AliqIbsMunicipal, aliqCbs = classe.AliqCbs;
        double reducao = classe.PercReducaoAliquota, fatorEstadual = aliqEstadual, fatorMunicipal = aliqMunicipal, fatorCbs = aliqCbs;
        if (reducao > 0)
        {
            // Reduction factors are truncated to four places. For example, a 0.9% rate with a 60%
            // reduction gives 0.36.
            fatorEstadual = ArredondamentoErp.Trunc(4, aliqEstadual * (1 - reducao / 100));
            fatorMunicipal = ArredondamentoErp.Trunc(4, aliqMunicipal * (1 - reducao / 100));
            fatorCbs = ArredondamentoErp.Trunc(4, aliqCbs * (1 - reducao / 100));
        }

        var comIbs = item with
        {
            NumClassTrib = classe.NumClassTrib,
            NumCstIbscbs = CstIbsCbs(classe.NumCst),
            ValVbcIbscbs = ArredondamentoErp.Trunc(2, vbcIbsCbs),
            ValAliqIbsEstadual = aliqEstadual,
            ValAliqIbsMunicipal = aliqMunicipal,
            ValAliqCbs = aliqCbs,
            PercReducaoAliquota = reducao,
            ValIbsEstadual = ArredondamentoErp.Trunc(2, vbcIbsCbs * fatorEstadual / 100),
            ValIbsMunicipal = ArredondamentoErp.Trunc(2, vbcIbsCbs * fatorMunicipal / 100),
            ValCbs = ArredondamentoErp.Trunc(2, vbcIbsCbs * fatorCbs / 100),
            ValAliqIs = 0
        };
        // The group is worked out from the stored values, so it must come after they are set.
        return comIbs with { GrupoIbsCbs = GrupoIbsCbs(comIbs) };
    }

    private static ItemNfeCalculado SemIbsCbs(ItemNfeCalculado item) => item with
    {
        NumClassTrib = null, NumCstIbscbs = null, ValVbcIbscbs = 0,
        ValAliqIbsEstadual = 0, ValIbsEstadual = 0, ValAliqIbsMunicipal = 0, ValIbsMunicipal = 0,
        ValAliqCbs = 0, ValCbs = 0, PercReducaoAliquota = 0, ValAliqIs = 0, GrupoIbsCbs = ""
    };

    /// <summary>vIBS do item (estadual + municipal), em duas casas.</summary>
    public static double ValIbsTotal(ItemNfeCalculado item) =>
        ArredondamentoErp.TruncHalfUp(2, item.ValIbsEstadual + item.ValIbsMunicipal);

    /// <summary>CST do nó do IBS/CBS: o da regra, senão <c>000</c> (tributado integralmente).</summary>
    public static string CstIbsCbs(string? cst) => string.IsNullOrWhiteSpace(cst) ? "000" : cst.Trim();

    /// <summary>Grupo do IBS/CBS do item: IBSCBS para os CST 400, 410 e 550; gIBSCBS quando há base ou valor de IBS/CBS.
    /// Item sem classe tributária fica em branco.</summary>
    public static string GrupoIbsCbs(ItemNfeCalculado item)
    {
        // An item without a class never gets a group, whatever its values are.
        if (string.IsNullOrWhiteSpace(item.NumClassTrib)) return "";
        string cst = CstIbsCbs(item.NumCstIbscbs);
        // These CSTs always produce IBSCBS, even when all values are zero.
        if (cst is "400" or "410" or "550") return "IBSCBS";
        return item.ValVbcIbscbs > 0 || ValIbsTotal(item) > 0 || item.ValCbs > 0 ? "gIBSCBS" : "";
    }

    /// <summary>Recusas do item antes da SEFAZ: IPI destacado ou com alíquota (V09), CST de IPI fora do leiaute (B13) e CST de
    /// PIS-COFINS que o PDV não aceita (V14).</summary>
    public static IReadOnlyList<RecusaNfe> RecusasDoItem(ItemNfeCalculado item)
    {
        var recusas = new List<RecusaNfe>();
        string produto = Produto(item);

        // O total da NF-e é o do pedido: IPI destacado o deixaria acima do valor pago.
        if (item.ValIpi > 0)
            recusas.Add(new RecusaNfe("V09", produto + ": IPI destacado de R$ " + Dinheiro(item.ValIpi) +
                " aumentaria o total da NF-e acima do valor pago. Emita esta NF-e pelo ERP.", item.NumItem, Campo: "IPI"));
        else if (item.AliqIpi > 0)
            recusas.Add(new RecusaNfe("V09", produto + ": a regra fiscal tem IPI de " + Percentual(item.AliqIpi) +
                "%, e o IPI destacado aumentaria o total da NF-e acima do valor pago. Emita esta NF-e pelo ERP.", item.NumItem, Campo: "IPI"));
        // An empty group means the IPI CST is outside the accepted set.
        if (GrupoIpi(item.CodIpiSituacaoTributaria).Length == 0)
            recusas.Add(new RecusaNfe("B13", produto + ": o CST " + Cst(item.CodIpiSituacaoTributaria) +
                " de IPI não existe no leiaute da NF-e (aceitos: 00 a 05, 49 a 55 e 99). Verifique a regra fiscal.", item.NumItem, Campo: "IPI"));

        RecusaNfe? pis = RecusaPisCofins(item, produto, "PIS", item.CodPisSituacaoTributaria, item.ValPis, item.ValAliqPis);
        if (pis is not null) recusas.Add(pis);
        RecusaNfe? cofins = RecusaPisCofins(item, produto, "COFINS", item.CodCofinsSituacaoTributaria, item.ValCofins, item.ValAliqCofins);
        if (cofins is not null) recusas.Add(cofins);
        return recusas;
    }

    private static RecusaNfe? RecusaPisCofins(ItemNfeCalculado item, string produto, string tributo, long cst, double valor, double aliquota)
    {
        string? recusa = null;
        // CST 03 is checked before the layout lookup because it is outside every suffix range and
        // would otherwise get the generic message.
        if (cst == 3) recusa = "é por quantidade, que o PDV não calcula";
        else if (SufixoPisCofins(cst).Length == 0) recusa = "não existe no leiaute da NF-e";
        else if (cst is >= 4 and <= 9 && valor > 0) recusa = "é de operação não tributada, mas a regra tem alíquota de " + Percentual(aliquota) + "%";
        if (recusa is null) return null;
        return new RecusaNfe("V14", $"{produto}: o CST {Cst(cst)} de {tributo} {recusa}. Verifique a regra fiscal.",
            item.NumItem, Campo: tributo);
    }

    private static string Produto(ItemNfeCalculado item) => item.CodProduto.ToString(CultureInfo.InvariantCulture) + " - " + item.DesDescricaoProduto.Trim();

    private static string Cst(long cst) => cst.ToString("00", CultureInfo.InvariantCulture);

    private static string Dinheiro(double valor) => valor.ToString("#,##0.00", PtBr);

    private static string Percentual(double valor) => valor.ToString("0.####", PtBr);
}
