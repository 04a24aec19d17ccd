using System.Globalization;
using System.Linq;
using Pdv.Nucleo.Venda;

namespace Pdv.Fiscal.Nfe;

/// <summary>Totais de uma NF-e: soma os itens (com a regra Java) e devolve vNF e os totais da capa.</summary>
internal static class TotaisNfeCalculo
{
    /// <summary>
    /// Parses CST codes in SomaTotalItens' sibling NaoAbateDoTotal so the result does not depend on
    /// the machine culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Only used to show amounts in refusal messages, e.g. 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Soma dos itens: vProd + vIPI + vFCPST + vST dos itens, menos ICMS desonerado (em RJ, exceto CST 20).</summary>
    public static double SomaTotalItens(IReadOnlyList<ItemNfeCalculado> itens, string ufEmitente)
    {
        double soma = 0;
        foreach (ItemNfeCalculado i in itens)
        {
            double subtotal = ArredondamentoErp.Truncate(i.Subtotal);
            // CST 60 and 500 carry ST already charged earlier in the chain, so their ST never adds
            // to the item sum; Calcular skips them the same way.
            double vst = i.NumCst is "60" or "500" ? 0 : i.ValIcmsst;
            double desonerado = NaoAbateDoTotal(ufEmitente, i.NumCst) ? 0 : i.ValIcmsDesonerado;
            // Each item is truncated to three places before being added, and the total is
            // truncated again, so the result can differ from truncating the plain sum once.
            soma += ArredondamentoErp.Trunc(3, subtotal + i.ValIpi + i.ValFcpSt + vst - desonerado);
        }
        return ArredondamentoErp.Trunc(3, soma);
    }

