using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>
/// <see cref="DadosDanfe"/> em páginas A4 / metade de A4 (<see cref="PaginaImpressa"/>).
///
/// Medidas do DANFE NFC-e: margens de 4 mm e 5 mm por item. Cada página reproduz
/// o cabeçalho e manda o item que não couber para a seguinte; o fecho
/// (totais, pagamentos, QR e protocolo) vai na última.
/// </summary>
public static class DanfeA4
{
    private const float M = 4f;                  // margem dos quatro lados (mm)
    private const float InicioDosItens = 42f;    // y da linha de cabeçalho das colunas
    private const float AlturaFecho = 64f;       // altura reservada ao fecho (totais ao QR)

    /// <summary>Início da coluna do ITEM e do CÓDIGO.</summary>
    private const float ColItem = 9f;
    private const float ColCodigo = 22f;

    // Colunas: ITEM à esquerda; CÓDIGO começa onde o cabeçalho "CÓDIGO" começa.
    private const float ColDescricao = 46f;      // começo, no cabeçalho "DESCRIÇÃO"
    private const float ColQtd = 144f;           // fim, alinhado à direita
    private const float ColUnidade = 149f;       // começo, no cabeçalho "UN" (5 mm à direita do fim de QTD)
    private const float ColUnitario = 176f;      // fim, alinhado à direita (colunas por FIM do texto)
    private const float ColTotal = 200f;         // fim, alinhado à borda direita da área útil

    // Mensagem fiscal (Inf. Contr. Fisco).

    /// <summary>Tamanho comprimido da mensagem fiscal.</summary>
    private const float TamanhoMensagemFiscal = 7f;

    /// <summary>Altura de cada linha da mensagem fiscal.</summary>
    private const float AlturaLinhaMensagemFiscal = 3.4f;

    /// <summary>Quebra, reparte e imprime <paramref name="d"/> em um DANFE por página.</summary>
    public static IReadOnlyList<PaginaImpressa> Montar(
        DadosDanfe d, FormatoImpressao formato, string? caminhoLogo, float dpi, SKBitmap? qrCode)
    {
        // Usable height for item rows: half (148.5 mm) or full (297 mm) sheet, minus 10 mm top and
        // bottom and the header block up to InicioDosItens. On A4 that is 297 - 20 - 42 = 235 mm.
        float alturaUtil = (formato == FormatoImpressao.A4MeiaFolha ? 148.5f : 297f) - 10f - 10f - InicioDosItens;

        // Rows of 5 mm on a page without the closing block; at least one, so the split always
        // moves forward. On A4, 235 / 5 = 47 items.
        int porFolhaCheia = Math.Max(1, (int)MathF.Floor(alturaUtil / 5f));
        // The last page also has to hold the closing block, the payment lines and the fiscal
        // message. It may hold zero items, in which case the closing block gets a page of its own.
        int porFolhaFinal = Math.Max(0, (int)MathF.Floor(
            (alturaUtil - AlturaFecho - AlturaDosPagamentos(d.Formas.Count)
                - AlturaDaMensagemFiscal(d)) / 5f));

        // Uma NFC-e pequena que caiba no fecho sai toda numa folha; senão as
        // páginas cheias levam porFolhaCheia e a última recebe o restante mais o fecho.
        List<List<ItemCupom>> folhas = Repartir(d.Itens, porFolhaCheia, porFolhaFinal);

        var paginas = new List<PaginaImpressa>();
        int numero = 0;
        // Items are numbered across all pages, so numero carries over from one page to the next.
        for (int p = 1; p <= folhas.Count; p++)
        {
            var pagina = new PaginaImpressa(formato, dpi);
            var doc = new DocumentoA4(pagina);
            Cabecalho(doc, d, caminhoLogo, p, folhas.Count);

            // The first row starts 10 mm below the column header line, which clears the header
            // labels and the rule under them.
            float y = InicioDosItens + 10f;                // topo da primeira linha de item (5 mm por item)
            foreach (ItemCupom item in folhas[p - 1])
            {
                Item(doc, item, ++numero, y, 5f);
                y += 5f;
            }

            // Only the last page gets the closing block, just under its last item; the height
            // reserved in porFolhaFinal is meant to keep it on the page.
            if (p == folhas.Count)
                Fecho(doc, d, y + 3f, qrCode);            // o fecho vem colado nos itens
            paginas.Add(pagina);
        }
        return paginas;
    }

