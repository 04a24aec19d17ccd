/*
 * When shown, the window immediately reports an amount of zero through OnConfirm and closes
 * itself. A static helper builds a rounded "chip": a label and a value side by side, with
 * background, texts and text colour all taken by binding from the data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Markup.Xaml;
using Pdv.App.ViewModels;
using System;


namespace Pdv.App.Views;

public partial class TrocaWindow : Window
{
    public TrocaWindow()
    {
        // Running on Opened rather than in the constructor means a handler assigned to OnConfirm
        // before Show is already in place.
        this.Opened += (_, _) => ComputeAndShow();
    }

    public Action<decimal>? OnConfirm { get; set; }

    private void ComputeAndShow()
    {
        // With no handler set, the window just closes.
        OnConfirm?.Invoke(0);
        Close();
    }

    private static Control CriarChip()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(4, 4, 4, 4),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 6, 3),
        };
        // Binding paths resolve against the chip's inherited DataContext.
        border.Bind(Border.BackgroundProperty, new Binding("Fundo"));

        var painel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        border.Child = painel;

        var rotulo = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeight.Bold,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        rotulo.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        painel.Children.Add(rotulo);

        var valor = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        // Label and value share one text colour.
        valor.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        painel.Children.Add(valor);

        return border;
    }
}
