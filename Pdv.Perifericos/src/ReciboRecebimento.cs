/*
 * Builds the title-payment receipt in two forms. Montar returns cupom lines laid out as a fixed
 * 46-column table. MontarFolha maps the titles to TituloDoReciboFolha and hands them to
 * ReciboRecebimentoFolha.Montar to get pages. Both compute the remaining amount and the change
 * from the same two totals.
 */
namespace Pdv.Perifericos;

public sealed record TituloDoRecibo(long IdTitulo, decimal ValOriginal);

public static class ReciboRecebimento
{
    /// <summary>
    /// Table columns 8 + 16 + 9 + 10 plus three separating spaces add up to exactly this width.
    /// </summary>
    public const int Largura = 46;

    private static readonly System.Globalization.CultureInfo PtBr
        = new System.Globalization.CultureInfo("pt-BR");

    public static IReadOnlyList<LinhaCupom> Montar(
        IReadOnlyList<TituloDoRecibo> titulos, string nomeCliente,
        string desFormaPagamento, decimal totalTitulos, decimal totalPago,
        int numCaixa, CabecalhoLoja loja, DateTime agora, bool comCabecalhoTexto)
    {
        var linhas = new List<LinhaCupom>();

        if (comCabecalhoTexto)
        {
            var cabecalho = ComprovanteCaixa.Cabecalho(loja);
            linhas.Add(new LinhaCupom(cabecalho[0], Negrito: true, Centrada: true));
            foreach (var l in cabecalho.Skip(1))
            {
                linhas.Add(new LinhaCupom(l, Centrada: true));
            }

            linhas.Add(new LinhaCupom());
        }

        linhas.Add(Traco());
        linhas.Add(new LinhaCupom("RECEBIMENTO DE TÍTULO", Negrito: true, Dupla: true, Centrada: true));
        linhas.Add(new LinhaCupom(
            "Data Quitação: " + agora.ToString("dd/MM/yyyy HH:mm:ss", PtBr), Centrada: true));
        linhas.Add(Traco());
        // Headers pass through Coluna as well, so "Nº Título" (9 chars) is cut to "Nº Títul" to
        // fit its 8-char column.
        linhas.Add(new LinhaCupom(
            Coluna("Nº Título", 8) + " " + Coluna("Cliente", 16) + " "
            + Coluna("Valor", 9) + " " + Coluna("Quitação", 10), Negrito: true));
        linhas.Add(Traco());

        // Every row repeats nomeCliente and uses the date of agora as its settlement date. Names
        // longer than 16 chars are truncated.
        foreach (var t in titulos)
        {
            linhas.Add(new LinhaCupom(
                Coluna(t.IdTitulo.ToString(), 8) + " " + Coluna(nomeCliente, 16) + " "
                + Coluna(t.ValOriginal.ToString("#,##0.00", PtBr), 9) + " "
                + Coluna(agora.ToString("dd/MM/yyyy", PtBr), 10)));
        }

        linhas.Add(Traco());

        // At most one of these two values is nonzero. Titles of 100 with 120 paid give remaining 0
        // and change 20, while 80 paid gives remaining 20 and change 0.
        decimal totalRestante = totalPago < totalTitulos ? totalTitulos - totalPago : 0;
        decimal totalTroco = totalPago > totalTitulos ? totalPago - totalTitulos : 0;

        linhas.Add(Par("Forma Pagto:", desFormaPagamento));
        // The "0.00" format has no thousands separator, unlike the table values: 1234.5 prints
        // "1234,50".
        linhas.Add(Par("Total títulos:", totalTitulos.ToString("0.00", PtBr)));
        linhas.Add(Par("Total pago:", totalPago.ToString("0.00", PtBr)));
        linhas.Add(Par("Total restante:", totalRestante.ToString("0.00", PtBr)));
        linhas.Add(Par("Total troco:", totalTroco.ToString("0.00", PtBr)));
        linhas.Add(new LinhaCupom());

        linhas.Add(new LinhaCupom($"Nº Caixa: {numCaixa}", Centrada: true));
        linhas.Add(new LinhaCupom());
        linhas.Add(new LinhaCupom());
        linhas.Add(new LinhaCupom());
        linhas.Add(new LinhaCupom(new string('_', 30), Centrada: true));
        linhas.Add(new LinhaCupom("Assinatura", Centrada: true));
        linhas.Add(new LinhaCupom());
        linhas.Add(Traco());

        return linhas;
    }

    /// <summary>
    /// Recibo de recebimento montado em paginas. Diferente de <see cref="Montar"/>,
    /// que produz linhas de cupom.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> MontarFolha(
        IReadOnlyList<TituloDoRecibo> titulos, string nomeCliente,
        string desFormaPagamento, decimal totalTitulos, decimal totalPago,
        int numCaixa, CabecalhoLoja loja, DateTime agora,
        FormatoImpressao formato, string? caminhoLogo, float dpi)
    {
        // Only titulos is null-checked here, since it is enumerated before the call.
        ArgumentNullException.ThrowIfNull(titulos);

        decimal totalRestante = totalPago < totalTitulos ? totalTitulos - totalPago : 0;
        decimal totalTroco = totalPago > totalTitulos ? totalPago - totalTitulos : 0;

        var itens = new List<TituloDoReciboFolha>();
        itens.AddRange(titulos.Select(t => new TituloDoReciboFolha(
            t.IdTitulo, nomeCliente, t.ValOriginal)));

        // Change is passed before the remaining amount, which is wrapped as a nullable, in the
        // argument order this call uses.
        return ReciboRecebimentoFolha.Montar(
            itens.AsReadOnly(),
            nomeCliente,
            desFormaPagamento,
            totalTitulos,
            totalPago,
            totalTroco,
            new decimal?(totalRestante),
            agora,
            numCaixa,
            loja,
            formato,
            caminhoLogo,
            dpi);
    }

    private static LinhaCupom Traco() => new LinhaCupom(new string('-', Largura));

    /// <summary>
    /// The label is padded to 16 chars so the values line up: "Total restante:" (15 chars) gets one
    /// trailing space.
    /// </summary>
    private static LinhaCupom Par(string rotulo, string valor) =>
        new LinhaCupom(valor, RotuloNegrito: rotulo.PadRight(16));

    /// <summary>
    /// Truncates to tamanho and then pads, so the result is always exactly tamanho chars long.
    /// </summary>
    private static string Coluna(string texto, int tamanho) =>
        (texto.Length > tamanho ? texto[..tamanho] : texto).PadRight(tamanho);
}

public sealed record TituloDoReciboAntigo(long CodTitulo, string Cliente, decimal ValOriginal);