    // -----------------------------------------------------------------------
    // Cabeçalho (repetido em cada página)
    // -----------------------------------------------------------------------

    private static void Cabecalho(DocumentoA4 doc, DadosDanfe d, string? caminhoLogo, int pagina, int totalPaginas)
    {
        CabecalhoLoja loja = d.Loja;

        // Bloco da empresa: logo à esquerda; razão social (em negrito), CNPJ/IE
        // e nome fantasia à direita na primeira linha; endereço, bairro/CEP e
        // cidade/UF na segunda.
        doc.LogoEm(caminhoLogo, xMm: 5f, yMm: 10f, larguraMm: 40f, alturaMm: 13f);

        doc.Em(loja.RazaoSocial, xMm: 44.97f, yMm: 13.5f, tamanho: 9f, negrito: true);

        string documentos = "CNPJ: " + loja.Cnpj;
        // The IE is optional. When it is blank, only the CNPJ is shown.
        if (d.InscricaoEstadual.Trim().Length > 0)
            documentos += "   IE: " + d.InscricaoEstadual.Trim();
        doc.EmCentro(documentos, xMm: 93.13f, larguraMm: 54f, yMm: 13.5f, tamanho: 6.75f);

        if (loja.Fantasia.Trim().Length > 0)
            doc.EmDireita(loja.Fantasia.Trim(), xMm: 200.13f, yMm: 13.5f, tamanho: 9f, negrito: true);

        doc.Em($"{loja.Endereco}, {loja.Numero} {loja.Complemento}".TrimEnd(),
               xMm: 44.97f, yMm: 18.2f, tamanho: 6.75f);
        doc.EmCentro("Bairro: " + loja.Bairro + "  CEP: " + loja.Cep,
                     xMm: 104.7f, larguraMm: 58f, yMm: 18.2f, tamanho: 6.75f);
        doc.EmDireita(loja.Cidade + "/" + loja.Uf, xMm: 199.7f, yMm: 18.2f, tamanho: 6.75f);

        // The page counter appears only when there is more than one page.
        if (totalPaginas > 1)
            doc.EmDireita(pagina + " / " + totalPaginas, xMm: ColTotal, yMm: 22f, tamanho: 6.75f, negrito: true);

        // Régua, DANFE NFC-e e identificação da venda (NNF, série, emissão).
        doc.ReguaEm(23.68f, espessura: 0.25f);
        doc.EmCentro("DANFE NFC-e", xMm: M, larguraMm: 202f, yMm: 28f, tamanho: 11f, negrito: true);
        doc.EmCentro("Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica",
                     xMm: M, larguraMm: 202f, yMm: 32f, tamanho: 7.5f);

        // Contingency takes priority over homologation, so at most one notice is printed.
        string aviso = d.Contingencia
            ? "EMITIDA EM CONTINGÊNCIA — PENDENTE DE AUTORIZAÇÃO"
            : d.Homologacao ? "EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO — SEM VALOR FISCAL" : "";
        if (aviso.Length > 0)
            doc.EmCentro(aviso, xMm: M, larguraMm: 202f, yMm: 36.5f, tamanho: 8.5f, negrito: true);

        // Cpf may also hold a CNPJ, because the reader falls back to it when the recipient has no
        // CPF.
        string venda = $"NFC-e nº {d.NNf}   ·   Série {d.Serie}   ·   {d.DhEmi:dd/MM/yyyy HH:mm:ss}"
                     + "   ·   Consumidor: " + (d.Cpf.Trim().Length > 0 ? d.Cpf.Trim() : "não identificado");
        doc.EmCentro(venda, xMm: M, larguraMm: 202f, yMm: 41.5f, tamanho: 8f);

        // Cabeçalho das colunas dos itens: os textos à esquerda começam no início
        // da coluna; QTD, UNITÁRIO e TOTAL terminam no fim dela.
        doc.Em("ITEM", xMm: ColItem, yMm: InicioDosItens + 4.5f, tamanho: 7f, negrito: true);
        doc.Em("CÓDIGO", xMm: ColCodigo, yMm: InicioDosItens + 4.5f, tamanho: 7f, negrito: true);
        doc.Em("DESCRIÇÃO", xMm: ColDescricao, yMm: InicioDosItens + 4.5f, tamanho: 7f, negrito: true);
        doc.EmDireita("QTD", xMm: ColQtd, yMm: InicioDosItens + 4.5f, tamanho: 7f, negrito: true);  // fim de QTD
        doc.Em("UN", xMm: ColUnidade, yMm: InicioDosItens + 4.5f, tamanho: 7f, negrito: true);
        doc.EmDireita("UNITÁRIO", xMm: ColUnitario, yMm: InicioDosItens + 4.5f, tamanho: 7f, negrito: true);
        doc.EmDireita("TOTAL", xMm: ColTotal, yMm: InicioDosItens + 4.5f, tamanho: 7f, negrito: true);
        doc.ReguaEm(InicioDosItens + 6f, espessura: 0.25f);
    }

