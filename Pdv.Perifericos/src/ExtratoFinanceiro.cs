/*
 * Builds one customer's financial statement from a DadosExtrato in three forms: text lines for a
 * 46-character receipt roll, text lines for WhatsApp that are drawn into image pages and saved as
 * a size-limited PDF, and positioned text on A4 or half-A4 sheets. Both text forms share the small
 * formatters at the end (columns, cutting, pt-BR currency and dates, non-negative delay), so a
 * change there changes both. The sheet form first splits the titles with TitulosPorFolha. It then
 * draws each page's header and its rows from a running offset, and draws the totals only on the
 * last page. Sheet positions are written in pixels and turned into millimetres by X, W, V and
 * Base.
 */
using System.Globalization;

namespace Pdv.Perifericos;

/// <summary>
/// Extrato financeiro do cliente: cupom de bobina com <see cref="Largura"/> caracteres, texto e PDF
/// para WhatsApp e folha A4.
/// </summary>
public static class ExtratoFinanceiro
{
    /// <summary>
    /// Receipt width in characters. Traco, Texto, Cabec and the slice of TotalComPontos all fill or
    /// cut to it, so changing it resizes every rule and every cut line.
    /// </summary>
    public const int Largura = 46;

    /// <summary>
    /// Every number and date goes through this culture, which gives "." as the thousands separator
    /// and "," as the decimal separator.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// The roll slices this to Largura, so it must stay at least that long or the slice throws. The
    /// sheet draws it whole, centred in the area left of the Valor Bruto column.
    /// </summary>
    private const string TotalComPontos = "TOTAL................................................";

    // Colunas da tabela de títulos no cupom.
    private const int ColEmissao = 9;
    private const int ColVencimento = 22;
    private const int ColAcrescimo = 12;
    private const int ColDesconto = 23;
    private const int ColAtraso = 14;
    /// <summary>
    /// Labels in the roll's totals are padded to this width. For example, "Valor Liquido:" (14
    /// characters) gets 4 spaces before the amount.
    /// </summary>
    private const int RotuloTotal = 18;

    /// <summary>Linhas do extrato por página do PDF.</summary>
    public const int LinhasPorPaginaPdf = 65;

    /// <summary>Teto do PDF para envio por WhatsApp.</summary>
    public const long LimitePdfWhatsApp = 1_000_000;

    // Folha: geometria.
    private const float PxPorMm = 3.7795f;
    /// <summary>
    /// Left offset in millimetres, added only by X. Widths from W and vertical values from V do not
    /// include it.
    /// </summary>
    private const float MargemLateral = 4f;
    /// <summary>
    /// Only X and W apply this factor. V does not, so pixel offsets shrink horizontally but not
    /// vertically.
    /// </summary>
    private const float Encolhe = 0.98f;
    private const float MargemTopo = 10f;
    private const float MargemRodape = 10f;
    /// <summary>
    /// Rows start at MargemTopo + 59 = 69 mm, just under the header's last rule at about 10 +
    /// 206.52/3.7795 ≈ 64.6 mm.
    /// </summary>
    private const float AlturaCabecalho = 59f;
    private const float AlturaLinha = 5f;
    /// <summary>
    /// TitulosPorFolha reserves this band on the last sheet only. RodapeDaFolha's closing rule at
    /// about y + 6.5 mm falls inside it.
    /// </summary>
    private const float AlturaRodape = 9f;
    private const float FonteColunas = 7.5f;

    /// <summary>
    /// O cupom final: cabeçalho da loja → extrato → totais. <paramref name="comCabecalhoTexto"/>
    /// <c>false</c> entrega só o extrato, sem o cabeçalho da loja.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> MontarBobina(DadosExtrato d, CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(loja);

        var linhas = new List<LinhaCupom>();

        if (comCabecalhoTexto)
        {
            // The first header line is taken as the bold title, so Cabecalho must return at least
            // one line or the indexing throws. The remaining lines are centred and plain.
            var cab = ComprovanteCaixa.Cabecalho(loja);
            linhas.Add(new LinhaCupom(cab[0], Negrito: true, Centrada: true));
            foreach (var l in cab.Skip(1))
                linhas.Add(new LinhaCupom(l, Centrada: true));
            linhas.Add(new LinhaCupom(""));
        }

