using System.Globalization;
using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>
/// Monta documentos para impressora laser A4 com o mesmo desenho dos PDFs
/// de relatório (DTEs.RelatorioPdf) — loja no cabeçalho, título, campos em
/// quadro, tabelas de itens, totais destacados, assinatura. Coordenadas em
/// milímetros, do canto superior esquerdo.
/// </summary>
public sealed class DocumentoA4
{
    private const float MargemLateral = 8, MargemTopo = 10, MargemRodape = 10;

    private static readonly CultureInfo PtBr = new("pt-BR");

    private readonly PaginaImpressa _pagina;
    private readonly SKTypeface _fonte, _fonteForte, _fonteFixa;
    private float _y;

    public DocumentoA4(PaginaImpressa pagina)
    {
        _pagina = pagina;
        _y = MargemTopo;
        _fonte = Achar(SKFontStyle.Normal, "Segoe UI", "DejaVu Sans", "Arial");
        _fonteForte = Achar(SKFontStyle.Bold, "Segoe UI", "DejaVu Sans", "Arial");
        _fonteFixa = Achar(SKFontStyle.Normal, "Consolas", "DejaVu Sans Mono", "Courier New");
    }

    /// <summary>Posição vertical atual no papel, em milímetros.</summary>
    public float Y => _y;

    public float LarguraUtilMm => _pagina.LarguraMm - 2 * MargemLateral;
    public float EsquerdaMm => MargemLateral;
    public float DireitaMm => _pagina.LarguraMm - MargemLateral;
    public float RestanteMm => _pagina.AlturaMm - MargemRodape - _y;

    public void Pular(float mm) => _y += mm;

