using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>
/// Comprovante de venda, DANFE NFC-e e cupom gerencial para papel A4.
/// </summary>
public static class DocumentosA4
{
    /// <summary>
    /// Fixed culture so dates and numbers print in Brazilian format whatever the machine's culture
    /// is.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Comprovante de venda em A4: cabeçalho da loja, dados do cupom, itens, totais, pagamentos e
    /// rodapé, com espaço para assinatura quando sobrar página.
    /// </summary>
    public static PaginaImpressa Venda(DadosCupomNaoFiscal d, CabecalhoLoja loja, FormatoImpressao formato,
        string? caminhoLogo, float dpi)
    {
        PaginaImpressa pagina = new(formato, dpi);
        DocumentoA4 doc = new(pagina);

        doc.Cabecalho(loja, null, caminhoLogo);
        doc.Titulo("COMPROVANTE DE VENDA", "Documento sem valor fiscal");

        List<(string Rotulo, string Valor)> ficha =
        [
            ("Cupom", d.NumCupom.ToString(PtBr)),
            ("Emissão", d.Emissao.ToString("dd/MM/yyyy HH:mm", PtBr)),
            ("Caixa", d.NumCaixa.ToString(PtBr)),
            ("Operador", d.Usuario.Trim())
        ];
        // Optional fields get a row only when non-blank after trimming, so the box never shows
        // empty labels.
        if (d.Vendedor.Trim().Length > 0)
            ficha.Add(("Vendedor", d.Vendedor.Trim()));
        if (d.NomeCliente.Trim().Length > 0)
            ficha.Add(("Cliente", d.NomeCliente.Trim()));
        if (d.CpfCnpjCliente.Trim().Length > 0)
            ficha.Add(("CPF/CNPJ", d.CpfCnpjCliente.Trim()));
        doc.Quadro(ficha, 4);

        TabelaDeItens(doc, d.Itens);
        Totais(doc, d.ValorTotal, d.Desconto, d.Acrescimo, d.ValorAPagar);
        Pagamentos(doc, d.Formas, d.Troco);

        // The note needs more than 20mm left, so it is the first thing dropped on a full page; the
        // signature below then needs 30mm of what remains.
        if (d.Observacao.Trim().Length > 0 && doc.RestanteMm > 20f)
        {
            doc.Texto($"Observação: {d.Observacao.Trim()}", doc.EsquerdaMm, 8.5f, negrito: false);
            doc.Pular(6f);
        }
        if (doc.RestanteMm > 30f)
            doc.Assinatura(d.NomeCliente.Trim().Length > 0 ? d.NomeCliente.Trim() : "Assinatura do cliente");

        doc.Rodape(d.ObsCupom.Trim().Length > 0 ? d.ObsCupom.Trim() : "Obrigado pela preferência!");
        return pagina;
    }

