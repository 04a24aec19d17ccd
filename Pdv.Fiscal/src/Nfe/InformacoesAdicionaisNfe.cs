using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// infAdFisco + infCpl da NF-e emitida pelo PDV.
/// </summary>
internal static class InformacoesAdicionaisNfe
{
    internal const string TextoSimples =
        " DOCUMENTO EMITIDO POR ME OU EPP OPTANTE PELO SIMPLES NACIONAL NAO GERA DIREITO A CREDITO FISCAL ";

    internal const string TextoDifalAdi =
        " ICMS DIFAL NAO RECOLHIDO NOS TERMOS DA ADI 5469/2021 STF";

    /// <summary>Os totais do DIFAL zerados.</summary>
    internal const string TextoDifalZerado =
        " VALORES TOTAIS DO ICMS INTERESTADUAL: DIFAL DA UF DESTINO R$: 0.00 + FCP R$: 0.00; DIFAL DA UF ORIGEM R$: 0.00";

    internal const string TextoDiferimento =
        " ICMS DIFERIDO CONFORME ART. 389 INCISO III E IV  DO RICMS/ SP DECRETO 45.490/2000";
    internal const string TextoMonofasico =
        " ICMS MONOFASICO SOBRE COMBUSTIVEIS COBRADO ANTERIORMENTE CONFORME CONVENIO ICMS 199/2022";

    /// <summary>
    /// infAdFisco da NF-e. Fora das naturezas de Remessa entra o texto do DIFAL zerado.
    /// </summary>
    public static string InfAdFisco(
        ContextoFiscalNfe contexto,
        IReadOnlyList<ItemVendaNfe> itensVenda,
        EscolhasNfe escolhas,
        IReadOnlyList<ItemNfeCalculado> itens,
        TotaisNfe totais)
    {
        var loja = contexto.Loja;
        var destinatario = escolhas.Destinatario;
        var foraDeRemessa = (contexto.Naturezas
            .FirstOrDefault(n => n.CodNatureza == escolhas.CodNatureza)?.TpoOperacao ?? "") != "Remessa";
        var pfNaoContribuinte = destinatario.FlgConsumidorFinal;
        var ieNaoContribuinte = (destinatario.TpoInscricaoEstadual ?? "").Trim() == "9";

        var sb = new StringBuilder();
        var (totFederal, totEstadual, totMunicipal) = Ibpt(itens, contexto.Ibpt);
        sb.Append(
            "VALOR APROXIMADO DOS TRIBUTOS LEI FEDERAL 12.741/2012 " + FormatoErp.Arredonda(totFederal)
            + " FEDERAL, " + FormatoErp.Arredonda(totEstadual) + " ESTADUAL, "
            + FormatoErp.Arredonda(totMunicipal) + " MUNICIPAL FONTE: IBPT ");

        if (loja.TpoRegime == 5)
        {
            if (loja.ValAliqSimples > 0) sb.Append(Funrural(loja.ValAliqSimples, totais.ValTotal));
        }
        else if (IcmsNfe.SimplesNacional(loja.TpoRegime))
        {
            sb.Append(TextoSimples).Append(totais.ValIcms > 0 ? "DE ICMS" : "DE").Append(" ISS E IPI");
            // Não contribuinte com CFOP 6107/6108: DIFAL não recolhido.
            if (ieNaoContribuinte && itens.Any(i => i.NumCfop is "6107" or "6108"))
                sb.Append(TextoDifalAdi);
            if (totais.ValTotalSimplesNacional > 0)
                sb.Append(CreditoSimples(totais.ValTotalSimplesNacional, loja.ValAliqSimples));
            if (foraDeRemessa && !pfNaoContribuinte && !ieNaoContribuinte) sb.Append(TextoDifalZerado);
        }
        else
        {
            if (foraDeRemessa && pfNaoContribuinte) sb.Append(TextoDifalZerado);
            // Órgão público com retenção de IR.
            if (destinatario.FlgOrgaoPublico && loja.ValAliqRetencaoIr > 0)
                sb.Append(RetencaoIr(loja.ValAliqRetencaoIr, totais.ValTotal));
        }

        if (itens.Any(i => i.NumCst == "51")) sb.Append(TextoDiferimento);

        if (itens.Any(i => i.ValVicmsMonoRet > 0)) sb.Append(TextoMonofasico);

        sb.Append(TextosDasRegras(itensVenda, contexto.Regras.Impostos));

        var operador = escolhas.ObservacaoOperador ?? "";
        if (operador.Length > 0) sb.Append(' ').Append(operador);
        return SaneadorTextoNfe.Aparar(sb.ToString());
    }

    /// <summary>
    /// Os tributos aproximados do IBPT: uma soma por item de trunc2(subtotal × alíquota).
    /// </summary>
    public static (double Federal, double Estadual, double Municipal) Ibpt(IReadOnlyList<ItemNfeCalculado> itens, IbptNfe ibpt)
    {
        double vN = 0, vE = 0, vM = 0;
        foreach (var i in itens)
        {
            var (n, e, m) = IbptDoItem(i, ibpt);
            vE = ArredondamentoErp.Trunc(2, vE + e);
            vM = ArredondamentoErp.Trunc(2, vM + m);
            vN = ArredondamentoErp.Trunc(2, vN + n);
        }
        return (vN, vE, vM);
    }