    /// <summary>Monta os totais da NF-e (<c>totais.calcular</c>). O frete e o seguro do pedido vêm zerados hoje.</summary>
    public static TotaisNfe Calcular(IReadOnlyList<ItemNfeCalculado> itens, LojaErpNfe loja, double descontoCapa, double acrescimoCapa, double acrescimoXml)
    {
        double vBC = 0, vICMS = 0, vPIS = 0, vIPI = 0, vCOFINS = 0, vFCPUFDest = 0, vICMSUFDest = 0;
        double vICMSUFRemet = 0, vBCMonoRet = 0, vICMSMonoRet = 0, vBCFCPST = 0, vFCPST = 0, vICMSST = 0, ValST = 0, vBCST = 0;

        foreach (ItemNfeCalculado it in itens)
        {
            // vBC and vPIS are truncated to two places at every step while the other sums are not;
            // changing either order shifts the last cent.
            vBC = ArredondamentoErp.Trunc(2, vBC + it.ValVbc);
            // CST 102 is also left out of the ST sums here, unlike SomaTotalItens, which excludes
            // only 60 and 500.
            if (it.NumCst is not ("60" or "500" or "102"))
            {
                vBCST += it.ValVbcSt;
                vICMSST += it.ValIcmsst;
                ValST += it.ValIcmsst;
            }
            vICMS += it.ValIcms;
            vPIS = ArredondamentoErp.Trunc(2, vPIS + it.ValPis);
            vIPI += it.ValIpi;
            vCOFINS += it.ValCofins;
            vFCPUFDest += it.ValFcpUfDest;
            vICMSUFDest += it.ValIcmsUfDest;
            vICMSUFRemet += it.ValIcmsUfRemet;
            vBCMonoRet += it.ValBcMonoRet;
            vICMSMonoRet += it.ValVicmsMonoRet;
            vBCFCPST += it.ValVbcFcpSt;
            vFCPST += it.ValFcpSt;
        }

        // vICMSDeson holds every positive exempted amount; only vDesonerado, which leaves out RJ
        // CST 20, is taken off vNF.
        double vICMSDeson = SomaJava(itens.Where(i => i.ValIcmsDesonerado > 0).Select(i => i.ValIcmsDesonerado));
        double vDesonerado = DesoneradoQueAbate(itens, loja.Uf);

        double vPRODTotal = ArredondamentoErp.Truncate(SomaJava(itens.Select(ValorProdutoDoItem)));
        double vDescontoTotal = ArredondamentoErp.Truncate(SomaJava(itens.Select(DescontoDoItem)));

        double arred = ArredondamentoErp.Truncate(vIPI);
        // Each term is converted to decimal before the arithmetic so binary float error does not
        // reach the two-place rounding; midpoints round away from zero, e.g. 10.005 becomes 10.01.
        double vNF = ArredondamentoErp.ParaDouble(System.Math.Round(
            Exato(vPRODTotal) - Exato(vDescontoTotal) - Exato(ArredondamentoErp.Truncate(vDesonerado))
            + Exato(ArredondamentoErp.Truncate(vICMSST)) + Exato(ArredondamentoErp.Truncate(vFCPST))
            + Exato(ArredondamentoErp.Truncate(0)) + Exato(ArredondamentoErp.Truncate(0))
            + Exato(ArredondamentoErp.Truncate(acrescimoXml)) + Exato(arred) + Exato(ArredondamentoErp.Truncate(0)),
            2, MidpointRounding.AwayFromZero));

        // vTotal backs out the header surcharge and adds back the header discount from vNF, so
        // vTotal is vNF stated without the header adjustments.
        double vTotal = ArredondamentoErp.Trunc(2, vNF - 0 - 0 - acrescimoCapa + descontoCapa);

        double vBcIbsCbs = 0, vIbsUf = 0, vIbsMun = 0, vCbs = 0;
        bool temIbsCbs = false;
        foreach (ItemNfeCalculado it in itens)
        {
            // Any item with a group, IBSCBS included, makes VNfTot appear, but only gIBSCBS items
            // add to the IBS/CBS sums.
            if (string.IsNullOrEmpty(it.GrupoIbsCbs)) continue;
            temIbsCbs = true;
            if (it.GrupoIbsCbs != "gIBSCBS") continue;
            vBcIbsCbs += it.ValVbcIbscbs > 0 ? it.ValVbcIbscbs : 0;
            vIbsUf += it.ValIbsEstadual;
            vIbsMun += it.ValIbsMunicipal;
            vCbs += it.ValCbs > 0 ? it.ValCbs : 0;
        }

        var totais = new TotaisNfe
        {
            ValTotal = vTotal,
            ValVnf = vNF,
            ValDesconto = descontoCapa,
            ValFrete = 0,
            ValSeguro = 0,
            ValAcrescimo = acrescimoCapa,
            ValVbc = vBC,
            ValIcms = vICMS,
            ValIcmsDesonerado = vICMSDeson,
            ValVbcSt = vBCST,
            ValIcmsSt = vICMSST,
            ValSt = ValST,
            ValIpi = vIPI,
            ValPis = vPIS,
            ValCofins = vCOFINS,
            ValFcp = 0,
            ValVbcFcpSt = vBCFCPST,
            ValFcpSt = vFCPST,
            ValFcpUfDest = vFCPUFDest,
            ValIcmsUfDest = vICMSUFDest,
            ValIcmsUfRemet = vICMSUFRemet,
            ValPicmsDest = 0,
            ValPicmsInter = 0,
            ValBcMonoRet = vBCMonoRet,
            ValVicmsMonoRet = vICMSMonoRet,
            ValAliqInterestadual = 0,
            ValAliqInternoDest = 0,
            ValTotalSimplesNacional = IcmsNfe.TotalCreditoSimples(loja, itens),
            VProd = vPRODTotal,
            VDesc = vDescontoTotal,
            VOutro = acrescimoXml,
            VTotTrib = 0
        };

        // VNfTot stays null when no item has an IBS/CBS group.
        totais.VNfTot = temIbsCbs ? vNF : null;
        totais.VBcIbsCbs = vBcIbsCbs;
        totais.VIbsUf = vIbsUf;
        totais.VIbsMun = vIbsMun;
        totais.VIbs = vIbsUf + vIbsMun;
        totais.VCbs = vCbs;
        return totais;
    }

    /// <summary>ICMS desonerado que abate do total da NF-e: a soma dos desonerados, menos os que não abatem (RJ, CST 20).</summary>
    public static double DesoneradoQueAbate(IReadOnlyList<ItemNfeCalculado> itens, string ufEmitente)
    {
        double somaGeral = SomaJava(itens.Where(i => i.ValIcmsDesonerado > 0).Select(i => i.ValIcmsDesonerado));
        double somaDesoneradoAbatido = EmitenteRj(ufEmitente)
            ? SomaJava(itens.Where(i => i.ValIcmsDesonerado > 0 && NaoAbateDoTotal(ufEmitente, i.NumCst)).Select(i => i.ValIcmsDesonerado))
            : 0;
        // Clamped at zero, so a larger RJ CST 20 sum can never make the deduction negative.
        return Math.Max(0, somaGeral - somaDesoneradoAbatido);
    }

    /// <summary>Desconto do item usado pela linha e pela soma da NF-e: o desconto da linha mais o desconto do item.</summary>
    public static double DescontoDoItem(ItemNfeCalculado item) =>
        DescontoDaLinha(item) + item.ValDesconto;

    /// <summary>Limite acima do qual os valores não são tratados como dinheiro.</summary>
    private const double LimiteDescontoDaLinha = 1e13;