    // -----------------------------------------------------------------------
    // Itens — descrição em uma linha, cortada quando não cabe (sem quebra)
    // -----------------------------------------------------------------------

    private static void Item(DocumentoA4 doc, ItemCupom item, int numero, float y, float altura)
    {
        // The baseline sits at 70% of the row height, 3.5 mm into a 5 mm row, so the text lands
        // inside its own row.
        float baseline = y + altura * 0.7f;
        doc.Em(numero.ToString(PtBr), xMm: ColItem, yMm: baseline, tamanho: 7.5f);
        doc.Em(item.CodInterno.Trim(), xMm: ColCodigo, yMm: baseline, tamanho: 7.5f);
        // Cortada quando não cabe, no máximo de 95 mm.
        doc.EmCortado(item.Descricao.Trim(), xMm: ColDescricao, yMm: baseline, larguraMm: 95f, tamanho: 8.25f);

        // Inteiro sem casas (1 / 146); fracionário com 3 casas, sem negrito.
        doc.EmDireita(Quantidade(item.Qtd), xMm: ColQtd, yMm: baseline, tamanho: 7.5f);
        doc.Em(item.Unidade.Trim(), xMm: ColUnidade, yMm: baseline, tamanho: 7.5f);
        doc.EmDireita(Moeda(item.ValUnitario), xMm: ColUnitario, yMm: baseline, tamanho: 7.5f);
        doc.EmDireita(Moeda(item.ValTotal), xMm: ColTotal, yMm: baseline, tamanho: 7.5f, negrito: true);
    }

    // -----------------------------------------------------------------------
    // Fecho (só na última página): totais, pagamentos, troco, QR + protocolo.
    // Colado aos itens: os totais começam em 140,97 mm e as formas de
    // pagamento ("FORMA PAGTO") em 9,00 mm, lado a lado.
    // -----------------------------------------------------------------------

