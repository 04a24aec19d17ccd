/*
 * Builds the receipt window and, in code, the controls for a titled group of coloured chips. The
 * constructor loads the markup, hooks the open and key handlers, and gives the client field its
 * async search. CriarGrupoChips makes a title and a wrapping list. Each list item is drawn by
 * CriarChip, which binds its colours and texts to that item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Pdv.App.ViewModels;
using Pdv.Fiscal;
using Pdv.Nucleo;
using Pdv.Perifericos;
using Avalonia.Threading;

namespace Pdv.App.Views;

public partial class RecebimentoWindow : Window
{
    public RecebimentoWindow()
    {
        // Must run first, because it loads the markup that creates CampoCliente, which the last
        // line uses.
        InitializeComponent();
        Opened += AoAbrir;
        KeyDown += AoTeclar;
        // The client box gets its suggestions from BuscarClientesAsync.
        CampoCliente.AsyncPopulator = BuscarClientesAsync;
    }

    private static Control CriarGrupoChips()
    {
        var painel = new StackPanel
        {
            Margin = new Thickness(2, 6, 2, 6),
            Spacing = 5
        };

        var titulo = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        // Bindings here resolve against the group's DataContext, which must expose Titulo and
        // Chips.
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        painel.Children.Add(titulo);

        var chips = new ItemsControl();
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        chips.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        // Both template arguments are ignored. Each chip takes its ChipInfo item as DataContext
        // through the bindings in CriarChip.
        chips.ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => CriarChip());
        painel.Children.Add(chips);

        return painel;
    }

    private static Control CriarChip()
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 6, 3)
        };
        chip.Bind(Border.BackgroundProperty, new Binding("Fundo"));

        var conteudo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        chip.Child = conteudo;

        var rotulo = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeight.Bold,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center
        };
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        // The label and the value share CorTexto, so both texts always match in colour.
        rotulo.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        conteudo.Children.Add(rotulo);

        var valor = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        conteudo.Children.Add(valor);

        return chip;
    }
}
