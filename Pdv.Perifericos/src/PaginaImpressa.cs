using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>Página do documento impresso em milímetros, desenhada num bitmap na resolução pedida. Use `using` para liberar a tela e o bitmap.</summary>
public sealed class PaginaImpressa : IDisposable
{
    /// <summary>
    /// A4 is 210×297 mm; the half sheet keeps the width and uses 148.5 mm of height.
    /// </summary>
    public PaginaImpressa(FormatoImpressao formato, float dpi) : this(210, formato == FormatoImpressao.A4MeiaFolha ? 148.5f : 297, dpi, formato) { }

    public PaginaImpressa(float larguraMm, float alturaMm, float dpi, FormatoImpressao formato = FormatoImpressao.Bobina)
    {
        Formato = formato;
        LarguraMm = larguraMm;
        AlturaMm = alturaMm;
        // 25.4 mm per inch. At 300 dpi that is about 11.81 px/mm, so 210 mm becomes 2480 px.
        _escala = dpi / 25.4f;
        Bitmap = new SKBitmap((int)MathF.Round(LarguraMm * _escala), (int)MathF.Round(AlturaMm * _escala), false);
        Tela = new SKCanvas(Bitmap);
        Tela.Clear(SKColors.White);
    }

    public const float DpiImpressao = 300;
    public const float DpiTela = 110;
    private readonly float _escala;
    public FormatoImpressao Formato { get; }
    public float LarguraMm { get; }
    public float AlturaMm { get; }
    public SKBitmap Bitmap { get; }
    public SKCanvas Tela { get; }
    /// <summary>Conversão mm → pixels da folha.</summary>
    public float Pt(float mm) => mm * _escala;
    /// <summary>
    /// The canvas is disposed before the bitmap it draws on.
    /// </summary>
    public void Dispose() { Tela.Dispose(); Bitmap.Dispose(); }
}
