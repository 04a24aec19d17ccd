/*
 * Picks the tax rule for each NF-e item. Resolver checks the product's tax code and then asks
 * Selecionar for a variation: the first non-default variation whose conditions all pass, or else
 * the default one. It then takes the ICMS line for the effective state through LinhaIcmsUf. Any
 * failure along the way comes back as a RecusaNfe inside RegraDoItemNfe rather than as an
 * exception. The state helpers all normalize through Sigla, so comparisons ignore case and
 * surrounding blanks.
 */
using System.Linq;

namespace Pdv.Fiscal.Nfe;

// regra fiscal de cada item da NF-e: escolhe a variacao do imposto (imposto_item) que
// casa com as condicoes da nota e a linha de ICMS por UF dessa variacao
internal static class RegraFiscalNfe
{
    internal const string NaturezaDaOperacao = "NATUREZA DA OPERAÇÃO";
    internal const string DestinoDaOperacao = "DESTINO DA OPERAÇÃO";
    internal const string VariacaoPorEstado = "VARIAÇÃO POR ESTADO";

    internal const string Devolucao = "DEVOLUÇÃO";
    internal const string TransferenciaDeMercadoria = "TRANSFERENCIA DE MERCADORIA";
    internal const string ContribuinteIcms = "CONTRIBUINTE ICMS";
    internal const string ContribuinteIsento = "CONTRIBUINTE ISENTO";
    internal const string NaoContribuinte = "NÃO CONTRIBUINTE";
    internal const string Industrializacao = "INDUSTRIALIZAÇÃO";
    internal const string Remessa = "REMESSA";

    private const string UfExterior = "EX";

    public static string UfEfetiva(ContextoFiscalNfe contexto, EscolhasNfe escolhas) =>
        UfEfetiva(escolhas.RetiradaNaLoja, contexto.Loja.Uf, escolhas.Destinatario.Uf);

    /// <summary>
    /// In-store pickup taxes by the store's state, otherwise by the recipient's, e.g. (false, "SP",
    /// " rj ") gives "RJ".
    /// </summary>
    public static string UfEfetiva(bool retiradaNaLoja, string ufLoja, string ufDestinatario) =>
        Sigla(retiradaNaLoja ? ufLoja : ufDestinatario);

    /// <summary>
    /// An empty state counts as inside the store's state.
    /// </summary>
    public static bool DentroDoEstado(string ufEfetiva, string ufLoja)
    {
        var sigla = Sigla(ufEfetiva);
        return sigla.Length == 0 || sigla == Sigla(ufLoja);
    }

    // UF vazia ou exterior usa a UF da loja
    public static string UfParaImposto(string ufEfetiva, string ufLoja)
    {
        var sigla = Sigla(ufEfetiva);
        return sigla.Length == 0 || sigla == UfExterior ? Sigla(ufLoja) : sigla;
    }

    /// <summary>
    /// Null becomes "", so callers never get null back.
    /// </summary>
    internal static string Sigla(string? uf) => (uf ?? "").Trim().ToUpperInvariant();

    // escolhe a variacao do imposto do produto e a linha de ICMS por UF dela
    public static RegraDoItemNfe Resolver(
        RegrasFiscaisNfe regras, ItemVendaNfe item, int nItem, CondicoesNotaNfe nota)
    {
        var produto = Produto(item);

        // The checks run in order V02, V03, V04, V05, and the first failure ends the method.
        if (item.CodImposto <= 0)
        {
            return SemRegra(new RecusaNfe("V02",
                $"{produto}: produto sem regra fiscal (imposto) no cadastro.", nItem));
        }

        if (!regras.Impostos.Any(i => i.Id == item.CodImposto))
        {
            return SemRegra(new RecusaNfe("V03",
                $"Regra fiscal {item.CodImposto} não encontrada no ERP.", nItem));
        }

        var imposto = Selecionar(regras, item.CodImposto, nota, item.FlgProducaoPropria);
        if (imposto is null)
        {
            return SemRegra(new RecusaNfe("V04",
                $"{produto}: não foi possível encontrar o imposto padrão do produto.", nItem));
        }

        var uf = UfParaImposto(nota.UfEfetiva, nota.UfLoja);

        // For V05 the chosen variation is still returned, with a placeholder ICMS line holding
        // only the variation id and state.
        var linha = LinhaIcmsUf(regras, imposto.Id, uf);
        if (linha is null)
        {
            return new RegraDoItemNfe(imposto, new IcmsUfNfe { ImpostoItem = imposto.Id, Uf = uf },
                new RecusaNfe("V05",
                    $"{produto}: não foi possível encontrar a configuração de ICMS-UF para o estado {uf}. Verifique a tabela de alíquotas por UF.",
                    nItem));
        }

        return new RegraDoItemNfe(imposto, linha, null);
    }

