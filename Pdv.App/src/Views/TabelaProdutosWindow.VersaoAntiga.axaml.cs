/*
 * Builds the product table window's item template and handles its open and key events. Each
 * product item shows either its bound photo or a placeholder with its code and a "SEM FOTO" label.
 * On opening, the window marks itself open, refreshes its classes, focuses the search field and
 * runs a search. The Down key runs a search with true, and Enter runs a search and then adds the
 * first result.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class TabelaProdutosWindow : Window
{
    private void InicializarComponente()
    {
        // Registering the template on the window makes every ProdutoTabelaItem shown inside it use
        // this layout.
        DataTemplates.Add(new FuncDataTemplate<ProdutoTabelaItem>((_, _) =>
        {
            var codigo = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Codigo"),
                FontSize = 13, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center
            };
            // Binding to the resource observable lets the colour follow later changes to that
            // resource instead of being read once.
            codigo.Bind(TextBlock.ForegroundProperty, codigo.GetResourceObservable("MarcaSecundaria"));

            var semFoto = new TextBlock
            {
                Text = "SEM FOTO", FontSize = 6.5, FontWeight = FontWeight.Bold
            };
            semFoto.Bind(TextBlock.ForegroundProperty, semFoto.GetResourceObservable("PdvRotulo"));

            return new Border
            {
                Classes = { "fotoProdutoTabela" },
                Child = new Grid
                {
                    Children =
                    {
                        new Image
                        {
                            // Image and StackPanel share one Grid cell, so PossuiFoto and SemFoto
                            // decide which of the two is visible.
                            [!Image.SourceProperty] = new Binding((nameof(ProdutoTabelaItem.Foto))),
                            Stretch = Stretch.UniformToFill,
                            [!Visual.IsVisibleProperty] = new Binding((nameof(ProdutoTabelaItem.PossuiFoto)))
                        },
                        new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Spacing = 1,
                            [!Visual.IsVisibleProperty] = new Binding((nameof(ProdutoTabelaItem.SemFoto))),
                            Children =
                            {
                                codigo,
                                semFoto
                            }
                        }
                    }
                }
            };
        }));
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        _aberta = true;
        AtualizarClasses();
        CampoBusca.Focus();
        await PesquisarAgoraAsync(false);
    }

    private async void OnChavePreview(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            // Handled is set before the await, because routing of the event finishes as soon as
            // the handler yields.
            e.Handled = true;
            await PesquisarAgoraAsync(true);
            return;
        }
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Nothing changes when the search returns false, the list is empty or Vm is null;
            // otherwise the first product is incremented and selected.
            if (await PesquisarAgoraAsync(false) && Vm?.Produtos.FirstOrDefault() is { } item)
            {
                Vm.Incrementar(item);
                ListaProdutos.SelectedItem = item;
            }
        }
    }
}