    /// <summary>Desconto da linha (quantidade × desconto unitário), sem o rateio de pedido. Fora da faixa de dinheiro cai no formato anterior.</summary>
    public static double DescontoDaLinha(ItemNfeCalculado item)
    {
        // This plain double product is returned as-is when a value falls outside the money range,
        // so very large values skip the decimal path.
        double desconto = item.ValDescontoItem * item.QtdItem;
        if (!Cabe(desconto) || !Cabe(item.QtdItem) || !Cabe(item.ValDescontoItem)) return desconto;
        return ArredondamentoErp.ParaDouble(ItemVenda.DescontoDaLinha(
            ArredondamentoErp.ParaDecimal(item.QtdItem), ArredondamentoErp.ParaDecimal(item.ValDescontoItem)));
    }

    /// <summary>Valor do produto do item (vProd): quantidade × unitário. O único número que a linha e a
    /// soma da NF-e usam.
    /// Com desconto de linha, repete a conta do PDV — o subtotal da venda mais o desconto da linha.</summary>
    public static double ValorProdutoDoItem(ItemNfeCalculado item)
    {
        // Without a usable line discount, vProd is quantity times unit price; with one, it is the
        // sale subtotal plus the line discount, so vProd minus vDesc matches the PDV line.
        if (!ComDescontoDaLinha(item.QtdItem, item.ValUnitario, item.ValDescontoItem))
        {
            return ArredondamentoErp.ValorProduto(item.QtdItem, item.ValUnitario);
        }
        decimal quantidade = ArredondamentoErp.ParaDecimal(item.QtdItem);
        decimal desconto = ArredondamentoErp.ParaDecimal(item.ValDescontoItem);
        return ArredondamentoErp.ParaDouble(ItemVenda.SubtotalDaLinha(
            quantidade, ArredondamentoErp.ParaDecimal(item.ValUnitario), desconto)
            + ItemVenda.DescontoDaLinha(quantidade, desconto));
    }

    /// <summary>Subtotal (<c>vProd</c>) do item no envio à NF-e. Com desconto de linha, recalcula ali para bater com a conta do PDV.
    /// Sem desconto, mantém o número que já vinha no envio.</summary>
    public static double SubtotalDoItem(double quantidade, double valUnitario, double descontoUnitario, double subtotalDoEnvio)
    {
        // Returns subtotalDoEnvio untouched whenever ComDescontoDaLinha is false, including a zero
        // discount or values that are not in whole cents.
        if (!ComDescontoDaLinha(quantidade, valUnitario, descontoUnitario)) return subtotalDoEnvio;
        return ArredondamentoErp.ParaDouble(ItemVenda.SubtotalDaLinha(
            ArredondamentoErp.ParaDecimal(quantidade),
            ArredondamentoErp.ParaDecimal(valUnitario), ArredondamentoErp.ParaDecimal(descontoUnitario)));
    }

    /// <summary>
    /// Every input and both products must stay below 1e13 and both prices must be whole cents, or
    /// the decimal PDV calculation is not used.
    /// </summary>
    private static bool ComDescontoDaLinha(double quantidade, double valUnitario, double descontoUnitario) =>
        descontoUnitario != 0 && Cabe(quantidade) && Cabe(valUnitario) && Cabe(descontoUnitario)
        && Cabe(quantidade * valUnitario) && Cabe(quantidade * descontoUnitario) && EmCentavos(valUnitario) && EmCentavos(descontoUnitario);

    private static bool Cabe(double valor) => double.IsFinite(valor) && Math.Abs(valor) < LimiteDescontoDaLinha;

    /// <summary>Os dois valores têm de estar em centavos exatos.</summary>
    private static bool EmCentavos(double valor)
    {
        // For example, 12.34 gives 1234 and passes, while 12.345 gives 1234.5 and fails.
        decimal centavos = ArredondamentoErp.ParaDecimal(valor) * 100m;
        return centavos == decimal.Truncate(centavos);
    }

    /// <summary>No RJ o ICMS desonerado <b>de CST 20 não abate do total</b>; nos demais abate.</summary>
    public static bool NaoAbateDoTotal(string ufEmitente, string numCst)
    {
        bool emitenteRj = EmitenteRj(ufEmitente);
        // Null or blank CST is treated as empty and fails to parse, so it never counts as CST 20;
        // "020" and "+20" parse as 20.
        return emitenteRj && int.TryParse((numCst ?? "").Trim(), NumberStyles.AllowLeadingSign, Inv, out int cst) && cst == 20;
    }

    private static bool EmitenteRj(string uf) => string.Equals((uf ?? "").Trim(), "RJ", StringComparison.OrdinalIgnoreCase);