        linhas.Add(Traco());
        linhas.Add(new LinhaCupom("Extrato Financeiro do Cliente", Negrito: true, Centrada: true));
        linhas.Add(Traco());

        // Nome and CpfCnpj are printed and trimmed with no blank check. Every other field prints
        // only when Tem finds text. Cidade also trims Uf, and Numero also trims Complemento
        // through NumeroDoEndereco, so those partners must be non-null whenever the checked field
        // is filled.
        var c = d.Cliente;
        linhas.Add(Texto("NOME: " + c.Nome.Trim()));
        if (Tem(c.Endereco)) linhas.Add(Texto("ENDEREÇO: " + c.Endereco.Trim()));
        if (Tem(c.Bairro)) linhas.Add(Texto("BAIRRO: " + c.Bairro.Trim()));
        if (Tem(c.Cidade)) linhas.Add(Texto("CIDADE/UF: " + c.Cidade.Trim() + "/" + c.Uf.Trim()));
        if (Tem(c.Telefone)) linhas.Add(Texto("TELEFONE: " + c.Telefone.Trim()));
        linhas.Add(Texto("CPF/CNPJ: " + c.CpfCnpj.Trim()));
        if (Tem(c.Numero)) linhas.Add(Texto(NumeroDoEndereco(c)));
        if (Tem(c.Cep)) linhas.Add(Texto("CEP: " + c.Cep.Trim()));
        if (Tem(c.Celular)) linhas.Add(Texto("CELULAR: " + c.Celular.Trim()));

        linhas.Add(Traco());
        linhas.Add(new LinhaCupom("TITULOS A RECEBER", Negrito: true, Centrada: true));
        linhas.Add(Traco());

        // No financeiro novo a descrição não é impressa; no antigo sai uma linha por título.
        linhas.Add(new LinhaCupom(Colunas(("Fatura", 0), ("Emissão", ColEmissao), ("Vencimento", ColVencimento)), Negrito: true));
        // This header follows the same condition as each title's description line, so the header
        // block and every title block have the same shape: four lines in the old module, three in
        // the new.
        if (!d.FinanceiroNovo) linhas.Add(new LinhaCupom("Descrição", Negrito: true));
        // Traced through Colunas: "Valor Bruto" ends at 11, so "Acrescimo" starts at column 12.
        // "Acrescimo" ends at 21, so "Desconto" is padded to column 23.
        linhas.Add(new LinhaCupom(Colunas(("Valor Bruto", 0), ("Acrescimo", ColAcrescimo), ("Desconto", ColDesconto)), Negrito: true));
        linhas.Add(new LinhaCupom(Colunas(("Valor Liquido", 0), ("Atraso", ColAtraso)), Negrito: true));
        linhas.Add(Traco());

        // Column lines are not cut to Largura. A long amount can push a line past 46 characters,
        // and Colunas still keeps at least one space between fields.
        foreach (var t in d.Titulos)
        {
            linhas.Add(new LinhaCupom(Colunas(
                (t.Fatura.ToString(PtBr), 0),
                (Data(t.Emissao), ColEmissao),
                (Data(t.Vencimento), ColVencimento))));
            // A null description becomes an empty line, which keeps the per-title line count
            // fixed.
            if (!d.FinanceiroNovo) linhas.Add(Texto((t.Descricao ?? "").Trim()));
            linhas.Add(new LinhaCupom(Colunas(
                (Moeda(t.Bruto), 0),
                (Moeda(t.Acrescimo), ColAcrescimo),
                (Moeda(t.Desconto), ColDesconto))));
            linhas.Add(new LinhaCupom(Colunas(
                (Moeda(t.Liquido), 0),
                (Atraso(t.DiasAtraso), ColAtraso))));
            linhas.Add(Traco());
        }