    /// <summary>Um item do IBPT: a linha do NCM com menor Id; zero sem linha.</summary>
    public static (double Federal, double Estadual, double Municipal) IbptDoItem(ItemNfeCalculado item, IbptNfe ibpt)
    {
        var ncm = item.NumNcm ?? "";
        var linha = ibpt.Linhas
            .Where(l => string.Equals(l.Ncm, ncm, StringComparison.Ordinal))
            .OrderBy(l => l.Id)
            .FirstOrDefault();
        if (linha is null) return (0, 0, 0);
        return (
            ArredondamentoErp.Trunc(2, item.Subtotal * linha.ValorNacional / 100),
            ArredondamentoErp.Trunc(2, item.Subtotal * linha.ValorEstadual / 100),
            ArredondamentoErp.Trunc(2, item.Subtotal * linha.ValorMunicipal / 100));
    }

    /// <summary>
    /// As descrições complementares das regras dos itens, distintas por imposto.id,
    /// na ordem dos itens do carrinho.
    /// </summary>
    public static string TextosDasRegras(IReadOnlyList<ItemVendaNfe> itensVenda, IReadOnlyList<ImpostoCapaNfe> impostos)
    {
        var vistos = new HashSet<long>();
        var sb = new StringBuilder();
        foreach (var item in itensVenda)
        {
            var regra = impostos.FirstOrDefault(i => i.Id == item.CodImposto);
            if (regra is null || !vistos.Add(regra.Id)) continue;
            var desc = regra.DesInfCpl ?? "";
            if (desc != "") sb.Append(' ').Append(SaneadorTextoNfe.Aparar(desc));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Texto do Funrural do produtor rural: o valor é alíquota × total, truncado em duas casas.
    /// </summary>
    internal static string Funrural(double aliquota, double valTotal)
    {
        var a = DecimalJava.ValueOf(aliquota);
        var v = DecimalJava.Exato(valTotal);
        double valor;
        {
            var raw = new DecimalJava(a.Inteiro * v.Inteiro, a.Escala + 2 + v.Escala);
            raw = raw.ComEscala(2, trunca: true);
            valor = raw.ParaDouble();
        }
        return " PRODUTOR RURAL, CONFORME ART. 151 PARTE 9 ANEXO X DO RICMS/23, ISENTO DE ICMS, VALOR DE R$ "
               + FormatoErp.Arredonda(valor)
               + " ALIQUOTA " + FormatoErp.Arredonda(aliquota)
               + "% DESTINADO AO FUNRURAL ART25 DA LEI Nº 8.212, DE 1998. TIPO DE EMISSÃO: NORMAL";
    }

    /// <summary>
    /// Texto do crédito do SN: o total do crédito e a alíquota do Simples.
    /// </summary>
    internal static string CreditoSimples(double valTotalSimplesNacional, double aliquotaSimples)
        => " PERMITE O APROVEITAMENTO DO CREDITO DE ICMS NO VALOR DE " + FormatoErp.DuasCasasPtBr(valTotalSimplesNacional)
           + " CORRESPONDENTE ALIQ. DE " + FormatoErp.ArredondaAliqSN(aliquotaSimples) + "% NOS TERMOS DO ART 23 DA LC 123.";

    /// <summary>
    /// Texto da retenção de IR: a alíquota e o valor (alíquota / 100) × total.
    /// </summary>
    internal static string RetencaoIr(double aliquota, double valTotal)
    {
        var calc = aliquota / 100 * valTotal;
        return " CONFORME IN RFB Nº 1234/2012 ALTERADA PELA IN RFB Nº 2145/2023, APLICA-SE RETENCAO DOS IMPOSTOS: IR ALIQUOTA "
               + FormatoErp.Arredonda(aliquota) + "% E VALOR R$ " + FormatoErp.Arredonda(calc) + " ";
    }

    /// <summary>
    /// infCpl da NF-e: o celular, a observação e o caixa/cupom; vazio quando a parte
    /// saneada da observação com o caixa/cupom sai vazia.
    /// </summary>
    public static string InfCpl(string celular, string observacao, int numCaixa, long numCupom)
    {
        var sb = new StringBuilder();
        sb.Append(string.IsNullOrEmpty(celular) ? "" : "Celular: " + ChaveAcesso.SoNumeros(SaneadorTextoNfe.Aparar(celular)) + ";");
        // Caixa/cupom por último.
        var caixaCupom = CaixaCupom(numCaixa, numCupom);
        var dados = SaneadorTextoNfe.S4(observacao + ";" + caixaCupom);
        return dados.Length == 0 ? "" : sb + dados;
    }

    /// <summary>Caixa e cupom do PDV.</summary>
    internal static string CaixaCupom(int numCaixa, long numCupom)
        => "Caixa:" + numCaixa.ToString(CultureInfo.InvariantCulture)
           + " - Cupom:" + numCupom.ToString(CultureInfo.InvariantCulture);
}
