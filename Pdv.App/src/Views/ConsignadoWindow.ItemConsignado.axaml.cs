/*
 * Builds the row shown for each consigned item: a 40-pixel rounded photo beside a title and a
 * wrapping strip of label/value chips. CriarItemConsignado lays out the row and uses CriarChip as
 * the template for each entry in Chips. Both methods are static, build fresh controls on every
 * call and keep no state, and all displayed values come from bindings resolved against the hosting
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ConsignadoWindow : Window
{
    /// <summary>
    /// The bound object must expose Foto, TemFoto, Titulo and Chips.
    /// </summary>
    private static Control CriarItemConsignado()
    {
        var foto = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        foto.Bind(Image.SourceProperty, new Binding("Foto"));

        var moldura = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0),
            Child = foto
        };
        // When TemFoto is false the frame is hidden, so the Auto column collapses to zero width
        // and the details fill the row with no empty gap.
        moldura.Bind(Visual.IsVisibleProperty, new Binding("TemFoto"));

        var titulo = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));

        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => CriarChip())
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));

        var detalhes = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 5
        };
        // moldura stays in column 0 by default, so only detalhes needs a column set.
        Grid.SetColumn(detalhes, 1);
        detalhes.Children.Add(titulo);
        detalhes.Children.Add(chips);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 4, 2, 4)
        };
        grid.Children.Add(moldura);
        grid.Children.Add(detalhes);
        return grid;
    }

    private static Control CriarChip()
    {
        var rotulo = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeight.Bold,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center
        };
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        // The label and the value share Cor, while Fundo colours the chip behind them.
        rotulo.Bind(TextBlock.ForegroundProperty, new Binding("Cor"));

        var valor = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.Bind(TextBlock.ForegroundProperty, new Binding("Cor"));

        var conteudo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        conteudo.Children.Add(rotulo);
        conteudo.Children.Add(valor);

        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 6, 3),
            Child = conteudo
        };
        chip.Bind(Border.BackgroundProperty, new Binding("Fundo"));
        return chip;
    }
}
