/*
 * Builds pieces of the favorites window in code. The add handler opens the selected-items dialog
 * and then returns focus to the search box. CriarItemSecao builds one department row whose
 * controls bind to the row's data context, with colors taken from Recurso.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ProdutosFavoritosWindow : Window
{
    private async void OnAdicionarClick(object? sender, RoutedEventArgs e)
    {
        // Returns at once when Vm is null or TemSelecionados is false; otherwise vm holds the
        // non-null view model for the dialog call.
        if (Vm is not { TemSelecionados: true } vm) return;
        await ItensSelecionadosFavoritosWindow.MostrarAsync(this, vm);
        // The focus call is queued on the UI dispatcher rather than made directly, so it runs
        // after the awaited dialog has finished.
        Dispatcher.UIThread.Post(() => CampoBusca.Focus());
    }

    /// <summary>The search box MontarLayout registers in the window's name scope.</summary>
    private TextBox CampoBusca => this.FindControl<TextBox>("CampoBusca")!;

    /// <summary>Cards flow left to right and wrap; their width comes from the cardProduto style.</summary>
    private static Panel CriarPainelProdutos() => new WrapPanel();

    /// <summary>Uma seção da lista de departamentos: a foto ou as iniciais, o nome e quantos produtos tem.</summary>
    private static Control CriarItemSecao()
    {
        var iniciais = new TextBlock
        {
            FontSize = 12, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Iniciais"),
            [!Visual.IsVisibleProperty] = new Binding("SemFoto")
        };
        iniciais.Bind(TextBlock.ForegroundProperty, Recurso("MarcaSecundaria"));
        var foto = new Image
        {
            Stretch = Stretch.UniformToFill,
            [!Image.SourceProperty] = new Binding("Foto"),
            [!Visual.IsVisibleProperty] = new Binding("TemFoto")
        };
        // Photo and initials share one Grid cell, and each has its own visibility binding.
        // ClipToBounds crops the UniformToFill photo, which can overflow the 34×34 frame, to the
        // frame's bounds.
        var moldura = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(8), ClipToBounds = true,
            Child = new Grid { Children = { foto, iniciais } }
        };
        moldura.Bind(Border.BackgroundProperty, Recurso("PdvPainelInterno"));

        var quantidade = new TextBlock { FontSize = 10.5, [!TextBlock.TextProperty] = new Binding("QuantidadeTexto") };
        quantidade.Bind(TextBlock.ForegroundProperty, Recurso("PdvRotulo"));
        var textos = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Spacing = 1,
            Children =
            {
                new TextBlock
                {
                    FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding("Descricao")
                },
                quantidade
            }
        };
        // The texts go in the star column, so the name uses the remaining width and is cut with an
        // ellipsis. The frame keeps its Auto width in column 0.
        Grid.SetColumn(textos, 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, Margin = new Thickness(6, 5),
            Children = { moldura, textos }
        };
    }
}
