/*
 * Lays children out in a grid filled column by column. Linhas is the number of rows that Colunas
 * columns need; a child's row is its index modulo Linhas and its column is its index divided by
 * Linhas. Every cell in a row gets that row's tallest desired height, and columns share the width
 * left after the Espaco gaps.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace Pdv.App.Views;

public sealed class ColunasMenuTef : Panel
{
    public static readonly StyledProperty<int> ColunasProperty =
        AvaloniaProperty.Register<ColunasMenuTef, int>(nameof(Colunas), 2);

    public static readonly StyledProperty<double> EspacoProperty =
        AvaloniaProperty.Register<ColunasMenuTef, double>(nameof(Espaco), 6);

    static ColunasMenuTef()
    {
        // Changing Colunas or Espaco invalidates measure, so the row count and column width are
        // recomputed.
        AffectsMeasure<ColunasMenuTef>(ColunasProperty, EspacoProperty);
    }

    public int Colunas
    {
        get => GetValue(ColunasProperty);
        set => SetValue(ColunasProperty, value);
    }

    public double Espaco
    {
        get => GetValue(EspacoProperty);
        set => SetValue(EspacoProperty, value);
    }

    /// <summary>
    /// Rounds up children divided by columns. For example, 5 children in 2 columns give 3 rows:
    /// indices 0–2 fill column 0 and 3–4 fill column 1.
    /// </summary>
    public int Linhas => Children.Count == 0
        ? 0
        : (Children.Count + ColunasValidas - 1) / ColunasValidas;

    /// <summary>
    /// Zero or negative Colunas counts as one column, so no division ever uses zero.
    /// </summary>
    private int ColunasValidas => Math.Max(1, Colunas);

    private double LarguraDaColuna(double larguraTotal)
    {
        return double.IsInfinity(larguraTotal)
            ? double.PositiveInfinity
            : Math.Max(0, (larguraTotal - (Espaco * (ColunasValidas - 1))) / ColunasValidas);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var larguraColuna = LarguraDaColuna(availableSize.Width);
        var alturas = new double[Linhas];
        var larguraMaxima = 0.0;

        for (var indice = 0; indice < Children.Count; indice++)
        {
            var filho = Children[indice];
            // Height is unbounded so each child reports its natural height; the panel's height is
            // the sum of the row maxima.
            filho.Measure(new Size(larguraColuna, double.PositiveInfinity));

            var linha = indice % Math.Max(1, Linhas);
            alturas[linha] = Math.Max(alturas[linha], filho.DesiredSize.Height);
            larguraMaxima = Math.Max(larguraMaxima, filho.DesiredSize.Width);
        }

        return new Size(
            double.IsInfinity(availableSize.Width)
                ? larguraMaxima * ColunasValidas + Espaco * (ColunasValidas - 1)
                : availableSize.Width,
            alturas.Sum());
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var larguraColuna = LarguraDaColuna(finalSize.Width);
        // Linhas is zero when there are no children; forcing at least one keeps the modulo and
        // division below valid.
        var totalLinhas = Math.Max(1, Linhas);
        var alturas = new double[totalLinhas];

        // O TEF precisa receber a mesma altura nas duas colunas da mesma linha.
        for (var indice = 0; indice < Children.Count; indice++)
        {
            var linha = indice % totalLinhas;
            // Uses the DesiredSize values stored by the last measure pass, so Arrange depends on
            // Measure having run first.
            alturas[linha] = Math.Max(alturas[linha], Children[indice].DesiredSize.Height);
        }

        for (var indice = 0; indice < Children.Count; indice++)
        {
            var coluna = indice / totalLinhas;
            var linha = indice % totalLinhas;
            var y = 0.0;

            // A row starts below the summed heights of all rows above it.
            for (var anterior = 0; anterior < linha; anterior++)
                y += alturas[anterior];

            Children[indice].Arrange(new Rect(
                coluna * (larguraColuna + Espaco),
                y,
                larguraColuna,
                alturas[linha]));
        }

        return finalSize;
    }
}
