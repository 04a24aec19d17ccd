using System.Globalization;
using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>
/// Leiaute e rodapé da ordem de serviço.
/// </summary>
public static class CupomOrdemServico
{
    public const string Titulo = "ORDEM DE SERVIÇO";

    /// <summary>
    /// Rótulo da seção de itens em leiautes com duas (<see cref="LeiauteOrdemServico.Oficina"/>).
    /// A oficina soma os produtos logo acima, que é onde o lojista olha ao cobrar.
    /// </summary>
    public const string TituloProdutos = "PRODUTOS";

    /// <inheritdoc cref="TituloProdutos"/>
    public const string TituloServicos = "SERVIÇOS";

    private const int Largura = 46;
    private const int LarguraRotulo = 11;
    private const int LarguraCodigo = 15;
    private const int LarguraQtd = 9;
    private const int LarguraUnitario = 9;
    private const int LarguraTotal = 10;
    private static readonly CultureInfo PtBr = new("pt-BR");

    // -------- Leiaute em espaços ------------------------------------------------
    // O celular desenhado em texto ocupa 12 colunas à esquerda; o checklist e a
    // senha correm ao lado dele.
    private static readonly string[] CelularEmTexto =
    {
        " .--------. ",
        " |  ----  | ",
        " | +----+ | ",
        " | |    | | ", " | |    | | ", " | |    | | ",
        " | |    | | ", " | |    | | ", " | |    | | ",
        " | +----+ | ",
        " |   ()   | ",
        " '--------' ",
    };

    private const string GradeDaSenha = "[ ] [ ] [ ]";

    // -------- Folha A4 ----------------------------------------------------------
    private const float M = 4f;          // margem lateral
    private const float Topo = 10f;      // margem do topo
    private const float MargemRodape = 10f; // margem inferior
    private const float LinhaDeTexto = M; // uma linha de 4 mm do layout
    private const float LadoDaCaixa = M;  // quadradinho de 4 x 4 mm
    private const float Direita = 200.8f; // borda direita
    private const float AlturaDoTituloDaSecao = 11.5f;

    /// <summary>Leiaute da folha: <see cref="FormatoImpressao.A4"/> ou <see cref="FormatoImpressao.A4MeiaFolha"/>.</summary>
    public static FormatoImpressao Folha(LeiauteOrdemServico leiaute)
    {
        // Only the generic layout defaults to the half sheet. Every other layout, including ones
        // added later, falls back to A4.
        return leiaute == LeiauteOrdemServico.Generico
            ? FormatoImpressao.A4MeiaFolha
            : FormatoImpressao.A4;
    }

    /// <summary>Seção de itens da OS interna: checklist de saída do aparelho, um item por linha.</summary>
    public static IReadOnlyList<string> Checklist(LeiauteOrdemServico leiaute)
    {
        // Layouts without an exit checklist get an empty list, so the loops over it draw nothing.
        return leiaute switch
        {
            LeiauteOrdemServico.Celular =>
            [
                "Aparelho com todos parafusos",
                "Aparelho com chip",
                "Aparelho com cartão SD",
                "Aparelho ligando",
            ],
            LeiauteOrdemServico.Informatica =>
            [
                "Aparelho com todos parafusos",
                "Aparelho com cabos / carregadores",
                "Aparelho ligando",
            ],
            _ => [],
        };
    }

    /// <summary>Rótulo do campo de identificação do aparelho: Serie na informática, IMEI nos demais.</summary>
    public static string RotuloDaSerie(LeiauteOrdemServico leiaute)
    {
        return leiaute == LeiauteOrdemServico.Informatica ? "Serie:" : "IMEI:";
    }

    /// <summary>
    /// Nome impresso do item: <see cref="ItemCupomOrdemServico.Descricao"/> seguido do
    /// problema (<c>PROBLEMA:</c>) e da solução (<c>SOLUÇÃO:</c>) quando informados.
    /// </summary>
    public static string DescricaoImpressa(ItemCupomOrdemServico item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Each part is trimmed, and problem and solution are appended only when non-empty. "Tela"
        // with problem "quebrada" gives "Tela PROBLEMA: quebrada".
        var texto = Limpo(item.Descricao);
        if (Limpo(item.Problema).Length > 0)
        {
            texto += " PROBLEMA: " + Limpo(item.Problema);
        }

        if (Limpo(item.Solucao).Length > 0)
        {
            texto += " SOLUÇÃO: " + Limpo(item.Solucao);
        }

        return texto;
    }

    /// <summary>
    /// Código impresso na linha do item: o EAN na OS generica e o interno nos demais leiautes.
    /// </summary>
    public static string CodigoImpresso(LeiauteOrdemServico leiaute, ItemCupomOrdemServico item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The generic layout prints the EAN and the others print the internal code. A null code
        // becomes an empty string.
        return Limpo(leiaute == LeiauteOrdemServico.Generico ? item.CodEan : item.CodInterno);
    }

    /// <summary>
    /// Linhas da ordem de serviço.
    /// </summary>
    public static IReadOnlyList<LinhaCupom> Montar(
        DadosCupomOrdemServico d,
        CabecalhoLoja loja,
        bool comCabecalhoTexto)
    {
        // Validation runs before any line is built, so a null item fails with ArgumentException
        // instead of failing halfway through the printout.
        Validar(d);
        ArgumentNullException.ThrowIfNull(loja);

        var linhas = new List<LinhaCupom>();

        if (comCabecalhoTexto)
        {
            // Mesmo cabeçalho do cupom.
            var cabecalho = ComprovanteCaixa.Cabecalho(loja);
            // The first header line is bold and the rest are plain. ComprovanteCaixa.Cabecalho is
            // expected to return at least one line, otherwise indexing [0] throws.
            linhas.Add(new LinhaCupom(cabecalho[0], Negrito: true, Centrada: true));
            foreach (var linha in cabecalho.Skip(1))
            {
                linhas.Add(new LinhaCupom(linha, Negrito: false, Centrada: true));
            }

            linhas.Add(new LinhaCupom(""));
        }

        // A long status wraps at 46 columns and each piece is centred. An empty status adds no
        // line.
        foreach (var linha in Quebrar(Limpo(d.Status), Largura))
        {
            linhas.Add(new LinhaCupom(linha, Negrito: true, Centrada: true));
        }

        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom(Titulo, Negrito: true, Centrada: true));
        linhas.Add(new LinhaCupom(Limpo(d.Numero), Negrito: true, Centrada: true));
        linhas.Add(new LinhaCupom(DuasColunas("Data Inicio", "Data Previsão"), Negrito: true, Centrada: false));
        linhas.Add(new LinhaCupom(DuasColunas(Data(d.DataInicio), DataPrevisao(d)), Negrito: false, Centrada: false));
        linhas.Add(new LinhaCupom(Tracos()));

        var endereco = d.EnderecoCliente;
        Par(linhas, "Nome:", d.NomeCliente);
        Par(linhas, "Tel./Cel.:", FoneDoCliente(endereco));
        Par(linhas, "Endereço:", endereco?.Endereco);
        Par(linhas, "Nº", endereco?.Numero);
        if (d.Leiaute is LeiauteOrdemServico.Celular or LeiauteOrdemServico.Oficina)
        {
            // Celular e oficina: bairro e CEP entram junto do endereço.
            Par(linhas, "Bairro:", endereco?.Bairro);
            Par(linhas, "CEP:", endereco?.Cep);
        }

        Par(linhas, "Cidade:", endereco?.Cidade);
        linhas.Add(new LinhaCupom(Tracos()));

