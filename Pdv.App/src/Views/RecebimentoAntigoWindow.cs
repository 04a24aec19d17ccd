/*
 * Builds, in code, the visual tree for one group of chips: a title bound to "Titulo" above the
 * "Items" collection, which is laid out in a wrapping panel. CriarChip supplies the controls for
 * each item. All values come through bindings against the DataContext, so the group must sit under
 * an object exposing Titulo and Items.
 */
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class RecebimentoAntigoWindow
{
    private static Control CriarGrupoChips()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(2, 6, 2, 6),
            Spacing = 5
        };

        var labelTexto = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        labelTexto.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        panel.Children.Add(labelTexto);

        // The template calls CriarChip once per item, so every chip gets its own controls. The
        // WrapPanel moves chips onto a new row when the width runs out.
        var itemsControl = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => CriarChip())
        };
        // Each element of Items becomes the DataContext of its chip, so the chip bindings below
        // resolve against that item rather than the group.
        itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        panel.Children.Add(itemsControl);

        return panel;
    }

    private static Control CriarChip()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 6, 3)
        };
        // The background comes from the item's IconBackground, and both text blocks share its
        // Foreground, so one item's colours stay consistent.
        border.Bind(Border.BackgroundProperty, new Binding("IconBackground"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        border.Child = panel;

        // A small, faded label sits before the larger value, and both are vertically centred in
        // the horizontal row.
        var labelTexto = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeight.Bold,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelTexto.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        labelTexto.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        panel.Children.Add(labelTexto);

        var labelTexto0 = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelTexto0.Bind(TextBlock.TextProperty, new Binding("Valor"));
        labelTexto0.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        panel.Children.Add(labelTexto0);

        return border;
    }
}
