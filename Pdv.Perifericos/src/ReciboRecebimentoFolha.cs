using System.Globalization;

namespace Pdv.Perifericos;

/// <summary>
/// O recibo de recebimento em página de A4: o cabeçalho da loja com o logo, o título, a
/// tabela de quatro colunas dos títulos, o quadro de totalizações, a assinatura e o rodapé.
/// </summary>
public static class ReciboRecebimentoFolha
{
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    // A tabela do recibo: número do título, cliente, valor e data da quitação.
    private static readonly (string Titulo, float Fracao, bool Direita)[] Colunas =
    [
        ("Nº TÍTULO", 0.22f, false),
        ("CLIENTE", 0.46f, false),
        ("VALOR", 0.16f, true),
        ("QUITAÇÃO", 0.16f, false)
    ];

    private const float AlturaLinha = 6.4f;
    private const float Folga = 2f;

    // O espaço, em mm, que o fecho da última página ocupa sem contar as linhas do quadro:
    // a forma de pagamento, a assinatura e o rodapé.
    private const float FechoSemQuadro = 39f;

    // Células por linha do quadro de totalizações.
    private const int ColunasDoQuadro = 4;

    /// <summary>
    /// O recibo em páginas de A4 — cada uma com o cabeçalho, o título e a tabela recomeçando;
    /// o quadro de totais e a assinatura só na última, e o rodapé numerado quando há mais de
    /// uma folha.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> Montar(
        IReadOnlyList<TituloDoReciboFolha> titulos, string nomeCliente, string desForma,
        decimal totalTitulos, decimal totalPago, decimal troco, decimal? restante,
        DateTime quitacao, int numCaixa, CabecalhoLoja loja,
        FormatoImpressao formato, string? caminhoLogo, float dpi)
    {
        ArgumentNullException.ThrowIfNull(titulos);
        ArgumentNullException.ThrowIfNull(loja);

        var nome = (nomeCliente ?? "").Trim();
        var data = quitacao.ToString("dd/MM/yyyy HH:mm", PtBr);
        var subtitulo = nome.Length > 0
            ? $"{nome}  ·  Quitação {data}  ·  Caixa {numCaixa.ToString(PtBr)}"
            : $"Quitação {data}  ·  Caixa {numCaixa.ToString(PtBr)}";

        var totais = Totais(desForma, totalTitulos, totalPago, troco, restante);
        // Ceiling division: five totals in four-cell rows give (5 + 3) / 4 = 2 rows.
        var linhasDoQuadro = (totais.Count + ColunasDoQuadro - 1) / ColunasDoQuadro;
        // Each quadro row adds one and a half row heights; two rows give 39 + 2 × 9.6 = 58.2 mm.
        var fechoComQuadro = FechoSemQuadro + linhasDoQuadro * (AlturaLinha + AlturaLinha / 2f);

        var paginas = new List<PaginaImpressa>();
        var docs = new List<DocumentoA4>();
        var proximo = 0;
        DocumentoA4 doc;
        bool ultima;
        do
        {
            var pagina = new PaginaImpressa(formato, dpi);
            doc = new DocumentoA4(pagina);
            paginas.Add(pagina);
            docs.Add(doc);

            doc.Cabecalho(loja, null, caminhoLogo);
            doc.Titulo("RECIBO DE RECEBIMENTO", subtitulo);
            doc.TabelaCabecalho(Colunas);
            // At least one title fits on a page even when the space is smaller than a row, so the
            // loop always advances.
            var cheia = Math.Max(1, (int)MathF.Floor((doc.RestanteMm - Folga) / AlturaLinha));
            // Rows that fit above the closing block; zero when the block itself takes all the
            // space, so that page carries only the closing part.
            var naUltima = Math.Max(0, (int)MathF.Floor((doc.RestanteMm - fechoComQuadro) / AlturaLinha));
            var faltam = titulos.Count - proximo;
            // The page is the last once the titles still pending fit together with the closing
            // block; with no titles this is true on the first page.
            ultima = faltam <= naUltima;
            var quantos = QuantosNaFolha(faltam, cheia, naUltima);
            for (var i = 0; i < quantos; i++)
            {
                // proximo is incremented before the parity test, so the first row counts as odd
                // and the second gets the alternate shading.
                var titulo = titulos[proximo++];
                doc.TabelaLinha(
                [
                    (titulo.Numero.ToString(PtBr), Colunas[0].Fracao, false),
                    ((titulo.Cliente ?? "").Trim(), Colunas[1].Fracao, false),
                    (DocumentoA4.Moeda(titulo.Valor), Colunas[2].Fracao, true),
                    (quitacao.ToString("dd/MM/yyyy", PtBr), Colunas[3].Fracao, false)
                ], proximo % 2 == 0);
            }
        }
        while (!ultima);

        // O quadro das totalizações e a assinatura — só na última página.
        doc.Pular(4); // até a faixa da forma de pagamento
        doc.Texto("FORMA DE PAGAMENTO", doc.EsquerdaMm, 8f, negrito: true);
        doc.Pular(5);

        // A forma de pagamento que não couber em uma célula vira reticências.
        var larguraCelula = doc.LarguraUtilMm / ColunasDoQuadro;
        // Only the first cell is checked, because the payment form is the only free-text total; 10
        // mm is kept out of the cell width.
        var primeiraPar = doc.Quebrar(totais[0].Item2, larguraCelula - 10f, 9.5f, negrito: true);
        if (primeiraPar.Count > 1)
        {
            totais[0] = (totais[0].Item1, primeiraPar[0] + "...");
        }

        doc.Quadro(totais, ColunasDoQuadro);

        doc.Assinatura(nome.Length > 0 ? nome : "Assinatura do cliente");

        // The footer shows the emission time, not the quitação date, which may be older on a
        // reprint.
        var emitido = DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr);
        // Footers are drawn only after every page exists, because the number of sheets is known
        // only then.
        for (var i = 0; i < docs.Count; i++)
        {
            docs[i].Rodape(docs.Count > 1
                ? $"Documento gerado pelo PDV em {emitido}  ·  Folha {i + 1}/{docs.Count}"
                : $"Documento gerado pelo PDV em {emitido}");
        }

        return paginas;
    }

    internal static List<(string, string)> Totais(
        string desForma, decimal totalTitulos, decimal totalPago, decimal troco, decimal? restante)
    {
        var linhas = new List<(string, string)>
        {
            ("Forma", (desForma ?? "").Trim()),
            ("Total títulos", DocumentoA4.Moeda(totalTitulos)),
            ("Total pago", DocumentoA4.Moeda(totalPago))
        };
        // O troco sai quando houve troco ou quando o restante não é conhecido; o restante,
        // quando informado e houver restante ou não tiver havido troco.
        if (troco > 0 || restante is null)
        {
            linhas.Add(("Total troco", DocumentoA4.Moeda(troco)));
        }

        // Five totals turn into two quadro rows; this count sets the closing block height used for
        // pagination.
        if (restante is { } devido && (devido > 0 || troco <= 0))
        {
            linhas.Add(("Total restante", DocumentoA4.Moeda(devido)));
        }

        return linhas;
    }

    // Quantos títulos vão nesta folha: se o que falta não cabe na última com o fecho, esta
    // leva o excedente, até o limite de uma folha cheia; senão, leva tudo o que falta.
    internal static int QuantosNaFolha(int faltam, int cabemNaCheia, int cabemNaUltima)
        => faltam > cabemNaUltima ? Math.Min(cabemNaCheia, faltam - cabemNaUltima) : faltam;
}
