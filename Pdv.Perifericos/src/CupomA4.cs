/*
 * Lays out a sale's non-fiscal receipt on A4 or half-A4 pages, with every position in millimetres.
 * Montar takes the page height and row height from the format. It then works out how many item
 * rows fit on a full page and on the last page, where the footer takes its space, and Repartir
 * splits the items along those counts. Each page gets a new PaginaImpressa wrapped in a
 * DocumentoA4, then the header and that page's items. Only the last page gets the financial block,
 * the payment rows and the footer, each placed at a y handed down from the block above it.
 */
using System.Globalization;
using System.Linq;

namespace Pdv.Perifericos;

/// <summary>
/// Cópia autolegível da venda para impressora comum
/// </summary>
public static class CupomA4
{
    // Margens e linhas mínimas do layout, em mm
    private const float M = 4f;
    private const float AlturaCabecalho = 38f;
    /// <summary>
    /// Vertical space taken by the header on every page. Montar subtracts it from the page height,
    /// together with 10 mm at the top and 10 mm at the bottom.
    /// </summary>
    private const float InicioDosItens = 30f;
    private const float AlturaRodapeFinanceiro = 40f;
    private const float AlturaRodapePagamento = 27f;

    // Posição X das colunas dos itens
    private const float ColCodigo = M + 9.26f; // Código Produto
    private const float ColDescricao = M + 31.26f; // Descrição do Produto
    private const float ColMarca = M + 115.26f;
    private const float ColQtd = M + 156.26f;
    private const float ColUnidade = M + 157.9f;
    private const float ColUnitario = M + 173.26f;
    private const float ColDesconto = M + 182.26f;
    private const float ColTotal = M + 196.26f;