        // O bloco do equipamento muda por leiaute.
        switch (d.Leiaute)
        {
            case LeiauteOrdemServico.Celular:
                EquipamentoDoCelular(linhas, d);
                break;
            case LeiauteOrdemServico.Informatica:
                EquipamentoDaInformatica(linhas, d);
                break;
            case LeiauteOrdemServico.Oficina:
                EquipamentoDaOficina(linhas, d);
                break;
            default:
                linhas.Add(new LinhaCupom("Informações", Negrito: true, Centrada: true));
                linhas.Add(new LinhaCupom(""));
                Par(linhas, "Acessorios:", d.Acessorios);
                Par(linhas, "Defeito:", d.Defeito);
                break;
        }

        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom("Descrição", Negrito: true, Centrada: false));
        linhas.Add(new LinhaCupom(CabecalhoColunas(), Negrito: true, Centrada: false));
        linhas.Add(new LinhaCupom(Tracos()));

        foreach (var item in d.Itens)
        {
            foreach (var pedaco in Quebrar(DescricaoImpressa(item), Largura))
            {
                linhas.Add(new LinhaCupom(pedaco, Negrito: true, Centrada: false));
            }

            linhas.Add(new LinhaCupom(LinhaDoItem(CodigoImpresso(d.Leiaute, item), item)));

            // Desconto do item somado ao rateio do documento, e o acréscimo rateado.
            var descontoDoItem = item.DescontoItem + item.DescontoRateio;
            if (descontoDoItem > 0)
            {
                // The item discount is printed as negative, with no thousands grouping, and padded
                // to 11 columns. For example, 2 + 10.5 gives "-12,50".
                linhas.Add(new LinhaCupom("desconto item: " + ValorDaLinha(-descontoDoItem).PadLeft(LarguraRotulo)));
            }

            if (item.AcrescimoRateio > 0)
            {
                linhas.Add(new LinhaCupom("acrescimo item: " + ValorDaLinha(item.AcrescimoRateio).PadLeft(LarguraRotulo)));
            }

            if (d.Leiaute != LeiauteOrdemServico.Generico)
            {
                // 33 characters plus the 13-character label "Responsável: " fill the 46-column
                // line.
                linhas.Add(new LinhaCupom(Cortar(Limpo(item.Responsavel), 33), Negrito: false, Centrada: false, RotuloNegrito: "Responsável: "));
            }
        }

        linhas.Add(new LinhaCupom(Tracos()));
        linhas.Add(new LinhaCupom(Total("Desconto", Dinheiro(d.Desconto))));
        linhas.Add(new LinhaCupom(Total("Acréscimo", Dinheiro(d.Acrescimo))));
        linhas.Add(new LinhaCupom(Total("Total Pagamento", Dinheiro(d.ValorTotal)), Negrito: true, Centrada: false));
        linhas.Add(new LinhaCupom(Tracos()));

        if (Limpo(d.Observacao).Length > 0)
        {
            foreach (var linha in Quebrar("Obs: " + Limpo(d.Observacao), Largura))
            {
                linhas.Add(new LinhaCupom(linha, Negrito: false, Centrada: true));
            }
        }

        if (Limpo(d.TermoGarantia).Length > 0)
        {
            linhas.Add(new LinhaCupom(""));
            foreach (var linha in Quebrar(Limpo(d.TermoGarantia), Largura))
            {
                linhas.Add(new LinhaCupom(linha, Negrito: true, Centrada: true));
            }
        }

        // Linhas de assinatura do cliente e do vendedor, lado a lado.
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        // 21 + 4 + 21 = 46 columns: one signature line each for the customer and the seller, with
        // names centred under them.
        linhas.Add(new LinhaCupom(new string('_', 21) + "    " + new string('_', 21)));
        linhas.Add(new LinhaCupom((Centro(Limpo(d.NomeCliente), 21) + "    " + Centro(Limpo(d.Vendedor), 21)).TrimEnd()));

        if (d.Leiaute is LeiauteOrdemServico.Celular or LeiauteOrdemServico.Informatica)
        {
            // Emissão centralizada, com a hora ao lado
            linhas.Add(new LinhaCupom(""));
            // The issue date and time both use pt-BR formats, with the time three spaces after the
            // date.
            linhas.Add(new LinhaCupom(
                d.Emissao.ToString("dd/MM/yyyy", PtBr) + "   " + d.Emissao.ToString("HH:mm:ss", PtBr),
                Negrito: true, Centrada: true));
        }

        // Blank lines at the end leave paper to feed past the cutter.
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom(""));
        return linhas;
    }

    /// <summary>Equipamento do celular: checklist de saída e padrão de desbloqueio em grade.</summary>
    private static void EquipamentoDoCelular(List<LinhaCupom> linhas, DadosCupomOrdemServico d)
    {
        // Cada item é a caixinha, um espaço e o texto, seguido de uma linha em branco.
        var texto = new List<string>();
        foreach (var item in Checklist(LeiauteOrdemServico.Celular))
        {
            texto.Add("[ ] " + item);
            texto.Add("");
        }

        // The grid always has three lines, whether from a pattern or from the empty grid. Below,
        // grade[0] goes beside "Senha:" and grade[1] and grade[2] go beside the password lines.
        var grade = GradeEmTexto(PadraoDesbloqueio.Ler(d.Senha));
        // The password text is wrapped at 12 characters. Padded to 14, it leaves two spaces before
        // the grid column.
        var senha = Quebrar(Limpo(d.Senha), 12).ToList();
        texto.Add("Senha:".PadRight(14) + grade[0]);
        // The loop runs at least twice so the second and third grid rows appear even when the
        // password is empty or fits on one line. Extra password lines beyond two get no grid next
        // to them.
        for (var i = 0; i < Math.Max(2, senha.Count); i++)
        {
            texto.Add((((i < senha.Count) ? senha[i] : "").PadRight(14) +
                       ((i < 2) ? grade[i + 1] : "")).TrimEnd());
        }

        // O celular em texto à esquerda, o checklist e a senha ao lado.
        var linhasDoPainel = Math.Max(CelularEmTexto.Length, texto.Count);
        for (var i = 0; i < linhasDoPainel; i++)
        {
            var celular = (i < CelularEmTexto.Length) ? CelularEmTexto[i] : new string(' ', 12);
            var detalhe = (i < texto.Count) ? texto[i] : "";
            // The panel row is cut to the receipt width of 46. With the 12-column drawing, 34
            // columns remain for the text beside it.
            linhas.Add(new LinhaCupom(Cortar((celular + detalhe).TrimEnd(), Largura)));
        }

        InformacoesAdicionais(linhas, d);
    }

    /// <summary>Equipamento da informatica: checklist de saida, senha e as informacoes do equipamento.</summary>
    private static void EquipamentoDaInformatica(List<LinhaCupom> linhas, DadosCupomOrdemServico d)
    {
        foreach (var item in Checklist(LeiauteOrdemServico.Informatica))
        {
            linhas.Add(new LinhaCupom("    [ ] " + item));
        }

        linhas.Add(new LinhaCupom(""));
        Par(linhas, "Senha:", d.Senha);

        // Padrão de desbloqueio em grade, quando a senha é um.
        var padrao = PadraoDesbloqueio.Ler(d.Senha);
        if (padrao != null)
        {
            foreach (var linha in GradeEmTexto(padrao))
            {
                linhas.Add(new LinhaCupom(new string(' ', 12) + linha));
            }
        }

        InformacoesAdicionais(linhas, d);
    }

    /// <summary>Equipamento da oficina: veiculo nos campos Placa/Marca/Modelo/Cor e KM.</summary>
    private static void EquipamentoDaOficina(List<LinhaCupom> linhas, DadosCupomOrdemServico d)
    {
        linhas.Add(new LinhaCupom("Informações do Veiculo", Negrito: true, Centrada: true));
        linhas.Add(new LinhaCupom(""));
        Par(linhas, "Placa:", d.Veiculo?.Placa);
        Par(linhas, "Marca:", d.Veiculo?.Marca);
        Par(linhas, "Modelo:", d.Veiculo?.Modelo);
        Par(linhas, "Cor:", d.Veiculo?.Cor);
        Par(linhas, "KM:", Km(d.Km));
        Par(linhas, "Acessorios:", d.Acessorios);
        Par(linhas, "Defeito:", d.Defeito);
    }

    /// <summary>Desenha um padrão de desbloqueio como uma grade 3x3: cada ponto traz a sua ordem no padrão.</summary>
    private static string[] GradeEmTexto(IReadOnlyList<int>? padrao)
    {
        // Without a readable pattern the receipt still prints an empty grid, so the pattern can be
        // filled in by hand.
        if (padrao == null)
        {
            return [GradeDaSenha, GradeDaSenha, GradeDaSenha];
        }

        // The points are numbered 1 to 9 row by row: row 0 holds 1-3, row 1 holds 4-6 and row 2
        // holds 7-9. A point gets "[ ]" when Ordem returns 0 and "[n]" with its step number
        // otherwise.
        return Enumerable.Range(0, 3)
            .Select(linha => string.Join(" ", Enumerable.Range(linha * 3 + 1, 3)
                .Select(ponto =>
                {
                    var ordem = PadraoDesbloqueio.Ordem(padrao, ponto);
                    return (ordem == 0) ? "[ ]" : "[" + ordem.ToString(CultureInfo.InvariantCulture) + "]";
                })))
            .ToArray();
    }

    /// <summary>Seção comum aos leiautes de equipamento: identificação do aparelho, acessórios e defeito.</summary>
    private static void InformacoesAdicionais(List<LinhaCupom> linhas, DadosCupomOrdemServico d)
    {
        linhas.Add(new LinhaCupom(""));
        linhas.Add(new LinhaCupom("Informações Adicionais", Negrito: true, Centrada: true));
        linhas.Add(new LinhaCupom(""));
        Par(linhas, "Aparelho:", d.Aparelho);
        Par(linhas, "Marca:", d.Marca);
        Par(linhas, "Modelo:", d.Modelo);
        Par(linhas, RotuloDaSerie(d.Leiaute), d.Serie);
        Par(linhas, "Acessórios:", d.Acessorios);
        Par(linhas, "Defeito:", d.Defeito);
    }

    /// <summary>
    /// Rótulo alinhado à direita, valor ao lado.
    /// Valores longos quebram em linhas de 34 colunas, recuadas sob o valor.
    /// </summary>
    private static void Par(List<LinhaCupom> linhas, string rotulo, string? valor)
    {
        // 11 columns of right-aligned label plus one space leave 46 - 12 = 34 columns for the
        // value.
        const int LarguraValor = 34; // 46 - 12: com o rótulo à esquerda sobra 34

        var pedacos = Quebrar(Limpo(valor), LarguraValor).ToList();
        // An empty value still prints the label on a line of its own, with an empty value.
        if (pedacos.Count == 0)
        {
            pedacos.Add("");
        }

        linhas.Add(new LinhaCupom(pedacos[0], Negrito: false, Centrada: false, RotuloNegrito: rotulo.PadLeft(LarguraRotulo) + " "));
        foreach (var pedaco in pedacos.Skip(1))
        {
            // Continuation lines are indented 12 spaces, so the value lines up under its first
            // line.
            linhas.Add(new LinhaCupom(new string(' ', LarguraRotulo + 1) + pedaco));
        }
    }

    private static string CabecalhoColunas()
    {
        return Coluna("Código", LarguraCodigo)
               + " "
               + "Qtd".PadLeft(LarguraQtd)
               + " "
               + "Unitário".PadLeft(LarguraUnitario)
               + " "
               + "Total".PadLeft(LarguraTotal);
    }

    private static string LinhaDoItem(string? codigo, ItemCupomOrdemServico item)
    {
        var direita = " " + Quantidade(item.Qtd).PadLeft(LarguraQtd)
                          + " " + Dinheiro(item.ValUnitario).PadLeft(LarguraUnitario)
                          + " " + Dinheiro(item.Total).PadLeft(LarguraTotal);

        // On the right side, quantity, unit price and total take 1+9+1+9+1+10 = 31 columns, which
        // leaves 46 - 31 = 15 for the code. Values wider than their columns shrink the code column
        // (never below 0), and the final cut keeps the line at 46.
        return Cortar(Coluna(codigo, Math.Max(0, Largura - direita.Length)) + direita, Largura);
    }

    private static string Total(string rotulo, string valor)
    {
        // O valor fica alinhado na mesma coluna das linhas de item.
        return rotulo.PadLeft(Largura - LarguraTotal - 3) + valor.PadLeft(LarguraTotal + 3);
    }

    private static string DuasColunas(string esquerda, string direita)
    {
        // The two 23-column halves add up to the 46-column receipt. Trailing spaces are trimmed so
        // the printer does not get a padded line.
        return (Centro(esquerda, 23) + Centro(direita, 23)).TrimEnd();
    }

    // -------- Geração da folha para impressora comum ---------------------------

    /// <summary>
    /// Páginas da OS para impressora comum, quebrando por altura.
    ///
    /// O cabeçalho repete-se em cada página.
    ///
    /// <see cref="FormatoImpressao.Padrao"/> segue o leiaute: genérico em meia folha,
    /// os demais em A4.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> MontarFolha(
        DadosCupomOrdemServico d,
        CabecalhoLoja loja,
        FormatoImpressao formato,
        string? caminhoLogo,
        float dpi)
    {
        // Validation runs first, so no page is created for invalid data.
        Validar(d);
        ArgumentNullException.ThrowIfNull(loja);

        // Padrao defers to the layout: half sheet for the generic layout and A4 for the others.
        // Any other format is used as given, even when the layout was designed for a different
        // sheet.
        var papel = formato == FormatoImpressao.Padrao ? Folha(d.Leiaute) : formato;

        return d.Leiaute switch
        {
            LeiauteOrdemServico.Generico => FolhaGenerica(d, loja, papel, caminhoLogo, dpi),
            LeiauteOrdemServico.Oficina => FolhaDaOficina(d, loja, papel, caminhoLogo, dpi),
            _ => FolhaDoAparelho(d, loja, papel, caminhoLogo, dpi),
        };
    }

    // -------- Leiaute Generico --------------------------------------------------
    // Cabeçalho: logo, dados da loja, status, título, número, datas e responsável.
    // Rodapé: totais, dados do cliente e as linhas de assinatura.

    /// <summary>
    /// Páginas do layout Generico: cabeçalho a cada folha, com os itens quebrando por altura.
    /// </summary>
    private static List<PaginaImpressa> FolhaGenerica(
        DadosCupomOrdemServico d,
        CabecalhoLoja loja,
        FormatoImpressao papel,
        string? caminhoLogo,
        float dpi)
    {
        var pdf = new Paginador(papel, dpi, (doc, _) => CabecalhoGenerico(doc, d, loja, caminhoLogo));

        foreach (var item in d.Itens)
        {
            var codigo = CodigoImpresso(d.Leiaute, item);
            var descricao = pdf.Doc.Quebrar(DescricaoImpressa(item), 128f, 8.25f);
            // Each description line is 4 mm plus 1 mm of spacing, with at least one line even when
            // the description is empty. Three lines give 13 mm.
            var altura = (Math.Max(1, descricao.Count) * 4f) + 1f;
            pdf.Reservar(altura);
            // 3.1 mm puts the first baseline inside the reserved row. Later description lines step
            // 4 mm from it.
            var y = pdf.Y + 3.1f;

            pdf.Doc.EmCortado(codigo, 8.2f, y, 21.5f, 8.25f);
            for (var i = 0; i < descricao.Count; i++)
            {
                pdf.Doc.Em(descricao[i], 30.2f, y + (i * 4f), 8.25f);
            }

            pdf.Doc.EmDireita(Quantidade(item.Qtd), 166.2f, y, 8.25f);
            pdf.Doc.EmDireita(Dinheiro(item.UnitarioDaFolha), 182.2f, y, 8.25f);
            pdf.Doc.EmDireita(Dinheiro(item.Total), Direita, y, 8.25f);
            pdf.Y += altura;
        }

        // O rodapé (a tabela de totais e as assinaturas) ocupa 36 mm.
        pdf.Reservar(36f);
        RodapeGenerico(pdf.Doc, d, pdf.Y);
        pdf.Y += 36f;

        if (Limpo(d.Observacao).Length > 0)
        {
            foreach (var linha in pdf.Doc.Quebrar("Obs: " + Limpo(d.Observacao), 196f, 8.25f))
            {
                LinhaCentrada(pdf, linha, 8f, 196f, 8.25f);
            }
        }

        if (Limpo(d.TermoGarantia).Length > 0)
        {
            foreach (var linha in pdf.Doc.Quebrar("GARANTIA: " + Limpo(d.TermoGarantia), 196f, 8.25f))
            {
                LinhaCentrada(pdf, linha, 8f, 196f, 8.25f);
            }
        }

        // Régua de fecho e a numeração N / total em cada página.
        pdf.Reservar(3f);
        pdf.Doc.ReguaEm(pdf.Y + 2f, 0.25f);
        // The total is known only here. Numbering during layout would print a wrong total on pages
        // created before the last break.
        for (var p = 0; p < pdf.Paginas.Count; p++)
        {
            new DocumentoA4(pdf.Paginas[p]).EmDireita(
                $"{p + 1} / {pdf.Paginas.Count}", 200.8f, 22.1f, 6.75f,
                negrito: true);
        }

        return pdf.Paginas;
    }

    private static float CabecalhoGenerico(DocumentoA4 doc, DadosCupomOrdemServico d, CabecalhoLoja loja, string? caminhoLogo)
    {
        TopoDaMeiaFolha(doc, d, loja, caminhoLogo);

        // Acessórios e defeito podem ocupar várias linhas: as colunas vêm logo abaixo.
        var y = ParQuebrado(doc, "Acessorio:", d.Acessorios, 28.1f, 29.1f, 176f, 46.6f);
        y = ParQuebrado(doc, "Defeito:", d.Defeito, 28.1f, 29.1f, 176f, y);

        var y0 = y + 1.7f;
        ColunasDaMeiaFolha(doc, y0);
        // The rule sits 1.4 mm under the column titles, and the first item row starts one 4 mm
        // line below it.
        doc.ReguaEm(y0 + 1.4f, 0.25f);
        return y0 + 1.4f + LinhaDeTexto;
    }

    /// <summary>O topo da folha: logo, dados da loja, régua, status, título, número, datas e responsável.</summary>
    private static void TopoDaMeiaFolha(DocumentoA4 doc, DadosCupomOrdemServico d, CabecalhoLoja loja, string? caminhoLogo)
    {
        doc.LogoEm(caminhoLogo, 5f, Topo, 45f, 13f);
        doc.EmCortado(Limpo(loja.RazaoSocial), 50f, 13.7f, 55f, 9.75f);
        doc.EmCentro(CnpjIe(loja, d), 105.6f, 54f, 12.7f, 6.75f);
        doc.EmDireita(Limpo(loja.Fantasia), Direita, 13.6f, 9.75f, negrito: true);
        doc.EmCortado(EnderecoDaLoja(loja), 50f, 17.8f, 55f, 6.75f);
        doc.EmCentro(BairroCepDaLoja(loja), 105f, 56f, 17.8f, 6.75f);
        doc.EmDireita(CidadeUfDaLoja(loja), Direita, 17.9f, 6.75f);
        if (Limpo(loja.Celular).Length > 0)
        {
            doc.EmDireita("Celular: " + Limpo(loja.Celular), 103f, 21f, 6.75f);
        }

        if (Limpo(loja.Telefone).Length > 0)
        {
            doc.Em("Fone: " + Limpo(loja.Telefone), 105.5f, 21f, 6.75f);
        }

        doc.ReguaEm(23.7f, 0.25f);

        // Status, título, número e as datas, todos centralizados.
        doc.EmCentro("Data Inicio", 8f, 28f, 27.5f, 8.25f, negrito: true);
        doc.EmCentro(Limpo(d.Status), 43f, 122f, 28.1f, 9.75f, negrito: true);
        doc.EmCentro("Data Previsão", 174f, 28f, 27.5f, 8.25f, negrito: true);
        doc.EmCentro(Data(d.DataInicio), 8f, 28f, 32f, 8.25f);
        doc.EmCentro(Titulo, 43f, 122f, 33.3f, 9.75f, negrito: true);
        doc.EmCentro(DataPrevisao(d), 174f, 28f, 32f, 8.25f);
        doc.EmCentro(Limpo(d.Numero), 43f, 122f, 37.4f, 9.75f, negrito: true);
        doc.ReguaEm(39f, 0.25f);

        doc.EmDireita("Responsavel:", 28.1f, 42.4f, 8.25f, negrito: true);
        doc.EmCortado(Limpo(d.Responsavel), 29.1f, 42.4f, 176f, 8.25f);
    }

    /// <summary>Cabeçalho da tabela de itens.</summary>
    private static void ColunasDaMeiaFolha(DocumentoA4 doc, float y)
    {
        doc.Em("Código", 8.2f, y, 8.25f, negrito: true);
        doc.Em("Descrição", 30.2f, y, 8.25f, negrito: true);
        doc.EmDireita("Qtd", 166.2f, y, 8.25f, negrito: true);
        doc.EmDireita("Vl. Unit", 182.2f, y, 8.25f, negrito: true);
        doc.EmDireita("Vl. Total", Direita, y, 8.25f, negrito: true);
    }

    /// <summary>Rodapé: tabela de totais, dados do cliente e as linhas de assinatura.</summary>
    private static void RodapeGenerico(DocumentoA4 doc, DadosCupomOrdemServico d, float y)
    {
        doc.ReguaEm(y + 1f, 0.25f);

        // Totais, à direita: rótulo a 146 mm, o valor no canto direito.
        doc.Em("Desconto", 146f, y + 5.7f, 8.25f);
        doc.EmDireita(Dinheiro(d.Desconto), Direita, y + 5.7f, 8.25f);
        doc.Em("Acréscimo", 146f, y + 9.9f, 8.25f);
        doc.EmDireita(Dinheiro(d.Acrescimo), Direita, y + 9.9f, 8.25f);
        doc.Em("Valor a Pagar", 146f, y + 14.1f, 8.25f, negrito: true);
        doc.EmDireita(Dinheiro(d.ValorTotal), Direita, y + 14.1f, 8.25f, negrito: true);

        var endereco = d.EnderecoCliente;
        // Customer data is printed when there is a name or an address object. An address with all
        // fields empty prints only the NOME and CPF/CNPJ line.
        if (Limpo(d.NomeCliente).Length > 0 || endereco != null)
        {
            // Cada campo é cortado na largura da sua coluna.
            doc.EmCortado("NOME: " + Limpo(d.NomeCliente), 7.9f, y + 6.1f, 79f, 8.25f);
            doc.EmCortado("CPF/CNPJ: " + Limpo(d.CpfCnpjCliente), 88.8f, y + 6.1f, 39f, 8.25f);
            if (endereco != null)
            {
                if (Limpo(endereco.Endereco).Length > 0)
                {
                    doc.EmCortado("ENDEREÇO: " + Limpo(endereco.Endereco), 7.9f, y + 10.3f, 79f, 8.25f);
                }

                if (Limpo(endereco.Numero).Length > 0)
                {
                    // Number and complement share a 39 mm cell. Trailing spaces from an empty
                    // complement are trimmed.
                    doc.EmCortado(("Nº: " + Limpo(endereco.Numero) + "   " + Limpo(endereco.Complemento)).TrimEnd(),
                        89f, y + 10.3f, 39f, 8.25f);
                }

                if (Limpo(endereco.Bairro).Length > 0)
                {
                    doc.EmCortado("BAIRRO: " + Limpo(endereco.Bairro), 7.9f, y + 14.6f, 79f, 8.25f);
                }

                if (Limpo(endereco.Cep).Length > 0)
                {
                    doc.EmCortado("CEP: " + Limpo(endereco.Cep), 89f, y + 14.6f, 39f, 8.25f);
                }

                if (Limpo(endereco.Cidade).Length > 0)
                {
                    doc.EmCortado("CIDADE/UF: " + Limpo(endereco.Cidade) + "/" + Limpo(endereco.Uf), 7.9f, y + 18.9f, 120f, 8.25f);
                }

                if (Limpo(endereco.Telefone).Length > 0)
                {
                    doc.EmCortado("TELEFONE: " + Limpo(endereco.Telefone), 7.9f, y + 23.2f, 79f, 8.25f);
                }

                if (Limpo(endereco.Celular).Length > 0)
                {
                    doc.EmCortado("CELULAR: " + Limpo(endereco.Celular), 89f, y + 23.2f, 39f, 8.25f);
                }
            }
        }

        // Traços de assinatura do cliente e do vendedor, com os nomes abaixo.
        doc.TracoEm(24.4f, y + 30.2f, 61f);
        doc.TracoEm(126.4f, y + 30.2f, 61f);
        // Only the first wrapped line of each name fits under a 93 mm signature line.
        doc.EmCentro(PrimeiraLinha(doc, d.NomeCliente, 93f), 7.7f, 93f, y + 33.4f, 8.25f);
        doc.EmCentro(PrimeiraLinha(doc, d.Vendedor, 93f), 111.2f, 93f, y + 33.4f, 8.25f);
    }

    // -------- Leiaute Oficina ---------------------------------------------------
    // Dois blocos de itens ("PRODUTOS" e "SERVIÇOS") e os campos do veículo:
    // placa/marca/modelo em uma linha e a cor com o km na seguinte.

    /// <summary>
    /// Páginas da OS da oficina: o cabeçalho e os campos do veículo repetem-se em cada
    /// folha, e os dois blocos de itens quebram por altura.
    /// </summary>
    private static List<PaginaImpressa> FolhaDaOficina(
        DadosCupomOrdemServico d,
        CabecalhoLoja loja,
        FormatoImpressao papel,
        string? caminhoLogo,
        float dpi)
    {
        var (produtos, servicos) = SecoesDaOficina(d.Itens);

        // O rótulo da seção repete-se no topo de toda folha em que o bloco continua.
        var secao = TituloProdutos;
        // The callback reads the variable secao when each page opens, not when it is created.
        // Changing secao below changes which section title repeats on later pages, and null means
        // no title.
        var pdf = new Paginador(papel, dpi, (doc, _) =>
        {
            var y = CabecalhoDaOficina(doc, d, loja, caminhoLogo);
            return (secao == null) ? y : TituloDaSecao(doc, secao, y);
        });

        foreach (var item in produtos)
        {
            ItemDaOficina(pdf, d, item);
        }

        // This is cleared before the services reservation. If that reservation opens a page, its
        // header should not repeat "PRODUTOS". The services title is then drawn by hand under the
        // products subtotal.
        secao = null;
        if (servicos.Count > 0)
        {
            // O título da seção de serviços fica junto do primeiro item, com o subtotal
            // dos produtos acima.
            pdf.Reservar(19.6f + AlturaDoItemDaOficina(pdf.Doc, servicos[0]));
            var ultimo = pdf.Y;
            if (produtos.Count > 0)
            {
                // The products subtotal sits above the services title. It is printed only when
                // there are products.
                pdf.Doc.EmDireita(Dinheiro(produtos.Sum(i => i.Total)), Direita, ultimo + 4.6f, 9f, negrito: true);
            }

            pdf.Y = TituloDaSecao(pdf.Doc, TituloServicos, ultimo + 8.1f);
            // From here on, any page break inside the services repeats the "SERVIÇOS" title in the
            // header.
            secao = TituloServicos;
            foreach (var item in servicos)
            {
                ItemDaOficina(pdf, d, item);
            }

            // This is cleared again so the pages holding only the footer, notes or warranty do not
            // repeat a section title.
            secao = null;
        }

        // O subtotal dos serviços vai logo acima do rodapé.
        pdf.Reservar(43.2f);
        if (servicos.Count > 0)
        {
            // The services subtotal sits above the footer. It is printed only when there are
            // services.
            pdf.Doc.EmDireita(Dinheiro(servicos.Sum(i => i.Total)), Direita, pdf.Y + 3.7f, 9f, negrito: true);
        }

        RodapeGenerico(pdf.Doc, d, pdf.Y + 7.2f);
        pdf.Y += 43.2f;

        if (Limpo(d.Observacao).Length > 0)
        {
            foreach (var linha in pdf.Doc.Quebrar("Obs: " + Limpo(d.Observacao), 196f, 8.25f))
            {
                LinhaCentrada(pdf, linha, 8f, 196f, 8.25f);
            }
        }

        if (Limpo(d.TermoGarantia).Length > 0)
        {
            foreach (var linha in pdf.Doc.Quebrar("GARANTIA: " + Limpo(d.TermoGarantia), 196f, 8.25f))
            {
                LinhaCentrada(pdf, linha, 8f, 196f, 8.25f);
            }
        }

        // Page numbers are drawn only after every page exists, so the total in "N / total" is
        // final. Each earlier page is written again through a new DocumentoA4 over the same
        // PaginaImpressa.
        for (var p = 0; p < pdf.Paginas.Count; p++)
        {
            new DocumentoA4(pdf.Paginas[p]).EmDireita(
                $"{p + 1} / {pdf.Paginas.Count}", 200.8f, 22.1f, 6.75f,
                negrito: true);
        }

        return pdf.Paginas;
    }

    /// <summary>
    /// Separa os itens da oficina em produtos e serviços (<see cref="ItemCupomOrdemServico.Servico"/>),
    /// na ordem em que foram lançados.
    /// </summary>
    public static (IReadOnlyList<ItemCupomOrdemServico> Produtos, IReadOnlyList<ItemCupomOrdemServico> Servicos) SecoesDaOficina(
        IReadOnlyList<ItemCupomOrdemServico> itens)
    {
        ArgumentNullException.ThrowIfNull(itens);
        // Both lists keep the order of entry. Every item lands in exactly one list, depending on
        // Servico.
        return (
            itens.Where(i => !i.Servico).ToList(),
            itens.Where(i => i.Servico).ToList());
    }

    private static float CabecalhoDaOficina(DocumentoA4 doc, DadosCupomOrdemServico d, CabecalhoLoja loja, string? caminhoLogo)
    {
        TopoDaMeiaFolha(doc, d, loja, caminhoLogo);

        // Placa/marca/modelo na linha de cima e a cor com o KM logo abaixo.
        var v = d.Veiculo;
        ParDoVeiculo(doc, "Placa:", v?.Placa, 28.1f, 48f, 46.6f);
        ParDoVeiculo(doc, "Marca:", v?.Marca, 89f, 55f, 46.6f);
        ParDoVeiculo(doc, "Modelo:", v?.Modelo, 159f, 40.8f, 46.6f);
        ParDoVeiculo(doc, "Cor:", v?.Cor, 28.1f, 48f, 51f);
        ParDoVeiculo(doc, "KM:", Km(d.Km), 89f, 55f, 51f);

        // Os rótulos saem em negrito, como no cabeçalho genérico.
        var y = ParQuebrado(doc, "Acessorio:", d.Acessorios, 28.1f, 29.1f, 171.7f, 58f);
        y = ParQuebrado(doc, "Defeito:", d.Defeito, 28.1f, 29.1f, 171.7f, y);
        // The 0.9 mm gap separates the defect from the "PRODUTOS" title that the page callback
        // adds below.
        return y + 0.9f;
    }

    private static void ParDoVeiculo(DocumentoA4 doc, string rotulo, string? valor, float bordaRotulo, float largura, float y)
    {
        doc.EmDireita(rotulo, bordaRotulo, y, 8.25f, negrito: true);
        if (Limpo(valor).Length > 0)
        {
            doc.EmCortado(Limpo(valor), bordaRotulo + 1f, y, largura, 8.25f);
        }
    }

    /// <summary>Título da seção dos itens da oficina ("PRODUTOS"/"SERVIÇOS") centralizado e sublinhado, seguido das colunas.</summary>
    private static float TituloDaSecao(DocumentoA4 doc, string titulo, float y)
    {
        doc.EmCentroSublinhado(titulo, 4f, 202f, y + 3.7f, 9.75f, negrito: true);
        ColunasDaMeiaFolha(doc, y + 7.8f);
        doc.ReguaEm(y + 9f, 0.25f);
        // The title, the column labels and the rule take a fixed 11.5 mm, and items start right
        // after.
        return y + AlturaDoTituloDaSecao;
    }

    /// <summary>
    /// Nome impresso do item na oficina, em negrito, quebrado em 120 mm.
    /// </summary>
    private static IReadOnlyList<string> DescricaoDaOficina(DocumentoA4 doc, ItemCupomOrdemServico item)
        => doc.Quebrar(DescricaoImpressa(item), 120f, 8.25f, negrito: true);

    /// <summary>
    /// This must match the height computed in ItemDaOficina: description lines times 4 mm, plus 4
    /// mm for the responsible person and 2 mm of spacing. One line gives 10 mm. The services
    /// reservation above uses it to keep the title with the first item.
    /// </summary>
    private static float AlturaDoItemDaOficina(DocumentoA4 doc, ItemCupomOrdemServico item)
        => Math.Max(1, DescricaoDaOficina(doc, item).Count) * LinhaDeTexto + LinhaDeTexto + LinhaDeTexto / 2f;

    private static void ItemDaOficina(Paginador folhas, DadosCupomOrdemServico d, ItemCupomOrdemServico item)
    {
        var codigo = CodigoImpresso(d.Leiaute, item);
        var descricao = DescricaoDaOficina(folhas.Doc, item);
        var linhasDaDescricao = Math.Max(1, descricao.Count);
        var altura = (linhasDaDescricao * LinhaDeTexto) + LinhaDeTexto + LinhaDeTexto / 2f;
        folhas.Reservar(altura);
        var y = folhas.Y + 3.1f;

        folhas.Doc.EmCortado(codigo, 8.2f, y, 21.5f, 8.25f, negrito: true);
        for (var i = 0; i < descricao.Count; i++)
        {
            folhas.Doc.Em(descricao[i], 30.2f, y + (i * 4f), 8.25f, negrito: true);
        }

        folhas.Doc.EmDireita(Quantidade(item.Qtd), 166.2f, y, 8.25f);
        folhas.Doc.EmDireita(Dinheiro(item.UnitarioDaFolha), 182.2f, y, 8.25f);
        folhas.Doc.EmDireita(Dinheiro(item.Total), Direita, y, 8.25f);

        // The responsible person goes 3.7 mm under the last description line, so a long
        // description pushes it down.
        var y2 = y + ((linhasDaDescricao - 1) * LinhaDeTexto) + 3.7f;
        folhas.Doc.Em("Responsável:", 8.2f, y2, 6.75f, negrito: true);
        folhas.Doc.EmCortado(Limpo(item.Responsavel), 30.2f, y2, 170f, 6.75f);

        folhas.Y += altura;
    }

    // -------- Leiaute Celular e Informatica -------------------------------------

    private static List<PaginaImpressa> FolhaDoAparelho(
        DadosCupomOrdemServico d,
        CabecalhoLoja loja,
        FormatoImpressao papel,
        string? caminhoLogo,
        float dpi)
    {
        // Only the first page gets the logo. Later pages pass null, and the header then skips the
        // logo band and starts at the top margin.
        var pdf = new Paginador(papel, dpi, (doc, numero) => CabecalhoDoAparelho(doc, d, loja, (numero == 1) ? caminhoLogo : null));

        foreach (var item in d.Itens)
        {
            var codigo = CodigoImpresso(d.Leiaute, item);

            var descricao = pdf.Doc.Quebrar(DescricaoImpressa(item), 190f, 8.25f, negrito: true);
            var linhasDaDescricao = Math.Max(1, descricao.Count);

            // A descrição, mais 9 mm para o código, os valores e o responsável.
            var altura = (linhasDaDescricao * LinhaDeTexto) + 9f;
            pdf.Reservar(altura);
            var y = pdf.Y;

            for (var i = 0; i < descricao.Count; i++)
            {
                pdf.Doc.Em(descricao[i], 10f, y + 3f + (i * 4f), 8.25f, negrito: true);
            }

            // Uma descrição de duas ou três linhas desliza as colunas e o responsável
            // para baixo.
            var y2 = y + (linhasDaDescricao * LinhaDeTexto) + 2.8f;
            pdf.Doc.EmCortado(codigo, 10f, y2, 60f, 6.75f);
            pdf.Doc.EmCentro(Quantidade(item.Qtd), 162f, 12f, y2, 6.75f);
            pdf.Doc.EmDireita(Dinheiro(item.UnitarioDaFolha), 185.7f, y2, 6.75f);
            pdf.Doc.EmDireita(Dinheiro(item.Total), 199.8f, y2, 6.75f);
            pdf.Doc.Em("Responsável:", 10f, y2 + 4.2f, 6.75f, negrito: true);
            pdf.Doc.EmCortado(Limpo(item.Responsavel), 28f, y2 + 4.2f, 170f, 6.75f);

            pdf.Y += altura;
        }

        // O bloco de totais: régua que fecha a listagem, desconto/acréscimo/total e a
        // régua de baixo.
        pdf.Reservar(13.6f);
        // The totals block is reserved as one 13.6 mm unit so the rules and the three values never
        // split across pages.
        var yTotais = pdf.Y;
        pdf.Doc.ReguaEm(yTotais + 0.2f, 0.25f);
        TotalNaFolha(pdf.Doc, "Desconto", Dinheiro(d.Desconto), yTotais + 3.4f, negrito: false);
        TotalNaFolha(pdf.Doc, "Acréscimo", Dinheiro(d.Acrescimo), yTotais + 7.5f, negrito: false);
        // The section-title height (11.5) is reused here only as the baseline offset of the third
        // total.
        TotalNaFolha(pdf.Doc, "Total Pagamento", Dinheiro(d.ValorTotal), yTotais + AlturaDoTituloDaSecao, negrito: true);
        pdf.Doc.ReguaEm(yTotais + 12.9f, 0.25f);
        pdf.Y += 13.6f;

        if (Limpo(d.Observacao).Length > 0)
        {
            foreach (var linha in pdf.Doc.Quebrar("Obs: " + Limpo(d.Observacao), 200f, 8.25f))
            {
                LinhaCentrada(pdf, linha, 5f, 200f, 8.25f);
            }
        }

        if (Limpo(d.TermoGarantia).Length > 0)
        {
            // The extra 1.5 mm separates the warranty from the notes. It is not reserved, so it
            // can push past the limit before the first warranty line breaks the page.
            pdf.Y += 1.5f;
            foreach (var linha in pdf.Doc.Quebrar(Limpo(d.TermoGarantia), 199f, 6f, negrito: true))
            {
                LinhaCentrada(pdf, linha, 5.5f, 199f, 6f, negrito: true, altura: 3f);
            }
        }

        // Assinaturas do cliente e do vendedor.
        pdf.Reservar(11f);
        var ySigs = pdf.Y;
        pdf.Doc.TracoEm(75.8f, ySigs + 5f, 28f);
        pdf.Doc.TracoEm(105.6f, ySigs + 5f, 28f);
        // Only the first wrapped line fits under each 28 mm signature line.
        pdf.Doc.EmCentro(PrimeiraLinha(pdf.Doc, d.NomeCliente, 28f), 75.7f, 28f, ySigs + 8.3f, 8.25f);
        pdf.Doc.EmCentro(PrimeiraLinha(pdf.Doc, d.Vendedor, 28f), 105.7f, 28f, ySigs + 8.3f, 8.25f);

        // This advances 11 mm, the height reserved for the signatures.
        pdf.Y += LinhaDeTexto * 2.75f;

        return pdf.Paginas;
    }

    private static float CabecalhoDoAparelho(DocumentoA4 doc, DadosCupomOrdemServico d, CabecalhoLoja loja, string? caminhoLogo)
    {
        // A faixa do logo só aparece quando o arquivo existe.
        var y = Topo;
        // The 22 mm band is added only when the file exists, so a missing logo moves the rest of
        // the header up instead of leaving a gap.
        if (caminhoLogo != null && File.Exists(caminhoLogo))
        {
            doc.LogoEm(caminhoLogo, M, y, 210 - (2 * M), 22f, centrado: true);
            y += 22f;
        }

        doc.EmCentro(Limpo(loja.Fantasia), M, 210 - (2 * M), y + 3.6f, 9.75f, negrito: true);
        doc.EmCentro(Limpo(loja.RazaoSocial), M, 210 - (2 * M), y + 7.8f, 6.75f);
        doc.EmCentro(EnderecoDaLoja(loja), M, 210 - (2 * M), y + 11.0f, 6.75f);
        doc.EmCentro(BairroCepDaLoja(loja), M, 210 - (2 * M), y + 14.4f, 6.75f);

        // CNPJ e IE são centralizados.
        doc.EmCentro(CnpjIe(loja, d), M, 210 - (2 * M), y + 17.1f, 6.75f);

        // O telefone à esquerda; a cidade/UF e o celular no centro e na direita da
        // mesma linha.
        if (Limpo(loja.Telefone).Length > 0)
        {
            doc.EmDireita("Fone: " + Limpo(loja.Telefone), 33f, y + 20.2f, 6.75f);
        }

        doc.EmCentro(CidadeUfDaLoja(loja), 35.1f, 103f + 35f, y + 20.5f, 6.75f);
        if (Limpo(loja.Celular).Length > 0)
        {
            doc.Em("Celular: " + Limpo(loja.Celular), 175f, y + 20.2f, 6.75f);
        }

        doc.ReguaEm(y + 21.9f, 0.25f);

        // A 19 mm box frames the status, title, number and dates drawn below it.
        doc.ContornoEm(doc.EsquerdaMm, y + 22f, doc.LarguraUtilMm, 19f, 0f, 0.25f);

        doc.EmCentro(Limpo(d.Status), M, 210 - (2 * M), y + 25f, 8.25f, negrito: true);
        doc.EmCentro(Titulo, M, 210 - (2 * M), y + 28.5f, 8.25f, negrito: true);
        doc.EmCentro(Limpo(d.Numero), M, 210 - (2 * M), y + 32f, 8.25f, negrito: true);

        doc.EmCentro("Data Inicio", 73.8f, 29f, y + 35.9f, 8.25f, negrito: true);
        doc.EmCentro("Data Previsão", 105.9f, 29f, y + 35.9f, 8.25f, negrito: true);
        doc.EmCentro(Data(d.DataInicio), 73.8f, 29f, y + 39.4f, 8.25f);
        doc.EmCentro(DataPrevisao(d), 105.9f, 29f, y + 39.4f, 8.25f);

        var endereco = d.EnderecoCliente;
        RotuloNaFolha(doc, "Nome:", Limpo(d.NomeCliente), 21.6f, 118f, y + 45.3f);
        RotuloNaFolha(doc, "Tel./Cel.:", FoneDoCliente(endereco), 159.6f, 40f, y + 45.3f);
        RotuloNaFolha(doc, "Endereço:", Limpo(endereco?.Endereco), 21.6f, 108f, y + 49.7f);
        RotuloNaFolha(doc, "Nº", Limpo(endereco?.Numero), 158.9f, 40f, y + 49.7f);
        RotuloNaFolha(doc, "Cidade:", Limpo(endereco?.Cidade), 21.6f, 178f, y + 54.3f);

        doc.ReguaEm(y + 56.4f, 0.25f);

        // O bloco do equipamento ocupa no mínimo até 97 mm; a caixa da listagem abre
        // 3,4 mm depois dele.
        var yDescricao = MathF.Max(d.Leiaute == LeiauteOrdemServico.Celular
            ? EquipamentoDoCelularNaFolha(doc, d, y)
            : EquipamentoDaInformaticaNaFolha(doc, d, y),
            y + 97f) + 3.4f;
        doc.ContornoEm(doc.EsquerdaMm, yDescricao, doc.LarguraUtilMm, 10f, 0f, 0.25f);
        doc.Em("Descrição", 10f, yDescricao + 3.6f, 8.25f, negrito: true);
        doc.Em("Código", 10f, yDescricao + 7.6f, 8.25f, negrito: true);
        doc.EmCentro("Qtd", 162f, 12f, yDescricao + 7.6f, 8.25f, negrito: true);
        doc.EmDireita("Unitário", 185.7f, yDescricao + 7.6f, 8.25f, negrito: true);
        doc.EmDireita("Total", 199.8f, yDescricao + 7.6f, 8.25f, negrito: true);

        // Content starts 14.1 mm below the top of the 10 mm column box.
        return yDescricao + 14.1f;
    }

    /// <summary>
    /// Bloco do celular: o desenho do aparelho à esquerda, as caixas do checklist de
    /// saída ao lado e, abaixo, a senha com o padrão de desbloqueio em grade.
    /// </summary>
    private static float EquipamentoDoCelularNaFolha(DocumentoA4 doc, DadosCupomOrdemServico d, float y)
    {
        DesenharCelular(doc, 6f, y + 58.5f, 18f, 37f);

        // There is one y for each item in the phone checklist (4). Adding an item to
        // Checklist(Celular) needs a new position here, or the loop indexes past the array.
        var posicoes = new[] { y + 58.1f, y + 63.8f, y + 69.6f, y + 75.3f };

        var itens = Checklist(LeiauteOrdemServico.Celular);
        for (var i = 0; i < itens.Count; i++)
        {
            doc.ContornoEm(26.6f, posicoes[i], 4f, 4f, 0f, 0.25f);
            doc.Em(itens[i], 31f, posicoes[i] + 2.9f, 6.75f);
        }

        doc.Em("Senha:", 26.7f, y + 83.7f, 8.25f, negrito: true);
        GradeDaSenhaNaFolha(doc, PadraoDesbloqueio.Ler(d.Senha), new[] { 46.4f, 53.5f, 60.2f }, new[] { y + 80.8f, y + 86.7f, y + 92.7f });
        // A senha em texto sai abaixo do rótulo, ao lado da grade.
        var ySenhaLonga = y + 96.7f;
        var senhaLonga = SenhaNaFolha(doc, d.Senha, 18f);
        for (var i = 0; i < senhaLonga.Count; i++)
        {
            // Password lines start 4.3 mm below the "Senha:" baseline and step 4 mm. The returned
            // bottom starts at y + 96.7, so the block reaches at least the bottom of the grid.
            doc.Em(senhaLonga[i], 26.7f, y + 88f + (i * 4f), 8.25f);
            ySenhaLonga = MathF.Max(ySenhaLonga, y + 88f + (i * 4f) + 1.5f);
        }

        // The equipment block ends at whichever is lower, the left column (checklist, password) or
        // the right column (additional information).
        return MathF.Max(ySenhaLonga, InformacoesAdicionaisNaFolha(doc, d, y));
    }

    /// <summary>
    /// Bloco da informatica: as caixas do check-list de saida do equipamento,
    /// a senha e, quando houver, a matriz de desbloqueio.
    /// </summary>
    private static float EquipamentoDaInformaticaNaFolha(DocumentoA4 doc, DadosCupomOrdemServico d, float y)
    {
        // There is one y for each item in the computer checklist (3). These positions must grow
        // together with Checklist(Informatica).
        var posicoes = new[] { y + 61.3f, y + 67.3f, y + 72.9f };

        var itens = Checklist(LeiauteOrdemServico.Informatica);
        for (var i = 0; i < itens.Count; i++)
        {
            doc.ContornoEm(7.5f, posicoes[i], 4f, 4f, 0f, 0.25f);
            doc.Em(itens[i], 12f, posicoes[i] + 2.9f, 6.75f);
        }

        doc.Em("Senha:", 7.6f, y + 83.7f, 8.25f, negrito: true);

        // A senha corre na linha do rótulo "Senha:", quebrada em 43 mm.
        var ySenha = y + 86f;
        var senhaQuebrada = SenhaNaFolha(doc, d.Senha, 43f);
        for (var i = 0; i < senhaQuebrada.Count; i++)
        {
            doc.Em(senhaQuebrada[i], 24.7f, y + 83.7f + (i * 4f), 8.25f);
            ySenha = MathF.Max(ySenha, y + 83.7f + (i * 4f) + 1.5f);
        }

        var padrao = PadraoDesbloqueio.Ler(d.Senha);
        if (padrao != null)
        {
            GradeDaSenhaNaFolha(doc, padrao, new[] { 74f, 80.5f, 87f }, new[] { y + 80.8f, y + 86.7f, y + 92.7f });
            // When a pattern grid is drawn, its last row (y + 92.7) plus one box side sets the
            // lowest point.
            ySenha = MathF.Max(ySenha, y + 92.7f + LadoDaCaixa);
        }

        return MathF.Max(ySenha, InformacoesAdicionaisNaFolha(doc, d, y));
    }

    /// <summary>O padrão de desbloqueio como nove caixinhas: o primeiro ponto tem o fundo preto e o número branco; a linha é o caminho do padrão.</summary>
    private static void GradeDaSenhaNaFolha(DocumentoA4 doc, IReadOnlyList<int>? padrao, float[] colunas, float[] linhas)
    {
        // The path line is drawn before the boxes. The filled boxes then cover the line ends
        // inside each box, and the numbers sit on a clean background.
        if (padrao != null)
        {
            doc.PolilinhaEm(padrao
                .Select(ponto =>
                {
                    var (linha, coluna) = PadraoDesbloqueio.Posicao(ponto);
                    // The path passes through the centre of each 4 mm box.
                    return (colunas[coluna] + LadoDaCaixa / 2f, linhas[linha] + LadoDaCaixa / 2f);
                })
                .ToList(), 0.6f);

            for (var i = 0; i < padrao.Count; i++)
            {
                var (linha, coluna) = PadraoDesbloqueio.Posicao(padrao[i]);
                var x = colunas[coluna];
                var ySuperior = linhas[linha];
                var inicio = i == 0;
                // Only the first point is black with a white number, to mark where the pattern
                // starts. The others are white so the line does not show through their numbers.
                doc.PreenchidoEm(x, ySuperior, LadoDaCaixa, LadoDaCaixa, inicio ? "#000000" : "#FFFFFF");
                // The number printed is the step order (i + 1), not the point number. The vertical
                // offset centres a 7 pt digit in the 4 mm box.
                doc.EmCor(
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    x + 2f,
                    ySuperior + LadoDaCaixa / 2f + 0.86436f,
                    7f,
                    SKTextAlign.Center,
                    negrito: true,
                    inicio ? "#FFFFFF" : "#000000");
            }
        }

        // All nine outlines are drawn last, so they show even where a fill covered them. Without a
        // pattern this gives an empty 3x3 grid for writing by hand.
        foreach (var x in colunas)
        {
            foreach (var ySuperior in linhas)
            {
                doc.ContornoEm(x, ySuperior, LadoDaCaixa, LadoDaCaixa, 0f, 0.25f);
            }
        }
    }

    /// <summary>
    /// Senha quebrada na largura dada; um padrão de desbloqueio quebra só entre os pontos.
    /// </summary>
    private static IReadOnlyList<string> SenhaNaFolha(DocumentoA4 doc, string? senha, float largura)
    {
        var texto = Limpo(senha);
        if (!PadraoDesbloqueio.EhPadrao(texto))
        {
            return doc.Quebrar(texto, largura, 8.25f);
        }

        // The pattern is split at its hyphens. Each piece except the last keeps its trailing "-",
        // so a wrapped line ends in "-" and the pattern reads continuously across lines.
        var pontos = texto.Split('-');
        var linhas = new List<string>();
        var atual = "";
        for (var i = 0; i < pontos.Length; i++)
        {
            var trecho = pontos[i] + ((i < pontos.Length - 1) ? "-" : "");
            // A break happens only when the current line already holds something. A single point
            // wider than the width still gets a line of its own instead of looping.
            if (atual.Length > 0 && doc.LarguraMm(atual + trecho, 8.25f) > largura)
            {
                linhas.Add(atual);
                atual = "";
            }

            atual += trecho;
        }

        linhas.Add(atual);
        return linhas;
    }

    /// <summary>Informações adicionais do aparelho, na coluna da direita do bloco do equipamento.</summary>
    private static float InformacoesAdicionaisNaFolha(DocumentoA4 doc, DadosCupomOrdemServico d, float y)
    {
        doc.EmCentro("Informações Adicionais", 128.6f, 58f, y + 61.1f, 8.25f, negrito: true);
        RotuloNaFolha(doc, "Aparelho:", Limpo(d.Aparelho), 117f, 82f, y + 65.9f);
        RotuloNaFolha(doc, "Marca:", Limpo(d.Marca), 117f, 82f, y + 70.1f);
        RotuloNaFolha(doc, "Modelo:", Limpo(d.Modelo), 117f, 82f, y + 74.3f);
        RotuloNaFolha(doc, RotuloDaSerie(d.Leiaute), Limpo(d.Serie), 117f, 82f, y + 78.5f);
        var yAcessorios = ParQuebrado(doc, "Acessórios:", d.Acessorios, 117f, 117.8f, 82f, y + 82.9f);
        // The defect starts at y + 92.1 or lower, so short accessories still leave a fixed gap
        // above it.
        yAcessorios = ParQuebrado(doc, "Defeito:", d.Defeito, 117f, 117.8f, 82f, MathF.Max(yAcessorios, y + 92.1f));
        // This converts the y after the last wrapped line back to the bottom of the text: minus
        // one 4 mm line, plus 1.5 mm of spacing.
        return yAcessorios - LadoDaCaixa + 1.5f;
    }

    /// <summary>Celular estilizado em contorno: corpo, tela, alto-falante e botão.</summary>
    private static void DesenharCelular(DocumentoA4 doc, float x, float y, float largura, float altura)
    {
        doc.ContornoEm(x, y, largura, altura, largura * 0.18f, 0.5f);
        doc.ContornoEm(x + largura * 0.08f, y + altura * 0.12f, largura * 0.84f, altura * 0.74f, largura * 0.04f, 0.4f);
        doc.ContornoEm(x + largura * 0.38f, y + altura * 0.045f, largura * 0.24f, altura * 0.03f, altura * 0.015f, 0.35f);
        doc.CirculoEm(x + largura / 2f, y + altura * 0.93f, largura * 0.09f, 0.35f);
    }

    /// <summary>Rótulo em negrito alinhado à direita na borda e o valor logo depois.</summary>
    private static void RotuloNaFolha(DocumentoA4 doc, string rotulo, string valor, float bordaRotulo, float larguraValor, float y)
    {
        doc.EmDireita(rotulo, bordaRotulo, y, 8.25f, negrito: true);
        if (valor.Length > 0)
        {
            doc.EmCortado(valor, bordaRotulo + 0.7f, y, larguraValor, 8.25f);
        }
    }

    /// <summary>
    /// <see cref="RotuloNaFolha"/> com o valor quebrado por altura, uma linha de 4 mm
    /// por trecho; devolve o y logo abaixo do valor.
    /// </summary>
    private static float ParQuebrado(DocumentoA4 doc, string rotulo, string? valor, float bordaRotulo, float xValor, float largura, float y)
    {
        doc.EmDireita(rotulo, bordaRotulo, y, 8.25f, negrito: true);
        var linhas = doc.Quebrar(Limpo(valor), largura, 8.25f);
        for (var i = 0; i < linhas.Count; i++)
        {
            doc.Em(linhas[i], xValor, y + (i * LinhaDeTexto), 8.25f);
        }

        // An empty value still takes one 4 mm line, so the label keeps its row. The extra 0.2 mm
        // separates consecutive pairs.
        return y + (Math.Max(1, linhas.Count) * LinhaDeTexto) + 0.2f;
    }

    private static void TotalNaFolha(DocumentoA4 doc, string rotulo, string valor, float y, bool negrito)
    {
        doc.EmDireita(rotulo, 183.8f, y, 8.25f, negrito);
        doc.EmDireita(valor, 199.8f, y, 8.25f, negrito);
    }

    private static void LinhaCentrada(Paginador folhas, string linha, float x, float largura, float tamanho, bool negrito = false, float altura = LinhaDeTexto)
    {
        // Each centred line reserves its own row, so long notes and warranty text may break across
        // pages line by line.
        folhas.Reservar(altura);
        // The baseline is set at three quarters of the row height, so the text sits inside the
        // reserved row.
        folhas.Doc.EmCentro(linha, x, largura, folhas.Y + altura * 0.75f, tamanho, negrito);
        folhas.Y += altura;
    }

    private static string PrimeiraLinha(DocumentoA4 doc, string? texto, float largura)
    {
        var linhas = doc.Quebrar(Limpo(texto), largura, 8.25f);
        return (linhas.Count > 0) ? linhas[0] : "";
    }

    private static void Validar(DadosCupomOrdemServico d)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(d.Itens);
        foreach (var item in d.Itens)
        {
            // Null items are rejected here, so the layout code can read item fields without null
            // checks.
            if (item == null)
            {
                throw new ArgumentException("A lista da ordem de serviço contém um item nulo.", nameof(d));
            }
        }
    }

    private static string Limpo(string? texto) => (texto ?? "").Trim();

    private static string FoneDoCliente(EnderecoClienteCupom? e)
    {
        // The mobile number wins over the landline. With no address, or with neither number, the
        // result is empty.
        return (e == null) ? "" : Limpo(e.Celular).Length > 0 ? Limpo(e.Celular) : Limpo(e.Telefone);
    }

    /// <summary>CNPJ; IE quando informada: <c>CNPJ: x  IE: y</c>.</summary>
    private static string CnpjIe(CabecalhoLoja loja, DadosCupomOrdemServico d)
    {
        // The " IE:" part is dropped when the state registration is empty, but "CNPJ: " is always
        // printed, even with an empty CNPJ.
        return "CNPJ: " + Limpo(loja.Cnpj) +
               (Limpo(d.InscricaoEstadual).Length > 0 ? "  IE: " + Limpo(d.InscricaoEstadual) : "");
    }

    private static string EnderecoDaLoja(CabecalhoLoja loja)
    {
        // Trailing spaces from an empty complement are trimmed. An empty street and number still
        // leave ", ".
        return $"{Limpo(loja.Endereco)}, {Limpo(loja.Numero)} {Limpo(loja.Complemento)}".TrimEnd();
    }

    private static string BairroCepDaLoja(CabecalhoLoja loja)
    {
        return "Bairro: " + Limpo(loja.Bairro) + " CEP: " + Limpo(loja.Cep);
    }

    private static string CidadeUfDaLoja(CabecalhoLoja loja)
    {
        return Limpo(loja.Cidade) + "/" + Limpo(loja.Uf);
    }

    private static string Data(DateTime data) => data.ToString("dd/MM/yyyy", PtBr);

    private static string DataPrevisao(DadosCupomOrdemServico d)
    {
        return d.DataPrevisao.HasValue ? Data(d.DataPrevisao.Value) : "";
    }

    /// <summary>
    /// Always three decimals with pt-BR separators: 2 gives "2,000".
    /// </summary>
    private static string Quantidade(decimal valor) => valor.ToString("#,##0.000", PtBr);

    /// <summary>
    /// Two decimals with a thousands dot: 1234.5 gives "1.234,50".
    /// </summary>
    private static string Dinheiro(decimal valor) => valor.ToString("#,##0.00", PtBr);

    private static string ValorDaLinha(decimal valor) => valor.ToString("0.00", PtBr);

    /// <summary>Quilometragem sem casas decimais desnecessárias: <c>700</c> sai <c>700</c>, e no máximo duas casas.</summary>
    public static string Km(decimal km) => km.ToString("0.##", PtBr);

    private static string Tracos() => new('-', Largura);

    private static string Cortar(string texto, int largura)
    {
        // This cuts by UTF-16 characters with no ellipsis. Text at or under the width is returned
        // unchanged.
        return (texto.Length <= largura) ? texto : texto[..largura];
    }

    private static string Coluna(string? texto, int largura)
    {
        return Cortar(texto ?? "", largura).PadRight(largura);
    }

    private static string Centro(string texto, int largura)
    {
        var cortado = Cortar(texto, largura);
        // An odd leftover goes to the right. With width 21 and a 4-character name, 8 spaces go
        // left and 9 go right.
        var esquerda = (largura - cortado.Length) / 2;
        return (new string(' ', esquerda) + cortado).PadRight(largura);
    }

    /// <summary>
    /// This wraps words into lines of at most largura characters. Empty text yields no line at all.
    /// An empty paragraph, such as a blank line inside the text, yields one empty line. A word
    /// longer than the width is cut into full-width pieces. With width 5, "abcdefgh ij" gives
    /// "abcde", "fgh", "ij".
    /// </summary>
    private static IEnumerable<string> Quebrar(string texto, int largura)
    {
        if (texto.Length == 0)
        {
            yield break;
        }

        // Windows and old Mac line breaks are turned into '\n' first, so each explicit break
        // starts a new paragraph.
        foreach (var paragrafo in texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var linha = "";
            // Runs of spaces collapse, because empty entries are dropped and words are rejoined
            // with a single space.
            foreach (var palavra in paragrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var pedaco = palavra;
                while (pedaco.Length > largura)
                {
                    // Any open line is flushed first, so a long word always starts on a line of
                    // its own.
                    if (linha.Length > 0)
                    {
                        yield return linha;
                        linha = "";
                    }

                    yield return pedaco[..largura];
                    pedaco = pedaco[largura..];
                }

                if (linha.Length == 0)
                {
                    linha = pedaco;
                }
                else if (linha.Length + 1 + pedaco.Length <= largura)
                {
                    linha = linha + " " + pedaco;
                }
                else
                {
                    yield return linha;
                    linha = pedaco;
                }
            }

            // The last line of each paragraph is always returned, even when empty, which keeps
            // blank lines in observations and warranty text.
            yield return linha;
        }
    }

    /// <summary>
    /// Dobra a impressão da OS quando ela estoura uma página.
    ///
    /// Cada página nova repete o cabeçalho montado por <paramref name="cabecalho"/>; um
    /// bloco que não cabe até o limite da folha passa inteiro para a página seguinte.
    /// </summary>
    private sealed class Paginador
    {
        private readonly FormatoImpressao _papel;
        private readonly float _dpi;
        private readonly float _limite;
        private readonly Func<DocumentoA4, int, float> _cabecalho;
        private bool _vazia;

        public List<PaginaImpressa> Paginas { get; } = new();

        public DocumentoA4 Doc { get; private set; } = null!;

        public float Y { get; set; }

        public Paginador(FormatoImpressao papel, float dpi, Func<DocumentoA4, int, float> cabecalho)
        {
            _papel = papel;
            _dpi = dpi;
            _cabecalho = cabecalho;
            // The usable height is the sheet height minus the top margin, so A4 gives 297 - 10 =
            // 287 mm and the half sheet gives 148.5 - 10 = 138.5 mm. The constructor opens the
            // first page at once, so Doc and Y are valid before the first Reservar call.
            _limite = (papel == FormatoImpressao.A4MeiaFolha ? 148.5f : 297f) - Topo;
            Nova();
        }

        /// <summary>Garante <paramref name="altura"/> mm a partir de <see cref="Y"/> antes de desenhar o bloco.</summary>
        public void Reservar(float altura)
        {
            // A block that does not fit moves whole to a new page. A fresh page (_vazia) always
            // accepts the block, even when it is taller than the page, so a block larger than a
            // sheet is drawn overflowing instead of opening empty pages forever.
            if (!_vazia && Y + altura > _limite)
            {
                Nova();
            }

            // After any reservation the page counts as used, so the next block that overflows
            // opens a new page.
            _vazia = false;
        }

        private void Nova()
        {
            var pagina = new PaginaImpressa(_papel, _dpi);
            Paginas.Add(pagina);
            Doc = new DocumentoA4(pagina);
            // The header callback gets the 1-based page number and returns the y where content
            // starts. Page-dependent headers, such as the logo on the first page only, rely on
            // this number.
            Y = _cabecalho(Doc, Paginas.Count);
            _vazia = true;
        }
    }
}