    /// <summary>Cabeçalho da loja. Quando há logo, ela entra à esquerda do
    /// nome — a parte de baixo do layout desce junto para não sobrepor,
    /// mantendo o alinhamento da página para os blocos seguintes.</summary>
    public void Cabecalho(CabecalhoLoja loja, string? ie, string? caminhoLogo)
    {
        float alturaLogoMm = 0;
        if (caminhoLogo is not null && File.Exists(caminhoLogo))
        {
            try
            {
                using var logo = SKBitmap.Decode(caminhoLogo);
                if (logo is not null && logo.Width > 0 && logo.Height > 0)
                {
                    const float Lado = 22;  // quadrado de até 22×22 mm
                    // The same scale is used on both axes to keep the proportion. The longer side
                    // gets 22 mm; a 400×200 image comes out as 22×11 mm.
                    float escala = MathF.Min(Lado / logo.Width,  Lado / logo.Height);
                    float largura = logo.Width * escala, altura = logo.Height * escala;
                    _pagina.Tela.DrawBitmap(logo,
                        SKRect.Create(_pagina.Pt(MargemLateral), _pagina.Pt(_y),
                                      _pagina.Pt(largura), _pagina.Pt(altura)),
                        new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                    alturaLogoMm = altura;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Logo corrompido: o cabeçalho sai sem ela.
            }
        }
        // The text moves 27 mm to the right only when a logo was actually drawn: 22 mm of logo
        // plus a 5 mm gap. With a missing or broken logo the text starts at the margin.
        float textoX = MargemLateral + (alturaLogoMm > 0 ? 27 : 0);
        float topoTexto = _y;

        // When the trade name is blank, the registered company name takes its place. It is then
        // not repeated on the line below.
        string nome = loja.Fantasia.Trim().Length > 0 ? loja.Fantasia : loja.RazaoSocial;
        Texto(nome, textoX, 13, negrito: true);
        _y += 5.6f;
        if (loja.Fantasia.Trim().Length > 0 && loja.RazaoSocial.Trim().Length > 0)
        {
            Texto(loja.RazaoSocial, textoX, 8.5f, cinza: true);
            _y += 4;
        }
        string linhaFiscal = $"CNPJ: {loja.Cnpj}";
        if (!string.IsNullOrWhiteSpace(ie)) linhaFiscal += $"     IE: {ie.Trim()}";
        Texto(linhaFiscal, textoX, 8.5f);
        _y += 4;
        Texto($"{loja.Endereco}, {loja.Numero}  {loja.Complemento}".TrimEnd(), textoX, 8.5f, cinza: true);
        _y += 3.8f;
        Texto($"{loja.Bairro} - {loja.Cidade}/{loja.Uf}   CEP {loja.Cep}", textoX, 8.5f, cinza: true);
        _y += 3.8f;
        // Each phone number is trimmed separately, so the line is empty when both are blank and
        // can be left out.
        string contato = $"{loja.Telefone.Trim()}   {loja.Celular.Trim()}".Trim();
        if (contato.Length > 0)
        {
            Texto(contato, textoX, 8.5f, cinza: true);
            _y += 3.8f;
        }

        // The next block starts below whichever is lower, the text lines or the logo, plus 2 mm.
        // For example, with a 22 mm logo and 20 mm of text, the ruler falls 24 mm below the top.
        _y = MathF.Max(_y, topoTexto + alturaLogoMm) + 2;
        Regua();
        _y += 4;
    }

    public void Titulo(string titulo, string? subtitulo = null)
    {
        Centrado(titulo, 14, negrito: true);
        _y += 6.5f;
        if (subtitulo is not null && subtitulo.Length > 0)
        {
            Centrado(subtitulo, 9, cinza: true);
            _y += 4.5f;
        }
        _y += 1.5f;
    }

    /// <summary>Tabela chave/valor em <paramref name="colunas"/> colunas — o
    /// quadro cinza do relatório.</summary>
    public void Quadro(IReadOnlyList<(string Rotulo, string Valor)> pares, int colunas = 2)
    {
        if (pares.Count == 0) return;
        // Number of rows rounded up: 5 pairs in 2 columns give 3 rows. The columns argument must
        // be at least 1.
        int linhas = (pares.Count + colunas - 1) / colunas;
        const float altura = 9.6f;
        // 4 mm of inner padding in the grey block, and another 4 mm of space after it.
        float altBloco = linhas * altura + 4;
        Retangulo(MargemLateral, _y, LarguraUtilMm, altBloco, SKColor.Parse("#f4f7fb"));
        float larguraColuna = LarguraUtilMm / colunas;
        float y0 = _y + 3.4f;
        for (int i = 0; i < pares.Count; i++)
        {
            // Pairs fill the block row by row, left to right.
            int coluna = i % colunas, linha = i / colunas;
            float xMm = MargemLateral + 4 + coluna * larguraColuna;
            float yMm = y0 + linha * altura;
            DesenharTexto(pares[i].Rotulo.ToUpperInvariant(), xMm, yMm, 7, _fonte, SKColor.Parse("#64748b"));
            DesenharTexto(pares[i].Valor, xMm, yMm + 3.6f, 9.5f, _fonteForte, SKColors.Black);
        }
        _y += altBloco + 4;
    }

    /// <summary>Cabeçalho da tabela de itens. Cada coluna é (rótulo, fração
    /// da largura útil, alinhada à direita).</summary>
    public void TabelaCabecalho(IReadOnlyList<(string Rotulo, float Fracao, bool DireitaNum)> colunas)
    {
        Retangulo(MargemLateral, _y, LarguraUtilMm, 7, SKColor.Parse("#e6ecf4"));
        // Column fractions are applied to the full usable width, but the first column starts 2.5
        // mm inside it. If the fractions add up to 1, the last column ends 2.5 mm past the margin.
        float x = MargemLateral + 2.5f;
        foreach (var (rotulo, fracao, direita) in colunas)
        {
            float largura = LarguraUtilMm * fracao;
            if (direita)
                DesenharTextoDireita(rotulo, x + largura - 5, _y + 4.7f, 7.5f, _fonteForte, SKColor.Parse("#475569"));
            else
                DesenharTexto(rotulo, x, _y + 4.7f, 7.5f, _fonteForte, SKColor.Parse("#475569"));
            x += largura;
        }
        _y += 7;
    }

    public void TabelaLinha(IReadOnlyList<(string Valor, float Fracao, bool DireitaNum)> celulas, bool zebra)
    {
        const float altura = 6.4f;
        if (zebra) Retangulo(MargemLateral, _y, LarguraUtilMm, altura, SKColor.Parse("#f7f9fc"));
        float x = MargemLateral + 2.5f;
        foreach (var (valor, fracao, direita) in celulas)
        {
            float largura = LarguraUtilMm * fracao;
            if (direita)
                DesenharTextoDireita(valor, x + largura - 5, _y + 4.4f, 8.5f, _fonte, SKColors.Black);
            else
                DesenharTexto(Cortar(valor, largura - 4, 8.5f), x, _y + 4.4f, 8.5f, _fonte, SKColors.Black);
            x += largura;
        }
        _y += altura;
    }

    public void TotalDestacado(string rotulo, string valor)
    {
        const float largura = 85;
        float x = DireitaMm - largura;
        Retangulo(x, _y, largura, 13, SKColor.Parse("#0f766e"));
        DesenharTexto(rotulo.ToUpperInvariant(), x + 5, _y + 5.5f, 7.5f, _fonteForte, SKColor.Parse("#c9efe9"));
        DesenharTextoDireita(valor, x + largura - 5, _y + 10, 13, _fonteForte, SKColors.White);
        _y += 17;
    }

    /// <summary>Bloco de texto monoespaçado (cupons de cancelamento).</summary>
    public void Monoespacado(IReadOnlyList<string> linhas)
    {
        foreach (string linha in linhas)
        {
            // Lines that would enter the last 8 mm above the footer are dropped, together with all
            // the lines after them; nothing moves to a new page.
            if (RestanteMm < 8) return;
            DesenharTexto(linha, MargemLateral + 2, _y + 3.4f, 9, _fonteFixa, SKColors.Black);
            _y += 4.6f;
        }
        _y += 2;
    }

    public void Assinatura(string quem)
    {
        _y += 12;
        float x = (_pagina.LarguraMm - 80) / 2;
        using var traco = new SKPaint { Color = SKColors.Black, StrokeWidth = _pagina.Pt(0.25f), IsAntialias = true };
        _pagina.Tela.DrawLine(_pagina.Pt(x), _pagina.Pt(_y), _pagina.Pt(x + 80), _pagina.Pt(_y), traco);
        _y += 4;
        Centrado(quem, 8.5f, cinza: true);
        _y += 4;
    }

    /// <summary>
    /// The footer uses a fixed position near the bottom of the page, not the cursor, so it can be
    /// drawn at any moment.
    /// </summary>
    public void Rodape(string texto)
        => DesenharTextoCentrado(texto, _pagina.AlturaMm - MargemRodape + 2, 7,
            _fonte, SKColor.Parse("#94a3b8"));

    public void Regua()
    {
        using var paint = new SKPaint { Color = SKColor.Parse("#cbd5e1"), StrokeWidth = _pagina.Pt(0.3f), IsAntialias = true };
        _pagina.Tela.DrawLine(_pagina.Pt(MargemLateral), _pagina.Pt(_y),
                              _pagina.Pt(DireitaMm), _pagina.Pt(_y), paint);
    }

    public void Texto(string texto, float xMm, float tamanho, bool negrito = false, bool cinza = false)
        => DesenharTexto(texto, xMm, _y + tamanho * 0.28f, tamanho,
            negrito ? _fonteForte : _fonte, cinza ? SKColor.Parse("#64748b") : SKColors.Black);

    public void Centrado(string texto, float tamanho, bool negrito = false, bool cinza = false)
        => DesenharTextoCentrado(texto, _y + tamanho * 0.28f, tamanho,
            negrito ? _fonteForte : _fonte, cinza ? SKColor.Parse("#64748b") : SKColors.Black);

    public void Imagem(SKBitmap imagem, float ladoMm)
    {
        // The image is centred and forced into a square. Nearest sampling keeps module edges sharp
        // when it is scaled, as with QR codes.
        float x = (_pagina.LarguraMm - ladoMm) / 2;
        _pagina.Tela.DrawBitmap(imagem,
            SKRect.Create(_pagina.Pt(x), _pagina.Pt(_y), _pagina.Pt(ladoMm), _pagina.Pt(ladoMm)),
            new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None));
        // 3 mm of space after the image.
        _y += ladoMm + 3;
    }

    // -----------------------------------------------------------------------
    // Posicionamento livre — para etiquetas, que ocupam folhas de medida
    // fixa onde os blocos precisam cair em cantos específicos. O cursor `_y`
    // continua valendo para as páginas corridas.
    // -----------------------------------------------------------------------

    /// <summary>Texto na posição horizontal e vertical dadas (mm). A posição
    /// é a linha de base.</summary>
    public void Em(string texto, float xMm, float yMm, float tamanho,
                   bool negrito = false, bool cinza = false, bool fixa = false)
        => Escrever(texto, _pagina.Pt(xMm), yMm, tamanho, Tipo(negrito, fixa), Cor(cinza),
                    SKTextAlign.Left);

    /// <summary>Texto alinhado à direita — <paramref name="xMm"/> é a borda
    /// direita.</summary>
    public void EmDireita(string texto, float xMm, float yMm, float tamanho,
                          bool negrito = false, bool cinza = false)
        => Escrever(texto, _pagina.Pt(xMm), yMm, tamanho, Tipo(negrito, false), Cor(cinza),
                    SKTextAlign.Right);

    /// <summary>Texto centralizado no bloco entre
    /// <paramref name="xMm"/> e <paramref name="xMm"/> + <paramref name="larguraMm"/>.</summary>
    public void EmCentro(string texto, float xMm, float larguraMm, float yMm, float tamanho,
                         bool negrito = false, bool cinza = false)
        => Escrever(texto, _pagina.Pt(xMm + larguraMm / 2), yMm, tamanho, Tipo(negrito, false), Cor(cinza),
                    SKTextAlign.Center);

    /// <summary>Coloca o texto cortado para caber na largura dada.</summary>
    public void EmCortado(string texto, float xMm, float yMm, float larguraMm, float tamanho, bool negrito = false)
        => Em(Cortar(texto, larguraMm, tamanho), xMm, yMm, tamanho, negrito);

    public void ReguaEm(float yMm, float espessura = 0.25f)
    {
        using var paint = new SKPaint { Color = SKColor.Parse("#94a3b8"), StrokeWidth = _pagina.Pt(espessura), IsAntialias = true };
        _pagina.Tela.DrawLine(_pagina.Pt(MargemLateral), _pagina.Pt(yMm),
                              _pagina.Pt(DireitaMm), _pagina.Pt(yMm), paint);
    }

    /// <summary>Traço preto da largura dada, para linhas de assinatura.</summary>
    public void TracoEm(float xMm, float yMm, float larguraMm)
    {
        using var paint = new SKPaint { Color = SKColors.Black, StrokeWidth = _pagina.Pt(0.25f), IsAntialias = true };
        _pagina.Tela.DrawLine(_pagina.Pt(xMm), _pagina.Pt(yMm), _pagina.Pt(xMm + larguraMm), _pagina.Pt(yMm), paint);
    }

    /// <summary>Faixa cinza cobrindo a largura útil — para listas em
    /// etiquetas de caixa.</summary>
    public void FaixaEm(float yMm, float alturaMm, string cor = "#eef2f7")
        => Retangulo(MargemLateral, yMm, LarguraUtilMm, alturaMm, SKColor.Parse(cor));

    public void ImagemEm(SKBitmap imagem, float xMm, float yMm, float ladoMm)
        => _pagina.Tela.DrawBitmap(imagem,
            SKRect.Create(_pagina.Pt(xMm), _pagina.Pt(yMm), _pagina.Pt(ladoMm), _pagina.Pt(ladoMm)),
            new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None));

