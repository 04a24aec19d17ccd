/*
 * Builds the window's cell controls in code rather than in XAML. Each factory returns a new
 * control whose properties are bound by name to whatever item becomes its data context, so one
 * factory serves every row. The client cell holds a wrapping list of chips, and CriarChip draws
 * one chip for each ChipInfo item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    /// <summary>
    /// The [!Property] indexer attaches a binding instead of setting a fixed value, so Descricao is
    /// read from each row's own item.
    /// </summary>
    private static Control CriarCelulaDescricao() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Descricao"),
        FontSize = 13,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 3, 0, 3)
    };

    /// <summary>
    /// Same styling as the description cell, bound to OrdemReferencia.
    /// </summary>
    private static Control CriarCelulaReferencia() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("OrdemReferencia"),
        FontSize = 13,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 3, 0, 3)
    };

    private static Control CriarCelulaCliente()
    {
        // Column 0 sizes to the 40-pixel thumbnail, and column 1 takes the remaining width for the
        // text.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 4, 2, 4)
        };

        // When the item's IsVisible is false, the frame drops out of layout and the Auto column
        // shrinks to zero, so the text starts at the left edge.
        grade.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsVisible"),
            Child = new Image
            {
                [!Image.SourceProperty] = new Binding("Thumb"),
                Stretch = Stretch.UniformToFill
            }
        });

        var painel = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 5
        };
        // Without this the panel would default to column 0 and overlap the thumbnail.
        Grid.SetColumn(painel, 1);
        painel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ClienteExibicao"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // Chips flow across and wrap onto new lines, and each chip's bindings resolve against its
        // own ChipInfo item.
        painel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Chips"),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => CriarChip())
        });
        grade.Children.Add(painel);

        return grade;
    }

    /// <summary>
    /// Both text blocks share the item's Foreground, while the abbreviation is smaller and faded to
    /// 0.65 opacity.
    /// </summary>
    private static Control CriarChip()
    {
        var conteudo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        conteudo.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Abbrev"),
            FontSize = 8.5,
            FontWeight = FontWeight.Bold,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = new Binding("Foreground")
        });
        conteudo.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Text"),
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = new Binding("Foreground")
        });

        // Right and bottom margins space the chips apart inside the WrapPanel.
        return new Border
        {
            [!Border.BackgroundProperty] = new Binding("Background"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 6, 3),
            Child = conteudo
        };
    }
}
