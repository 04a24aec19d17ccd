/*
 * Turns one quote or pre-sale into either 46-character text lines for a receipt printer or drawn
 * pages for A4 or half-A4 paper. Montar walks the data from top to bottom and appends LinhaCupom
 * entries. It uses the padding, cutting and wrapping helpers near the end of the class so each
 * line fits the fixed width. MontarFolha first measures how tall the footer, payment block and
 * closing will be. It then splits the items over pages with Repartir, draws the header and item
 * rows of each page on a DocumentoA4, and adds the footer blocks on the last page only. Both paths
 * format numbers and dates through the shared pt-BR culture.
 */
using System.Globalization;

namespace Pdv.Perifericos;

/// <summary>
/// Monta o cupom do orçamento ou da pré-venda: <see cref="Montar"/> gera as linhas de texto
/// (<see cref="LinhaCupom"/>) e <see cref="MontarFolha"/> gera as páginas da folha (<see cref="PaginaImpressa"/>).
/// </summary>
public static class CupomOrcamento
{
    /// <summary>
    /// Characters per text line; Tracos, Total, RotuloForma, Fatiar and the item line all build to
    /// this width.
    /// </summary>
    private const int Largura = 46;

    /// <summary>
    /// Width of the code column in the text header. It equals Largura minus the 33 characters
    /// LinhaDoItem's right side takes at the default widths (1+8+1+2+1+9+1+10), so header and item
    /// rows line up.
    /// </summary>
    private const int LarguraCodigo = 13;

    /// <summary>
    /// Pad widths for quantity, unit, unit price and line total in the text layout; PadLeft never
    /// cuts, so a longer value makes its part of the line wider.
    /// </summary>
    private const int QtdColunas = 8;
    private const int UnidadeColunas = 2;
    private const int UnitarioColunas = 9;
    private const int TotalColunas = 10;

    private const float M = 4f;
    /// <summary>
    /// Space above the item area. MontarFolha subtracts it from the page height together with two
    /// margins of 10 to get the body height.
    /// </summary>
    private const float InicioDosItens = 33f;
    /// <summary>
    /// Height of one item row and of one payment row on the page; page capacity is the body height
    /// divided by it, rounded down.
    /// </summary>
    private const float AlturaLinha = 5f;
    /// <summary>
    /// Height of the totals and customer block drawn by Rodape, which closes with a rule at y +
    /// 39.8.
    /// </summary>
    private const float AlturaRodape = 40f;
    /// <summary>
    /// Height of the closing block with one observation line; each further observation line adds
    /// AlturaLinhaObs.
    /// </summary>
    private const float AlturaFecho = 22.2f;
    private const float AlturaLinhaObs = 4f;
    private const float AlturaCabecalhoFormas = 4f;
    private const float AlturaFechoFormas = 10f;
    private const int ColunasObsFolha = 110;

    /// <summary>
    /// Page column positions; quantity, unit price and total are passed to EmDireita, so they mark
    /// where those values end.
    /// </summary>
    private const float ColCodigo = 10.6f;
    private const float ColDescricao = 38f;
    private const float LarguraDescricao = 84f;
    private const float ColMarca = 123.8f;
    private const float ColQtd = 167.6f;
    private const float ColUnidade = 169.2f;
    private const float ColUnitario = 188.1f;
    private const float ColTotal = 200.8f;
    private const float RotuloTotal = 143.2f;
    private const float ValorTotal = 200.8f;

    /// <summary>
    /// Left positions of the customer fields on the page, plus the start and width of the signature
    /// line.
    /// </summary>
    private const float ColCliente = 10.5f;
    private const float ColCpf = 70.2f;
    private const float ColCep = 92.8f;
    private const float ColAssinatura = 25.6f;
    private const float LarguraAssinatura = 66.6f;

