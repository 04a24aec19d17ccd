/*
 * Handles the keyboard shortcuts and the product-entry flow of a window over its view model, and
 * builds the templates that draw product suggestions and their chips. Every shortcut is ignored
 * while Vm reports Ocupado. F2 and F3 start the import and confirm actions, Escape clears state in
 * layers before closing, and Delete removes the selected item. Product entry runs through the
 * PediuPrepararProduto and PediuPrepararCodigo delegates under the _processandoEntrada flag, so
 * only one preparation runs at a time. Errors from the delegates go to Vm.InformarErro instead of
 * propagating.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;
using TextBox = Avalonia.Controls.TextBox;

namespace Pdv.App.Views;

public partial class TrocaWindow : Window
{
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        // A null Vm does not block keys here; only a Vm that reports busy does.
        if (Vm?.Ocupado == true) return;

        switch (e.Key)
        {
            case Key.F2:
                e.Handled = true;
                await InvocarAsync(PediuImportarVenda);
                break;

            case Key.Escape:
                // Escape acts on one layer per press. It first clears a client filter typed in the
                // focused client box, then any pending entry, and only after that asks to close.
                // For example, with "Ana" typed in CampoCliente, the first press clears it, a
                // second press clears the entry, and a third press closes.
                if (CampoCliente.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoCliente.Text))
                {
                    CampoCliente.SelectedItem = null;
                    CampoCliente.Text = "";
                    if (Vm is not null) Vm.Cliente = null;
                    e.Handled = true;
                    break;
                }

                if (TemEntradaVisualPendente)
                {
                    LimparEntradaVisual();
                    FocarCodigoEntrada();
                    e.Handled = true;
                    break;
                }

                e.Handled = true;
                await SolicitarFechamentoAsync();
                break;

            case Key.Delete:
                // Delete is taken only when focus is inside the item list and the key did not come
                // from a TextBox, so deleting characters while editing text still works.
                if (e.Source is not TextBox && ListaItens.IsKeyboardFocusWithin)
                {
                    var itemAlvo = Vm?.ItemSelecionado;
                    // The removal also waits for ValidarEdicaoPendente, so a pending edit that
                    // fails validation keeps the item.
                    if (itemAlvo is not null && ValidarEdicaoPendente())
                        Vm!.Remover(itemAlvo);

                    // The key is marked handled even when nothing was removed.
                    e.Handled = true;
                }
                break;

            case Key.F3:
                e.Handled = true;
                await ConfirmarAsync();
                break;
        }
    }

    private async Task InvocarAsync(Func<Task>? acao)
    {
        // A null delegate means no handler is attached, so the call does nothing.
        if (acao is null || Vm?.Ocupado == true) return;

        try { await acao(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Vm?.InformarErro(ex.Message); }
    }

    private async Task ProcessarEntradaPicadaAsync(ProdutoAmigavel produto)
    {
        // This reentrancy guard drops a second pick that arrives while a preparation is still
        // awaiting.
        if (_processandoEntrada || Vm?.Ocupado == true || PediuPrepararProduto is null) return;

        _processandoEntrada = true;
        // This is cleared first so that a failed preparation leaves no stale product code.
        _produtoEntradaPreparado = null;

        try
        {
            if (await PediuPrepararProduto(produto))
            {
                _produtoEntradaPreparado = Vm?.ProdutoEntrada?.Produto.CodPlu;
                FocarESelecionar(CampoQuantidadeEntrada);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Vm?.InformarErro(ex.Message);
            CampoProdutoEntrada.Focus();
        }
        finally
        {
            _processandoEntrada = false;
        }
    }

    private async Task<bool> ProcessarEntradaCodigoAsync(bool incluirAutomaticamente)
    {
        if (_processandoEntrada || Vm?.Ocupado == true || PediuPrepararCodigo is null) return false;

        // The text box wins over Vm.CodigoEntrada, and the value is trimmed, so " 789 " becomes
        // "789" and an all-space entry counts as empty.
        var codigo = (CampoCodigoEntrada.Text ?? Vm?.CodigoEntrada ?? "").Trim();
        if (codigo.Length == 0)
        {
            // With no code typed, focus moves to the product search field instead.
            CampoProdutoEntrada.Focus();
            return false;
        }

        _processandoEntrada = true;
        _produtoEntradaPreparado = null;

        try
        {
            if (!await PediuPrepararCodigo(codigo))
            {
                FocarCodigoEntrada();
                return false;
            }

            _produtoEntradaPreparado = Vm?.ProdutoEntrada?.Produto.CodPlu;
            // Inclusion runs while the guard is still set, so _processandoEntrada stays true until
            // it finishes, and its result is returned.
            if (incluirAutomaticamente)
                return await IncluirEntradaInternoAsync();

            FocarESelecionar(CampoQuantidadeEntrada);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Vm?.InformarErro(ex.Message);
            FocarCodigoEntrada();
            return false;
        }
        finally
        {
            // The guard is reset on every path, including the early false returns.
            _processandoEntrada = false;
        }
    }

    /// <summary>
    /// Builds the template for one suggestion: a 40×40 thumbnail in the Auto column and the
    /// description above wrapped chips in the star column. Each binding resolves against the
    /// suggestion's DataContext.
    /// </summary>
    private static Control CriarSugestaoProduto()
    {
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 4, 2, 4)
        };

        var moldura = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0)
        };
        // Hiding the frame when TemImagem is false collapses the Auto column, so the text starts
        // at the left edge.
        moldura.Bind(Visual.IsVisibleProperty, new Binding("TemImagem"));

        var imagem = new Image { Stretch = Stretch.UniformToFill };
        imagem.Bind(Image.SourceProperty, new Binding("Imagem"));
        moldura.Child = imagem;
        grade.Children.Add(moldura);

        var painel = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 5
        };
        Grid.SetColumn(painel, 1);

        var descricao = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        painel.Children.Add(descricao);

        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => CriarChip())
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        painel.Children.Add(chips);

        grade.Children.Add(painel);
        return grade;
    }

    /// <summary>Um chip do produto: o rótulo esmaecido e o texto, nas cores do ChipInfo.</summary>
    private static Control CriarChip()
    {
        var painel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        painel.Children.Add(new TextBlock
        {
            FontSize = 8.5, FontWeight = FontWeight.Bold, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding(nameof(ChipInfo.Rotulo)),
            [!TextBlock.ForegroundProperty] = new Binding(nameof(ChipInfo.Frente))
        });
        painel.Children.Add(new TextBlock
        {
            FontSize = 10.5, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding(nameof(ChipInfo.Texto)),
            [!TextBlock.ForegroundProperty] = new Binding(nameof(ChipInfo.Frente))
        });
        // The right and bottom margins space the chips from each other within the wrap panel.
        return new Border
        {
            CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 6, 3),
            [!Border.BackgroundProperty] = new Binding(nameof(ChipInfo.Fundo)),
            Child = painel
        };
    }
}