    /// <summary>Desenha a logo no bloco dado em milímetros, mantendo a
    /// proporção da imagem.</summary>
    /// <param name="centrado">Centraliza a logo dentro do bloco em vez de
    /// alinhar ao canto superior esquerdo do bloco.</param>
    public void LogoEm(string caminhoLogo, float xMm, float yMm, float larguraMm, float alturaMm, bool centrado = false)
    {
        if (caminhoLogo is null || !File.Exists(caminhoLogo)) return;
        try
        {
            using var logo = SKBitmap.Decode(caminhoLogo);
            if (logo is null || logo.Width <= 0 || logo.Height <= 0) return;
            // The image fits inside the block while keeping its proportion; one dimension fills
            // the block and the other is smaller.
            float escala = MathF.Min(larguraMm / logo.Width, alturaMm / logo.Height);
            float largura = logo.Width * escala, altura = logo.Height * escala;
            float x = centrado ? xMm + (larguraMm - largura) / 2 : xMm;
            float y = centrado ? yMm + (alturaMm - altura) / 2 : yMm;
            _pagina.Tela.DrawBitmap(logo,
                SKRect.Create(_pagina.Pt(x), _pagina.Pt(y), _pagina.Pt(largura), _pagina.Pt(altura)),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Logo corrompido: a etiqueta sai sem ela.
        }
    }

    /// <summary>Contorno retangular — a moldura da etiqueta. Com
    /// <paramref name="raioMm"/> zero os cantos são vivos.</summary>
    public void ContornoEm(float xMm, float yMm, float larguraMm, float alturaMm,
                           float raioMm = 0, float espessura = 0.25f)
    {
        using var paint = new SKPaint
        {
            Color = SKColors.Black, StrokeWidth = _pagina.Pt(espessura),
            IsAntialias = true, Style = SKPaintStyle.Stroke,
        };
        var retangulo = SKRect.Create(_pagina.Pt(xMm), _pagina.Pt(yMm),
                                      _pagina.Pt(larguraMm), _pagina.Pt(alturaMm));
        if (raioMm > 0)
            _pagina.Tela.DrawRoundRect(retangulo, _pagina.Pt(raioMm), _pagina.Pt(raioMm), paint);
        else
            _pagina.Tela.DrawRect(retangulo, paint);
    }

    /// <summary>Contorno de círculo com o centro e o raio dados.</summary>
    public void CirculoEm(float xCentroMm, float yCentroMm, float raioMm, float espessura = 0.25f)
    {
        using var paint = new SKPaint
        {
            Color = SKColors.Black, StrokeWidth = _pagina.Pt(espessura),
            IsAntialias = true, Style = SKPaintStyle.Stroke,
        };
        _pagina.Tela.DrawCircle(_pagina.Pt(xCentroMm), _pagina.Pt(yCentroMm), _pagina.Pt(raioMm), paint);
    }

    /// <summary>Quebra o texto em várias linhas para caber na largura dada.
    /// Palavras mais largas que a linha são partidas.</summary>
    public IReadOnlyList<string> Quebrar(string texto, float larguraMm, float tamanho, bool negrito = false)
    {
        var linhas = new List<string>();
        // CRLF and a lone CR both become LF, so every line ending breaks a paragraph in the same
        // way.
        string t = (texto ?? "").Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();
        // Blank or whitespace-only text returns an empty list, not a single empty line.
        if (t.Trim().Length == 0) return linhas;
        using var fonte = new SKFont(negrito ? _fonteForte : _fonte, _pagina.Pt(tamanho * 0.3528f));
        float limite = _pagina.Pt(larguraMm);
        foreach (string paragrafo in t.Split('\n'))
        {
            string atual = "";
            // Runs of spaces collapse into one, because the line is rebuilt with single spaces.
            foreach (string palavra in paragrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidata = atual.Length == 0 ? palavra : atual + " " + palavra;
                if (fonte.MeasureText(candidata) <= limite) { atual = candidata; continue; }
                // The current line is closed before the word that does not fit; the word starts a
                // new line or is split.
                if (atual.Length > 0) linhas.Add(atual);
                string resto = palavra;
                // A word wider than the line is cut into pieces as long as will fit. Each piece
                // keeps at least one character, so the loop always moves forward even when one
                // character is wider than the limit.
                while (resto.Length > 1 && fonte.MeasureText(resto) > limite)
                {
                    int corte = resto.Length - 1;
                    while (corte > 1 && fonte.MeasureText(resto[..corte]) > limite) corte--;
                    linhas.Add(resto[..corte]);
                    resto = resto[corte..];
                }
                // The last piece of a split word stays open, so following words can join it.
                atual = resto;
            }
            // Every paragraph adds one line even when it is empty, which keeps blank lines from
            // the original text.
            linhas.Add(atual);
        }
        return linhas;
    }

    /// <summary>Bloco cheio na cor dada. Com
    /// <paramref name="raioMm"/> zero, canto vivo.</summary>
    public void PreenchidoEm(float xMm, float yMm, float larguraMm, float alturaMm,
                             string cor, float raioMm = 0)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(cor), IsAntialias = true, Style = SKPaintStyle.Fill };
        var retangulo = SKRect.Create(_pagina.Pt(xMm), _pagina.Pt(yMm),
                                      _pagina.Pt(larguraMm), _pagina.Pt(alturaMm));
        if (raioMm > 0)
            _pagina.Tela.DrawRoundRect(retangulo, _pagina.Pt(raioMm), _pagina.Pt(raioMm), paint);
        else
            _pagina.Tela.DrawRect(retangulo, paint);
    }

    /// <summary>Segmento de reta — <paramref name="tracejada"/> vira o pontilhado
    /// de faca da borda dobrada.</summary>
    public void LinhaEm(float x1Mm, float y1Mm, float x2Mm, float y2Mm, float espessuraMm,
                        bool tracejada = false)
    {
        using var tracejo = tracejada
            ? SKPathEffect.CreateDash([_pagina.Pt(1.0f), _pagina.Pt(0.7f)], 0)
            : null;
        using var paint = new SKPaint
        {
            Color = SKColors.Black, StrokeWidth = _pagina.Pt(espessuraMm),
            IsAntialias = true, Style = SKPaintStyle.Stroke,
        };
        if (tracejo is not null) paint.PathEffect = tracejo;
        _pagina.Tela.DrawLine(_pagina.Pt(x1Mm), _pagina.Pt(y1Mm),
                              _pagina.Pt(x2Mm), _pagina.Pt(y2Mm), paint);
    }

    /// <summary>Desenha um código de barras dado como sequência de módulos
    /// (verdadeiro = barra preta). O código é centralizado na área dada e
    /// devolve a largura efetiva do módulo, em pixels.</summary>
    public int BarrasEm(IReadOnlyList<bool> modulos, float xMm, float yMm,
                        float larguraMaxMm, float alturaMm)
    {
        ArgumentNullException.ThrowIfNull(modulos);
        if (modulos.Count == 0) return 0;
        // Module width is a whole number of pixels so every bar has the same width on the
        // printer's grid; with 40 mm at 600 dpi (about 944 px) and 95 modules each module is 9 px.
        int larguraMaxPx = (int)MathF.Floor(_pagina.Pt(larguraMaxMm));
        int modulo = Math.Max(1, larguraMaxPx / modulos.Count);
        // The leftover pixels from the integer division are split on both sides to centre the
        // code. When the area is narrower than one pixel per module, the module stays at 1 px, the
        // code overflows to the right and this offset is 0.
        int x = (int)MathF.Round(_pagina.Pt(xMm)) + Math.Max(0, (larguraMaxPx - modulo * modulos.Count) / 2);
        int y0 = (int)MathF.Round(_pagina.Pt(yMm));
        int y1 = (int)MathF.Round(_pagina.Pt(yMm + alturaMm));
        // Antialiasing is off so bar edges fall on whole pixels with no grey fringe.
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false, Style = SKPaintStyle.Fill };
        // Each run of consecutive dark modules is drawn as one rectangle, so adjacent bars leave
        // no seams between them.
        for (int i = 0; i < modulos.Count;)
        {
            if (!modulos[i]) { i++; continue; }
            int fim = i;
            while (fim < modulos.Count && modulos[fim]) fim++;
            _pagina.Tela.DrawRect(
                SKRect.Create(x + i * modulo, y0, (fim - i) * modulo, y1 - y0), paint);
            i = fim;
        }
        return modulo;
    }

    /// <summary>Texto na posição dada, com alinhamento e cor escolhidos.</summary>
    public void EmCor(string texto, float xMm, float yMm, float tamanho, SKTextAlign alinhamento,
                      bool negrito, string cor)
        => Escrever(texto, _pagina.Pt(xMm), yMm, tamanho, negrito ? _fonteForte : _fonte,
                    SKColor.Parse(cor), alinhamento);

    /// <summary>Quanto o texto ocupa, em milímetros.</summary>
    public float LarguraMm(string texto, float tamanho, bool negrito = false)
    {
        using var fonte = new SKFont(negrito ? _fonteForte : _fonte, _pagina.Pt(tamanho * 0.3528f));
        // Dividing by the pixels in one millimetre turns the measurement back into millimetres for
        // any resolution.
        return fonte.MeasureText(texto ?? "") / _pagina.Pt(1f);
    }

    /// <summary>Linha poligonal por cima dos pontos dados, em milímetros. Um
    /// ponto só não traça nada.</summary>
    public void PolilinhaEm(IReadOnlyList<(float X, float Y)> pontosMm, float espessuraMm)
    {
        ArgumentNullException.ThrowIfNull(pontosMm);
        // A polyline needs at least two points; with fewer, nothing is drawn.
        if (pontosMm.Count < 2) return;
        using var caminho = new SKPathBuilder();
        caminho.MoveTo(_pagina.Pt(pontosMm[0].X), _pagina.Pt(pontosMm[0].Y));
        for (int i = 1; i < pontosMm.Count; i++)
            caminho.LineTo(_pagina.Pt(pontosMm[i].X), _pagina.Pt(pontosMm[i].Y));
        using var path = caminho.Detach();
        using var paint = new SKPaint
        {
            Color = SKColors.Black, StrokeWidth = _pagina.Pt(espessuraMm), IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
        };
        _pagina.Tela.DrawPath(path, paint);
    }

    /// <summary>Texto centralizado com um filete de sublinhado embaixo dele.</summary>
    public void EmCentroSublinhado(string texto, float xMm, float larguraMm, float yMm,
                                   float tamanho, bool negrito = false)
    {
        EmCentro(texto, xMm, larguraMm, yMm, tamanho, negrito);
        float largura = LarguraMm(texto, tamanho, negrito);
        // Empty text gets no underline, since its measured width is zero.
        if (largura <= 0) return;        // texto vazio não pede a linha
        float xCentro = xMm + larguraMm / 2;
        float altura = tamanho * 0.3528f;        // o corpo do texto, em milímetros
        float y = yMm + altura * 0.12f;          // um pouco abaixo da linha de base
        // The line thickness is 7% of the text height: for 10 pt (≈3.53 mm) the line is about 0.25
        // mm, about 0.42 mm below the baseline.
        LinhaEm(xCentro - largura / 2, y, xCentro + largura / 2, y, altura * 0.07f);
    }

    // -----------------------------------------------------------------------

    private SKTypeface Tipo(bool negrito, bool fixa)
        => fixa ? _fonteFixa : negrito ? _fonteForte : _fonte;

    private static SKColor Cor(bool cinza) => cinza ? SKColor.Parse("#475569") : SKColors.Black;

    private void Retangulo(float xMm, float yMm, float larguraMm, float alturaMm, SKColor cor)
    {
        using var paint = new SKPaint { Color = cor, IsAntialias = true };
        // Every filled block has 1.2 mm rounded corners.
        _pagina.Tela.DrawRoundRect(
            SKRect.Create(_pagina.Pt(xMm), _pagina.Pt(yMm), _pagina.Pt(larguraMm), _pagina.Pt(alturaMm)),
            _pagina.Pt(1.2f), _pagina.Pt(1.2f), paint);
    }

    private void DesenharTexto(string texto, float xMm, float yMm, float tamanho, SKTypeface tipo, SKColor cor)
        => Escrever(texto, _pagina.Pt(xMm), yMm, tamanho, tipo, cor, SKTextAlign.Left);

    private void DesenharTextoDireita(string texto, float xMm, float yMm, float tamanho, SKTypeface tipo, SKColor cor)
        => Escrever(texto, _pagina.Pt(xMm), yMm, tamanho, tipo, cor, SKTextAlign.Right);

    private void DesenharTextoCentrado(string texto, float yMm, float tamanho, SKTypeface tipo, SKColor cor)
        => Escrever(texto, _pagina.Pt(_pagina.LarguraMm) / 2, yMm, tamanho, tipo, cor, SKTextAlign.Center);

    /// <summary>Escreve um texto com x já em pixels e y em milímetros. O
    /// tamanho vem em pontos e é convertido em milímetros antes do pixel — é
    /// o cálculo que faz o texto não encolher nem encorpar quando a impressora
    /// troca de resolução: o que varia é a contagem de pixels, não a fração
    /// que ele ocupa da página.</summary>
    private void Escrever(string texto, float x, float yMm, float tamanho, SKTypeface tipo,
                          SKColor cor, SKTextAlign alinhamento)
    {
        // Points to millimetres: 1 pt = 25.4/72 ≈ 0.3528 mm, so a 9 pt size is about 3.18 mm
        // before Pt turns it into pixels for the current resolution.
        using var fonte = new SKFont(tipo, _pagina.Pt(tamanho * 0.3528f));
        using var paint = new SKPaint { Color = cor, IsAntialias = true };
        _pagina.Tela.DrawText(texto, x, _pagina.Pt(yMm), alinhamento, fonte, paint);
    }

    private string Cortar(string texto, float larguraMm, float tamanho)
    {
        // The measurement always uses the regular weight, whatever weight the text is drawn in.
        using var fonte = new SKFont(_fonte, _pagina.Pt(tamanho * 0.3528f));
        float limite = _pagina.Pt(larguraMm);
        // Shortening only happens when the text does not fit. It keeps at least 4 characters plus
        // "..."; if even that is too wide, the whole text is returned as it was.
        if (fonte.MeasureText(texto) <= limite) return texto;
        for (int chars = texto.Length - 1; chars > 3; chars--)
        {
            string candidata = texto[..chars] + "...";
            if (fonte.MeasureText(candidata) <= limite) return candidata;
        }
        return texto;
    }

    private static SKTypeface Achar(SKFontStyle estilo, params string[] familias)
    {
        foreach (string familia in familias)
        {
            var tipo = SKTypeface.FromFamilyName(familia, estilo);
            // FromFamilyName returns some fallback typeface rather than null when the family is
            // missing, so the name is compared; without it the first family would always win even
            // when it is not installed.
            if (tipo is not null && string.Equals(tipo.FamilyName, familia, StringComparison.OrdinalIgnoreCase))
                return tipo;
        }
        // No listed family exists: the platform's default family in the requested style, and the
        // library default if even that fails.
        return SKTypeface.FromFamilyName(null, estilo) ?? SKTypeface.Default;
    }

    /// <summary>
    /// Two decimal places with Brazilian separators, e.g. 1234.5 → "1.234,50".
    /// </summary>
    public static string Moeda(decimal valor) => valor.ToString("N2", PtBr);
}