    /// <summary>
    /// DANFE NFC-e em A4.
    /// <paramref name="qrCode"/> pode ser null — a página sai sem o QR.
    /// </summary>
    public static PaginaImpressa Danfe(DadosDanfe d, FormatoImpressao formato, string? caminhoLogo, float dpi,
        SKBitmap? qrCode)
    {
        PaginaImpressa pagina = new(formato, dpi);
        DocumentoA4 doc = new(pagina);

        doc.Cabecalho(d.Loja, d.InscricaoEstadual, caminhoLogo);
        doc.Titulo("DANFE NFC-e", "Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica");

        // Both warnings can appear together, each with its own spacing.
        if (d.Homologacao)
        {
            doc.Centrado("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO — SEM VALOR FISCAL", 10f, negrito: true);
            doc.Pular(6f);
        }
        if (d.Contingencia)
        {
            doc.Centrado("EMITIDA EM CONTINGÊNCIA — PENDENTE DE AUTORIZAÇÃO", 10f, negrito: true);
            doc.Pular(6f);
        }

        doc.Quadro(new List<(string Rotulo, string Valor)>
        {
            ("NFC-e nº", d.NNf.ToString(PtBr)),
            ("Série", d.Serie.ToString(PtBr)),
            ("Emissão", d.DhEmi.ToString("dd/MM/yyyy HH:mm:ss", PtBr)),
            ("Consumidor", d.Cpf.Trim().Length > 0 ? d.Cpf.Trim() : "Não identificado")
        }, 4);

        TabelaDeItens(doc, d.Itens);
        Totais(doc, d.ValorTotal, d.Desconto, d.Acrescimo, d.ValorAPagar);
        Pagamentos(doc, d.Formas, d.Troco);

        // Chave de acesso + QR no fim, dentro do que sobrar na folha.
        doc.Regua();
        doc.Pular(4f);
        doc.Centrado($"Consulte pela Chave de Acesso em {d.UrlChave}", 8.5f, negrito: false);
        doc.Pular(4.5f);
        doc.Centrado(ChaveEmGrupos(d.Chave), 10f, negrito: true);
        doc.Pular(6f);
        if (qrCode is not null)
        {
            // Entre 20mm e 38mm, conforme o espaço restante.
            float tamanhoQr = MathF.Min(38f, MathF.Max(20f, doc.RestanteMm - 22f));
            // The clamp already keeps the size at 20mm or more, so the QR is always drawn when one
            // is supplied.
            if (tamanhoQr >= 20f)
                doc.Imagem(qrCode, tamanhoQr);
        }
        if (d.Protocolo.Trim().Length > 0)
        {
            doc.Centrado($"Protocolo de autorização: {d.Protocolo.Trim()}", 8.5f, negrito: false);
            doc.Pular(4.5f);
        }
        doc.Centrado($"Tributos Totais Incidentes (Lei 12.741): R$ {DocumentoA4.Moeda(d.VTotTrib)}", 8f, negrito: false);

        doc.Rodape($"Consulta pela chave de acesso em {d.UrlChave}");
        return pagina;
    }

    /// <summary>
    /// Cupom gerencial em A4, a partir das linhas já prontas para a térmica.
    /// </summary>
    public static PaginaImpressa Gerencial(string titulo, IReadOnlyList<LinhaCupom> linhas, CabecalhoLoja loja,
        FormatoImpressao formato, string? caminhoLogo, float dpi, string assinante)
    {
        PaginaImpressa pagina = new(formato, dpi);
        DocumentoA4 doc = new(pagina);

        doc.Cabecalho(loja, null, caminhoLogo);
        // Date taken at render time, not from the receipt; the footer reads the clock again, so
        // both can differ by a minute.
        doc.Titulo(titulo.ToUpperInvariant(), DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr));

        // Se as primeiras linhas são exatamente o cabeçalho da própria loja (brancos removidos),
        // não repete o bloco.
        IReadOnlyList<LinhaCupom> corpo = SemCabecalhoDaLoja(linhas, loja);

        doc.Monoespacado([.. corpo.Select(Renderizar)]);

