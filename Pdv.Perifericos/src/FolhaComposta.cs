using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>
/// Junta duas metades de A4 (148,5 mm cada) numa folha A4 inteira, com uma linha
/// tracejada cinza (picote) entre elas — serve para papel que será cortado ao meio
/// depois de sair da impressora (ex.: promissórias).
///
/// É escala pura de bitmap: as metades vêm prontas do motor de impressão A4, então
/// aqui só se colam.
///
/// Para cada par de metades:
///   - página par (índice 0, 2, 4...) vira o TOPO da folha A4 correspondente
///   - página ímpar (índice 1, 3, 5...) vira a BASE da mesma folha A4
/// Uma metade sem par (número ímpar de páginas) sai no topo da própria folha, com a
/// base em branco.
/// </summary>
public static class FolhaComposta
{
    /// <summary>Altura de uma metade em mm (o A4 partido ao meio no eixo da altura).</summary>
    public const float AlturaMetadeMm = 148.5f;

    /// <summary>
    /// Monta a sequência de folhas A4 inteiras a partir das metades de página, na
    /// ordem em que serão impressas: cada par de metades vira uma folha (par no topo,
    /// ímpar na base, com picote no meio), da primeira para a última. Se sobrar metade
    /// sem par, ela fica no topo da última folha.
    /// </summary>
    public static IReadOnlyList<PaginaImpressa> Empilhar(IReadOnlyList<PaginaImpressa> metades, float dpi)
    {
        var folhas = new List<PaginaImpressa>();

        for (var i = 0; i < metades.Count; i += 2)
        {
            // Every output sheet is a full 210 x 297 mm A4 at the same dpi as the halves, so
            // halves drawn at their own mm size line up without rescaling.
            var folha = new PaginaImpressa(210, 297, dpi, FormatoImpressao.A4);

            Colar(folha, metades[i], topoMm: 0);
            if (i + 1 < metades.Count)
            {
                // The second half starts exactly at 148.5 mm, so two 148.5 mm halves fill the 297
                // mm sheet with no gap or overlap.
                Colar(folha, metades[i + 1], AlturaMetadeMm);
            }

            // The perforation line is drawn last, over both halves, and is drawn even when the
            // bottom half is blank.
            Picote(folha);
            folhas.Add(folha);
        }

        return folhas;
    }

    private static void Colar(PaginaImpressa folha, PaginaImpressa metade, float topoMm)
    {
        // The destination rectangle comes from the half's own mm size, not its pixel count, so a
        // half rendered at another dpi is still scaled to fit its slot.
        var destino = SKRect.Create(0, folha.Pt(topoMm), folha.Pt(metade.LarguraMm), folha.Pt(metade.AlturaMm));
        folha.Tela.DrawBitmap(metade.Bitmap, destino, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }

    /// <summary>Linha tracejada (picote) na divisória entre as duas metades.</summary>
    private static void Picote(PaginaImpressa folha)
    {
        using var caneta = new SKPaint
        {
            Color = SKColor.Parse("#94a3b8"),
            StrokeWidth = folha.Pt(0.25f),
            IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash([folha.Pt(2), folha.Pt(2)], 0)
        };
        var y = folha.Pt(AlturaMetadeMm);
        // The line runs from 8 mm to 202 mm, leaving an 8 mm margin on each side of the 210 mm
        // width.
        folha.Tela.DrawLine(folha.Pt(8), y, folha.Pt(202), y, caneta);
    }
}
