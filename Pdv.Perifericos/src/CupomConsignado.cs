using System.Globalization;

namespace Pdv.Perifericos;

/// <summary>
/// Monta o cupom de CONSIGNADO. Duas saídas:
/// a bobina 80 mm do caixa (<see cref="Montar"/>) e a folha A4 ou A5 que o cliente
/// leva (<see cref="MontarFolha"/>).
///
/// No consignado o CODIGO INTERNO do produto é a identificação principal do item, e
/// só os itens com saldo a retornar entram no cupom.
/// </summary>
public static class CupomConsignado
{
    // bobina 80 mm: 46 colunas.
    private const int Largura = 46;
    private const int LarguraCodigo = 14;
    private const int LarguraQtd = 7;
    private const int LarguraUnidade = 2;
    private const int LarguraUnitario = 8;
    private const int LarguraTotal = 9;

    // a descrição do item na bobina é cortada em 45 colunas, não 46.
    private const int LarguraDescricaoBobina = 45;

    private const float M = 4f;
    private const float InicioDosItens = 33f;
    private const float AlturaLinha = 5f;
    private const float AlturaRodape = 40f;
    private const float AlturaFecho = 22.2f;
    private const float AlturaLinhaObs = 4f;
    private const int ColunasObsFolha = 110;     // a observação da folha quebra a cada 110 caracteres

    // Um item do consignado sempre ocupa 5 mm de altura na folha.
    private const float ColCodigo = 10.6f;
    private const float ColDescricao = 38f;
    private const float LarguraDescricao = 78f;
    private const float ColMarca = 118f;
    private const float ColQtd = 156f;
    private const float ColUnidade = 157.6f;
    private const float ColUnitario = 176f;
    private const float ColDesconto = 189f;
    private const float ColTotal = 200.8f;

