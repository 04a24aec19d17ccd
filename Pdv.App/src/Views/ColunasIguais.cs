/*
 * Lays children side by side in equal-width columns across the panel. Measure gives each child an
 * even share of the width and reports the tallest child. Arrange gets each column's right edge
 * from Bordas, snapped to the layout scale, and places each child between the previous edge and
 * its own, so rounding never builds up across columns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Pdv.App.Views;

/// <summary>
/// Distribui as colunas em larguras iguais, arredondadas à escala da tela.
/// </summary>
public sealed class ColunasIguais : Panel
{
    /// <summary>
    /// Calcula a borda final de cada coluna sem acumular uma perda de DIP por coluna.
    /// </summary>
    public static double[] Bordas(double largura, int quantidade, double escala)
    {
        var bordas = new double[Math.Max(0, quantidade)];

        for (var i = 0; i < bordas.Length; i++)
        {
            // The last edge is the exact width and the others round the ideal fraction. For
            // example, width 100, 3 columns and scale 1.25 give edges 33.6, 66.4 and 100, which
            // means widths of 33.6, 32.8 and 33.6.
            bordas[i] = i == bordas.Length - 1
                ? largura
                : LayoutHelper.RoundLayoutValue(largura * (i + 1) / bordas.Length, escala);
        }

        return bordas;
    }

    protected override Size MeasureOverride(Size disponivel)
    {
        var total = Children.Count;
        if (total == 0)
            return default;

        // When the width is unbounded, children are measured without a width limit and the panel
        // asks for the widest child times the number of columns.
        var largura = double.IsInfinity(disponivel.Width)
            ? double.PositiveInfinity
            : disponivel.Width / total;
        var maiorLargura = 0d;
        var maiorAltura = 0d;

        foreach (var coluna in Children)
        {
            coluna.Measure(new Size(largura, disponivel.Height));
            maiorLargura = Math.Max(maiorLargura, coluna.DesiredSize.Width);
            maiorAltura = Math.Max(maiorAltura, coluna.DesiredSize.Height);
        }

        return new Size(
            double.IsInfinity(disponivel.Width) ? maiorLargura * total : disponivel.Width,
            maiorAltura);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var bordas = Bordas(
            final.Width,
            Children.Count,
            LayoutHelper.GetLayoutScale(this));

        var esquerda = 0d;
        for (var i = 0; i < bordas.Length; i++)
        {
            Children[i].Arrange(new Rect(
                esquerda,
                0,
                Math.Max(0, bordas[i] - esquerda),
                final.Height));
            esquerda = bordas[i];
        }

        return final;
    }
}