        // Only the first Largura characters of the dotted label are printed.
        linhas.Add(new LinhaCupom(TotalComPontos[..Largura], Negrito: true));
        // Each total is summed again from the titles by DadosExtrato on this access.
        linhas.Add(new LinhaCupom("Valor Bruto:".PadRight(RotuloTotal) + Moeda(d.TotalBruto), Negrito: true));
        linhas.Add(new LinhaCupom("Acrescimos:".PadRight(RotuloTotal) + Moeda(d.TotalAcrescimo), Negrito: true));
        linhas.Add(new LinhaCupom("Descontos:".PadRight(RotuloTotal) + Moeda(d.TotalDesconto), Negrito: true));
        linhas.Add(new LinhaCupom("Valor Liquido:".PadRight(RotuloTotal) + Moeda(d.TotalLiquido), Negrito: true));
        linhas.Add(Traco());

        return linhas;
    }

    /// <summary>
    /// O extrato em texto para WhatsApp: cabeçalho da loja → dados do cliente → títulos → totais → emissão.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> MontarWhatsApp(DadosExtrato d, CabecalhoLoja loja)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(loja);

        var linhas = new List<LinhaCupom>();
        // Cuts each store header line to the receipt width and centres it, without the bold first
        // line that the roll uses.
        static LinhaCupom Cabec(string l) => new(Cortar(l, Largura), Centrada: true);

        foreach (var l in ComprovanteCaixa.Cabecalho(loja)) linhas.Add(Cabec(l));
        linhas.Add(Traco());
        linhas.Add(new LinhaCupom("Extrato Financeiro do Cliente", Centrada: true));
        linhas.Add(Traco());
        linhas.Add(new LinhaCupom(""));

        var c = d.Cliente;
        linhas.Add(Texto("Nome: " + c.Nome.Trim()));
        if (Tem(c.Endereco)) linhas.Add(Texto("Endereço: " + c.Endereco.Trim()));
        if (Tem(c.Numero)) linhas.Add(Texto("Nº End: " + c.Numero.Trim()));
        if (Tem(c.Bairro)) linhas.Add(Texto("Bairro: " + c.Bairro.Trim()));
        if (Tem(c.Cep)) linhas.Add(Texto("CEP: " + c.Cep.Trim()));
        if (Tem(c.Cidade)) linhas.Add(Texto("CIDADE/UF: " + c.Cidade.Trim() + "/" + c.Uf.Trim()));
        if (Tem(c.Telefone)) linhas.Add(Texto("Telefone: " + c.Telefone.Trim()));
        if (Tem(c.Celular)) linhas.Add(Texto("Celular: " + c.Celular.Trim()));

        linhas.Add(new LinhaCupom(""));
        linhas.Add(Traco());
        linhas.Add(new LinhaCupom("TITULOS A RECEBER", Centrada: true));
        linhas.Add(Traco());
        linhas.Add(new LinhaCupom(""));

        // In the old module each title adds its description and days late. In the new module
        // neither is printed, whereas the roll always prints the delay.
        foreach (var t in d.Titulos)
        {
            linhas.Add(Texto("Fatura: " + t.Fatura.ToString(PtBr)));
            if (!d.FinanceiroNovo) linhas.Add(Texto("Descrição: " + (t.Descricao ?? "").Trim()));
            linhas.Add(Texto("Data Vencimento: " + Data(t.Vencimento)));
            linhas.Add(Texto("Valor Bruto: " + Moeda(t.Bruto)));
            linhas.Add(Texto("Acrescimo: " + Moeda(t.Acrescimo)));
            linhas.Add(Texto("Desconto: " + Moeda(t.Desconto)));
            linhas.Add(Texto("Valor Liquido: " + Moeda(t.Liquido)));
            if (!d.FinanceiroNovo) linhas.Add(Texto("Dias Atraso: " + Atraso(t.DiasAtraso)));
            linhas.Add(Traco());
        }

        linhas.Add(new LinhaCupom("TOTAIS", Centrada: true));
        linhas.Add(Traco());
        linhas.Add(new LinhaCupom(""));
        linhas.Add(Texto("Valor Bruto: " + Moeda(d.TotalBruto)));
        linhas.Add(Texto("Acrescimo: " + Moeda(d.TotalAcrescimo)));
        linhas.Add(Texto("Desconto: " + Moeda(d.TotalDesconto)));
        linhas.Add(Texto("Valor Liquido: " + Moeda(d.TotalLiquido)));
        linhas.Add(Traco());

        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(Traco());
        // The issue time is formatted as "dd/MM/yyyy HH:mm" in pt-BR and cut to the receipt width.
        linhas.Add(new LinhaCupom(Cortar("Emissao: " + d.Emissao.ToString("dd/MM/yyyy HH:mm", PtBr), Largura),
                                  Centrada: true));
        return linhas;
    }

    /// <summary>
    /// O extrato do WhatsApp em páginas de imagem para o PDF, com até <see cref="LinhasPorPaginaPdf"/>
    /// linhas por página.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> MontarPdfWhatsApp(DadosExtrato d, CabecalhoLoja loja,
                                                                 float dpi = 200f)
    {
        // The null checks happen inside MontarWhatsApp, so this method does not repeat them.
        var linhas = MontarWhatsApp(d, loja);
        var paginas = new List<PaginaImpressa>();
        // Splits the lines into chunks of 65. For example, 150 lines give pages of 65, 65 and 20.
        // MontarWhatsApp always adds rule lines, so at least one page is produced.
        for (int p = 0; p < linhas.Count; p += LinhasPorPaginaPdf)
        {
            // The pages are returned undisposed. The caller owns them and must dispose them, as
            // SalvarPdfWhatsApp does.
            paginas.Add(CupomEmImagem.Desenhar([.. linhas.Skip(p).Take(LinhasPorPaginaPdf)],
                                               null, null, dpi));
        }
        return paginas;
    }

    /// <summary>
    /// Salva o extrato como PDF para o WhatsApp, tentando caber em <paramref name="limiteBytes"/>:
    /// tenta 200, 160 e 130 dpi. Descarta as páginas produzidas a cada tentativa.
    /// Null se salvou (também quando nem a 130 dpi coube); senão, o motivo do <c>SaidaDeImpressao.SalvarPdf</c>.
    /// </summary>
    public static string? SalvarPdfWhatsApp(string caminho, DadosExtrato d, CabecalhoLoja loja,
                                            long limiteBytes = LimitePdfWhatsApp)
    {
        // Each pass rebuilds the pages at a lower dpi and saves to the same path. The file that
        // remains is from the last attempt made.
        foreach (float dpi in new float[] { 200f, 160f, 130f })
        {
            var paginas = MontarPdfWhatsApp(d, loja, dpi);
            string? erro;
            try
            {
                erro = SaidaDeImpressao.SalvarPdf(caminho, paginas, "Extrato financeiro", true);
            }
            finally
            {
                // Disposing in finally frees the page images even when SalvarPdf throws.
                foreach (var p in paginas) p.Dispose();
            }
            // A save error ends the loop at once, without trying a lower dpi.
            if (erro is not null) return erro;
            // The size is read from the file just written. As soon as it is at or below the limit,
            // null is returned without trying lower dpi.
            if (new FileInfo(caminho).Length <= limiteBytes) return null;
        }
        // Reached only when the 130 dpi file was still over the limit. That oversized file is left
        // at caminho.
        return null;
    }

    // ------------------------------------------------------------------
    // Folha (texto posicional)
    // ------------------------------------------------------------------

    /// <summary>
    /// O extrato na folha: um documento por página, com cabeçalho da loja, dados do cliente,
    /// uma linha por título e, na última página, os totais.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> MontarFolha(DadosExtrato d, CabecalhoLoja loja, string ie,
                                                            FormatoImpressao formato, string? caminhoLogo,
                                                            float dpi)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(loja);
        // Any format other than A4MeiaFolha gives a full A4 page here, which matches
        // TitulosPorFolha using 297 mm for them.
        bool meia = formato == FormatoImpressao.A4MeiaFolha;

        // For example, 100 titles on A4 give [43, 16, 41], so paginas.Count is also the page total
        // printed in the header.
        var paginas = TitulosPorFolha(d.Titulos.Count, formato);
        var resultado = new List<PaginaImpressa>();
        // Running offset into Titulos. Each page advances it by its own count, so Skip/Take walks
        // the titles in order with no overlap.
        int i = 0;
        for (int p = 1; p <= paginas.Count; p++)
        {
            int qtd = paginas[p - 1];
            // A new page and drawing surface per sheet. Every page is returned undisposed, and the
            // caller owns it.
            var pagina = new PaginaImpressa(meia ? FormatoImpressao.A4MeiaFolha : FormatoImpressao.A4, dpi);
            var doc = new DocumentoA4(pagina);

            CabecalhoDaFolha(doc, d, loja, ie, caminhoLogo, p, paginas.Count);

            // Rows start at 69 mm and step 5 mm. After the loop, y is the top of the next free
            // band, which RodapeDaFolha draws from.
            float y = MargemTopo + AlturaCabecalho;
            foreach (var t in d.Titulos.Skip(i).Take(qtd))
            {
                LinhaDaFolha(doc, t, d.FinanceiroNovo, y);
                y += AlturaLinha;
            }
            i += qtd;

            // Totals go only on the last page, where TitulosPorFolha left the 9 mm footer band
            // free.
            if (p == paginas.Count)
                RodapeDaFolha(doc, d, y);

            resultado.Add(pagina);
        }
        return resultado;
    }

    /// <summary>Cabeçalho da folha, com pontos em pixel convertidos para mm (÷3,7795, ×0,98).</summary>
    private static void CabecalhoDaFolha(DocumentoA4 doc, DadosExtrato d, CabecalhoLoja loja, string ie,
                                      string? caminhoLogo, int pagina, int totalPaginas)
    {
        // Horizontal values go through X or W (margin and shrink); vertical values go through V or
        // Base (no shrink). For example, X(763.46) ≈ 4 + 202.0 × 0.98 ≈ 201.96 mm, the right edge
        // used by the right-aligned items.
        float logoX = X(3.78f), logoW = W(181.42f), logoH = V(49.13f);
        doc.LogoEm(caminhoLogo, logoX, MargemTopo, logoW, logoH);

        doc.EmCortado(loja.RazaoSocial.Trim(), X(188.86f), Base(MargemTopo, 0.34f, 9.75f),
                      W(222.99f), 9.75f);
        doc.EmCentro("CNPJ: " + loja.Cnpj + "  IE: " + ie.Trim(), X(410.34f), W(200.32f),
                     Base(MargemTopo, 0.46f, 6.75f), 6.75f, negrito: false);
        doc.EmDireita(loja.Fantasia.Trim(), X(763.46f), Base(MargemTopo, 0f, 9.75f), 9.75f, negrito: true);
        doc.EmCortado((loja.Endereco + ", " + loja.Numero + " " + loja.Complemento).TrimEnd(),
                      X(188.86f), Base(MargemTopo, 19.80f, 6.75f), W(222.99f), 6.75f);
        doc.EmCentro("Bairro: " + loja.Bairro + " CEP: " + loja.Cep, X(408.19f), W(154.96f),
                     Base(MargemTopo, 18.90f, 6.75f), 6.75f, negrito: false);
        doc.EmDireita(loja.Cidade + "/" + loja.Uf, X(763.46f), Base(MargemTopo, 19.91f, 6.75f), 6.75f);
        if (loja.Celular.Trim().Length > 0)
            doc.EmDireita("Celular: " + loja.Celular.Trim(), X(409.25f + 45.75f), Base(MargemTopo, 31.69f, 6.75f), 6.75f);
        if (loja.Telefone.Trim().Length > 0)
            doc.Em("Fone: " + loja.Telefone.Trim(), X(413.17f + 48.83f), Base(MargemTopo, 31.91f, 6.75f), 6.75f);
        // The page counter prints as, for example, "2 / 3", from the page number and total passed
        // in by MontarFolha.
        doc.EmDireita(pagina + " / " + totalPaginas, X(759.01f), Base(MargemTopo, 36.02f, 6.75f), 6.75f, negrito: true);

        doc.ReguaEm(MargemTopo + V(51.71f), 0.25f);
        doc.EmCentro("Extrato Financeiro do Cliente", X(0f), W(763.47f), Base(MargemTopo, 53.27f, 9.75f), 9.75f, negrito: true);
        doc.ReguaEm(MargemTopo + V(73.61f), 0.25f);

        var c = d.Cliente;
        doc.EmCortado("NOME: " + c.Nome.Trim(), X(15.12f), Base(MargemTopo, 79.37f, 8.25f), W(453.54f), 8.25f);
        doc.EmCortado("CPF/CNPJ: " + c.CpfCnpj.Trim(), X(473.7f), Base(MargemTopo, 79.71f, 8.25f), W(268.35f), 8.25f);
        if (Tem(c.Endereco))
            doc.EmCortado("ENDEREÇO: " + c.Endereco.Trim(), X(15.34f), Base(MargemTopo, 94.94f, 8.25f), W(453.54f), 8.25f);
        if (Tem(c.Numero))
            doc.EmCortado(NumeroDoEndereco(c), X(474.48f), Base(MargemTopo, 96.06f, 8.25f), W(268.35f), 8.25f);
        if (Tem(c.Bairro))
            doc.EmCortado("BAIRRO: " + c.Bairro.Trim(), X(15.34f), Base(MargemTopo, 111.74f, 8.25f), W(453.54f), 8.25f);
        if (Tem(c.Cep))
            doc.Em("CEP: " + c.Cep.Trim(), X(474.48f), Base(MargemTopo, 112.62f, 8.25f), 8.25f);
        if (Tem(c.Cidade))
            doc.EmCortado("CIDADE/UF: " + c.Cidade.Trim() + "/" + c.Uf.Trim(), X(15.34f), Base(MargemTopo, 127.98f, 8.25f), W(453.54f), 8.25f);
        if (Tem(c.Telefone))
            doc.Em("TELEFONE: " + c.Telefone.Trim(), X(15.34f), Base(MargemTopo, 144.54f, 8.25f), 8.25f);
        if (Tem(c.Celular))
            doc.Em("CELULAR: " + c.Celular.Trim(), X(474.48f), Base(MargemTopo, 143.87f, 8.25f), 8.25f);

        doc.ReguaEm(MargemTopo + V(161.86f), 0.25f);
        doc.EmCentro("TITULOS A RECEBER", X(0f), W(763.47f), Base(MargemTopo, 163.86f, 9.75f), 9.75f, negrito: true);
        doc.ReguaEm(MargemTopo + V(185.20f), 0.25f);

        float cab = Base(MargemTopo, 189.62f, FonteColunas);
        // Each label's X is within a fraction of a millimetre of the value X in LinhaDaFolha; for
        // example, 347.34 + 16.38 = 363.72 against 363.59. Moving a column means changing it here,
        // in LinhaDaFolha and in RodapeDaFolha.
        doc.Em("Fatura", X(18f - 2f), cab, FonteColunas, negrito: true);
        doc.Em("Emissão", X(34.48f + 34.43f), cab, FonteColunas, negrito: true);
        // The Descrição label is drawn under the same condition as the description text in each
        // row.
        if (!d.FinanceiroNovo)
            doc.Em("Descrição", X(31.69f + 112.81f), cab, FonteColunas, negrito: true);
        doc.Em("Valor Bruto", X(347.34f + 16.38f), cab, FonteColunas, negrito: true);
        doc.Em("Acrescimo", X(406.11f + 29.42f), cab, FonteColunas, negrito: true);
        doc.Em("Desconto", X(456.40f + 43.38f), cab, FonteColunas, negrito: true);
        doc.Em("Valor Liquido", X(516.56f + 43.69f), cab, FonteColunas, negrito: true);
        doc.Em("Vencimento", X(580.93f + 54.91f), cab, FonteColunas, negrito: true);
        doc.Em("Atraso", X(657.33f + 54.10f), cab, FonteColunas, negrito: true);
        // The last header rule sits at about 10 + 54.64 = 64.64 mm, above the 69 mm where rows
        // begin.
        doc.ReguaEm(MargemTopo + V(206.52f), 0.25f);
    }

    /// <summary>Uma linha de título, com as colunas alinhadas aos rótulos do cabeçalho.</summary>
    private static void LinhaDaFolha(DocumentoA4 doc, TituloDoExtrato t, bool financeiroNovo, float y)
    {
        // The baseline is about y + 0.06 + 0.5 + 2.64 ≈ y + 3.2 mm, so the text sits inside the
        // row's 5 mm band.
        float b = Base(y, 0.22f, 8.25f);
        doc.Em(t.Fatura.ToString(PtBr), X(15.87f), b, 8.25f);
        doc.Em(Data(t.Emissao), X(68.79f), b, 8.25f);
        // The text starts at 144.38 px and is cut to W(219.21) minus 1 mm. Since 144.38 + 219.21 =
        // 363.59 px, the Valor Bruto X, this leaves a 1 mm gap before that column.
        if (!financeiroNovo)
            doc.EmCortado((t.Descricao ?? "").Trim(), X(144.38f), b, W(219.21f) - 1f, 8.25f);
        doc.Em(Moeda(t.Bruto), X(363.59f), b, 8.25f);
        doc.Em(Moeda(t.Acrescimo), X(435.4f), b, 8.25f);
        doc.Em(Moeda(t.Desconto), X(499.65f), b, 8.25f);
        doc.Em(Moeda(t.Liquido), X(560.13f), b, 8.25f);
        doc.Em(Data(t.Vencimento), X(635.72f), b, 8.25f);
        doc.Em(Atraso(t.DiasAtraso), X(711.31f), b, 8.25f);
    }

    /// <summary>Totais, logo abaixo do último título, entre duas réguas.</summary>
    private static void RodapeDaFolha(DocumentoA4 doc, DadosExtrato d, float y)
    {
        // The first rule is about 3.78/3.7795 ≈ 1.0 mm below the top of the band after the last
        // row.
        doc.ReguaEm(y + V(3.78f), 0.25f);
        // The baseline is about y + 1.47 + 0.5 + 2.64 ≈ y + 4.6 mm.
        float b = Base(y, 5.56f, 8.25f);
        doc.EmCentro(TotalComPontos, X(0f), W(362.83f), b, 8.25f, negrito: true);
        // Totals use the same X values as the row amounts, so each total lines up under its
        // column.
        doc.Em(Moeda(d.TotalBruto), X(363.59f), b, 8.25f, negrito: true);
        doc.Em(Moeda(d.TotalAcrescimo), X(435.4f), b, 8.25f, negrito: true);
        doc.Em(Moeda(d.TotalDesconto), X(499.65f), b, 8.25f, negrito: true);
        doc.Em(Moeda(d.TotalLiquido), X(560.13f), b, 8.25f, negrito: true);
        // The closing rule is at about y + 6.48 mm, inside the 9 mm band reserved for the totals.
        doc.ReguaEm(y + V(24.50f), 0.25f);
    }

    /// <summary>
    /// Partição dos títulos nas folhas, na ordem em que saem no papel: cabeçalho (59 mm) + banda
    /// de cada título (5 mm) até o fim da área útil; a última folha reserva a banda do total.
    /// Sempre há ao menos uma folha.
    /// </summary>
    public static IReadOnlyList<int> TitulosPorFolha(int quantidade, FormatoImpressao formato)
    {
        var meia = formato == FormatoImpressao.A4MeiaFolha;
        // Usable height for rows: on A4, 297 − 10 − 10 − 59 = 218 mm; on a half sheet, 148.5 − 79
        // = 69.5 mm.
        float altura = (meia ? 148.5f : 297f) - MargemTopo - MargemRodape - AlturaCabecalho;
        // A4 gives floor(218/5) = 43 and a half sheet floor(13.9) = 13. The minimum of 1 keeps the
        // loop advancing.
        int porPagina = Math.Max(1, (int)MathF.Floor(altura / AlturaLinha));
        // The last page's capacity after the footer band: A4 gives floor(209/5) = 41 and a half
        // sheet floor(60.5/5) = 12.
        int ultima = Math.Max(0, (int)MathF.Floor((altura - AlturaRodape) / AlturaLinha));

        var folhas = new List<int>();
        // A negative count is treated as zero, which yields the single entry [0], one sheet with
        // header and totals only.
        int restantes = Math.Max(0, quantidade);
        while (restantes > ultima)
        {
            // Never takes so many that fewer than ultima remain, so the last page fills to exactly
            // ultima when titles overflow. For example, 42 on A4 gives [1, 41], and 100 gives [43,
            // 16, 41].
            int n = Math.Min(porPagina, restantes - ultima);
            folhas.Add(n);
            restantes -= n;
        }
        // The remainder is at most ultima, so the footer fits. This add also guarantees at least
        // one entry.
        folhas.Add(restantes);
        return folhas;
    }

    /// <summary>
    /// For example, X(15.87) ≈ 4 + 4.199 × 0.98 ≈ 8.12 mm.
    /// </summary>
    private static float X(float px) => MargemLateral + px / PxPorMm * Encolhe;
    private static float W(float px) => px / PxPorMm * Encolhe;
    private static float V(float px) => px / PxPorMm;

    /// <summary>Posição da base de uma legenda: o topo da banda, mais o deslocamento do texto, mais meio milímetro, mais a altura da fonte.</summary>
    private static float Base(float bandaMm, float topPx, float pt)
        => bandaMm + V(topPx) + 0.5f + pt * 0.32f;

    /// <summary>
    /// TrimEnd drops the spaces when there is no complement: number "12" with an empty complement
    /// gives "Nº: 12", and with "B" it gives "Nº: 12   B".
    /// </summary>
    private static string NumeroDoEndereco(ClienteDoExtrato c)
        => ("Nº: " + c.Numero.Trim() + "   " + c.Complemento.Trim()).TrimEnd();

    /// <summary>
    /// Monta uma linha de campos em colunas: cada célula começa na coluna dada, e se a
    /// anterior transbordar, pelo menos um espaço separa.
    /// </summary>
    private static string Colunas(params (string texto, int col)[] campos)
    {
        string s = "";
        foreach (var (texto, col) in campos)
        {
            // The first field is padded straight to its column. Each later field goes to its
            // column or one past the current end, whichever is further. For example, a
            // 10-character invoice followed by column 9 starts the next field at 11.
            int pos = s.Length == 0 ? col : Math.Max(col, s.Length + 1);
            s = s.PadRight(pos) + texto;
        }
        // Removes the padding left by an empty last field, such as a null date.
        return s.TrimEnd();
    }

    /// <summary>Linha de texto livre, cortada na largura do cupom.</summary>
    private static LinhaCupom Texto(string texto)
        => new(Cortar(texto, Largura));

    /// <summary>
    /// A full-width rule of 46 dashes.
    /// </summary>
    private static LinhaCupom Traco() => new(new string('-', Largura));

    /// <summary>
    /// Null, empty and whitespace-only text all count as absent.
    /// </summary>
    private static bool Tem(string texto) => !string.IsNullOrWhiteSpace(texto);

    /// <summary>
    /// The text is cut with no ellipsis, and anything past the width is lost. Shorter text is
    /// returned unchanged.
    /// </summary>
    private static string Cortar(string texto, int largura)
        => texto.Length <= largura ? texto : texto[..largura];

    /// <summary>Moeda no formato 1.234,56.</summary>
    private static string Moeda(decimal valor) => valor.ToString("#,##0.00", PtBr);

    /// <summary>
    /// A null date prints as an empty string, which leaves its column blank.
    /// </summary>
    private static string Data(DateTime? data) => data?.ToString("dd/MM/yyyy", PtBr) ?? "";

    /// <summary>Dias em atraso; nunca negativo.</summary>
    private static string Atraso(int dias) => Math.Max(0, dias).ToString(PtBr);
}