    // entre as variacoes nao padrao do imposto, fica com a primeira cujas condicoes batem;
    // se nenhuma casa, o padrao (flgpadrao)
    public static ImpostoItemNfe? Selecionar(
        RegrasFiscaisNfe regras, long codImposto, CondicoesNotaNfe nota, bool producaoPropria)
    {
        // Lowest id wins among the candidates, so the order of the rows in regras does not change
        // the result.
        var candidatas = regras.ImpostoItens
            .Where(r => r.ImpostoCapa == codImposto && r.FlgPadrao == false)
            .OrderBy(r => r.Id);

        foreach (var variacao in candidatas)
        {
            if (CondicoesPassam(regras, variacao, nota, producaoPropria)) return variacao;
        }

        // Falls back to the default with the lowest id, and gives null (V04 in Resolver) when the
        // tax has no default.
        return regras.ImpostoItens
            .Where(r => r.ImpostoCapa == codImposto && r.FlgPadrao == true)
            .OrderBy(r => r.Id)
            .FirstOrDefault();
    }

    // linha de ICMS por UF da variacao
    public static IcmsUfNfe? LinhaIcmsUf(RegrasFiscaisNfe regras, long impostoItem, string uf) =>
        regras.IcmsUf
            .Where(l => l.ImpostoItem == impostoItem
                        && string.Equals(l.Uf, uf, StringComparison.OrdinalIgnoreCase))
            .OrderBy(l => l.Id)
            .FirstOrDefault();

    internal static string Produto(ItemVendaNfe item) => $"{item.CodProduto} - {item.Descricao.Trim()}";

    /// <summary>
    /// The rule is null and the ICMS line is empty whenever the refusal comes before a variation is
    /// chosen.
    /// </summary>
    private static RegraDoItemNfe SemRegra(RecusaNfe recusa) => new(null, new(), recusa);

    // toda condicao da variacao precisa passar, token a token
    private static bool CondicoesPassam(
        RegrasFiscaisNfe regras, ImpostoItemNfe variacao, CondicoesNotaNfe nota, bool producaoPropria)
    {
        // Only conditions tied to this variation are checked, so a variation with no conditions
        // always passes.
        foreach (var condicao in regras.Condicoes)
        {
            if (condicao.ImpostoItem != variacao.Id) continue;

            foreach (var token in condicao.Conteudo.Split(';'))
            {
                if (!TokenPassa(token, condicao.DescricaoCondicao, nota, producaoPropria)) return false;
            }

            // A per-state condition also needs the note's state inside its text, e.g. "SP;RJ"
            // passes for "RJ". Its tokens "SP" and "RJ" fall into TokenPassa's default and pass
            // there.
            if (condicao.DescricaoCondicao == VariacaoPorEstado
                && !condicao.Conteudo.Contains(nota.UfEfetiva, StringComparison.Ordinal)) return false;
        }

        return true;
    }

    // token que o codigo nao conhece passa
    private static bool TokenPassa(
        string token, string descricao, CondicoesNotaNfe nota, bool producaoPropria) =>
        token switch
        {
            Devolucao => false,
            TransferenciaDeMercadoria => MesmaOperacao(nota.TpoOperacao, "TRANSFERENCIA"),
            ContribuinteIcms => nota.TpoInscricaoEstadual == "1",
            ContribuinteIsento => nota.TpoInscricaoEstadual == "2",
            NaoContribuinte => nota.TpoInscricaoEstadual == "9",
            Industrializacao => descricao switch
            {
                NaturezaDaOperacao => MesmaOperacao(nota.TpoOperacao, "INDUSTRIALIZACAO"),
                DestinoDaOperacao => producaoPropria,
                _ => true
            },
            Remessa => descricao != NaturezaDaOperacao || MesmaOperacao(nota.TpoOperacao, Remessa),
            _ => true
        };

    private static bool MesmaOperacao(string tpoOperacao, string esperado) =>
        string.Equals(tpoOperacao, esperado, StringComparison.OrdinalIgnoreCase);
}
