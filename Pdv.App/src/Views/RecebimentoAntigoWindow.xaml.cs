/*
 * Code-behind for a window that looks up a client in an autocomplete field and triggers searches,
 * settlement, reprinting and statements through the view model found in DataContext. Button and
 * key handlers do nothing while no such view model is set. Suggestions come from the Buscador
 * delegate, and a lookup is cancelled when it would only echo the chosen item or when its answer
 * arrives too late. On each DataContext change the window moves its PesquisaLimpa handler to the
 * new view model, so clearing a search empties and refocuses the client field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Tela de recebimento de dívidas antigas.
/// </summary>
public partial class RecebimentoAntigoWindow : Window
{
    /// <summary>
    /// Holds the view model that currently has LimparCampoCliente attached, so the handler can be
    /// detached from that same instance after DataContext has already changed.
    /// </summary>
    private RecebimentoAntigoViewModel? _assinado;

    private RecebimentoAntigoViewModel? Vm =>
        DataContext as RecebimentoAntigoViewModel;

    private void LimparCampoCliente()
    {
        CampoCliente.Text = "";
        CampoCliente.Focus();
    }

    public System.Func<string, System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<object>>>? Buscador { get; set; }

    /// <summary>
    /// Only a ClienteAmigavel selection updates the view model; a null selection (after clearing)
    /// or any other item leaves it unchanged.
    /// </summary>
    private void AoEscolherCliente(object? r, SelectionChangedEventArgs e)
    {
        if (Vm is null) return;
        if (CampoCliente.SelectedItem is not ClienteAmigavel amigavel) return;

        Vm.Cliente = amigavel.Cliente;
        Vm.CodCliente = amigavel.Cliente.CodInterno.ToString();
    }

    /// <summary>
    /// async void lets this serve as an event handler; with no view model it awaits a completed
    /// task and returns at once.
    /// </summary>
    private async void AoBuscar(object? r, RoutedEventArgs e)
        => await (Vm?.PedirBuscaAsync() ?? System.Threading.Tasks.Task.CompletedTask);

    private void AoLimparPesquisa(object? r, RoutedEventArgs e)
        => Vm?.LimparPesquisa();

    private void AoMarcarTodos(object? r, RoutedEventArgs e)
        => Vm?.MarcarTodos(true);

    private void AoDesmarcarTodos(object? r, RoutedEventArgs e)
        => Vm?.MarcarTodos(false);

    private async void AoQuitar(object? r, RoutedEventArgs e)
        => await (Vm?.PedirQuitacaoAsync() ?? System.Threading.Tasks.Task.CompletedTask);

    private async void AoReimprimir(object? r, RoutedEventArgs e)
        => await (Vm?.PedirReimpressaoAsync() ?? System.Threading.Tasks.Task.CompletedTask);

    private async void AoExtrato(object? r, RoutedEventArgs e)
        => await (Vm?.PedirExtratoAsync() ?? System.Threading.Tasks.Task.CompletedTask);

    private async void AoExtratoWhatsApp(object? r, RoutedEventArgs e)
        => await (Vm?.PedirExtratoWhatsAppAsync() ?? System.Threading.Tasks.Task.CompletedTask);

    private void AoVoltar(object? r, RoutedEventArgs e)
        => Close();

    /// <summary>
    /// An empty field opens the suggestion list, while a filled one is only cleared, so opening it
    /// then takes a second press.
    /// </summary>
    private void AoListarTodos(object? r, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(CampoCliente.Text))
            CampoCliente.IsDropDownOpen = true;
        else
            CampoCliente.Text = "";
    }

    private void FocarCampoCliente(object r, System.EventArgs e) => CampoCliente.Focus();

    private async System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<object>> BuscarClientesAsync(string texto, System.Threading.CancellationToken ct)
    {
        if (Buscador is null)
            return System.Array.Empty<object>();

        var escolhido = (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome;
        // Throwing TaskCanceledException signals cancellation to the caller instead of handing
        // back a list that would replace the current suggestions.
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoCliente.IsDropDownOpen))
            throw new System.Threading.Tasks.TaskCanceledException();

        // A null text is sent to the delegate as an empty string.
        var itens = await Buscador(texto ?? "");

        // Checked after the await because the field's text or selection may have changed while the
        // delegate ran.
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
            throw new System.Threading.Tasks.TaskCanceledException();

        return itens;
    }

    private void AoTrocarContexto(object r, System.EventArgs e)
    {
        if (_assinado is not null)
            _assinado.PesquisaLimpa -= LimparCampoCliente;
        _assinado = Vm;
        if (_assinado is not null)
            _assinado.PesquisaLimpa += LimparCampoCliente;
    }

    private async void AoTeclar(object? r, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close(); break;

            case Key.Enter:
                // The != true test covers a null view model too, returning without setting Handled
                // so the key keeps propagating.
                if (Vm?.PodeBuscar != true) return;
                await Vm.PedirBuscaAsync();
                break;

            case Key.F3:
                // != false treats a missing view model as busy, so the shortcut is ignored.
                if (Vm?.Ocupado != false) return;
                await Vm.PedirQuitacaoAsync();
                break;

            case Key.F4:
                if (Vm?.PodeLimparPesquisa != true) return;
                Vm.LimparPesquisa();
                break;

            case Key.F9:
                if (Vm?.Ocupado != false) return;
                await Vm.PedirReimpressaoAsync();
                break;

            case Key.F2:
                if (Vm?.Ocupado != false) return;
                await Vm.PedirExtratoAsync();
                break;

            case Key.F5:
                if (Vm?.Ocupado != false) return;
                await Vm.PedirExtratoAsync();
                break;

            case Key.F6:
                if (Vm?.Ocupado != false) return;
                await Vm.PedirExtratoWhatsAppAsync();
                break;

            default:
                return;
        }
        // Reached only by keys that ran an action; every early return leaves the event unhandled.
        e.Handled = true;
    }

    private async void AoTeclarNoCliente(object r, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Set before the repeat check so an auto-repeated Enter is swallowed as well, without
        // starting another search.
        e.Handled = true;
        if (Pdv.App.Teclado.TeclasPresas.EhRepeticao(e)) return;
        if (Vm?.PodeBuscar == true)
            await Vm.PedirBuscaAsync();
    }
}