    /// <summary>
    /// Monta o cupom em linhas de texto; <paramref name="comCabecalhoTexto"/> inclui o cabeçalho da loja.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> Montar(DadosCupomOrcamento d, CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        // Rejects missing data before any line is built; a null entry inside Itens is only found
        // in the item loop.
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(loja);
        ArgumentNullException.ThrowIfNull(d.Itens);
        var l = new List<LinhaCupom>();
        if (comCabecalhoTexto)
        {
            // Store header lines: the first is printed bold as the title and the rest are centred
            // under it.
            var cab = ComprovanteCaixa.Cabecalho(loja);
            l.Add(new LinhaCupom(cab[0], Negrito: true, Centrada: true));
            foreach (var t in cab.Skip(1))
                l.Add(new LinhaCupom(t, Centrada: true));
            l.Add(new LinhaCupom(""));
        }
        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom(d.TituloBobina, Negrito: true, Centrada: true));
        l.Add(new LinhaCupom(Tracos()));
        if (d.Validade is { } validade)
            l.Add(new LinhaCupom("Validade Proposta: " + validade.ToString("dd/MM/yyyy", PtBr), Centrada: true));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom("Descricao", Negrito: true));
        l.Add(new LinhaCupom(CabecalhoColunas(), Negrito: true));
        l.Add(new LinhaCupom(Tracos()));
        foreach (var item in d.Itens)
        {
            if (item is null)
                throw new ArgumentException(d.ItemNuloMsg, nameof(d));
            // Each item prints its full description first, in 46-character slices, then one line
            // with code, quantity, unit and prices. Example: a 100-character description gives
            // slices of 46, 46 and 8.
            foreach (var pedaco in Fatiar(item.Descricao.Trim(), Largura))
                l.Add(new LinhaCupom(pedaco));
            l.Add(new LinhaCupom(LinhaDoItem(item)));
            // The discount is shown negated with Valor, which has no thousands separator: 1.5
            // prints as "-1,50", right-aligned in 11 characters.
            var desconto = item.DescontoImpresso;
            if (desconto > 0)
                l.Add(new LinhaCupom("desconto item: " + Valor(-desconto).PadLeft(11)));
            // The surcharge is not stored but derived by AcrescimoDaLinha; it prints only when
            // positive, so a negative remainder adds no line.
            var acrescimo = AcrescimoDaLinha(item);
            if (acrescimo > 0)
                l.Add(new LinhaCupom("acrescimo item: " + Valor(acrescimo).PadLeft(11)));
            l.Add(new LinhaCupom(""));
        }
        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(Total("Qtd. Total de Itens", TextoItens(d.Itens.Count))));
        // Total pads the value so that label and value fill exactly 46 characters: "Valor Total"
        // (11) plus "1.234,56" padded to 35.
        l.Add(new LinhaCupom(Total("Valor Total", Dinheiro(d.ValorBruto))));
        if (d.Desconto > 0)
            l.Add(new LinhaCupom(Total("DESCONTO", "-" + Dinheiro(d.Desconto))));
        if (d.Acrescimo > 0)
            l.Add(new LinhaCupom(Total("ACRESCIMO", Dinheiro(d.Acrescimo))));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(Total("Valor a Pagar", Dinheiro(d.ValorAPagar)), Negrito: true));
        // The payment block, including total paid and change, is printed only when Formas has at
        // least one entry; null or empty skips it.
        if (d.Formas is { Count: > 0 } formas)
        {
            l.Add(new LinhaCupom(""));
            l.Add(new LinhaCupom("FORMA / VALOR PAGO", Negrito: true));
            foreach (var f in formas)
                l.Add(new LinhaCupom(Total(RotuloForma(f.DesForma, Dinheiro(f.ValRecebido)),
                    Dinheiro(f.ValRecebido))));
            l.Add(new LinhaCupom(""));
            l.Add(new LinhaCupom(Total("Total Pagamento", Dinheiro(d.TotalPago))));
            l.Add(new LinhaCupom(Total("Troco", Dinheiro(d.Troco)), Negrito: true));
            // Instalments are the forms due after the emission day, compared by date only, so a
            // form due later the same day is not listed; they print in due-date order.
            var parcelas = formas.Where(f => f.DtaVencimento.Date > d.Emissao.Date)
                .OrderBy(f => f.DtaVencimento).ToList();
            if (parcelas.Count > 0)
            {
                l.Add(new LinhaCupom(""));
                l.Add(new LinhaCupom("Datas Vencimento Parcelas", Negrito: true));
                foreach (var f in parcelas)
                {
                    var direita = f.DtaVencimento.ToString("dd/MM/yyyy", PtBr) + "  " + Dinheiro(f.ValRecebido);
                    l.Add(new LinhaCupom(Total(RotuloForma(f.DesForma, direita), direita)));
                }
            }
        }
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom(d.RotuloNumero + d.NumOrcamento.ToString(PtBr), Negrito: true, Centrada: true));
        l.Add(new LinhaCupom("Nº Caixa: " + d.NumCaixa.ToString(PtBr), Centrada: true));
        if (d.DataDocumento is { } docData)
            l.Add(new LinhaCupom("Data Pré Venda: " + docData.ToString("dd/MM/yyyy", PtBr), Centrada: true));
        l.Add(new LinhaCupom("Emissao: " + d.Emissao.ToString("dd/MM/yyyy HH:mm", PtBr), Centrada: true));
        // Vendedor, NomeCliente, Observacao and the address fields are trimmed without null
        // checks, so a null string throws NullReferenceException here.
        if (d.Vendedor.Trim().Length > 0)
            foreach (var t in Fatiar("Vendedor: " + d.Vendedor.Trim(), Largura))
                l.Add(new LinhaCupom(t, Centrada: true));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(Tracos()));
        l.Add(new LinhaCupom(""));
        // The whole customer block depends on a non-blank name; without one, CPF/CNPJ and the
        // address are skipped too. The CPF/CNPJ line comes before the name.
        if (d.NomeCliente.Trim().Length > 0)
        {
            if (d.CpfCnpjCliente.Trim().Length > 0)
                foreach (var t in Fatiar("CPF/CNPJ: " + d.CpfCnpjCliente.Trim(), Largura))
                    l.Add(new LinhaCupom(t));
            foreach (var t in Fatiar("Nome: " + d.NomeCliente.Trim(), Largura))
                l.Add(new LinhaCupom(t));
            if (d.EnderecoCliente is { } end)
            {
                if (end.Endereco.Trim().Length > 0)
                    foreach (var t in Fatiar("Endereço: " + end.Endereco.Trim(), Largura))
                        l.Add(new LinhaCupom(t));
                // Number and complement share one line; TrimEnd drops the trailing spaces when the
                // complement is blank.
                if (end.Numero.Trim().Length > 0)
                    foreach (var t in Fatiar(("n: " + end.Numero.Trim() + "   " + end.Complemento.Trim()).TrimEnd(), Largura))
                        l.Add(new LinhaCupom(t));
                if (end.Bairro.Trim().Length > 0)
                    foreach (var t in Fatiar("Bairro: " + end.Bairro.Trim(), Largura))
                        l.Add(new LinhaCupom(t));
                // CEP, phone and mobile are cut to a single line instead of being sliced over
                // several.
                if (end.Cep.Trim().Length > 0)
                    l.Add(new LinhaCupom(Cortar("CEP: " + end.Cep.Trim(), Largura)));
                if (end.Cidade.Trim().Length > 0)
                    foreach (var t in Fatiar("Cidade/UF: " + end.Cidade.Trim() + "/" + end.Uf.Trim(), Largura))
                        l.Add(new LinhaCupom(t));
                l.Add(new LinhaCupom(""));
                if (end.Telefone.Trim().Length > 0)
                    l.Add(new LinhaCupom(Cortar("Telefone: " + end.Telefone.Trim(), Largura)));
                if (end.Celular.Trim().Length > 0)
                    l.Add(new LinhaCupom(Cortar("Celular: " + end.Celular.Trim(), Largura)));
            }
        }
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(""));
        // Observacao and ObsCupom are joined by one space and trimmed, so either may be blank; the
        // result is word-wrapped at 46.
        var obs = (d.Observacao.Trim() + " " + d.ObsCupom.Trim()).Trim();
        if (obs.Length > 0)
            foreach (var pedaco in QuebrarPalavras(obs, Largura))
                l.Add(new LinhaCupom(pedaco));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(""));
        l.Add(new LinhaCupom(""));
        return l;
    }

    /// <summary>
    /// Cabeçalho da tabela de itens do cupom em texto.
    /// </summary>
    private static string CabecalhoColunas() =>
        Coluna("Codigo", LarguraCodigo) + " "
        + "Qtd".PadLeft(QtdColunas) + " "
        + Coluna("UN", UnidadeColunas) + " "
        + "Vl.Unit".PadLeft(UnitarioColunas) + " "
        + "Vl.Total".PadLeft(TotalColunas);

    // Linha de item do cupom: o código à esquerda, cortado para caber, e à direita a quantidade com "X",
    // a unidade, o valor unitário e o valor total.
    private static string LinhaDoItem(ItemCupom item)
    {
        var lado = " " + (Quantidade(item.Qtd) + "X").PadLeft(QtdColunas) + " "
            + Coluna(item.Unidade.Trim(), UnidadeColunas) + " "
            + Dinheiro(item.ValUnitario).PadLeft(UnitarioColunas) + " "
            + Dinheiro(item.ValTotal).PadLeft(TotalColunas);
        // The code column gets whatever width the right side leaves: 46 - 33 = 13 at default
        // widths. If a quantity or amount outgrows its pad, the code column shrinks toward zero
        // and the final Cortar trims the end of the line to 46.
        return Cortar(Coluna(item.CodInterno.Trim(), Math.Max(0, Largura - lado.Length)) + lado, Largura);
    }

    /// <summary>
    /// O acréscimo da linha do item: o total do item menos o valor unitário com desconto vezes a quantidade
    /// e menos a partilha do desconto da venda, arredondado a 2 casas.
    /// </summary>
    private static decimal AcrescimoDaLinha(ItemCupom item)
    {
        // Example: (10 - 1) × 2 - 0.50 = 17.50; with ValTotal 18.00 the result is 0.50. A ValTotal
        // below 17.50 gives a negative value that Montar does not print.
        var linha = (item.ValUnitario - item.ValDesconto) * item.Qtd - item.ValDescontoVenda;
        return decimal.Round(item.ValTotal - linha, 2, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Monta as páginas da folha do orçamento: cabeçalho da loja em cada página, os itens repartidos
    /// pelas páginas e, na última, o rodapé com totais e cliente, as formas de pagamento e o fecho.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> MontarFolha(
        DadosCupomOrcamento d, CabecalhoLoja loja, FormatoImpressao formato, string? caminhoLogo, float dpi)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(loja);
        ArgumentNullException.ThrowIfNull(d.Itens);

        // Page height: 148.5 for a half sheet and 297 otherwise, A4's height in millimetres.
        var altura = formato == FormatoImpressao.A4MeiaFolha ? 148.5f : 297f;
        // Observation lines are wrapped up front because their count changes the footer height and
        // so how many items fit on the last page.
        var observacao = QuebrarPalavras((d.Observacao.Trim() + " " + d.ObsCupom.Trim()).Trim(), ColunasObsFolha).ToList();
        var maisObservacao = Math.Max(0, observacao.Count - 1) * AlturaLinhaObs;
        // Body height available for item rows; for A4: 297 - 10 - 10 - 33 = 244.
        var alturaCorpo = altura - 10f - 10f - InicioDosItens;
        var alturaFormas = AlturaFormas(d);
        var rodape = AlturaRodape + alturaFormas + AlturaFecho + maisObservacao;
        // Items per non-final page: 244 / 5 = 48 on A4 and 95.5 / 5 = 19 on a half sheet. It is at
        // least 1, so Repartir always moves forward.
        var porFolhaCheia = Math.Max(1, (int)MathF.Floor(alturaCorpo / AlturaLinha));
        // Items that fit above the footer on the last page. With no forms and one observation line
        // the footer is 40 + 22.2 = 62.2, giving floor(181.8 / 5) = 36 on A4 and 6 on a half
        // sheet. It is 0 when the footer fills the body, leaving the last page without items.
        var porFolhaFinal = Math.Max(0, (int)MathF.Floor((alturaCorpo - rodape) / AlturaLinha));
        var folhas = Repartir(d.Itens, porFolhaCheia, porFolhaFinal);
        var paginas = new List<PaginaImpressa>();
        for (var p = 1; p <= folhas.Count; p++)
        {
            var pagina = new PaginaImpressa(formato, dpi);
            var doc = new DocumentoA4(pagina);
            Cabecalho(doc, d, loja, caminhoLogo, p, folhas.Count);
            // Item rows start at 43, just below the header rule drawn at 41.1.
            var y = 43f;
            foreach (var item in folhas[p - 1])
            {
                // A null item is found only when its page is drawn; pages built before it are
                // dropped along with the exception.
                if (item is null)
                    throw new ArgumentException(d.ItemNuloMsg, nameof(d));
                Item(doc, item, y);
                y += AlturaLinha;
            }

            // Footer, payment block and closing are stacked, each starting where the previous
            // height ends; only the last page gets them.
            if (p == folhas.Count)
            {
                Rodape(doc, d, y + 1f);
                FormasPagamento(doc, d, y + 1f + AlturaRodape);
                Fecho(doc, d, observacao, y + 1f + AlturaRodape + alturaFormas);
            }

            paginas.Add(pagina);
        }

        return paginas;
    }

    // Cabeçalho da página: logo, dados da loja, número da página, título e cabeçalho das colunas dos itens.
    private static void Cabecalho(DocumentoA4 doc, DadosCupomOrcamento d, CabecalhoLoja loja,
        string? caminhoLogo, int pagina, int totalPaginas)
    {
        // All header positions are fixed coordinates ending with the rule at 41.1, which
        // MontarFolha depends on when it starts items at 43.
        doc.LogoEm(caminhoLogo, 5, 10, 41, 14);
        doc.Em(loja.RazaoSocial, 47.1f, 13.5f, 9f, negrito: true);
        doc.EmCentro("CNPJ: " + loja.Cnpj, 105.9f, 49, 13.5f, 6.75f);
        if (loja.Fantasia.Trim().Length > 0)
            doc.EmDireita(loja.Fantasia.Trim(), 200.8f, 13.5f, 9f, negrito: true);
        var ruaNumero = $"{loja.Endereco}, {loja.Numero} {loja.Complemento}".TrimEnd();
        doc.Em(ruaNumero, 47.1f, 18.2f, 6.75f);
        doc.EmCentro($"Bairro: {loja.Bairro}  CEP: {loja.Cep}", 105.9f, 49, 18.2f, 6.75f);
        doc.EmDireita($"{loja.Cidade}/{loja.Uf}", 200.8f, 18.2f, 6.75f);
        if (loja.Telefone.Trim().Length > 0)
            doc.EmCentro("Fone: " + loja.Telefone.Trim(), 48, 56, 22, 6.75f);
        if (loja.Celular.Trim().Length > 0)
            doc.EmCentro("Celular: " + loja.Celular.Trim(), 106, 76, 22, 6.75f);
        // The page number appears only on documents of more than one page, for example "2 / 3".
        if (totalPaginas > 1)
            doc.EmDireita($"{pagina} / {totalPaginas}", 200.8f, 22.5f, 6.75f, negrito: true);
        doc.ReguaEm(24.5f, 0.25f);
        doc.EmCentro(d.TituloFolha, 4, 198, 29f, 9.75f, negrito: true);
        doc.ReguaEm(30.8f, 0.25f);
        if (d.Validade is { } validade)
            doc.EmCentro("Validade da proposta: " + validade.ToString("dd/MM/yyyy", PtBr), 4, 198, 34.5f, 8f);
        doc.Em("Código", ColCodigo, 39.6f, 7f, negrito: true);
        doc.Em("Descrição", ColDescricao, 39.6f, 7f, negrito: true);
        doc.Em("Marca / Ref", ColMarca, 39.6f, 7f, negrito: true);
        doc.EmDireita("Qtd", ColQtd, 39.6f, 7f, negrito: true);
        doc.Em("Un", ColUnidade, 39.6f, 7f, negrito: true);
        doc.EmDireita("Vl. Unit", ColUnitario, 39.6f, 7f, negrito: true);
        doc.EmDireita("Vl. Total", ColTotal, 39.6f, 7f, negrito: true);
        doc.ReguaEm(41.1f, 0.25f);
    }

    private static void Item(DocumentoA4 doc, ItemCupom item, float y)
    {
        // Text sits 3.5 below the row top; the description is cut to 84 wide, ending at 122 before
        // the Marca column at 123.8.
        var linha = y + 3.5f;
        doc.Em(item.CodInterno.Trim(), ColCodigo, linha, 6.75f);
        doc.EmCortado(item.Descricao.Trim(), ColDescricao, linha, LarguraDescricao, 8.25f);
        doc.EmDireita(Quantidade(item.Qtd), ColQtd, linha, 6.75f);
        doc.Em(item.Unidade.Trim(), ColUnidade, linha, 6.75f);
        doc.EmDireita(Moeda(item.ValUnitario), ColUnitario, linha, 6.75f);
        doc.EmDireita(Moeda(item.ValTotal), ColTotal, linha, 6.75f, negrito: true);
    }

    /// <summary>
    /// Totals go on the right between RotuloTotal and ColTotal while customer data fills the left,
    /// both starting at y + 5.
    /// </summary>
    private static void Rodape(DocumentoA4 doc, DadosCupomOrcamento d, float y)
    {
        doc.ReguaEm(y, 0.25f);
        Total(doc, "Qtd Total de Itens", TextoItens(d.Itens.Count), y + 5);
        // Unit sum from QtdTotalUnidade, which can differ from the entry count on the line above.
        Total(doc, "Qtd Total de Un", QtdTotalUnidade(d.Itens).ToString(PtBr), y + 9);
        Total(doc, "Valor Total Bruto", Moeda(d.ValorBruto), y + 13.8f);
        // Discount and surcharge always print, showing 0,00 when they are not positive.
        Total(doc, "Desconto", d.Desconto > 0 ? "-" + Moeda(d.Desconto) : Moeda(0), y + 18);
        Total(doc, "Acréscimo", d.Acrescimo > 0 ? Moeda(d.Acrescimo) : Moeda(0), y + AlturaFecho);
        doc.Em("Valor a Pagar", RotuloTotal, y + 26.6f, 9f, negrito: true);
        doc.EmDireita(Moeda(d.ValorAPagar), ColTotal, y + 26.6f, 10f, negrito: true);
        if (d.NomeCliente.Trim().Length > 0)
            doc.EmCortado("NOME: " + d.NomeCliente.Trim(), ColCliente, y + 5, 58, 8.25f, negrito: true);
        if (d.CpfCnpjCliente.Trim().Length > 0)
            doc.Em("CPF/CNPJ: " + d.CpfCnpjCliente.Trim(), ColCpf, y + 5, 8.25f);
        if (d.EnderecoCliente is { } end)
        {
            if (end.Endereco.Trim().Length > 0)
                doc.EmCortado("ENDEREÇO: " + end.Endereco.Trim(), ColCliente, y + 9.4f, 119, 8.25f);
            if (end.Numero.Trim().Length > 0)
                doc.EmCortado(("Nº: " + end.Numero.Trim() + "   " + end.Complemento.Trim()).TrimEnd(), ColCliente, y + 13.8f, 80, 8.25f);
            if (end.Cep.Trim().Length > 0)
                doc.Em("CEP: " + end.Cep.Trim(), ColCep, y + 13.8f, 8.25f);
            if (end.Bairro.Trim().Length > 0)
                doc.EmCortado("BAIRRO: " + end.Bairro.Trim(), ColCliente, y + 18.2f, 119, 8.25f);
            if (end.Cidade.Trim().Length > 0)
                doc.EmCortado("CIDADE/UF: " + end.Cidade.Trim() + "/" + end.Uf.Trim(), ColCliente, y + 22.6f, 119, 8.25f);
            if (end.Telefone.Trim().Length > 0)
                doc.Em("TELEFONE: " + end.Telefone.Trim(), ColCliente, y + 27, 8.25f);
            if (end.Celular.Trim().Length > 0)
                doc.Em("CELULAR: " + end.Celular.Trim(), ColCpf, y + 27, 8.25f);
        }

        // Signature line with the customer name centred beneath it; the block closes with a rule
        // at y + 39.8, inside AlturaRodape.
        doc.TracoEm(ColAssinatura, y + 34.6f, LarguraAssinatura);
        if (d.NomeCliente.Trim().Length > 0)
            doc.EmCentro(d.NomeCliente.Trim(), ColAssinatura, LarguraAssinatura, y + 38.2f, 8.25f);
        doc.ReguaEm(y + 39.8f, 0.25f);
    }

    private static void Total(DocumentoA4 doc, string rotulo, string valor, float y)
    {
        doc.Em(rotulo, RotuloTotal, y, 8.25f);
        doc.EmDireita(valor, ColTotal, y, 8.25f);
    }

    // Altura do bloco das formas de pagamento; zero quando não há forma nenhuma.
    private static float AlturaFormas(DadosCupomOrcamento d) =>
        d.Formas is { Count: > 0 } formas ? AlturaCabecalhoFormas + AlturaLinha * formas.Count + AlturaFechoFormas : 0;

    // Bloco das formas de pagamento: uma linha por forma com vencimento e valor pago, depois o total pago e o troco.
    private static void FormasPagamento(DocumentoA4 doc, DadosCupomOrcamento d, float y)
    {
        // Draws nothing when there are no forms, matching the zero height AlturaFormas reserves.
        if (d.Formas is not { Count: > 0 } formas)
            return;
        doc.Em("FORMA PAGTO", 13.3f, y + 3, 7f, negrito: true);
        doc.EmDireita("VENCIMENTO", 179.3f, y + 3, 7f, negrito: true);
        doc.EmDireita("VALOR PAGO", 200.3f, y + 3, 7f, negrito: true);
        var parcela = y + AlturaCabecalhoFormas;
        foreach (var f in formas)
        {
            var linha = parcela + 3.5f;
            doc.EmCortado(f.DesForma.Trim(), 13.3f, linha, 137, 8.25f);
            // A default DateTime means no due date, so the date column is left blank.
            if (f.DtaVencimento > DateTime.MinValue)
                doc.EmDireita(f.DtaVencimento.ToString("dd/MM/yyyy", PtBr), 179.3f, linha, 8.25f);
            doc.EmDireita(Moeda(f.ValRecebido), 200.3f, linha, 8.25f, negrito: true);
            parcela += AlturaLinha;
        }

        // Total paid and change sit under the last row, inside the 10 reserved by
        // AlturaFechoFormas.
        Total(doc, "Total Pago", Moeda(d.TotalPago), parcela + 3.5f);
        doc.Em("Troco", RotuloTotal, parcela + 7.7f, 8.25f, negrito: true);
        doc.EmDireita(Moeda(d.Troco), ColTotal, parcela + 7.7f, 8.25f, negrito: true);
        doc.ReguaEm(y + AlturaFormas(d), 0.25f);
    }

    // Fecho da folha: a observação, o número, a emissão, o caixa, o usuário e o vendedor.
    private static void Fecho(DocumentoA4 doc, DadosCupomOrcamento d, IReadOnlyList<string> observacao, float y)
    {
        // Observation lines start 4.5 below y, one every 4.
        var y2 = y + 4.5f;
        foreach (var obs in observacao)
        {
            doc.EmCentro(obs, 10.2f, 190, y2, 8f);
            y2 += AlturaLinhaObs;
        }

        // The number line moves down 4 for each extra observation line, the same amount
        // maisObservacao added to the footer height in MontarFolha. Example: three lines put it at
        // y + 10 + 8.
        var y3 = y + AlturaFechoFormas + Math.Max(0, observacao.Count - 1) * AlturaLinhaObs;
        doc.EmCentro(d.RotuloNumero + d.NumOrcamento.ToString(PtBr), 10.2f, 64.7f, y3, 9.75f, negrito: true);
        doc.EmCentro("Emissao: " + d.Emissao.ToString("dd/MM/yyyy HH:mm", PtBr), 75.8f, 58.8f, y3, 8f);
        // Cash register number padded to three digits: 7 prints as "007".
        doc.EmCentro("Caixa: " + d.NumCaixa.ToString("000", PtBr), 135.8f, 64.7f, y3, 8f);
        doc.EmCentro("Usuario: " + d.Usuario.Trim(), ColCliente, 190, y3 + 4.4f, 8f);
        if (d.Vendedor.Trim().Length > 0)
            doc.EmCentro("Vendedor: " + d.Vendedor.Trim(), 57.5f, 96, y3 + 8.5f, 8f);
    }

    // Reparte os itens em páginas cheias e deixa na última só o que cabe junto do rodapé.
    private static List<List<ItemCupom>> Repartir(IReadOnlyList<ItemCupom> itens, int porFolhaCheia, int porFolhaFinal)
    {
        // Earlier pages take up to porFolhaCheia items, but never so many that fewer than
        // porFolhaFinal remain, so the last page holds as many as fit. With 48 and 36: 50 items
        // give pages of 14 and 36, 100 give 48, 16 and 36, and no items give one empty page.
        var folhas = new List<List<ItemCupom>>();
        var primeiro = 0;
        while (itens.Count - primeiro > porFolhaFinal)
        {
            var ocupa = Math.Min(porFolhaCheia, itens.Count - primeiro - porFolhaFinal);
            folhas.Add(itens.Skip(primeiro).Take(ocupa).ToList());
            primeiro += ocupa;
        }

        folhas.Add(itens.Skip(primeiro).ToList());
        return folhas;
    }

    // Soma as quantidades inteiras; cada item de quantidade fracionária conta como uma unidade.
    private static long QtdTotalUnidade(IReadOnlyList<ItemCupom> itens)
    {
        var soma = 0L;
        foreach (var item in itens)
            soma += item.Qtd == decimal.Truncate(item.Qtd) ? (long)item.Qtd : 1;
        return soma;
    }

    private static string Tracos() => new('-', Largura);

    // O rótulo à esquerda e o valor alinhado à direita da linha.
    private static string Total(string rotulo, string valor) => rotulo + valor.PadLeft(Largura - rotulo.Length);

    // A descrição da forma cortada para caber à esquerda do valor.
    private static string RotuloForma(string desForma, string valor) =>
        Cortar(desForma.Trim(), Math.Max(0, Largura - valor.Length - 1));

    /// <summary>
    /// Singular for 0 and 1, plural above 1.
    /// </summary>
    private static string TextoItens(int quantidade) =>
        quantidade.ToString(PtBr) + (quantidade > 1 ? " itens" : " item");

    /// <summary>
    /// Whole quantities print without decimals and others with three: 2 gives "2", 1.5 gives
    /// "1,500".
    /// </summary>
    private static string Quantidade(decimal valor) =>
        valor == decimal.Truncate(valor) ? ((long)valor).ToString(PtBr) : valor.ToString("0.000", PtBr);

    /// <summary>
    /// pt-BR grouping and decimal comma: 1234.5 gives "1.234,50".
    /// </summary>
    private static string Dinheiro(decimal valor) => valor.ToString("#,##0.00", PtBr);

    /// <summary>
    /// No grouping: 1234.5 gives "1234,50"; used only for the per-item discount and surcharge
    /// lines.
    /// </summary>
    private static string Valor(decimal valor) => valor.ToString("0.00", PtBr);

    /// <summary>
    /// N2 in pt-BR, used for page amounts: 1234.5 gives "1.234,50".
    /// </summary>
    private static string Moeda(decimal valor) => valor.ToString("N2", PtBr);

    /// <summary>
    /// Keeps only the leading characters; a width of 0 gives an empty string.
    /// </summary>
    private static string Cortar(string texto, int largura) =>
        texto.Length <= largura ? texto : texto[..largura];

    /// <summary>
    /// Cuts, then pads, so the result is always exactly largura characters long.
    /// </summary>
    private static string Coluna(string texto, int largura) => Cortar(texto, largura).PadRight(largura);

    // Corta o texto em pedaços de largura fixa.
    private static IEnumerable<string> Fatiar(string texto, int largura)
    {
        // Empty text yields nothing, so callers add no line for it.
        for (var i = 0; i < texto.Length; i += largura)
            yield return texto.Substring(i, Math.Min(largura, texto.Length - i));
    }

    // Quebra o texto por palavras; a palavra maior que a largura sai cortada.
    private static IEnumerable<string> QuebrarPalavras(string texto, int largura)
    {
        // Each source line is wrapped on its own; only \r\n and \n break lines, and blank source
        // lines produce no output.
        foreach (var linhaDoTexto in texto.Replace("\r\n", "\n").Split('\n'))
        {
            var atual = "";
            foreach (var palavra in linhaDoTexto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var pedaco = palavra;
                // A word longer than the width flushes the current line, then emits full-width
                // chunks, and its remainder goes on as an ordinary word. At width 5, "ab
                // abcdefghijk" gives "ab", "abcde", "fghij", "k".
                while (pedaco.Length > largura)
                {
                    if (atual.Length > 0)
                    {
                        yield return atual;
                        atual = "";
                    }

                    yield return pedaco[..largura];
                    pedaco = pedaco[largura..];
                }

                if (atual.Length == 0)
                    atual = pedaco;
                else if (atual.Length + 1 + pedaco.Length <= largura)
                    atual += " " + pedaco;
                else
                {
                    yield return atual;
                    atual = pedaco;
                }
            }

            if (atual.Length > 0)
                yield return atual;
        }
    }

    /// <summary>
    /// A static field initializer runs before any method of the class is used, so every method sees
    /// it set despite its place at the end.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
}
