namespace Pdv.Nucleo.Venda
{
    /// <summary>
    /// Venda que carrega um recebimento TEF no TEF Dial: venda local (VENDAPDV) ou, para o caminho
    /// pela NFC-e, venda POS cuja NFC-e nasceu na CAIXA (FISCAL.NUM_VENDAPDV_ORIGEM), quando a NFC-e
    /// passa a ser a emissao principal e o VENDAPDV fica incompleto demais para ser recompra.
    /// </summary>
    /// <param name="CodVenda">VENDAPDV de origem; quando <paramref name="ChaveNfce"/> vem preenchida e esta venda esta POS, e o do CUPOM NAO FISCAL que registou o recebimento.</param>
    /// <param name="ChaveNfce">Chave de acesso da NFC-e quando a venda e POS e o recebimento foi gravado nessa NFC-e; nulo para vendas locais.</param>
    /// <param name="PaymentId">Identificador da aprovacao TEF.</param>
    /// <param name="NumTransacao">NSU/transacao TEF para repetir a reimpressao.</param>
    /// <param name="NumCaixa">Caixa onde o recebimento TEF foi aprovado.</param>
    /// <param name="Dia">Data comercial da venda de origem.</param>
    /// <param name="Valor">Valor liquido (recebido menos troco) da aprovacao.</param>
    /// <param name="TpoForma">Tipo da forma de pagamento da aprovacao (VENDAFORMAPAGTO.TPO_FORMA): identifica o recebimento quanto tem mais de um.</param>
    public sealed record ReferenciaVendaTef(
        long CodVenda,
        string ChaveNfce,
        string PaymentId,
        string NumTransacao,
        int NumCaixa,
        DateTime? Dia,
        decimal Valor,
        int TpoForma);
}