    private static void Fecho(DocumentoA4 doc, DadosDanfe d, float y, SKBitmap? qrCode)
    {
        // Despite the name, this is an x coordinate: the left edge of the totals labels.
        const float totaisY = 140.97f;                    // x dos trechos dos totais após os itens (mm)
        const float pagamentosY = 9f;                     // x de "FORMA PAGTO"
        const float doTotal = 200.97f;                    // fim dos totais

        doc.ReguaEm(y, espessura: 0.25f);
        float linha = y + 5f;
        doc.Em("Qtd. total de itens", xMm: totaisY, yMm: linha, tamanho: 8.25f);
        doc.EmDireita(d.Itens.Count.ToString(PtBr), xMm: doTotal, yMm: linha, tamanho: 8.25f);
        doc.Em("Valor total", xMm: totaisY, yMm: linha + 4.2f, tamanho: 8.25f);
        doc.EmDireita(Moeda(d.ValorTotal), xMm: doTotal, yMm: linha + 4.2f, tamanho: 8.25f);
        // Moves past the two fixed lines, item count and total, at 4.2 mm each.
        linha += 8.4f;
        if (d.Desconto > 0)
        {
            doc.Em("Desconto", xMm: totaisY, yMm: linha, tamanho: 8.25f);
            doc.EmDireita("-" + Moeda(d.Desconto), xMm: doTotal, yMm: linha, tamanho: 8.25f);
            linha += 4.2f;
        }

        // fim marks where the totals column ends; the amount due is written below it.
        float fim = linha;
        doc.Em("VALOR A PAGAR", xMm: 140.47f, yMm: fim + 5f, tamanho: 9f, negrito: true);
        doc.EmDireita(Moeda(d.ValorAPagar), xMm: doTotal, yMm: fim + 5.5f, tamanho: 12f, negrito: true);

        // The payments column starts at the same height as the totals, side by side with them, and
        // grows on its own.
        float linhaFormas = y + 5f;
        doc.Em("FORMA PAGTO", xMm: pagamentosY, yMm: linhaFormas, tamanho: 7f, negrito: true);
        doc.EmDireita("VALOR PAGO", xMm: 104f, yMm: linhaFormas, tamanho: 7f, negrito: true);
        linha = linhaFormas;
        foreach (var f in d.Formas)
        {
            // Each payment line is 4.4 mm high, the same step AlturaDosPagamentos uses when
            // reserving space.
            linha += 3.45f + 0.95f;
            doc.EmCortado(f.DesForma.Trim(), xMm: pagamentosY, yMm: linha, larguraMm: 70f, tamanho: 8.25f);
            doc.EmDireita(Moeda(f.ValRecebido), xMm: 104f, yMm: linha, tamanho: 8.25f, negrito: true);
        }
        if (d.Troco > 0)
        {
            linha += 3.45f + 0.95f;
            doc.Em("Troco", xMm: pagamentosY, yMm: linha, tamanho: 8.25f);
            doc.EmDireita(Moeda(d.Troco), xMm: 104f, yMm: linha, tamanho: 8.25f);
        }

        // The QR rule goes below whichever column is longer, totals or payments, so it never cuts
        // through either.
        float qrY = MathF.Max(fim + 12f, linha + 6f);
        doc.ReguaEm(qrY, espessura: 0.25f);

        const float qrTam = 30f;
        if (qrCode != null)
            doc.ImagemEm(qrCode, xMm: 10f, yMm: qrY + 4f, ladoMm: qrTam);

        const float consulteX = 10f + qrTam + 6f;          // 6 mm à direita do QR
        doc.Em("Consulte pela chave de acesso em", xMm: consulteX, yMm: qrY + 8f, tamanho: 8f);
        doc.Em(d.UrlChave, xMm: consulteX, yMm: qrY + 12f, tamanho: 7.5f);
        doc.Em(ChaveEmGrupos(d.Chave), xMm: consulteX, yMm: qrY + 17.5f, tamanho: 9f, negrito: true);
        if (d.Protocolo.Trim().Length > 0)
            doc.Em("Protocolo de autorização: " + d.Protocolo.Trim(), xMm: consulteX, yMm: qrY + 22.5f, tamanho: 8f);
        doc.Em("Tributos Totais Incidentes (Lei 12.741): R$ " + Moeda(d.VTotTrib),
               xMm: consulteX, yMm: qrY + 27f, tamanho: 8f);

        // Bottom of the QR code plus 4 mm. The fiscal message starts 4 mm below that.
        float fimFecho = qrY + qrTam + 4f;
        float infoY = fimFecho + 4f;
        foreach (string linhaMensagem in LinhasDaMensagemFiscal(doc, d))
        {
            doc.EmCentro(linhaMensagem,
                xMm: M, larguraMm: 202f, yMm: infoY, tamanho: TamanhoMensagemFiscal);
            infoY += AlturaLinhaMensagemFiscal;
        }
    }

