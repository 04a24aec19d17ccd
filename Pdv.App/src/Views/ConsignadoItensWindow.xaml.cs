/*
 * Shows a modal grid where the user types how much of each open consigned item to bill, and
 * returns a ResultadoBaixaConsignado built by the view model. PedirAsync loads the view model and
 * opens the window. Each quantity TextBox sends its text through EditarCelula to the view model,
 * which stores the value and hands back the text shown in the cell. Enter, Tab and the arrow keys
 * move focus between the rows' quantity cells, F10 confirms and Escape closes. Column widths
 * switch between two layouts when the window width crosses 1100.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

/// <summary>
/// Grade de faturamento parcial de um consignado: exibe os itens abertos e recebe
/// quanto de cada item vai para a venda. O que sobra do aberto volta para o estoque.
/// Os cabeçalhos e as linhas usam as mesmas colunas, ajustadas à largura da janela.
/// </summary>
public partial class ConsignadoItensWindow : Window
{
    /// <summary>
    /// Holds the boxes currently being edited, so a nested EditarCelula call for the same box
    /// returns at once; finally removes the entry even if the view model throws.
    /// </summary>
    private readonly HashSet<TextBox> _editandoCelulas = [];

    private ConsignadoItensViewModel Vm => (ConsignadoItensViewModel)DataContext!;

    public ConsignadoItensWindow()
    {
        InitializeComponent();

        SizeChanged += (_, e) =>
        {
            // Below 1100 wide the window gets the "estreita" class, which AtualizarColunas reads,
            // so the class is set before the grids are refreshed.
            Classes.Set("estreita", e.NewSize.Width < 1100);
            foreach (var grid in this.GetVisualDescendants().OfType<Grid>()
                         .Where(g => g.Classes.Contains("colunas")))
                AtualizarColunas(grid);
        };

        Opened += (_, _) => FocarPrimeiraCelula();
        // Tunnel routing lets the window see Escape and F10 before the focused TextBox or list
        // handles them.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    Close();
                    break;
                case Key.F10:
                    e.Handled = true;
                    await ConfirmarAsync();
                    break;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Abre a janela modal e devolve a baixa quando o usuário confirma o faturamento.</summary>
    public static async Task<ResultadoBaixaConsignado?> PedirAsync(Window dono, IReadOnlyList<ItemOrcamento> itensAbertos)
    {
        ArgumentNullException.ThrowIfNull(itensAbertos);

        var viewModel = new ConsignadoItensViewModel();
        viewModel.Carregar(itensAbertos);
        return await DialogoModal.MostrarAsync<ResultadoBaixaConsignado>(new ConsignadoItensWindow { DataContext = viewModel }, dono);
    }

    private void AoCarregarColunas(object? s, RoutedEventArgs e)
    {
        if (s is Grid grid) AtualizarColunas(grid);
    }

    private void AtualizarColunas(Grid grid)
    {
        // Both layouts have nine columns so headers and rows line up; the narrow one gives the
        // second column zero width, hiding it.
        grid.ColumnDefinitions = new ColumnDefinitions(Classes.Contains("estreita")
            ? "70,0,*,80,58,64,70,76,84"
            : "80,105,*,90,66,72,80,84,90");
    }

    private void AoVoltar(object? s, RoutedEventArgs e) => Close();

    private async void AoConfirmar(object? s, RoutedEventArgs e) => await ConfirmarAsync();

    private async Task ConfirmarAsync()
    {
        // Commits the cell that still has focus, since its typed text may not have gone through
        // EditarCelula yet and PodeConfirmar would judge the old value.
        var campoAtivo = this.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(t => t.IsKeyboardFocusWithin && t.Classes.Contains("quantidadeFaturar"));
        if (campoAtivo is not null) EditarCelula(campoAtivo);

        if (!Vm.PodeConfirmar)
        {
            Vm.InformarErro("Informe a quantidade a faturar de ao menos um item.");
            return;
        }

        // When part of the open quantity is returned, the user must confirm; declining leaves the
        // window open for more edits.
        if (Vm.TemDevolucao && !await ConfirmacaoWindow.PerguntarAsync(
                this,
                "DEVOLUÇÃO",
                Vm.PerguntaDaDevolucao,
                null))
            return;

        // Closing with the baixa is the only path that hands a result to the dialog; Escape and
        // AoVoltar close without one.
        Close(new ResultadoBaixaConsignado(Vm.Baixa()));
    }

    private void AoEditarFaturar(object? s, RoutedEventArgs e)
    {
        if (s is TextBox campo) EditarCelula(campo);
    }

    private void EditarCelula(TextBox campo)
    {
        if (campo.DataContext is not LinhaBaixaConsignado linha ||
            !_editandoCelulas.Add(campo)) return;
        try
        {
            // Unchanged text skips the view model, so the rewrite below happens only after a real
            // edit.
            if (campo.Text == linha.QtdFaturarTexto) return;
            Vm.DefinirQtdFaturar(linha, campo.Text ?? "");
            // Replaces what was typed with the line's own text, so the cell shows the value the
            // view model kept.
            campo.Text = linha.QtdFaturarTexto;
        }
        finally
        {
            _editandoCelulas.Remove(campo);
        }
    }

    /// <summary>Enter, Tab e seta para baixo avançam; Shift+Tab e seta para cima retornam.</summary>
    private void AoTeclarEdicao(object? s, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Tab or Key.Up or Key.Down) ||
            s is not TextBox campo ||
            campo.DataContext is not LinhaBaixaConsignado linha) return;

        e.Handled = true;
        EditarCelula(campo);

        var indice = Vm.Linhas.IndexOf(linha);
        if (indice < 0 || !IsVisible) return;
        // Because && binds tighter than ||, Shift only matters for Tab. Up or Shift+Tab give -1,
        // everything else +1. Shift+Tab on row 0 gives -1, so focus stays on the same cell with
        // its text selected.
        var destinoIndice = indice + (e.Key == Key.Up || e.Key == Key.Tab && e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            ? -1
            : 1);
        if (destinoIndice < 0 || destinoIndice >= Vm.Linhas.Count)
        {
            FocarCelula(campo);
            return;
        }

        FocarLinha(Vm.Linhas[destinoIndice]);
    }

    private void FocarPrimeiraCelula()
    {
        // Background priority lets layout create the rows' TextBoxes before the first one is
        // looked for.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (Vm.Linhas.Count > 0) FocarLinha(Vm.Linhas[0]);
            },
            DispatcherPriority.Background);
    }

    private void FocarLinha(LinhaBaixaConsignado destino)
    {
        // Selecting and scrolling bring the row into view; the posted search then finds its
        // quantity box by DataContext after layout, and skips the work if the window has closed.
        ListaItens.SelectedItem = destino;
        ListaItens.ScrollIntoView(destino);
        Dispatcher.UIThread.Post(
            () =>
            {
                if (!IsVisible) return;
                var campo = ListaItens.GetVisualDescendants().OfType<TextBox>()
                    .FirstOrDefault(t => ReferenceEquals(t.DataContext, destino) &&
                                         t.Classes.Contains("quantidadeFaturar"));
                if (campo is not null) FocarCelula(campo);
            },
            DispatcherPriority.Background);
    }

    private static void FocarCelula(TextBox campo)
    {
        campo.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        // Selecting the whole text lets typing replace the previous quantity.
        campo.SelectAll();
    }
}
