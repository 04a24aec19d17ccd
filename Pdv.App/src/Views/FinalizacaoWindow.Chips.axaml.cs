/*
 * Builds, in code rather than markup, the controls for two kinds of row in this window: a titled
 * group of small chips and a description line led by an icon badge. None of them sets a
 * DataContext, so every binding resolves against whatever object the controls inherit from their
 * parent. CriarGrupoChips hands CriarPainelChips to an ItemsControl as its panel factory and
 * CriarChip as its item template, so each element of the bound collection gets its own chip. The
 * methods are static and keep no shared state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class FinalizacaoWindow : Window
{
    private static Control CriarGrupoChips()
    {
        var painel = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 5
        };

        var titulo = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Label"));
        painel.Children.Add(titulo);

        // The template ignores both of its arguments; each chip reads its values through bindings
        // against the ChipInfo item that Avalonia sets as the chip's DataContext.
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CriarPainelChips),
            ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => CriarChip())
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        painel.Children.Add(chips);

        return painel;
    }

    private static Panel? CriarPainelChips()
    {
        // A WrapPanel moves chips onto a new line when the row runs out of width, instead of
        // laying them out in one long row.
        return new WrapPanel();
    }

    /// <summary>
    /// This builds a new tree on every call, because a control can have only one parent; the item
    /// template calls it once per item.
    /// </summary>
    private static Control CriarChip()
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 6, 3)
        };
        chip.Bind(Border.BackgroundProperty, new Binding("ShortCode"));

        var conteudo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        chip.Child = conteudo;

        var tipo = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeight.Bold,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center
        };
        tipo.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
        // The type tag and the value share one foreground binding, so both texts get the same
        // colour within a chip. The tag stands out less only because of its 0.65 opacity.
        tipo.Bind(TextBlock.ForegroundProperty, new Binding("CompactAccent"));
        conteudo.Children.Add(tipo);

        var valor = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        valor.Bind(TextBlock.TextProperty, new Binding("Display"));
        valor.Bind(TextBlock.ForegroundProperty, new Binding("CompactAccent"));
        conteudo.Children.Add(valor);

        return chip;
    }

    private static Control CriarLinhaDescricao()
    {
        var painel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var fundoMarca = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(6)
        };
        // The brush is looked up in the resources reachable from this control once it is attached,
        // and it is updated if that resource changes later.
        fundoMarca.Bind(Border.BackgroundProperty, fundoMarca.GetResourceObservable("PdvRosaSuave"));

        // Stretch.Uniform scales the bound geometry to fit the 12 by 12 box while keeping its
        // proportions, which leaves 5 units on each side inside the 22 by 22 badge.
        var marca = new Path
        {
            StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 12,
            Height = 12
        };
        marca.Bind(Path.DataProperty, new Binding("MarcaGeometry"));
        marca.Bind(Shape.StrokeProperty, marca.GetResourceObservable("PdvMarcaRosa"));
        fundoMarca.Child = marca;
        painel.Children.Add(fundoMarca);

        var descricao = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        descricao.Bind(TextBlock.TextProperty, new Binding("DescricaoLinha1.DescricaoLinha2"));
        painel.Children.Add(descricao);

        return painel;
    }
}