    private const float RotuloTotal = 143.2f;
    private const float ValorTotal = 200.8f;
    private const float ColCliente = 10.5f;
    private const float ColCpf = 70.2f;
    private const float ColCep = 92.8f;
    private const float ColAssinatura = 25.6f;
    private const float LarguraAssinatura = 66.6f;

    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Monta o cupom do consignado como linhas da bobina 80 mm.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> Montar(DadosCupomConsignado d, CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(loja);
        ArgumentNullException.ThrowIfNull(d.Itens);

        var linhas = new List<LinhaCupom>();

        // o cabeçalho em texto só sai quando pedido (a outra opção é o logo).
        if (comCabecalhoTexto)
        {
            var cabecalho = ComprovanteCaixa.Cabecalho(loja);
            linhas.Add(new LinhaCupom(cabecalho[0], Centrada: true, Negrito: true));
            foreach (var l in cabecalho.Skip(1)) linhas.Add(new LinhaCupom(l, Centrada: true));
            linhas.Add(new LinhaCupom(""));
        }

        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom($"Data Consignado: {d.DataConsignado.ToString("dd/MM/yyyy", PtBr)}", Centrada: true));
        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom("CONSIGNADO", Centrada: true, Negrito: true));
        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom(""));

        // imprime só os itens com saldo a retornar;
        // os já devolvidos ficam fora do cupom.
        var impressos = ItensImpressos(d);

        linhas.Add(new LinhaCupom("Descricao", Negrito: true));
        linhas.Add(new LinhaCupom(CabecalhoColunas(), Negrito: true));
        linhas.Add(new LinhaCupom(Tracos()));
        foreach (var item in impressos)
        {
            // a descrição ganha linhas próprias; a linha de valores começa
            // pelo código.
            foreach (var p in Fatiar($"{item.Descricao.Trim()} {item.Marca.Trim()}".Trim(),
                LarguraDescricaoBobina))
                linhas.Add(new LinhaCupom(p));
            linhas.Add(new LinhaCupom(LinhaDoItem(item)));
            var descontoItem = DescontoPorPeca(item);
            // With two decimals and a minus sign, this fits in 11 columns.
            if (descontoItem > 0) linhas.Add(new LinhaCupom($"desconto item: {Valor(-descontoItem).PadLeft(11)}"));
            var acrescimoItem = AcrescimoPorPeca(item);
            if (acrescimoItem > 0) linhas.Add(new LinhaCupom($"acrescimo item: {Valor(acrescimoItem).PadLeft(11)}"));
            linhas.Add(new LinhaCupom(""));
        }
        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(Total("Qtd. Total de Itens", TextoItens(impressos.Count))));
        linhas.Add(new LinhaCupom(Total("Qtd. Total de Peças", TextoPecas(QtdTotalPecas(impressos)))));
        // o desconto e o acréscimo do cabeçalho só aparecem quando há algum.
        linhas.Add(new LinhaCupom(Total("Valor Total", Dinheiro(d.ValorTotal))));
        if (d.Desconto > 0) linhas.Add(new LinhaCupom(Total("DESCONTO", "-" + Dinheiro(d.Desconto))));
        if (d.Acrescimo > 0) linhas.Add(new LinhaCupom(Total("ACRESCIMO", Dinheiro(d.Acrescimo))));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));

        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom($"Consignado nº {d.NumConsignado.ToString(PtBr)}", Centrada: true, Negrito: true));
        linhas.Add(new LinhaCupom($"Nº Caixa: {d.NumCaixa.ToString(PtBr)}", Centrada: true));
        linhas.Add(new LinhaCupom($"Emissao: {d.Emissao.ToString("dd/MM/yyyy HH:mm", PtBr)}", Centrada: true));
        // A blank seller name prints no line at all, not an empty "Vendedor:" line.
        if (d.Vendedor.Trim().Length > 0)
            foreach (var p in Fatiar($"Vendedor: {d.Vendedor.Trim()}", Largura))
                linhas.Add(new LinhaCupom(p, Centrada: true));

        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom(""));

        // o cliente só sai quando tem nome; o endereço vem do cadastro do cliente do
        // consignado.
        if (d.NomeCliente.Trim().Length > 0)
        {
            if (d.CpfCnpjCliente.Trim().Length > 0)
                foreach (var p in Fatiar($"CPF/CNPJ: {d.CpfCnpjCliente.Trim()}", Largura))
                    linhas.Add(new LinhaCupom(p));
            foreach (var p in Fatiar($"Nome: {d.NomeCliente.Trim()}", Largura))
                linhas.Add(new LinhaCupom(p));
            if (d.EnderecoCliente is { } end)
            {
                if (end.Endereco.Trim().Length > 0)
                    foreach (var p in Fatiar($"Endereço: {end.Endereco.Trim()}", Largura))
                        linhas.Add(new LinhaCupom(p));
                if (end.Numero.Trim().Length > 0)
                    foreach (var p in Fatiar($"n: {end.Numero.Trim()}   {end.Complemento.Trim()}".TrimEnd(), Largura))
                        linhas.Add(new LinhaCupom(p));
                if (end.Bairro.Trim().Length > 0)
                    foreach (var p in Fatiar($"Bairro: {end.Bairro.Trim()}", Largura))
                        linhas.Add(new LinhaCupom(p));
                // The CEP, phone and mobile numbers are cut at 46 columns, not split onto extra
                // lines.
                if (end.Cep.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Cortar($"CEP: {end.Cep.Trim()}", Largura)));
                if (end.Cidade.Trim().Length > 0)
                    foreach (var p in Fatiar($"Cidade/UF: {end.Cidade.Trim()}/{end.Uf.Trim()}", Largura))
                        linhas.Add(new LinhaCupom(p));
                linhas.Add(new LinhaCupom(""));
                if (end.Telefone.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Cortar($"Telefone: {end.Telefone.Trim()}", Largura)));
                if (end.Celular.Trim().Length > 0)
                    linhas.Add(new LinhaCupom(Cortar($"Celular: {end.Celular.Trim()}", Largura)));
            }
        }

        // a observação do consignado sai no cupom.
        var observacao = $"{d.Observacao.Trim()} {d.ObsCupom.Trim()}".Trim();
        if (observacao.Length > 0)
        {
            linhas.Add(new LinhaCupom(""));
            // Word-wrapping the notes keeps words whole where they fit. Line breaks in the text
            // start a new line.
            foreach (var p in QuebrarPalavras(observacao, Largura))
                linhas.Add(new LinhaCupom(p));
            linhas.Add(new LinhaCupom(""));
        }

        // três linhas em branco no final, para o corte não pegar o texto.
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));

        return linhas;
    }

    // só os itens com saldo > 0 são impressos, e os totais do rodapé saem dessa lista.
    // Um item nulo é erro de montagem do chamador.
    private static List<ItemCupomConsignado> ItensImpressos(DadosCupomConsignado d)
    {
        var impressos = new List<ItemCupomConsignado>(d.Itens.Count);
        foreach (var item in d.Itens)
        {
            // A null item is rejected before any line is built, so no partial receipt comes out.
            if (item is null) throw new ArgumentException("A lista do consignado contém um item nulo.", nameof(d));

            // Items with zero or negative saldo are left out, and the counts and gross total use
            // only this list.
            if (item.Saldo > 0) impressos.Add(item);
        }
        return impressos;
    }

    // A coluna bate com a linha dos itens: o código abre a linha e todas as
    // colunas seguintes ficam nos mesmos pontos.
    private static string CabecalhoColunas() =>
        $"{Coluna("Codigo", LarguraCodigo)} " +
        $"{"Qtd".PadLeft(LarguraQtd)} " +
        $"{Coluna("UN", LarguraUnidade)} " +
        $"{"Vl.Unit".PadLeft(LarguraUnitario)} " +
        $"{"Vl.Total".PadLeft(LarguraTotal)}";

    // o código ocupa o que sobra da largura à esquerda das colunas de valores.
    private static string LinhaDoItem(ItemCupomConsignado item)
    {
        var traseira = $" " +
            $"{Quantidade(item.Saldo).PadLeft(LarguraQtd)} " +
            $"{Coluna(item.Unidade.Trim(), LarguraUnidade)} " +
            $"{Dinheiro(item.ValUnitarioBruto).PadLeft(LarguraUnitario)} " +
            $"{Dinheiro(item.Total).PadLeft(LarguraTotal)}";
        // The code column takes whatever width the value columns leave. A very wide value shrinks
        // it, down to zero, and Cortar then keeps the line to 46 columns.
        return Cortar(Coluna(item.CodInterno.Trim(), Math.Max(0, Largura - traseira.Length)) + traseira, Largura);
    }

    // desconto por peça: o desconto do item mais o desconto da venda dividido pelo saldo.
    private static decimal DescontoPorPeca(ItemCupomConsignado item) =>
        item.Saldo > 0 ? Arredondar(item.DescontoItem + item.DescontoVenda / item.Saldo) : 0m;

    // o acréscimo da venda rateado por peça.
    private static decimal AcrescimoPorPeca(ItemCupomConsignado item) =>
        item.Saldo > 0 ? Arredondar(item.AcrescimoVenda / item.Saldo) : 0m;

    /// <summary>
    /// Monta a folha A4 do consignado: o documento que o cliente leva.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> MontarFolha(
        DadosCupomConsignado d, CabecalhoLoja loja, FormatoImpressao formato, string? caminhoLogo, float dpi)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(loja);
        ArgumentNullException.ThrowIfNull(d.Itens);

        // A half sheet is 148.5 mm high, and every other format is treated as 297 mm.
        var altura = formato == FormatoImpressao.A4MeiaFolha ? 148.5f : 297f;
        var observacao = QuebrarPalavras($"{d.Observacao.Trim()} {d.ObsCupom.Trim()}".Trim(),
            ColunasObsFolha).ToList();
        // This leaves 10 mm plus 10 mm of bottom margin on the sheet height.
        var margemInferior = altura - 10f - 10f;
        // The first observation line already fits in the closing block's height, so only the extra
        // lines push the block down.
        var linhasObs = Math.Max(0, observacao.Count - 1);
        var alturaBlocoFinal = AlturaRodape + AlturaFecho + linhasObs * AlturaLinhaObs;
        // This is the number of item rows between the first row and the bottom margin. For a 297
        // mm sheet the limit is 277 mm: (277 − 33) / 5 = 48 rows. The floor of 1 keeps the split
        // making progress on small formats.
        var linhasCheias = Math.Max(1, (int)MathF.Floor((margemInferior - InicioDosItens) / AlturaLinha));
        // The last sheet loses the footer (40 mm), the closing block (22.2 mm) and 4 mm per
        // observation line after the first. With A4 and a one-line observation: (277 − 33 − 62.2)
        // / 5 → 36 items.
        var linhasFinais = Math.Max(0,
            (int)MathF.Floor((margemInferior - InicioDosItens - alturaBlocoFinal) / AlturaLinha));
        var impressos = ItensImpressos(d);
        var paginas = Repartir(impressos, linhasCheias, linhasFinais);
        var total = paginas.Count;
        var saida = new List<PaginaImpressa>();
        for (var i = 1; i <= total; i++)
        {
            var pagina = new PaginaImpressa(formato, dpi);
            var doc = new DocumentoA4(pagina);
            Cabecalho(doc, loja, caminhoLogo, i, total);
            // Item rows start at 43 mm, just below the column header rule at 41.1 mm.
            // InicioDosItens (33 mm) is used only in the row count, so the two figures have to be
            // kept in step by hand.
            var y = 43f;
            foreach (var item in paginas[i - 1])
            {
                Item(doc, item, y);
                y += AlturaLinha;
            }
            if (i == total)
            {
                // a última página traz o bloco do valor e o fecho.
                Rodape(doc, d, impressos, y + 1.0f);
                Fecho(doc, d, observacao, y + 1.0f + AlturaRodape);
            }
            saida.Add(pagina);
        }
        return saida;
    }

    // logo à esquerda; razão social e endereço ao lado dele, CNPJ e bairro no centro,
    // fantasia e cidade alinhados à direita.
    private static void Cabecalho(DocumentoA4 doc, CabecalhoLoja loja, string? caminhoLogo, int pagina, int totalPaginas)
    {
        const float meio = 105.9f;
        const float martaf = 47.1f;          // coluna do texto ao lado do logo

        doc.LogoEm(caminhoLogo, 5f, 10f, 41f, 14f);
        doc.Em(loja.RazaoSocial, martaf, 13.5f, 9f, negrito: true);
        doc.EmCentro($"CNPJ: {loja.Cnpj}", meio, 49f, 13.5f, 6.75f, false, false);
        if (loja.Fantasia.Trim().Length > 0)
            doc.EmDireita(loja.Fantasia.Trim(), ValorTotal, 13.5f, 9f, negrito: true);
        var endereco = $"{loja.Endereco}, {loja.Numero} {loja.Complemento}".TrimEnd();
        doc.Em(endereco, martaf, 18.2f, 6.75f, false, false);
        doc.EmCentro($"Bairro: {loja.Bairro}  CEP: {loja.Cep}", meio, 49f, 18.2f, 6.75f, false, false);
        doc.EmDireita($"{loja.Cidade}/{loja.Uf}", ValorTotal, 18.2f, 6.75f, false, false);
        if (loja.Telefone.Trim().Length > 0)
            doc.EmCentro($"Fone: {loja.Telefone.Trim()}", 48f, 56f, 22f, 6.75f, false, false);
        if (loja.Celular.Trim().Length > 0)
            doc.EmCentro($"Celular: {loja.Celular.Trim()}", 106f, 76f, 22f, 6.75f, false, false);
        // The page counter only prints when there is more than one page.
        if (totalPaginas > 1)
            doc.EmDireita($"{pagina} / {totalPaginas}", ValorTotal, 22.5f, 6.75f, negrito: true);
        doc.ReguaEm(24.5f, 0.25f);

        // o título CONSIGNADO centralizado em 198 mm de largura.
        doc.EmCentro("CONSIGNADO", M, 198f, 29f, 9.75f, negrito: true);

        doc.ReguaEm(30.8f, 0.25f);
        doc.Em("Código", ColCodigo, 39.6f, 7f, negrito: true);
        doc.Em("Descrição", ColDescricao, 39.6f, 7f, negrito: true);
        doc.Em("Marca / Ref", ColMarca, 39.6f, 7f, negrito: true);
        doc.EmDireita("Qtd", ColQtd, 39.6f, 7f, negrito: true);
        doc.Em("Un", ColUnidade, 39.6f, 7f, negrito: true);
        doc.EmDireita("Vl. Unit", ColUnitario, 39.6f, 7f, negrito: true);
        doc.EmDireita("Vl. Desc", ColDesconto, 39.6f, 7f, negrito: true);
        doc.EmDireita("Vl. Total", ValorTotal, 39.6f, 7f, negrito: true);
        doc.ReguaEm(41.1f, 0.25f);
    }

    // o total da linha sai em negrito, na coluna da direita.
    private static void Item(DocumentoA4 doc, ItemCupomConsignado item, float y)
    {
        // a linha do item tem 5 mm, e o texto corre um pouco abaixo do topo dela.
        var a = y + 3.5f;
        doc.Em(item.CodInterno.Trim(), ColCodigo, a, 6.75f, false, false);
        doc.EmCortado(item.Descricao.Trim(), ColDescricao, a, LarguraDescricao, 8.25f, false);
        doc.EmCortado(item.Marca.Trim(), ColMarca, a, 36f, 6.75f, false);
        doc.EmDireita(Quantidade(item.Saldo), ColQtd, a, 6.75f, false, false);
        doc.Em(item.Unidade.Trim(), ColUnidade, a, 6.75f, false, false);
        doc.EmDireita(Moeda(item.ValUnitarioBruto), ColUnitario, a, 6.75f, false, false);
        doc.EmDireita(Moeda(DescontoDaLinha(item)), ColDesconto, a, 6.75f, false, false);
        doc.EmDireita(Moeda(item.Total), ValorTotal, a, 6.75f, true, false);
    }

    // a coluna traz o montante do desconto da linha: o desconto do item vezes o saldo,
    // mais o desconto da venda.
    private static decimal DescontoDaLinha(ItemCupomConsignado item) =>
        Arredondar(item.DescontoItem * item.Saldo + item.DescontoVenda);

    private static void Rodape(DocumentoA4 doc, DadosCupomConsignado d,
        IReadOnlyList<ItemCupomConsignado> impressos, float y)
    {
        doc.ReguaEm(y, 0.25f);
        Total(doc, "Qtd Total de Itens", TextoItens(impressos.Count), y + 5f);
        Total(doc, "Qtd Total de Un", QtdTotalPecas(impressos).ToString(PtBr), y + 9f);
        Total(doc, "Valor Total Bruto", Moeda(ValorBruto(impressos)), y + 13.8f);
        // Zero prints as a plain 0,00, without a minus sign.
        Total(doc, "Desconto", d.Desconto > 0 ? "-" + Moeda(d.Desconto) : Moeda(0m), y + 18f);
        Total(doc, "Acréscimo", d.Acrescimo > 0 ? Moeda(d.Acrescimo) : Moeda(0m), y + 22.2f);

        doc.Em("Valor a Pagar", RotuloTotal, y + 26.6f, 9f, negrito: true);
        doc.EmDireita(Moeda(d.ValorTotal), ValorTotal, y + 26.6f, 10f, negrito: true);

        // o cliente fica à esquerda dos totalizadores; cada parte do endereço
        // em sua própria linha.
        if (d.NomeCliente.Trim().Length > 0)
            doc.EmCortado($"NOME: {d.NomeCliente.Trim()}", ColCliente, y + 5f, 58f, 8.25f, true);
        if (d.CpfCnpjCliente.Trim().Length > 0)
            doc.Em($"CPF/CNPJ: {d.CpfCnpjCliente.Trim()}", ColCpf, y + 5f, 8.25f, false, false);
        if (d.EnderecoCliente is { } end)
        {
            if (end.Endereco.Trim().Length > 0)
                doc.EmCortado($"ENDEREÇO: {end.Endereco.Trim()}", ColCliente, y + 9.4f, 119f, 8.25f, false);
            if (end.Numero.Trim().Length > 0)
                doc.EmCortado($"Nº: {end.Numero.Trim()}   {end.Complemento.Trim()}".TrimEnd(),
                    ColCliente, y + 13.8f, 80f, 8.25f, false);
            if (end.Cep.Trim().Length > 0)
                doc.Em($"CEP: {end.Cep.Trim()}", ColCep, y + 13.8f, 8.25f, false, false);
            if (end.Bairro.Trim().Length > 0)
                doc.EmCortado($"BAIRRO: {end.Bairro.Trim()}", ColCliente, y + 18.2f, 119f, 8.25f, false);
            if (end.Cidade.Trim().Length > 0)
                doc.EmCortado($"CIDADE/UF: {end.Cidade.Trim()}/{end.Uf.Trim()}", ColCliente, y + 22.6f, 119f, 8.25f, false);
            if (end.Telefone.Trim().Length > 0)
                doc.Em($"TELEFONE: {end.Telefone.Trim()}", ColCliente, y + 27f, 8.25f,
                    false, false);
            if (end.Celular.Trim().Length > 0)
                doc.Em($"CELULAR: {end.Celular.Trim()}", ColCpf, y + 27f, 8.25f,
                    false, false);
        }

        // o bloco de assinatura: o traço e, abaixo dele, o nome do cliente centralizado
        // na mesma coluna.
        doc.TracoEm(ColAssinatura, y + 34.6f, LarguraAssinatura);
        if (d.NomeCliente.Trim().Length > 0)
            doc.EmCentro(d.NomeCliente.Trim(), ColAssinatura, LarguraAssinatura,
                y + 38.2f, 8.25f, false, false);
        doc.ReguaEm(y + 39.8f, 0.25f);
    }

    private static void Total(DocumentoA4 doc, string rotulo, string valor, float y)
    {
        doc.Em(rotulo, RotuloTotal, y, 8.25f, false, false);
        doc.EmDireita(valor, ValorTotal, y, 8.25f, false, false);
    }

    private static void Fecho(DocumentoA4 doc, DadosCupomConsignado d, IReadOnlyList<string> observacao, float y)
    {
        var yObs = y + 4.5f;                 // a obs começa 4,5 mm abaixo do ponto de partida.
        foreach (var linha in observacao)
        {
            doc.EmCentro(linha, 10.2f, 190f, yObs, 8f, false, false);
            yObs += AlturaLinhaObs;
        }

        // a linha do número desce junto com as linhas extras da observação.
        var yNum = y + 10f + Math.Max(0, observacao.Count - 1) * AlturaLinhaObs;
        doc.EmCentro($"Consignado nº {d.NumConsignado.ToString(PtBr)}", 10.2f,
            64.7f, yNum, 9.75f, negrito: true);
        doc.EmCentro($"Emissao: {d.Emissao.ToString("dd/MM/yyyy HH:mm", PtBr)}",
            75.8f, 58.8f, yNum, 8f, false, false);
        // The cash register number is padded to three digits, so 7 → "007".
        doc.EmCentro($"Caixa: {d.NumCaixa.ToString("000", PtBr)}", 135.8f, 64.7f, yNum, 8f, false, false);
        doc.EmCentro($"Usuario: {d.Usuario.Trim()}", ColCliente, 190f, yNum + 4.4f, 8f,
            false, false);
        if (d.Vendedor.Trim().Length > 0)
            doc.EmCentro($"Vendedor: {d.Vendedor.Trim()}", 57.5f, 96f, yNum + 8.5f, 8f, false, false);
    }

    // As folhas cheias levam até porFolhaCheia itens; a última fica com no máximo
    // porFolhaFinal, para caber o rodapé e o fecho.
    private static List<List<ItemCupomConsignado>> Repartir(IReadOnlyList<ItemCupomConsignado> itens,
        int porFolhaCheia, int porFolhaFinal)
    {
        var folhas = new List<List<ItemCupomConsignado>>();
        var i = 0;
        // The loop ends once the remaining items fit on the final sheet. With no items it never
        // runs, so one empty sheet is still added and the footer still prints.
        while (itens.Count - i > porFolhaFinal)
        {
            // Each full sheet stops early enough to leave at least porFolhaFinal items for the
            // last sheet. For example, with 50 items, 46 per full sheet and 30 on the final one,
            // the split is 20 and 30, not 46 and 4.
            var cheia = Math.Min(porFolhaCheia, itens.Count - i - porFolhaFinal);
            folhas.Add([.. itens.Skip(i).Take(cheia)]);
            i += cheia;
        }
        // The last sheet is always added, even when empty, so the caller always gets at least one
        // page.
        folhas.Add([.. itens.Skip(i)]);
        return folhas;
    }

    private static string Tracos() => new('-', Largura);

    /// <summary>
    /// If the label is wider than 46 columns, PadLeft with a negative width throws an exception.
    /// </summary>
    private static string Total(string rotulo, string valor) =>
        rotulo + valor.PadLeft(Largura - rotulo.Length);

    // no singular para um, no plural nos outros casos.
    private static string TextoItens(int quantidade)
    {
        // Zero uses the plural, as "0 itens".
        return quantidade.ToString(PtBr) + (quantidade > 1 ? " itens" : " item");
    }

    private static string TextoPecas(long quantidade)
    {
        return quantidade.ToString(PtBr) + (quantidade > 1 ? " peças" : " peça");
    }

    // saldo inteiro conta pelas peças; saldo fracionado conta como uma peça.
    private static long QtdTotalPecas(IReadOnlyList<ItemCupomConsignado> itens)
    {
        long qtd = 0;
        foreach (var item in itens)
            qtd += item.Saldo == decimal.Truncate(item.Saldo) ? (long)item.Saldo : 1;
        return qtd;
    }

    // saldo × valor unitário bruto, sem desconto, cada linha arredondada.
    private static decimal ValorBruto(IReadOnlyList<ItemCupomConsignado> itens)
    {
        var soma = 0m;
        // Rounding each line before adding keeps the gross total equal to the sum of the rounded
        // values shown on each line.
        foreach (var item in itens) soma += Arredondar(item.Saldo * item.ValUnitarioBruto);
        return Arredondar(soma);
    }

    private static decimal Arredondar(decimal valor) =>
        decimal.Round(valor, 2, MidpointRounding.ToEven);

    private static string Quantidade(decimal valor) =>
        valor == decimal.Truncate(valor) ? ((long)valor).ToString(PtBr) : valor.ToString("0.000", PtBr);

    private static string Dinheiro(decimal valor) => valor.ToString("#,##0.00", PtBr);

    private static string Valor(decimal valor) => valor.ToString("0.00", PtBr);

    private static string Moeda(decimal valor) => valor.ToString("N2", PtBr);

    private static string Cortar(string texto, int largura) =>
        texto.Length <= largura ? texto : texto[..largura];

    private static string Coluna(string texto, int largura) => Cortar(texto, largura).PadRight(largura);

    private static IEnumerable<string> Fatiar(string texto, int largura)
    {
        // Empty text still gives one empty line, so the caller always adds at least one line.
        if (texto.Length == 0)
        {
            yield return "";
            yield break;
        }
        for (var i = 0; i < texto.Length; i += largura)
            yield return texto.Substring(i, Math.Min(largura, texto.Length - i));
    }

    /// <summary>
    /// Quebra por palavra; a palavra maior que a largura é cortada em pedaços do tamanho
    /// da largura, cada um na sua própria linha.
    /// </summary>
    private static IEnumerable<string> QuebrarPalavras(string texto, int largura)
    {
        // Splitting on "\n" after the CRLF replace handles both Windows and Unix line breaks.
        foreach (var paragrafo in texto.Replace("\r\n", "\n").Split('\n'))
        {
            var linha = "";
            foreach (var palavra in paragrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var caixa = palavra;
                // a palavra que não cabe é quebrada no meio.
                while (caixa.Length > largura)
                {
                    if (linha.Length > 0) { yield return linha; linha = ""; }
                    yield return caixa[..largura];
                    caixa = caixa[largura..];
                }
                if (linha.Length == 0) linha = caixa;
                else if (linha.Length + 1 + caixa.Length <= largura) linha += " " + caixa;
                else { yield return linha; linha = caixa; }
            }
            if (linha.Length > 0) yield return linha;
        }
    }
}
