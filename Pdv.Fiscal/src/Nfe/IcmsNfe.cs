using System;
using System.Collections.Generic;
using System.Globalization;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Tributação do ICMS da NF-e: mapa CST/CSOSN → bloco do XML, recusas
/// e fórmulas do cálculo de cada item.
/// </summary>
internal static class IcmsNfe
{
    /// <summary>Alíquota interestadual do ICMS para produto de origem importada.</summary>
    internal const double AliquotaImportadoInterestadual = 4;

    /// <summary>Motivo de bloqueio dos CST/CSOSN com substituição tributária própria.</summary>
    private const string MotivoStProprio = "substituição tributária própria";

    private const int CasasDivisao = 10;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly DecimalJava Um = new(System.Numerics.BigInteger.One, 0);
    private static readonly DecimalJava Cem = new(new System.Numerics.BigInteger(100), 0);

    private static readonly IReadOnlyDictionary<string, string> GrupoPorCodigo =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["00"] = "ICMS00", ["20"] = "ICMS20", ["40"] = "ICMS40", ["41"] = "ICMS40",
            ["51"] = "ICMS51", ["60"] = "ICMS60", ["90"] = "ICMS90",
            ["101"] = "ICMSSN101", ["102"] = "ICMSSN102", ["103"] = "ICMSSN102",
            ["300"] = "ICMSSN102", ["400"] = "ICMSSN102",
            ["500"] = "ICMSSN500", ["900"] = "ICMSSN900",
        };

    /// <summary>Os CST/CSOSN que recusam, com o motivo.</summary>
    private static readonly IReadOnlyDictionary<string, string> MotivoBloqueio =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["10"]  = MotivoStProprio,
            ["30"]  = MotivoStProprio,
            ["70"]  = MotivoStProprio,
            ["201"] = MotivoStProprio,
            ["202"] = MotivoStProprio,
            ["203"] = MotivoStProprio,
            ["50"]  = "suspensão",
        };

    public static bool SimplesNacional(int tpoRegime) => tpoRegime is 0 or >= 1 and <= 2 or 6;

    /// <summary>O CST numérico com dois dígitos.</summary>
    public static string NumCst(long codIcmsSituacaoTributaria)
        => codIcmsSituacaoTributaria.ToString(Inv).PadLeft(2, '0');

    public static bool EntraNaV1(string numCst) => GrupoPorCodigo.ContainsKey(numCst);

    /// <summary>O bloco do XML de um CST/CSOSN da v1; vazio fora dela.</summary>
    public static string GrupoIcms(string numCst)
        => GrupoPorCodigo.TryGetValue(numCst, out var grupo) ? grupo : "";

    /// <summary>
    /// A Fase A do item: o CST, as alíquotas e o resto
    /// dos campos que o XML lê. Não recusa nada — recusar é <see cref="Recusar"/>.
    /// </summary>
    public static ItemNfeCalculado AlimentarFaseA(
        ItemNfeCalculado item, ImpostoItemNfe regra, IcmsUfNfe linhaUf, bool dentroEstado)
    {
        var numCst = NumCst(regra.CodIcmsSituacaoTributaria);
        return item with
        {
            NumCst = numCst,
            CodIcmsSituacaoTributaria = regra.CodIcmsSituacaoTributaria,
            TpoCalculoIcms = regra.TpoCalculoIcms,
            TpoCalculoIcmsSt = regra.TpoCalculoIcmsSt,
            AliqIcms = AliquotaIcms(regra, linhaUf, dentroEstado),
            AliqIcmsSituacaoTributaria = linhaUf.AliqSt,
            ValPredbc = linhaUf.PercReducao,
            CodOrigemProduto = regra.CodOrigemProduto,
            MotDesoneracaoIcms = regra.MotDesoneracaoIcms,
            ValPicmsDiferido = regra.ValPicmsDiferido,
            GrupoIcms = GrupoIcms(numCst),
        };
    }

    /// <summary>A alíquota do ICMS próprio: a interna na UF do cliente, a do importado fora dela.</summary>
    public static double AliquotaIcms(ImpostoItemNfe regra, IcmsUfNfe linhaUf, bool dentroEstado)
    {
        if (dentroEstado) return linhaUf.AliqInterna;
        return OrigemImportada(regra.CodOrigemProduto)
            ? AliquotaImportadoInterestadual
            : linhaUf.AliqInterestadual;
    }

    /// <summary>Origem importada: origens 1–3 e 8.</summary>
    public static bool OrigemImportada(int codOrigemProduto) => codOrigemProduto is 1 or 2 or 3 or 8;

    /// <summary>
    /// As recusas de montagem de um item. Recusa com o código da mensagem, nunca com a alíquota.
    /// </summary>
    public static IReadOnlyList<RecusaNfe> Recusar(
        ItemNfeCalculado item, int crt, bool flgDerivadoCombustivel)
    {
        var recusas = new List<RecusaNfe>();
        var cst = item.NumCst;
        var nome = Produto(item);

        if (flgDerivadoCombustivel || cst == "61")
            recusas.Add(new RecusaNfe("V12",
                $"{nome}: combustível não é emitido pelo PDV nesta versão.",
                item.NumItem, "numCst"));

        // CRT 1/4 usam CSOSN de 3 dígitos, 2/3 CST de 2.
        var cstDeTresDigitos = cst.Length == 3;
        var compativel = crt switch
        {
            1 or 4 => cstDeTresDigitos,
            2 or 3 => cst.Length == 2,
            _ => true,
        };
        if (!compativel)
            recusas.Add(new RecusaNfe("V07",
                $"{nome}: {(cstDeTresDigitos ? "CSOSN" : "CST")} {cst} não pode ser usado pelo regime da loja (CRT {crt}).",
                item.NumItem, "numCst"));

        if (cst != "61" && !EntraNaV1(cst))
        {
            var motivo = MotivoBloqueio.TryGetValue(cst, out var m) ? m : "código não suportado";
            recusas.Add(new RecusaNfe("V08",
                $"{nome}: CST/CSOSN {cst} ({motivo}) não é emitido pelo PDV nesta versão. "
                + "Emita esta NF-e pelo ERP.",
                item.NumItem, "numCst"));
        }

        return recusas;
    }

    /// <summary>
    /// O cálculo da Fase E para os CST/CSOSN da v1, com cada
    /// ramificação. Presume os itens já passados pelas recusas.
    /// </summary>
    public static ItemNfeCalculado Calcular(ItemNfeCalculado item, ImpostoItemNfe regra, LojaErpNfe loja)
    {
        var cst = item.NumCst;
        if (!EntraNaV1(cst))
            throw new InvalidOperationException(
                $"CST/CSOSN {cst} fora da v1: o item devia ter sido recusado antes (IcmsNfe.Recusar).");
        // CSOSN só em loja do Simples.
        if (cst.Length == 3 && !SimplesNacional(loja.TpoRegime))
            throw new InvalidOperationException(
                $"CSOSN {cst} numa loja fora do Simples (tpo_regime {loja.TpoRegime}): "
                + "o item devia ter sido recusado antes (V07).");

        // CST 20 e 40 zeram o desonerado antes do switch.
        var atual = cst is "20" or "40" ? item with { ValIcmsDesonerado = 0 } : item;
        return cst switch
        {
            "00" => Cst00(atual, regra),
            "20" => Cst20(atual, regra, loja),
            "40" or "41" => atual with { ValVbc = 0, ValIcms = 0 },
            "51" => Cst51(atual, regra),
            "60" => Cst60(atual),
            "90" => Cst90(atual, regra),
            "101" => CreditoSimples(SemIcmsSimples(atual), loja.ValAliqSimples),
            "102" or "103" or "300" or "400" => SemIcmsSimples(atual),
            "500" => Csosn500(atual),
            "900" => Csosn900(atual, loja.ValAliqSimples),
            _ => throw new InvalidOperationException($"CST/CSOSN {cst} sem cálculo."),
        };
    }

    /// <summary>CST 00: o total do item como base e o ICMS sobre ela.</summary>
    private static ItemNfeCalculado Cst00(ItemNfeCalculado item, ImpostoItemNfe regra)
    {
        var pitIcmsValor = Truncado(item.Subtotal + item.ValFrete + item.ValAcrescimo
                                    + IpiNaBase(item, regra))
                           - item.ValDesconto;
        return item with
        {
            ValVbc = pitIcmsValor,
            ValIcms = Truncado(item.AliqIcms * pitIcmsValor / 100),
        };
    }

    /// <summary>
    /// CST 20: mesma base com a redução, mais o desonerado do RJ quando a regra marca.
    /// </summary>
    private static ItemNfeCalculado Cst20(ItemNfeCalculado item, ImpostoItemNfe regra, LojaErpNfe loja)
    {
        var subtotal = item.Subtotal;
        var total = subtotal + IpiNaBase(item, regra) + item.ValFrete + item.ValAcrescimo - item.ValDesconto;
        var pitIcmsValor = Truncado(total - Truncado(item.ValPredbc * subtotal / 100));
        var comIcms = item with
        {
            ValVbc = pitIcmsValor,
            ValIcms = Truncado(item.AliqIcms * pitIcmsValor / 100),
        };
        if (!DesoneradoAutomaticoRj(loja.Uf, regra.MotDesoneracaoIcms)) return comIcms;
        return comIcms with
        {
            ValIcmsDesonerado = Truncado(DesoneradoRj(total, item.AliqIcms, item.ValPredbc)),
            MotDesoneracaoIcms = string.IsNullOrWhiteSpace(item.MotDesoneracaoIcms)
                ? regra.MotDesoneracaoIcms : item.MotDesoneracaoIcms,
        };
    }

    /// <summary>
    /// CST 51: tributado com diferimento. O ICMS da operação sai da base, o diferido sai da
    /// alíquota cadastrada em ImpostoItemNfe.ValPicmsDiferido, e o ICMS é a diferença.
    /// </summary>
    private static ItemNfeCalculado Cst51(ItemNfeCalculado item, ImpostoItemNfe regra)
    {
        // Sem cálculo de ICMS nem de ST, o item sai zerado.
        if (regra.TpoCalculoIcms == -1 && regra.TpoCalculoIcmsSt == -1)
            return item with { ValVbc = 0, ValIcms = 0, ValIcmsDiferido = 0, ValIcmsOperacao = 0 };

        var pitIcmsValor = Truncado(item.Subtotal + IpiNaBase(item, regra));
        var pitIcmsValorSemReducao = Truncado(pitIcmsValor * item.AliqIcms / 100);
        var pitIcmsDiferido = Truncado(pitIcmsValorSemReducao * item.ValPicmsDiferido / 100);
        return item with
        {
            ValVbc = pitIcmsValor,
            ValIcmsOperacao = pitIcmsValorSemReducao,
            ValIcmsDiferido = pitIcmsDiferido,
            ValIcms = Truncado(Math.Max(0, pitIcmsValorSemReducao - pitIcmsDiferido)),
        };
    }

    /// <summary>
    /// CST 60: ICMS-ST do que foi substituído antes. O ramo com MVA de ST não é suportado.
    /// </summary>
    private static ItemNfeCalculado Cst60(ItemNfeCalculado item)
    {
        if (item.ValAliqMvaSt > 0)
            throw new InvalidOperationException(
                "CST 60 com MVA de ST: o ramo do ERP com MVA não foi portado (mapa-motor-nfe.md §8.6).");

        var comIcms = item with { ValVbc = 0, ValIcms = 0 };
        var pitIcmsValor = item.Subtotal + item.ValFrete + item.ValAcrescimo - item.ValDesconto;
        if (comIcms.ValVbcSt <= 0 && comIcms.AliqIcmsSituacaoTributaria > 0)
            comIcms = comIcms with { ValVbcSt = Truncado(pitIcmsValor) };
        if (comIcms.ValVbcSt > 0 && comIcms.AliqIcmsSituacaoTributaria > 0)
        {
            var valIcms = pitIcmsValor * item.AliqIcms / 100;
            var diferenca = comIcms.ValVbcSt * comIcms.AliqIcmsSituacaoTributaria / 100 - valIcms;
            comIcms = comIcms with { ValIcmsst = Truncado(Math.Max(0, diferenca)) };
        }
        return comIcms;
    }

    /// <summary>CST 90: "Outros" — com ICMS, salvo quando a regra não calcula ICMS.</summary>
    private static ItemNfeCalculado Cst90(ItemNfeCalculado item, ImpostoItemNfe regra)
    {
        if (regra.TpoCalculoIcms == -1) return item with { ValVbc = 0, ValIcms = 0 };
        return item with
        {
            ValVbc = Truncado(item.Subtotal + IpiNaBase(item, regra)),
            ValIcms = Truncado(item.AliqIcms * Truncado(item.Subtotal + IpiNaBase(item, regra)) / 100),
        };
    }

    /// <summary>101/102/103/300/400: sem ICMS nem ICMS-ST.</summary>
    private static ItemNfeCalculado SemIcmsSimples(ItemNfeCalculado item) =>
        item with
        {
            ValVbc = 0, ValIcms = 0, ValVbcSt = 0,
            AliqIcmsSituacaoTributaria = 0, ValIcmsst = 0,
        };

    /// <summary>CSOSN 500: zera a base e o ICMS; com ST presente, ICMS-ST sobre ela.</summary>
    private static ItemNfeCalculado Csosn500(ItemNfeCalculado item)
    {
        var comIcmsSt = item with { ValVbc = 0, ValIcms = 0 };
        if (comIcmsSt.ValVbcSt > 0 && comIcmsSt.AliqIcmsSituacaoTributaria > 0)
            return comIcmsSt with
            {
                ValIcmsst = Truncado(comIcmsSt.ValVbcSt * comIcmsSt.AliqIcmsSituacaoTributaria / 100),
            };
        if (comIcmsSt.ValVbcSt == 0) return comIcmsSt with { AliqIcmsSituacaoTributaria = 0, ValIcmsst = 0 };
        return comIcmsSt;
    }

    /// <summary>
    /// CSOSN 900: base e ICMS são apagados; o crédito do SN é aplicado em seguida.
    /// </summary>
    private static ItemNfeCalculado Csosn900(ItemNfeCalculado item, double valAliqSimples)
    {
        var zerado = item.ValVbc <= 0 && item.ValIcms <= 0
            ? item : item with { ValVbc = 0, ValIcms = 0 };
        return CreditoSimples(zerado, valAliqSimples);
    }

    /// <summary>
    /// O crédito do SN: a alíquota do Simples sobre o subtotal; zero sem alíquota.
    /// </summary>
    private static ItemNfeCalculado CreditoSimples(ItemNfeCalculado item, double valAliqSimples)
    {
        if (valAliqSimples != 0)
            return item with
            {
                ValPcredSn = valAliqSimples,
                ValVcredIcmsSn = valAliqSimples * item.Subtotal / 100,
            };
        return item with { ValPcredSn = 0, ValVcredIcmsSn = 0 };
    }

    /// <summary>O IPI entra na base do ICMS quando a regra manda.</summary>
    private static double IpiNaBase(ItemNfeCalculado item, ImpostoItemNfe regra)
        => regra.FlgSomaIpiBaseCalculo ? item.ValIpi : 0;

    /// <summary>
    /// A desoneração automática do RJ: loja no RJ e motivo de desoneração 3, 9 ou 12.
    /// </summary>
    public static bool DesoneradoAutomaticoRj(string ufLoja, string motivoRegra)
    {
        const string rj = "RJ";
        const string isencao = "3";
        const string imunidade = "9";
        const string orgaoFomento = "12";
        return string.Equals(ufLoja?.Trim(), rj, StringComparison.OrdinalIgnoreCase)
               && motivoRegra?.Trim() is isencao or imunidade or orgaoFomento;
    }

    /// <summary>
    /// Valor do ICMS desonerado do RJ, calculado em decimal de escala fixa; zero quando
    /// os dados não permitem o cálculo ou o resultado não é positivo.
    /// </summary>
    public static double DesoneradoRj(double precoNotaFiscal, double aliquota, double percentualReducaoBc)
    {
        if (precoNotaFiscal <= 0 || aliquota <= 0 || aliquota >= 100 || percentualReducaoBc <= 0) return 0;
        var preco = DecimalJava.ValueOf(precoNotaFiscal);
        var taxa = Dividido(DecimalJava.ValueOf(aliquota), Cem, CasasDivisao);
        var reducao = Dividido(DecimalJava.ValueOf(Math.Min(percentualReducaoBc, 100)), Cem, CasasDivisao);
        var taxaReduzida = Vezes(taxa, Menos(Um, reducao));
        var icmsDesonerado = Menos(Dividido(Vezes(preco, Menos(Um, taxaReduzida)), Menos(Um, taxa), CasasDivisao), preco);
        if (icmsDesonerado.Inteiro.Sign <= 0) return 0;
        return icmsDesonerado.ParaDouble();
    }

    private static DecimalJava Menos(DecimalJava a, DecimalJava b)
    {
        var casas = Math.Max(a.Escala, b.Escala);
        return new DecimalJava(
            a.ComEscala(casas, trunca: true).Inteiro - b.ComEscala(casas, trunca: true).Inteiro, casas);
    }

    private static DecimalJava Vezes(DecimalJava a, DecimalJava b)
        => new(a.Inteiro * b.Inteiro, a.Escala + b.Escala);

    /// <summary>Divisão com arredondamento half-up na escala pedida.</summary>
    private static DecimalJava Dividido(DecimalJava a, DecimalJava b, int escala)
    {
        var expoente = escala - a.Escala + b.Escala;
        var dividendo = expoente >= 0
            ? a.Inteiro * System.Numerics.BigInteger.Pow(10, expoente) : a.Inteiro;
        var divisor = expoente >= 0
            ? b.Inteiro : b.Inteiro * System.Numerics.BigInteger.Pow(10, -expoente);
        var quociente = System.Numerics.BigInteger.DivRem(dividendo, divisor, out var resto);
        if (!resto.IsZero && System.Numerics.BigInteger.Abs(resto) * 2 >= System.Numerics.BigInteger.Abs(divisor))
            quociente += dividendo.Sign * divisor.Sign;
        return new DecimalJava(quociente, escala);
    }

    /// <summary>
    /// Se a venda exige DIFAL: destinatário fora da UF, consumidor final,
    /// IE 9 (não contribuinte) ou 2 (isento) e nenhum derivado de combustível.
    /// </summary>
    public static bool ExigeDifal(
        bool dentroEstado, bool consumidorFinal, string indicadorIe, bool flgDerivadoCombustivel)
    {
        var exige = !dentroEstado && consumidorFinal
                    && indicadorIe is "9" or "2";
        return exige && !flgDerivadoCombustivel;
    }

    /// <summary>
    /// A recusa da venda que exige DIFAL, que o PDV não calcula.
    /// </summary>
    public static RecusaNfe RecusaDifal(string ufDestino, string indicadorIe) => new(
        "V10",
        $"Venda para consumidor final {(indicadorIe == "2" ? "contribuinte isento" : "não contribuinte")} "
        + $"de outra UF ({ufDestino}) exige DIFAL, que o PDV ainda não calcula. "
        + "Se o cliente retirou a mercadoria na loja, marque Retirada na loja; senão, emita pelo ERP.",
        null, null);

    /// <summary>
    /// O item saindo com os campos de partilha zerados.
    /// </summary>
    public static ItemNfeCalculado SemDifal(ItemNfeCalculado item) => item with
    {
        ValIcmsUfDest = 0, ValIcmsUfRemet = 0, ValPicmsInter = 0, ValFcpUfDest = 0,
    };

    /// <summary>
    /// A alíquota do SN sobre o total dos itens com CSOSN 101; zero fora do Simples.
    /// </summary>
    public static double TotalCreditoSimples(LojaErpNfe loja, IEnumerable<ItemNfeCalculado> itens)
    {
        if (!SimplesNacional(loja.TpoRegime)) return 0;
        double soma = 0;
        foreach (var i in itens) if (i.NumCst == "101") soma = Truncado(soma + i.Subtotal);
        var aliq = Truncado(loja.ValAliqSimples * soma) / 100;
        return aliq < 0 ? 0 : aliq;
    }

    /// <summary>
    /// Trunca em duas casas decimais.
    /// </summary>
    private static double Truncado(double valor) => ArredondamentoErp.Trunc(2, valor);

    /// <summary>Código + nome, como nas mensagens do item.</summary>
    private static string Produto(ItemNfeCalculado item)
        => $"{item.CodProduto} - {item.DesDescricaoProduto.Trim()}";
}
