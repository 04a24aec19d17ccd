using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>
/// Desenha um cupom como imagem, para o dispositivo que não interpreta texto, só bitmap.
///
/// <para>
/// A página tem 78 mm de largura, em fonte monoespaçada.
/// </para>
/// </summary>
public static class CupomEmImagem
{
    private const float LarguraMm = 72f;
    private const float MargemMm = 3f;
    private const float AlturaLinhaMm = 4.1f;
    // altura da linha com letra dupla.
    private const float AlturaLinhaDuplaMm = 7.2f;

    /// <summary>
    /// Desenha as linhas em uma página, com a altura de conteúdo calculada: bobina não tem fim.
    /// </summary>
    /// <param name="cabecalho">
    /// Quando <paramref name="caminhoLogo"/> existe, sai ao lado do logo, acima das linhas.
    /// </param>
    public static PaginaImpressa Desenhar(IReadOnlyList<LinhaCupom> linhas, string? caminhoLogo,
        IReadOnlyList<string>? cabecalho, float dpi = 160f)
    {
        // A logo path that is missing on disk reserves no height, so the header is then not drawn
        // at all.
        var alturaLogo = caminhoLogo is not null && File.Exists(caminhoLogo)
            ? 16f : 0f;
        // cada linha do cabeçalho ocupa o mesmo espaço de uma linha de cupom.
        var alturaCabecalho = cabecalho is null ? 0f : cabecalho.Count * AlturaLinhaMm + 2f;
        // The page height follows the content: margins, the taller of the logo and the header, the
        // lines, and 6 mm left at the end for the cut.
        var altura = 2 * MargemMm + Math.Max(alturaLogo, alturaCabecalho) +
            linhas.Sum(l => l.Dupla ? AlturaLinhaDuplaMm : AlturaLinhaMm) + 6f;
        var pagina = new PaginaImpressa(78f, altura, dpi, FormatoImpressao.Bobina);
        var tipo = SkiaSharp.SKTypeface.FromFamilyName("Consolas")
            ?? SkiaSharp.SKTypeface.FromFamilyName("DejaVu Sans Mono")
            ?? SkiaSharp.SKTypeface.Default;
        var y = MargemMm;
        // The header is drawn only when there is a logo too. A header without a logo still adds
        // height but prints nothing.
        if (alturaLogo > 0 && cabecalho is not null)
        {
            // o logo cabe em até 15 × 15 mm, na margem da esquerda.
            try
            {
                using var bitmap = SkiaSharp.SKBitmap.Decode(caminhoLogo);
                if (bitmap is not null && bitmap.Width > 0 && bitmap.Height > 0)
                {
                    const float LogoMaxMm = 15f;
                    // A single scale for both sides keeps the aspect ratio, and the longer side
                    // ends up at 15 mm.
                    var zoom = MathF.Min(LogoMaxMm / bitmap.Width, LogoMaxMm / bitmap.Height);
                    pagina.Tela.DrawBitmap(bitmap, SkiaSharp.SKRect.Create(
                        pagina.Pt(MargemMm), pagina.Pt(y),
                        pagina.Pt(bitmap.Width * zoom), pagina.Pt(bitmap.Height * zoom)),
                        new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear));
                }
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // logo corrompido: a nota sai sem ele, o caixa não para.
            }
            var yTexto = y;
            foreach (var linha in cabecalho)
            {
                Escrever(pagina, tipo, linha, 21f, yTexto + 2.8f, 7f, false, false);
                yTexto += AlturaLinhaMm;
            }
            // Body text starts 2 mm below whichever is lower, the logo or the header lines.
            y = Math.Max(y + alturaLogo, yTexto) + 2f;
        }
        foreach (var linha in linhas)
        {
            var alturaLinha = linha.Dupla ? AlturaLinhaDuplaMm : AlturaLinhaMm;
            var tamanho = linha.Dupla ? 13f : 8f;
            var texto = linha.RotuloNegrito + linha.Texto;
            // Blank lines are not drawn but still move y down, which keeps the spacing.
            if (texto.Trim().Length > 0)
                Escrever(pagina, tipo, texto, MargemMm, y + alturaLinha * 0.75f, tamanho,
                    negrito: linha.Negrito || linha.RotuloNegrito is not null, centrado: linha.Centrada);
            y += alturaLinha;
        }
        return pagina;
    }

    // centrado: o texto é alinhado pelo meio da largura da página; senão começa na coluna dada.
    private static void Escrever(PaginaImpressa pagina, SkiaSharp.SKTypeface tipo, string texto,
        float xMm, float yMm, float tamanho, bool negrito, bool centrado)
    {
        // 0.3528 mm per point converts the type size into millimetres before Pt.
        using var fonte = new SkiaSharp.SKFont(tipo, pagina.Pt(tamanho * 0.3528f)) { Embolden = negrito };
        using var pincel = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = true };
        // Centred text is measured against the full page width, margins included.
        var x = centrado ? pagina.Pt(pagina.LarguraMm) / 2 : pagina.Pt(xMm);
        var alinhamento = centrado ? SkiaSharp.SKTextAlign.Center : SkiaSharp.SKTextAlign.Left;
        pagina.Tela.DrawText(texto, x, pagina.Pt(yMm), alinhamento, fonte, pincel);
    }
}
