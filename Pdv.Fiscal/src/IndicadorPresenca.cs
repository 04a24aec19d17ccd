namespace Pdv.Fiscal;

/// <summary>
/// O campo <c>indPres</c> da NFC-e: como o cliente comprou.
/// </summary>
/// <remarks>
/// O PDV oferece:
/// <list type="bullet">
/// <item>1 – presencial (venda no balcão)</item>
/// <item>5 – presencial fora do estabelecimento</item>
/// </list>
/// </remarks>
public static class IndicadorPresenca
{
    /// <summary>
    /// EntregaADomicilio is not among the screen options but is still used by RecusaNfe.
    /// </summary>
    public const int Presencial = 1;
    public const int ForaDoEstabelecimento = 5;
    public const int EntregaADomicilio = 4;

    /// <summary>
    /// Os códigos do leiaute: 0 a 5 e 9.
    /// </summary>
    public static bool Valido(int codigo) => codigo is >= 0 and <= 5 or 9;

    /// <summary>
    /// As opções que a tela mostra; cada texto começa pelo código.
    /// </summary>
    public static IReadOnlyList<Opcao> Opcoes { get; } =
    [
        new(Presencial, "1 – Presencial"),
        new(ForaDoEstabelecimento, "5 – Presencial fora do estabelecimento"),
    ];

    /// <summary>
    /// A opção do código, ou o "1 – Presencial" se o código não está na lista.
    /// </summary>
    public static Opcao DoCodigo(int codigo)
    {
        // An unknown code falls back to the first option, Presencial, so the result is always one
        // the screen offers.
        return Opcoes.FirstOrDefault(o => o.Codigo == codigo) ?? Opcoes[0];
    }

    /// <summary>
    /// Se a forma de pagamento do menu é cartão ou PIX (códigos 2 e 3, mais 10 e 17).
    /// </summary>
    public static bool EhCartaoOuPix(int tpoForma)
    {
        // The card and PIX codes are hard-coded here; other payment codes are treated as not
        // electronic.
        return tpoForma is 2 or 3 or 10 or 17;
    }

    /// <summary>
    /// O indPres de uma venda. Se algum cartão ou PIX entrou, vale a opção escolhida pelo
    /// operador; sem pagamento eletrônico fica <see cref="Presencial"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// Se <paramref name="tposForma"/> é nulo.
    /// </exception>
    public static int DaVenda(IEnumerable<int> tposForma, int escolhido)
    {
        ArgumentNullException.ThrowIfNull(tposForma, nameof(tposForma));

        // With no card or PIX payment, including an empty list, the operator's choice is ignored
        // and the result is Presencial. Any is evaluated once and stops at the first match.
        return !tposForma.Any(EhCartaoOuPix) ? Presencial : DoCodigo(escolhido).Codigo;
    }

    /// <summary>
    /// Se o indIntermed cabe com este indPres: 1 a 4 e 9.
    /// </summary>
    public static bool AceitaIndIntermed(int indPres)
    {
        // Codes 0 and 5 are excluded, so for those indIntermed is never written.
        return indPres is >= 1 and <= 4 or 9;
    }

    /// <summary>
    /// O motivo de a NF-e recusar o código; <c>null</c> se a NF-e aceita o código.
    /// </summary>
    public static string? RecusaNfe(int indPres)
    {
        // Codes outside the layout are checked first, so the delivery message only applies to
        // valid codes.
        if (!Valido(indPres))
        {
            return $"Indicador de presença {indPres} fora do leiaute da NF-e.";
        }
        return indPres == EntregaADomicilio
            ? "A NF-e não aceita “4 – Entrega a domicílio”: o código é só da NFC-e (rejeição 794 da SEFAZ)."
            : null;
    }

    /// <summary>
    /// Item do combo: o código e o texto mostrado, que é também o <c>ToString</c>.
    /// </summary>
    public sealed record Opcao(int Codigo, string Texto)
    {
        public override string ToString() => Texto;
    }
}
