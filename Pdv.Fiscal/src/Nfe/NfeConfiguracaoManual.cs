using Pdv.Dados;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// As condicoes da nota: tipo de inscricao estadual do destinatario, tipo de operacao da
/// natureza escolhida, UF efetiva e UF da loja.
/// </summary>
internal sealed record CondicoesNotaNfe(
    string TpoInscricaoEstadual,
    string TpoOperacao,
    string UfEfetiva,
    string UfLoja)
{
    /// <summary>
    /// Compares the effective UF with the store's UF to decide an in-state operation.
    /// </summary>
    public bool DentroDoEstado => RegraFiscalNfe.DentroDoEstado(UfEfetiva, UfLoja);

    public static CondicoesNotaNfe Da(ContextoFiscalNfe contexto, EscolhasNfe escolhas)
    {
        // An unknown nature code gives an empty operation type instead of failing.
        var natureza = contexto.Naturezas.FirstOrDefault(n => n.CodNatureza == escolhas.CodNatureza);
        return new CondicoesNotaNfe(
            escolhas.Destinatario.TpoInscricaoEstadual.Trim(),
            natureza?.TpoOperacao ?? "",
            RegraFiscalNfe.UfEfetiva(contexto, escolhas),
            RegraFiscalNfe.Sigla(contexto.Loja.Uf));
    }
}

/// <summary>
/// A regra fiscal de um item, o ICMS por UF e a recusa, quando houver.
/// </summary>
internal sealed record RegraDoItemNfe(ImpostoItemNfe? Regra, IcmsUfNfe? IcmsUf, RecusaNfe? Recusa);