        // The signature is only added with more than 30mm left, so it never pushes the footer off
        // the page.
        if (doc.RestanteMm > 30f)
            doc.Assinatura(assinante);
        doc.Rodape($"Documento gerado pelo PDV em {DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr)}");
        return pagina;
    }

    // ─── internos ───

    /// <summary>
    /// Tabela de itens; quando a folha acaba, o resto é resumido em "... e mais N item(ns)".
    /// Linhas pares saem destacadas.
    /// </summary>
    private static void TabelaDeItens(DocumentoA4 doc, IReadOnlyList<ItemCupom> itens)
    {
        // Column widths are fractions of the table width and add up to 1; the TabelaLinha calls
        // below must use the same fractions so cells line up.
        doc.TabelaCabecalho([("ITEM", 0.08f, false), ("CÓDIGO", 0.14f, false), ("DESCRIÇÃO", 0.40f, false),
            ("QTD", 0.10f, true), ("UN", 0.06f, false), ("UNITÁRIO", 0.11f, true), ("TOTAL", 0.11f, true)]);

        int numero = 0;
        foreach (ItemCupom it in itens)
        {
            // Checked before each item, so the summary line replaces the rest; with 12 items and
            // the page full after 9, it prints "... e mais 3 item(ns)".
            if (doc.RestanteMm < 41f) // folga de assinatura + rodapé + quadro de totais + 2 linhas
            {
                doc.TabelaLinha([($"... e mais {itens.Count - numero} item(ns)", 1f, false)], false);
                break;
            }

            // Incremented only for printed rows, so it also counts how many were shown when the
            // summary line is built.
            numero++;
            doc.TabelaLinha(
            [
                (numero.ToString(PtBr), 0.08f, false),
                (it.CodInterno.Trim(), 0.14f, false),
                (it.Descricao.Trim(), 0.40f, false),
                (Quantidade(it.Qtd), 0.10f, true),
                (it.Unidade.Trim(), 0.06f, false),
                (DocumentoA4.Moeda(it.ValUnitario), 0.11f, true),
                (DocumentoA4.Moeda(it.ValTotal), 0.11f, true)
            ], numero % 2 == 0);
        }
        doc.Pular(4f);
    }

    private static void Totais(DocumentoA4 doc, decimal total, decimal desconto, decimal acrescimo, decimal aPagar)
    {
        List<(string Rotulo, string Valor)> valores =
        [
            ("Total dos itens", DocumentoA4.Moeda(total))
        ];
        // Only positive discounts and surcharges get a row; zero or negative values are not shown.
        if (desconto > 0m)
            valores.Add(("Desconto", "-" + DocumentoA4.Moeda(desconto)));
        if (acrescimo > 0m)
            valores.Add(("Acréscimo", "+" + DocumentoA4.Moeda(acrescimo)));
        doc.Quadro(valores, colunas: 3);
        doc.TotalDestacado("Valor a pagar", $"R$ {DocumentoA4.Moeda(aPagar)}");
    }

    private static void Pagamentos(DocumentoA4 doc, IReadOnlyList<FormaCupom> formas, decimal troco)
    {
        // With no payment forms or under 25mm left, the whole block is skipped, change included.
        if (formas.Count == 0 || doc.RestanteMm < 25f)
            return;
        doc.Texto("FORMA DE PAGAMENTO", doc.EsquerdaMm, 8f, negrito: true);
        doc.Pular(5f);
        List<(string Rotulo, string Valor)> pagamentos =
            [.. formas.Select(f => (f.DesForma.Trim(), DocumentoA4.Moeda(f.ValRecebido)))];
        if (troco > 0m)
            pagamentos.Add(("Troco", DocumentoA4.Moeda(troco)));
        doc.Quadro(pagamentos, colunas: 3);
    }

    /// <summary>Chave de 44 dígitos em 11 grupos de 4; qualquer outra volta como veio.</summary>
    private static string ChaveEmGrupos(string chave)
    {
        // Spaces, dots or other separators are dropped before the length check, so a key already
        // grouped still formats.
        string digitos = new(chave.Where(char.IsAsciiDigit).ToArray());
        // 44 digits split as 11 groups of 4, e.g. "3524..." becomes "3524 ...". Any other length
        // returns the original text untouched, including its separators.
        return digitos.Length == 44
            ? string.Join(' ', Enumerable.Range(0, 11).Select(i => digitos.Substring(i * 4, 4)))
            : chave;
    }

    private static string Quantidade(decimal qtd) =>
        qtd == decimal.Truncate(qtd) ? ((long)qtd).ToString(PtBr) : qtd.ToString("0.000", PtBr);

    private static string Renderizar(LinhaCupom linha) =>
        linha.RotuloNegrito + linha.Texto;

    /// <summary>
    /// Se o texto das primeiras linhas do cupom é exatamente o cabeçalho do estabelecimento
    /// (sem brancos), devolve só o resto. Fail-safe: qualquer divergência devolve o cupom
    /// intacto.
    /// </summary>
    private static IReadOnlyList<LinhaCupom> SemCabecalhoDaLoja(IReadOnlyList<LinhaCupom> linhas,
        CabecalhoLoja loja)
    {
        IReadOnlyList<string> cab = ComprovanteCaixa.Cabecalho(loja);
        // An empty header or empty receipt has nothing to strip, so the list goes back as given.
        if (cab.Count == 0 || linhas.Count == 0)
            return linhas;
        int n = 0;
        // Stops at the first line that differs after trimming; only a full match of every header
        // line counts, so a partial match returns the receipt unchanged.
        while (n < cab.Count && n < linhas.Count && linhas[n].Texto.Trim() == cab[n].Trim())
            n++;
        if (n != cab.Count)
            return linhas;
        List<LinhaCupom> resto = [];
        resto.AddRange(linhas.Skip(n));
        return resto;
    }
}
