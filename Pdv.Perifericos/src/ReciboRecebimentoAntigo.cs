using System.Globalization;

namespace Pdv.Perifericos;

/// <summary>
/// O recibo de recebimento no layout antigo: linhas de texto para a térmica, com cabeçalho
/// opcional, tabela dos títulos, totais e assinatura; e a versão em página de A4, que passa
/// os títulos para <see cref="ReciboRecebimentoFolha"/>.
/// </summary>
public static class ReciboRecebimentoAntigo
{
    /// <summary>
    /// Colunas por linha da térmica 80 mm.
    /// </summary>
    public const int Largura = 46;

    /// <summary>
    /// As linhas do recibo de recebimento no layout antigo, em texto. O troco e o restante
    /// saem do que foi pago e do que era devido.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> Montar(
        IReadOnlyList<TituloDoReciboAntigo> titulos, string desFormaPagamento,
        decimal totalTitulos, decimal totalPago, int numCaixa,
        CabecalhoLoja loja, DateTime agora, bool comCabecalhoTexto)
    {
        ArgumentNullException.ThrowIfNull(titulos);

        // The header list is created here and grows through the title rows, totals and footer, so
        // the order of these calls is the print order.
        var linhas = Cabecalho(loja, agora, comCabecalhoTexto);

        foreach (var titulo in titulos)
        {
            // Every row carries the same quitação date, the one passed in, not a date of its own.
            linhas.Add(Linha(titulo, agora));
        }

        linhas.Add(Traco());
        // Only one of troco and restante can be nonzero: with 50.00 due and 60.00 paid, troco is
        // 10.00 and restante 0.00; with 40.00 paid, troco is 0.00 and restante 10.00.
        var troco = totalPago > totalTitulos ? totalPago - totalTitulos : 0m;
        var restante = totalPago < totalTitulos ? totalTitulos - totalPago : 0m;
        linhas.Add(Par("Forma Pagto:", desFormaPagamento));
        linhas.Add(Par("Total títulos:", totalTitulos.ToString("0.00", PtBr)));
        linhas.Add(Par("Total pago:", totalPago.ToString("0.00", PtBr)));
        linhas.Add(Par("Total troco:", troco.ToString("0.00", PtBr)));
        linhas.Add(Par("Total restante:", restante.ToString("0.00", PtBr)));

        // Rodape appends to the same list and returns it, so the caller receives one list holding
        // every line.
        return Rodape(linhas, numCaixa);
    }

    private static List<LinhaCupom> Cabecalho(
        CabecalhoLoja loja, DateTime quitacao, bool comCabecalhoTexto)
    {
        var linhas = new List<LinhaCupom>();
        // O cabeçalho da loja em texto só sai quando pedido; a data impressa é a da quitação.
        if (comCabecalhoTexto)
        {
            // The first header line is bold; the others are plain, and all are centred.
            var cabecalho = ComprovanteCaixa.Cabecalho(loja);
            linhas.Add(new LinhaCupom(cabecalho[0], Negrito: true, Dupla: false, Centrada: true));
            foreach (var linha in cabecalho.Skip(1))
            {
                linhas.Add(new LinhaCupom(linha, Negrito: false, Dupla: false, Centrada: true));
            }
            linhas.Add(new LinhaCupom("", false, false, false));
        }

        linhas.Add(Traco());
        linhas.Add(new LinhaCupom("RECEBIMENTO DE TÍTULO", true, true, true));
        linhas.Add(new LinhaCupom(
            "Data Quitação: " + quitacao.ToString("dd/MM/yyyy HH:mm:ss", PtBr), false, false, true));
        linhas.Add(Traco());
        // Column widths 8+16+9+10 plus three spaces make 46, matching Largura, so the header and
        // rows line up under the dashes.
        linhas.Add(new LinhaCupom(
            Coluna("Nº Título", 8) + " " + Coluna("Cliente", 16) + " " + Coluna("Valor", 9) + " " + Coluna("Quitação", 10),
            Negrito: true, Dupla: false, Centrada: false));
        linhas.Add(Traco());
        return linhas;
    }

    /// <summary>
    /// Each field goes through Coluna, which cuts or pads it to the column width, so a long client
    /// name is truncated rather than shifting the next columns.
    /// </summary>
    private static LinhaCupom Linha(TituloDoReciboAntigo t, DateTime quitacao)
        => new LinhaCupom(
            Coluna(t.CodTitulo.ToString(PtBr), 8) + " " + Coluna(t.Cliente, 16) + " "
            + Coluna(t.ValOriginal.ToString("#,##0.00", PtBr), 9) + " " + Coluna(quitacao.ToString("dd/MM/yyyy", PtBr), 10),
            Negrito: false, Dupla: false, Centrada: false);

    private static List<LinhaCupom> Rodape(List<LinhaCupom> linhas, int numCaixa)
    {
        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(Traco());
        linhas.Add(new LinhaCupom("Nº Caixa: " + numCaixa.ToString(PtBr), false, false, true));
        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(new LinhaCupom(new string('_', 30), false, false, true));
        linhas.Add(new LinhaCupom("Assinatura", false, false, true));
        linhas.Add(new LinhaCupom("", false, false, false));
        linhas.Add(Traco());
        return linhas;
    }

    /// <summary>
    /// O recibo no layout antigo, para reimpressão de um recebimento passado. O troco e o
    /// restante vêm prontos; o restante só sai quando informado.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> MontarReimpressao(
        IReadOnlyList<TituloDoReciboAntigo> titulos, string desFormaPagamento,
        decimal totalTitulos, decimal totalPago, decimal totalTroco, decimal? totalRestante,
        int numCaixa, CabecalhoLoja loja, DateTime quitacao, bool comCabecalhoTexto)
    {
        ArgumentNullException.ThrowIfNull(titulos);

        // Unlike Montar, the totals here are printed as given, so troco and restante may both be
        // nonzero if the caller passes them that way.
        var linhas = Cabecalho(loja, quitacao, comCabecalhoTexto);
        foreach (var titulo in titulos)
        {
            linhas.Add(Linha(titulo, quitacao));
        }

        linhas.Add(Traco());
        linhas.Add(Par("Forma Pagto:", desFormaPagamento));
        linhas.Add(Par("Total títulos:", totalTitulos.ToString("0.00", PtBr)));
        linhas.Add(Par("Total pago:", totalPago.ToString("0.00", PtBr)));
        linhas.Add(Par("Total troco:", totalTroco.ToString("0.00", PtBr)));
        // A null totalRestante omits the line entirely instead of printing 0,00.
        if (totalRestante is decimal restante)
        {
            linhas.Add(Par("Total restante:", restante.ToString("0.00", PtBr)));
        }

        return Rodape(linhas, numCaixa);
    }

    /// <summary>
    /// O recibo no layout antigo, em página de A4, montado por
    /// <see cref="ReciboRecebimentoFolha.Montar"/> com troco e restante calculados aqui.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> MontarFolha(
        IReadOnlyList<TituloDoReciboAntigo> titulos, string nomeCliente, string desFormaPagamento,
        decimal totalTitulos, decimal totalPago, int numCaixa, CabecalhoLoja loja,
        DateTime agora, FormatoImpressao formato, string? caminhoLogo, float dpi)
    {
        ArgumentNullException.ThrowIfNull(titulos);

        // Same rule as in Montar: a negative difference becomes zero, so restante here is never
        // null and Totais always receives a value.
        var troco = totalPago > totalTitulos ? totalPago - totalTitulos : 0m;
        var restante = totalPago < totalTitulos ? totalTitulos - totalPago : 0m;
        var lista = new List<TituloDoReciboFolha>();
        lista.AddRange(titulos.Select(t => new TituloDoReciboFolha(
            t.CodTitulo, t.Cliente, t.ValOriginal)));
        return ReciboRecebimentoFolha.Montar(
            lista, nomeCliente, desFormaPagamento,
            totalTitulos, totalPago, troco, restante,
            agora, numCaixa, loja, formato, caminhoLogo, dpi);
    }

    /// <summary>
    /// O recibo no layout antigo, em página de A4, para reimpressão de um recebimento passado,
    /// com troco e restante informados.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> MontarFolhaReimpressao(
        IReadOnlyList<TituloDoReciboAntigo> titulos, string nomeCliente, string desFormaPagamento,
        decimal totalTitulos, decimal totalPago, decimal totalTroco, decimal? totalRestante,
        int numCaixa, CabecalhoLoja loja, DateTime quitacao,
        FormatoImpressao formato, string? caminhoLogo, float dpi)
    {
        ArgumentNullException.ThrowIfNull(titulos);

        var lista = new List<TituloDoReciboFolha>();
        lista.AddRange(titulos.Select(t => new TituloDoReciboFolha(
            t.CodTitulo, t.Cliente, t.ValOriginal)));
        return ReciboRecebimentoFolha.Montar(
            lista, nomeCliente, desFormaPagamento,
            totalTitulos, totalPago, totalTroco, totalRestante,
            quitacao, numCaixa, loja, formato, caminhoLogo, dpi);
    }

    private static LinhaCupom Traco() => new(new string('-', Largura), false, false, false);

    /// <summary>
    /// The label is padded to 16 columns so the values of all totals start at the same column.
    /// </summary>
    private static LinhaCupom Par(string rotulo, string valor)
        => new(valor, Negrito: false, Dupla: false, Centrada: false, RotuloNegrito: rotulo.PadRight(16));

    /// <summary>
    /// With tamanho 8, "1234567890" becomes "12345678" and "12" becomes "12" followed by six
    /// spaces.
    /// </summary>
    private static string Coluna(string texto, int tamanho)
        => (texto.Length > tamanho ? texto[..tamanho] : texto).PadRight(tamanho);

    private static readonly CultureInfo PtBr = new("pt-BR");
}