    /// <summary>Soma em ponto flutuante imitando <b>Utils.somaDouble</b>: soma compensada com erro acumulado e, quando o resultado
    /// vira NaN por estouro para infinito, devolve a soma simples.</summary>
    public static double SomaJava(IEnumerable<double> valores)
    {
        // Kahan compensated sum: menosErro carries the low-order bits lost by each addition.
        double somaApro = 0, menosErro = 0, soma = 0, resultado;
        foreach (double v in valores)
        {
            double somaTemp = v - menosErro;
            double somaCorrente = somaApro + somaTemp;
            menosErro = (somaCorrente - somaApro) - somaTemp;
            somaApro = somaCorrente;
            soma += v;
        }
        resultado = somaApro - menosErro;
        // An overflow makes the compensated result NaN, for example infinity minus infinity, so
        // the plain sum is returned to keep the infinite value.
        return double.IsNaN(resultado) && double.IsInfinity(soma) ? soma : resultado;
    }

    /// <summary>
    /// Antes de emitir: as somas dos campos do XML dos itens têm de bater com os totais da NF-e.
    /// </summary>
    public static IReadOnlyList<RecusaNfe> ConferirSomatorios(IReadOnlyList<ItemNfeCalculado> itens, TotaisNfe totais)
    {
        // Sums are kept in decimal from each value as printed in the XML, so the check matches
        // what the receiver will add up.
        decimal vProd = 0, vDesc = 0, vOutro = 0, vBc = 0, vIcms = 0, vDeson = 0, vIpi = 0, vPis = 0, vCofins = 0;
        foreach (ItemNfeCalculado i in itens)
        {
            vProd += Formatado(ValorProdutoDoItem(i));
            vDesc += Formatado(DescontoDoItem(i));
            vOutro += Formatado(i.ValAcrescimo);
            // Only these ICMS groups print vBC and vICMS on the item, so only they count against
            // the header.
            if (i.GrupoIcms is "ICMS00" or "ICMS20" or "ICMS51" or "ICMS90") { vBc += Formatado(i.ValVbc); vIcms += Formatado(i.ValIcms); }
            // Exempted ICMS counts only for ICMS20 and for ICMS40 with CST 40, matching the groups
            // that print vICMSDeson.
            if (i.GrupoIcms == "ICMS20" || (i.GrupoIcms == "ICMS40" && i.NumCst == "40")) vDeson += Formatado(i.ValIcmsDesonerado);
            if (i.GrupoIpi == "IPITrib") vIpi += Formatado(i.ValIpi);
            // PIS is parsed from a fixed two-place string rather than through Formatado, so it
            // follows a different rounding path from the other fields.
            if (i.GrupoPis is "PISAliq" or "PISOutr") vPis += decimal.Parse(FormatoErp.Casas(i.ValPis, 2), NumberStyles.Number, Inv);
            if (i.GrupoCofins is "COFINSAliq" or "COFINSOutr") vCofins += Formatado(i.ValCofins);
        }

        var recusas = new List<RecusaNfe>();
        Conferir(recusas, "vProd", vProd, totais.VProd);
        Conferir(recusas, "vDesc", vDesc, totais.VDesc);
        Conferir(recusas, "vOutro", vOutro, totais.VOutro);
        Conferir(recusas, "vBC", vBc, totais.ValVbc);
        Conferir(recusas, "vICMS", vIcms, totais.ValIcms);
        Conferir(recusas, "vICMSDeson", vDeson, totais.ValIcmsDesonerado);
        Conferir(recusas, "vIPI", vIpi, totais.ValIpi);
        Conferir(recusas, "vPIS", vPis, totais.ValPis);
        Conferir(recusas, "vCOFINS", vCofins, totais.ValCofins);
        return recusas;
    }

    private static void Conferir(List<RecusaNfe> recusas, string campo, decimal somaItens, double total)
    {
        decimal doTotal = Formatado(total);
        // Values must be exactly equal after formatting; even a one-cent difference adds a V15
        // refusal naming the field.
        if (somaItens == doTotal) return;
        recusas.Add(new RecusaNfe("V15",
            $"Diferença de arredondamento entre os itens e o total da NF-e em {campo} " +
            $"(itens {somaItens.ToString("#,##0.00", PtBr)}, total {doTotal.ToString("#,##0.00", PtBr)}).", Campo: campo));
    }

    /// <summary>Valor como sai no XML (<c>FormatoErp.Arredonda</c>), em decimal, para a soma dos itens ser comparada com o total.</summary>
    internal static decimal Formatado(double valor) => decimal.Parse(FormatoErp.Arredonda(valor), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv);

    private static decimal Exato(double valor) => ArredondamentoErp.ParaDecimal(valor);
}
