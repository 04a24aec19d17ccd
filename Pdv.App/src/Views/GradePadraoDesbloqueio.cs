/*
 * A 3×3 Avalonia control that draws an unlock pattern and, when editable, builds it from pointer
 * input. The pattern lives only in the Padrao string: Pontos parses it again on every read, and
 * Acrescentar, TirarUltimo and Limpar write it back, so each change redraws through AffectsRender.
 * A press captures the pointer and marks the point under it, moves while captured mark further
 * points, and release ends the capture. All geometry comes from a square cell a third of the
 * shorter side, with the grid centred in the bounds.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Pdv.Perifericos;

namespace Pdv.App.Views;

/// <summary>
/// A grade 3×3 do padrão de desbloqueio: desenha os pontos, o traço na ordem do padrão e, com
/// <see cref="CorDoNumero"/>, a ordem de cada ponto marcado. Editável, marca os pontos tocados
/// ou arrastados por cima. O padrão fica em <see cref="Padrao"/> no formato <c>A-B-C</c>.
/// </summary>
public sealed class GradePadraoDesbloqueio : Control
{
    public static readonly StyledProperty<string> PadraoProperty =
        AvaloniaProperty.Register<GradePadraoDesbloqueio, string>(nameof(Padrao), "");
    public static readonly StyledProperty<bool> EditavelProperty =
        AvaloniaProperty.Register<GradePadraoDesbloqueio, bool>(nameof(Editavel));
    public static readonly StyledProperty<IBrush?> CorDoPontoProperty =
        AvaloniaProperty.Register<GradePadraoDesbloqueio, IBrush?>(nameof(CorDoPonto), Brushes.Gray);
    public static readonly StyledProperty<IBrush?> CorMarcadaProperty =
        AvaloniaProperty.Register<GradePadraoDesbloqueio, IBrush?>(nameof(CorMarcada), Brushes.Black);
    public static readonly StyledProperty<IBrush?> CorDoTracoProperty =
        AvaloniaProperty.Register<GradePadraoDesbloqueio, IBrush?>(nameof(CorDoTraco), Brushes.Black);
    public static readonly StyledProperty<IBrush?> CorDoNumeroProperty =
        AvaloniaProperty.Register<GradePadraoDesbloqueio, IBrush?>(nameof(CorDoNumero));

    /// <summary>
    /// Every styled property but Editavel redraws on change; Editavel only gates the pointer
    /// handlers.
    /// </summary>
    static GradePadraoDesbloqueio() =>
        AffectsRender<GradePadraoDesbloqueio>(PadraoProperty, CorDoPontoProperty, CorMarcadaProperty,
            CorDoTracoProperty, CorDoNumeroProperty);

    public string Padrao { get => GetValue(PadraoProperty); set => SetValue(PadraoProperty, value); }
    public bool Editavel { get => GetValue(EditavelProperty); set => SetValue(EditavelProperty, value); }
    public IBrush? CorDoPonto { get => GetValue(CorDoPontoProperty); set => SetValue(CorDoPontoProperty, value); }
    public IBrush? CorMarcada { get => GetValue(CorMarcadaProperty); set => SetValue(CorMarcadaProperty, value); }
    public IBrush? CorDoTraco { get => GetValue(CorDoTracoProperty); set => SetValue(CorDoTracoProperty, value); }
    public IBrush? CorDoNumero { get => GetValue(CorDoNumeroProperty); set => SetValue(CorDoNumeroProperty, value); }

    /// <summary>Os pontos marcados, na ordem; um só ponto já conta (o padrão pede dois).</summary>
    public IReadOnlyList<int> Pontos =>
        (Padrao ?? "").Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(p, out var n) ? n : 0).Where(n => n is >= 1 and <= 9).Distinct().ToList();

    /// <summary>
    /// Goes from Pontos to a list and back to text, so Padrao stays the only state the control
    /// keeps.
    /// </summary>
    public void Acrescentar(int ponto) => Padrao = PadraoDesbloqueio.Formatar(PadraoDesbloqueio.Acrescentar(Pontos, ponto));
    /// <summary>
    /// Drops the last marked point; on an empty pattern SkipLast leaves nothing to format.
    /// </summary>
    public void TirarUltimo() => Padrao = PadraoDesbloqueio.Formatar(Pontos.SkipLast(1));
    public void Limpar() => Padrao = "";

    /// <summary>
    /// Square cell from the shorter side: a 300×240 control gives a cell of 80 and a grid 240 wide.
    /// </summary>
    private double Celula => Math.Min(Bounds.Width, Bounds.Height) / 3;

    private Point Centro(int ponto)
    {
        var (linha, coluna) = PadraoDesbloqueio.Posicao(ponto);
        // Offsets that centre the 3-cell square: for 300×240 with a cell of 80, x0 = (300 − 240) /
        // 2 = 30 and y0 = 0.
        double x0 = (Bounds.Width - Celula * 3) / 2, y0 = (Bounds.Height - Celula * 3) / 2;
        // Middle of the point's cell: with x0 30 and a cell of 80, column 1 gives x = 30 + 1.5 ×
        // 80 = 150.
        return new Point(x0 + (coluna + 0.5) * Celula, y0 + (linha + 0.5) * Celula);
    }

    public override void Render(DrawingContext contexto)
    {
        var pontos = Pontos;
        // Stroke width follows the cell at 6% of it, but never thinner than 1.5.
        var traco = new Pen(CorDoTraco, Math.Max(1.5, Celula * 0.06), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        // Lines join consecutive points in pattern order and are drawn before the dots, so the
        // dots cover their ends.
        for (int i = 1; i < pontos.Count; i++)
            contexto.DrawLine(traco, Centro(pontos[i - 1]), Centro(pontos[i]));

        for (int ponto = 1; ponto <= 9; ponto++)
        {
            int ordem = PadraoDesbloqueio.Ordem(pontos, ponto);
            // A point with a nonzero order is marked and drawn at twice the radius of an unmarked
            // one, 20% against 10% of a cell.
            double raio = Celula * (ordem > 0 ? 0.2 : 0.1);
            contexto.DrawEllipse(ordem > 0 ? CorMarcada : CorDoPonto, null, Centro(ponto), raio, raio);
            // The order digit is drawn only on marked points and only when CorDoNumero is set,
            // which has no default.
            if (ordem == 0 || CorDoNumero is null) continue;
            // Font size equals the dot radius, so the digit fits inside the enlarged dot.
            var texto = new FormattedText(ordem.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold), raio, CorDoNumero);
            // Shifted by half the text size so the digit sits centred on the point.
            contexto.DrawText(texto, Centro(ponto) - new Vector(texto.Width / 2, texto.Height / 2));
        }
    }

    /// <summary>O ponto cujo círculo de toque contém a posição; null fora de todos.</summary>
    private int? PontoEm(Point posicao)
    {
        for (int ponto = 1; ponto <= 9; ponto++)
        {
            var d = Centro(ponto) - posicao;
            // The touch radius is 35% of a cell and centres are one cell apart, so neighbouring
            // circles never overlap and the gaps between them hit no point.
            if (Math.Sqrt(d.X * d.X + d.Y * d.Y) <= Celula * 0.35) return ponto;
        }
        return null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A grid that is not editable leaves the press unhandled and marks nothing.
        if (!Editavel) return;
        Focus();
        // Capture keeps move events coming to this control outside its bounds, and OnPointerMoved
        // checks it to know the drag is still on.
        e.Pointer.Capture(this);
        if (PontoEm(e.GetPosition(this)) is { } ponto) Acrescentar(ponto);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Dragging with the button down marks each point it passes over.
        if (Editavel && e.Pointer.Captured == this && PontoEm(e.GetPosition(this)) is { } ponto) Acrescentar(ponto);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Ends the drag by freeing only a capture this control holds.
        if (e.Pointer.Captured == this) e.Pointer.Capture(null);
    }
}