    /// <summary>
    /// As quebras de linha da mensagem fiscal: o separador é ';',
    /// e cada linha é ainda quebrada pela largura da área de texto.
    /// </summary>
    private static IEnumerable<string> LinhasDaMensagemFiscal(DocumentoA4 doc, DadosDanfe d)
        => d.MensagemFiscal.Split(';').SelectMany(p => doc.Quebrar(p, 196f, TamanhoMensagemFiscal));

    /// <summary> Altura do texto fixo da Inf. Contr. Fisco (0 quando não há mensagem). </summary>
    private static float AlturaDaMensagemFiscal(DadosDanfe d)
    {
        // This is only an estimate for reserving space, assuming about 110 characters per line.
        // The real breaks come from doc.Quebrar when the message is drawn, so the printed height
        // can differ.
        var partes = d.MensagemFiscal.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (partes.Count == 0) return 0f;
        // For example, parts of 50 and 230 characters count as 1 + 3 = 4 lines, giving 4 + 4 × 3.4
        // = 17.6 mm.
        int linhas = partes.Sum(p => (int)Math.Ceiling(p.Length / 110.0));
        return 4f + linhas * AlturaLinhaMensagemFiscal;
    }

    /// <summary> Divide os itens pelas folhas: cheias (porFolhaCheia) e a última é finita. </summary>
    private static List<List<ItemCupom>> Repartir(IReadOnlyList<ItemCupom> itens, int porFolhaCheia, int porFolhaFinal)
    {
        var folhas = new List<List<ItemCupom>>();
        int i = 0;
        // Pages are filled until what remains fits on the last page. Because n is capped by count
        // - i - porFolhaFinal, the last page gets exactly porFolhaFinal items. With 100 items, 47
        // per full page and 30 on the last, the split is 47, 23 and 30.
        while (itens.Count - i > porFolhaFinal)
        {
            int n = Math.Min(porFolhaCheia, itens.Count - i - porFolhaFinal);
            folhas.Add([.. itens.Skip(i).Take(n)]);
            i += n;
        }
        // The last page is always added, even with no items, so the closing block always has a
        // page.
        folhas.Add([.. itens.Skip(i)]);
        return folhas;
    }

    /// <summary>Altura das linhas de pagamento (ao menos uma).</summary>
    private static float AlturaDosPagamentos(int formas)
        => Math.Max(1, formas) * (3.45f + 0.95f);

    /// <summary>
    /// A chave de acesso agrupada de quatro em quatro, lendo da esquerda
    /// a direita. O XML da chave nao carrega os espacos, entao aqui eles sao
    /// montados. Chave que nao tem exatamente 44 digitos sai como veio.
    /// </summary>
    private static string ChaveEmGrupos(string chave)
    {
        // Non-digits are removed first, so a key with any separators is still grouped. 44 digits
        // become 11 groups of 4.
        string digitos = new(chave.Where(char.IsAsciiDigit).ToArray());
        return digitos.Length == 44
            ? string.Join(' ', Enumerable.Range(0, 11).Select(i => digitos.Substring(i * 4, 4)))
            : chave;
    }

    /// <summary>Quantidade: inteira sai sem casas ("1", "146");
    /// fracionada sai com três casas ("0,355").</summary>
    private static string Quantidade(decimal qtd)
        => qtd == decimal.Truncate(qtd)
            ? ((long)qtd).ToString(PtBr)
            : qtd.ToString("0.000", PtBr);

    /// <summary>
    /// Two decimal places with pt-BR separators: 1234.5 prints as "1.234,50".
    /// </summary>
    private static string Moeda(decimal valor) => valor.ToString("N2", PtBr);

    private static readonly CultureInfo PtBr = new("pt-BR");
}
