/*
 * Code-behind for a window that reprints old receipts. It hooks a client autocomplete box to a
 * search function supplied from outside, and it passes button clicks and the Escape, Enter, F4 and
 * F5 keys to the view model's search, clear and reprint actions. The autocomplete populator throws
 * TaskCanceledException instead of returning results when a query only echoes the chosen client or
 * when its results arrive late.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class RecebimentoAntigoReimpressaoWindow : Window
{
    private RecebimentoAntigoReimpressaoViewModel? Vm => DataContext as RecebimentoAntigoReimpressaoViewModel;

    /// <summary>
    /// Search function set by the caller. While it is null, the populator returns an empty list.
    /// </summary>
    public Func<string, Task<IEnumerable<object>?>>? Buscador { get; set; }

    public RecebimentoAntigoReimpressaoWindow()
    {
        InitializeComponent();
        Opened += OnAbrirWindow;
        KeyDown += AoInserirKeyDown;
        CampoCliente.AsyncPopulator = OnAoInserirRetornaLista;
    }
    
    private async Task<IEnumerable<object>> OnAoInserirRetornaLista(string texto, System.Threading.CancellationToken ct)
    {
        if (Buscador is null)
            return Array.Empty<object>();

        var selecionado = CampoCliente.SelectedItem as Pdv.App.ViewModels.ClienteAmigavel;
        // Before searching, this check gets the typed text, the selected client's name and whether
        // the dropdown is open. A true result cancels this population.
        if (EscolhaNoCombo.EcoDaEscolha(
                texto,
                selecionado?.Nome,
                CampoCliente.IsDropDownOpen))
        {
            throw new System.Threading.Tasks.TaskCanceledException();
        }

        // Null text is searched as an empty string.
        var resultados = await Buscador(texto ?? "");

        // The text or selection may have changed during the await, so the current values are
        // checked again before the results are used.
        if (EscolhaNoCombo.BuscaChegouDepois(
                texto,
                CampoCliente.Text,
                CampoCliente.SelectedItem))
        {
            throw new System.Threading.Tasks.TaskCanceledException();
        }

        return resultados!;
    }

    private void AoEscolherCliente(object? _, SelectionChangedEventArgs e)
    {
        // Selections that are not a ClienteAmigavel, such as a cleared null selection, leave the
        // client unchanged.
        if (Vm is null || CampoCliente.SelectedItem is not ClienteAmigavel escolhido) return;
        Vm.Cliente = escolhido.Cliente;
    }
    private async void AoBuscar(object? _, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.PedirBuscaAsync();
    }
    private void AoLimparPesquisa(object? _, RoutedEventArgs e)
    {
        LimparPesquisa();
    }

    private void LimparPesquisa()
    {
        Vm?.LimparPesquisa();
        CampoCliente.Text = string.Empty;
        CampoCliente.Focus();
    }

    private async void AoReimprimir(object? _, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.PedirReimpressaoAsync();
    }

    private void AoVoltar(object? _, RoutedEventArgs e) => Close();

    private async void AoInserirKeyDown(object? _, Avalonia.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Avalonia.Input.Key.Escape:
                Close();
                break;
            case Avalonia.Input.Key.Enter:
                // If the view model is missing or busy, this returns before e.Handled is set, so
                // the key is left unhandled.
                if (Vm is not { Ocupado: false }) return;
                await Vm.PedirBuscaAsync();
                break;
            case Avalonia.Input.Key.F4:
                LimparPesquisa();
                break;
            case Avalonia.Input.Key.F5:
                if (Vm is not { Ocupado: false }) return;
                await Vm.PedirReimpressaoAsync();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void AoListarTodos(object? s, RoutedEventArgs e)
    {
        // If the field has text, it is cleared instead, so a second press opens the full list.
        if (string.IsNullOrEmpty(CampoCliente.Text)) CampoCliente.IsDropDownOpen = true;
        else CampoCliente.Text = string.Empty;
    }

    private void OnAbrirWindow(object? s, System.EventArgs e)
    {
        CampoCliente.Focus();
    }
}
