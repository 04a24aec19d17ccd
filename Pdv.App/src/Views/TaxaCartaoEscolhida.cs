namespace Pdv.App.Views;

    /// <summary>
    ///     Resultado devolvido pela <see cref="TaxaCartaoPage" /> quando o operador escolhe um plano.
    /// </summary>
    /// <param name="CodTaxaCartaoItem">Plano escolhido (PK em <c>taxacartao_item</c>).</param>
    /// <param name="QtdParcela">Número de parcelas (1 para débito/à vista).</param>
    /// <param name="PerTaxa">Taxa em percentual.</param>
    /// <param name="QtdDiasParaReceber">Dias até cair o recebível do cartão na conta do lojista.</param>
    /// <param name="CodAutorizacao">NSU/autorização da transação, quando o cartão já foi processado.</param>
    public sealed record TaxaCartaoEscolhida(
        long CodTaxaCartaoItem,
        int QtdParcela,
        decimal PerTaxa,
        int QtdDiasParaReceber,
        string CodAutorizacao,
        long CodOperadora = 0,
        long CodBandeira = 0,
        string DesBandeira = "",
        string TipoTransacao = "");
