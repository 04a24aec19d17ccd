using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Pdv.App.Views;

/// <summary>
/// Indicador de proporção que tem ALTURA (não largura) variável: o preenchimento sobe de baixo
/// até <see cref="Proporcao"/>×total, com altura mínima de 2px quando a proporção é positiva.
/// Desenho puro via medida/arranjo. A subida é linear no total.
/// </summary>
public sealed class BarraProporcional : Decorator
{
    /// <summary>Altura mínima do rastro colorido (proporção > 0) — deixa a célula visível como barra.</summary>
    public const double AlturaMinima = 2;

    public static readonly StyledProperty<double> ProporcaoProperty =
        AvaloniaProperty.Register<BarraProporcional, double>(nameof(Proporcao));

    static BarraProporcional()
    {
        // Only arrange depends on Proporcao, since measure reports no height, so a change
        // re-arranges without re-measuring.
        AffectsArrange<BarraProporcional>(ProporcaoProperty);
    }

    public double Proporcao
    {
        get => GetValue(ProporcaoProperty);
        set => SetValue(ProporcaoProperty, value);
    }

    /// <summary>Altura do rastro para a proporção num espaço de altura total (puro, testável).</summary>
    public static double Altura(double proporcao, double disponivel)
    {
        if (double.IsNaN(proporcao) || proporcao <= 0 || disponivel <= 0) return 0;
        // Clamps proporcao to 1, rounds to whole pixels, lifts any positive result to
        // AlturaMinima, then caps at disponivel. With 0.3 of 95 the result is 29 (28.5 rounds to
        // even), and with 0.001 of 95 it is 2.
        return Math.Min(disponivel, Math.Max(AlturaMinima, Math.Round(Math.Min(1d, proporcao) * disponivel)));
    }

    protected override Size MeasureOverride(Size disponivel)
    {
        Child?.Measure(disponivel);
        // Reports zero height so the parent's layout decides the total height the bar fills.
        return new Size(Child?.DesiredSize.Width ?? 0, 0); // ocupa a largura, sem altura própria
    }

    protected override Size ArrangeOverride(Size final)
    {
        var h = Altura(Proporcao, final.Height);
        // Anchors the child to the bottom edge so the fill grows upward; top is final.Height - h.
        Child?.Arrange(new Rect(0, final.Height - h, final.Width, h));
        return final;
    }
}