    // Coluna onde os totais são exibidos no rodapé
    private const float RotuloTotal = M + 136.97f;
    private const float ValorTotal = M + 196.97f;

    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Returns one page per group of items from Repartir, in print order. There is always at least
    /// one page, even with no items, because the last page carries the totals.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> Montar(
        DadosCupomNaoFiscal d,
        CabecalhoLoja loja,
        string ie,
        FormatoImpressao formato,
        string caminhoLogo,
        float dpi)
    {
        // A half sheet uses 148.5 mm with 6 mm rows, and every other format uses 297 mm with 5 mm
        // rows.
        float altura = formato == FormatoImpressao.A4MeiaFolha ? 148.5f : 297f;

        float alturaLinha =
            formato == FormatoImpressao.A4MeiaFolha ? 6f : 5f;

        // Desconta as margens da página e reserva o rodapé da última página
        float areaUtil = altura - 10f - 10f - InicioDosItens;
        // The reserve is 67 mm plus 5 mm per payment form, counting at least one form. Two forms
        // reserve 77 mm.
        float reservaRodape = 67f + AlturaDosPagamentos(d.Formas.Count);

        // For A4 with two forms: area 297-50=247, so 49 rows fit on a full page and
        // floor((247-77)/5)=34 rows fit on the last page. The full-page count is at least 1 and
        // the last-page count is at least 0, so a footer taller than the area leaves the last page
        // with no items.
        int porFolhaCheia = Math.Max(1, (int)MathF.Floor(areaUtil / alturaLinha));
        int porFolhaFinal = Math.Max(0, (int)MathF.Floor((areaUtil - reservaRodape) / alturaLinha));

        var paginasDeItens = Repartir(d.Itens, porFolhaCheia, porFolhaFinal);

        int totalPaginas = paginasDeItens.Count;

        var paginasImpressao = new List<PaginaImpressa>();

        int linha = 0;
        for (int p = 1; p <= totalPaginas; p++)
        {
            var pagina = new PaginaImpressa(formato, dpi);
            var doc = new DocumentoA4(pagina);

            Cabecalho(doc, loja, ie, caminhoLogo, p, totalPaginas, d.Cancelada);

            // Item rows start at 40 mm, just below the column ruler that Cabecalho draws at 36 mm.
            float y = AlturaRodapeFinanceiro;

            foreach (var item in paginasDeItens[p - 1])
            {
                Item(doc, item, ++linha, y, alturaLinha);
                y += alturaLinha;
            }

            // The totals and payment blocks are drawn only on the last page, starting 3 mm below
            // its final item row.
            if (p == totalPaginas)
            {
                float yFinanceiro = y + 3f;
                RodapeFinanceiro(doc, d, yFinanceiro);

                float yPagamentos = yFinanceiro + AlturaRodapeFinanceiro;

                foreach (var forma in d.Formas)
                {
                    Pagamento(doc, forma, yPagamentos);
                    yPagamentos += 5f;
                }

                RodapePagamento(doc, d, yPagamentos);
            }

            paginasImpressao.Add(pagina);
        }

        return paginasImpressao;
    }

    /// <summary>
    /// Draws the header at fixed coordinates on every page. The page counter "p / n" appears only
    /// when there is more than one page, and a cancelled sale gets a prefixed title.
    /// </summary>
    private static void Cabecalho(
        DocumentoA4 doc,
        CabecalhoLoja loja,
        string ie,
        string caminhoLogo,
        int pagina,
        int totalPaginas,
        bool cancelada)
    {
        // Identidade da loja à esquerda e identificação fiscal ao lado do CNPJ
        doc.LogoEm(caminhoLogo, M + 1f, 10f, 40f, 13f, false);
        doc.Em(loja.RazaoSocial, M + 40.97f, 13.5f, 9f, true, false, false);

        string dadosFiscais = "CNPJ: " + loja.Cnpj;
        if (!string.IsNullOrWhiteSpace(ie))
        {
            dadosFiscais += "   IE: " + ie.Trim();
        }

        doc.EmCentro(dadosFiscais, 93.13f, 54f, 13.5f, 6.75f, false, false);

        if (loja.Fantasia.Trim().Length > 0)
        {
            doc.EmDireita(loja.Fantasia.Trim(), 200.13f, 13.5f, 9f, true, false);
        }

        // TrimEnd removes the trailing space left when Complemento is empty.
        string endereco = $"{loja.Endereco}, {loja.Numero} {loja.Complemento}".TrimEnd();
        doc.Em(endereco, M + 40.97f, 18.2f, 6.75f, false, false, false);
        doc.EmCentro("Bairro: " + loja.Bairro + "  CEP: " + loja.Cep,
            104.7f, 58f, 18.2f, 6.75f, false, false);
        doc.EmDireita(loja.Cidade + "/" + loja.Uf, 199.7f, 18.2f, 6.75f, false, false);

        if (loja.Celular.Trim().Length > 0)
        {
            doc.EmDireita("Celular: " + loja.Celular.Trim(), 103f, 21.6f, 6.75f, false, false);
        }

        if (loja.Telefone.Trim().Length > 0)
        {
            doc.Em("Fone: " + loja.Telefone.Trim(), M + 101.47f, 21.6f, 6.75f, false, false, false);
        }

        if (totalPaginas > 1)
        {
            doc.EmDireita($"{pagina} / {totalPaginas}", 200f, 22.5f, 6.75f, true, false);
        }

        doc.ReguaEm(23.68f, 0.25f);

        // Identificação fiscal da venda e cabeçalho das colunas de itens
        doc.EmCentro(cancelada
            ? "VENDA CANCELADA — Documento não fiscal"
            : "Documento não fiscal",
            M, 202f, 27.6f, 9.75f, true, false);

        doc.Em("CÓDIGO", ColCodigo, 34.4f, 7f, true, false, false);
        doc.Em("DESCRIÇÃO", ColDescricao, 34.4f, 7f, true, false, false);
        doc.Em("MARCA / REF", ColMarca, 34.4f, 7f, true, false, false);
        doc.EmDireita("QTD", ColQtd, 34.4f, 7f, true, false);
        doc.Em("UN", ColUnidade, 34.4f, 7f, true, false, false);
        doc.EmDireita("VL. UNIT", ColUnitario, 34.4f, 7f, true, false);
        doc.EmDireita("DESC", ColDesconto, 34.4f, 7f, true, false);
        doc.EmDireita("VL. TOTAL", ColTotal, 34.4f, 7f, true, false);
        doc.ReguaEm(36f, 0.25f);
    }

    // Cada item fica alinhado à sua coluna respectiva
    private static void Item(
    DocumentoA4 doc,
    ItemCupom item,
    int numero,
    float y,
    float altura)
    {
        // The text baseline sits 70% of the way down the row. With y=40 and a 5 mm row, it is at
        // 43.5 mm.
        float linhaBase = y + altura * 0.7f;

        doc.Em(item.CodInterno.Trim(), ColCodigo, linhaBase, 6.75f, false, false, false);
        doc.EmCortado(item.Descricao.Trim(), ColDescricao, linhaBase, 82f, 8.25f, false);
        doc.EmDireita(Quantidade(item.Qtd), ColQtd, linhaBase, 6.75f, false, false);
        doc.Em(item.Unidade.Trim(), ColUnidade, linhaBase, 6.75f, false, false, false);
        doc.EmDireita(Moeda(item.ValUnitario), ColUnitario, linhaBase, 6.75f, false, false);
        doc.EmDireita(Moeda(item.DescontoImpresso), ColDesconto, linhaBase, 6.75f, false, false);
        doc.EmDireita(Moeda(item.ValTotal), ColTotal, linhaBase, 6.75f, true, false);
    }

    // Bloco financeiro com os totais da venda, os dados do cliente
    // e o título das formas de pagamento
    private static void RodapeFinanceiro(DocumentoA4 doc, DadosCupomNaoFiscal d, float y)
    {
        // The totals sit on the right, from RotuloTotal to ValorTotal, and the customer data sits
        // on the left in two columns at 13.3 mm and 89 mm. The payment column titles go 37 mm
        // below y.
        doc.ReguaEm(y, 0.25f);

        Total(doc, "Qtd Total de Itens", d.Itens.Count.ToString(PtBr), y + 5f);
        Total(doc, "Qtd Total de Un", Quantidade(d.Itens.Sum(i => i.Qtd)), y + 9f);
        Total(doc, "Valor Total Bruto", Moeda(d.ValorTotal), y + 13.4f);

        // Desconto and Acréscimo each take a 4 mm row only when they are positive, and they push
        // VALOR A PAGAR down. With both shown, it lands at y+29.8, still above the payment titles
        // at y+37.
        float yTotais = y + 17.4f;

        if (d.Desconto > 0)
        {
            Total(doc, "Desconto", "-" + Moeda(d.Desconto), yTotais);
            yTotais += 4f;
        }

        if (d.Acrescimo > 0)
        {
            Total(doc, "Acréscimo", "+" + Moeda(d.Acrescimo), yTotais);
            yTotais += 4f;
        }

        doc.Em("VALOR A PAGAR", 140.47f, yTotais + 4.4f, 9f, true, false, false);
        doc.EmDireita(Moeda(d.ValorAPagar), ValorTotal, yTotais + 4.9f, 12f, true, false);

        // Dados do cliente em duas colunas à esquerda dos totais
        float colEsquerda = 13.3f;
        float colDireita = 89f;

        if (d.NomeCliente.Trim().Length > 0)
        {
            doc.EmCortado("NOME: " + d.NomeCliente.Trim(), colEsquerda, y + 5f, 73f, 8.25f, true);
        }

        if (d.CpfCnpjCliente.Trim().Length > 0)
        {
            doc.Em("CPF/CNPJ: " + d.CpfCnpjCliente.Trim(), colDireita, y + 5f, 8.25f, false, false, false);
        }

        // The address block is drawn only when the sale has a customer address. The phone and
        // mobile number lines within it appear only when they are not blank.
        EnderecoClienteCupom? endereco = d.EnderecoCliente;

        if (endereco is not null)
        {
            doc.EmCortado("ENDEREÇO: " + endereco.Endereco, colEsquerda, y + 9.4f, 73f, 8.25f, false);
            doc.EmCortado(("Nº: " + endereco.Numero + "  " + endereco.Complemento).TrimEnd(), colDireita, y + 9.4f, 39f, 8.25f, false);
            doc.EmCortado("BAIRRO: " + endereco.Bairro, colEsquerda, y + 13.8f, 73f, 8.25f, false);
            doc.Em("CEP: " + endereco.Cep, colDireita, y + 13.8f, 8.25f, false, false, false);
            doc.EmCortado("CIDADE/UF: " + endereco.Cidade + "/" + endereco.Uf, colEsquerda, y + 18.2f, 73f, 8.25f, false);

            if (endereco.Telefone.Trim().Length > 0)
            {
                doc.Em("TELEFONE: " + endereco.Telefone.Trim(), colEsquerda, y + 22.6f, 8.25f, false, false, false);
            }

            if (endereco.Celular.Trim().Length > 0)
            {
                doc.Em("CELULAR: " + endereco.Celular.Trim(), colDireita, y + 22.6f, 8.25f, false, false, false);
            }
        }

        doc.Em("FORMA PAGTO", 13.3f, y + 37f, 7f, true, false, false);
        doc.EmDireita("VENCIMENTO", 179.3f, y + 37f, 7f, true, false);
        doc.EmDireita("VALOR PAGO", 200.3f, y + 37f, 7f, true, false);
    }

    // Linha de total com o rótulo e o valor alinhado à direita
    private static void Total(DocumentoA4 doc, string rotulo, string valor, float y)
    {
        doc.Em(rotulo, RotuloTotal, y, 8.25f, false, false, false);
        doc.EmDireita(valor, ValorTotal, y, 8.25f, false, false);
    }

    // Cada forma de pagamento com seu vencimento e o valor pago
    private static void Pagamento(DocumentoA4 doc, FormaCupom forma, float y)
    {
        float linhaBase = y + 3.5f;

        doc.EmCortado(forma.DesForma.Trim(), M + 9.3f, linhaBase, 137f, 8.25f, false);

        // A due date equal to DateTime.MinValue, the default value, means the payment has no due
        // date, so that column stays empty.
        if (forma.DtaVencimento > DateTime.MinValue)
        {
            doc.EmDireita(
                forma.DtaVencimento.ToString("dd/MM/yyyy", PtBr),
                M + 175.3f,
                linhaBase,
                8.25f,
                false,
                false);
        }

        doc.EmDireita(Moeda(forma.ValRecebido), M + 196.3f, linhaBase, 8.25f, true, false);
    }

    // Rodapé da página traz a confirmação do valor pago em vendas que pode ser
    // diferente do valor a pagar
    private static void RodapePagamento(
        DocumentoA4 doc,
        DadosCupomNaoFiscal d,
        float y)
    {
        // The y received here is just past the last payment row, because Montar adds 5 mm per
        // form.
        doc.ReguaEm(y, 0.25f);

        doc.Em(
            "Total Pagamento",
            RotuloTotal,
            y + 4.3f,
            8.25f,
            false,
            false,
            false);

        doc.EmDireita(
            Moeda(d.TotalPago),
            200.44f,
            y + 4.3f,
            8.25f,
            true,
            false);

        // Troco aparece apenas quando o cliente pagou acima do valor da venda
        if (d.Troco > 0)
        {
            doc.Em(
                "Troco",
                RotuloTotal,
                y + 8.5f,
                8.25f,
                false,
                false,
                false);

            doc.EmDireita(
                Moeda(d.Troco),
                200.44f,
                y + 8.5f,
                8.25f,
                false,
                false);
        }

        // Joins the two observations with two spaces. The outer Trim drops that separator when one
        // of them is blank.
        string observacao = $"{d.ObsCupom.Trim()}  {d.Observacao.Trim()}".Trim();

        if (observacao.Length > 0)
        {
            doc.EmCentro(
                observacao,
                9.23f,
                123f,
                y + 4.5f,
                8f,
                false,
                false);
        }

        // The cash register number is padded to three digits, so 7 prints as "007". The seller is
        // appended only when one is set.
        string rodape =
            $"Cupom {d.NumCupom}   ·   Caixa {d.NumCaixa:000}   ·   " +
            $"{d.Usuario.Trim()}   ·   {d.Emissao:dd/MM/yyyy HH:mm}";

        if (d.Vendedor.Trim().Length > 0)
        {
            rodape += "   ·   Vendedor: " + d.Vendedor.Trim();
        }

        doc.TracoEm(35.27f, y + 13f, 61f);

        // The line under the signature shows the customer's name in bold when there is one.
        // Otherwise it shows a plain "Assinatura do cliente".
        doc.EmCentro(
            d.NomeCliente.Trim().Length > 0
                ? d.NomeCliente.Trim()
                : "Assinatura do cliente",
            35.27f,
            61f,
            y + 16.6f,
            8.25f,
            d.NomeCliente.Trim().Length > 0,
            false);

        doc.EmCentro(
            rodape,
            M,
            202f,
            y + 23.5f,
            7.5f,
            false,
            false);
    }

    // Calcula como dividir os itens entre as páginas sempre reservando espaço no final da última página
    private static List<List<ItemCupom>> Repartir(
        IReadOnlyList<ItemCupom> itens,
        int porFolhaCheia,
        int porFolhaFinal)
    {
        // Fills pages from the front while more items remain than the last page holds. Each page
        // takes at most a full page's worth, but never so many that fewer than porFolhaFinal items
        // are left for the last page.
        var porPagina = new List<List<ItemCupom>>();
        int indice = 0;

        while (itens.Count - indice > porFolhaFinal)
        {
            // With 60 items, 49 per full page and 34 on the last page, the first pass takes
            // min(49, 60-34)=26. That leaves 34 items, so the loop ends and the pages hold 26 and
            // 34 items. Each pass takes at least one item, so the loop always ends.
            int quantidade = Math.Min(porFolhaCheia, itens.Count - indice - porFolhaFinal);

            porPagina.Add(itens.Skip(indice).Take(quantidade).ToList());

            indice += quantidade;
        }

        // The remainder always becomes the last page. With no items, this is the only page and it
        // is empty.
        porPagina.Add(itens.Skip(indice).ToList());
        return porPagina;
    }

    private static float AlturaDosPagamentos(int formas)
    {
        // Zero forms still reserve one 5 mm row.
        return Math.Max(1, formas) * 5f;
    }

    /// <summary>
    /// Whole quantities print with no decimals, so 3.000 prints as "3". Fractional ones keep three
    /// places in pt-BR, so 1.5 prints as "1,500".
    /// </summary>
    private static string Quantidade(decimal qtd)
    => qtd == decimal.Truncate(qtd) ? ((long)qtd).ToString(PtBr) : qtd.ToString("0.000", PtBr);

    /// <summary>
    /// N2 in pt-BR uses a dot for thousands and a comma for decimals, so 1234.5 prints as
    /// "1.234,50".
    /// </summary>
    private static string Moeda(decimal valor) => valor.ToString("N2", PtBr);
}
