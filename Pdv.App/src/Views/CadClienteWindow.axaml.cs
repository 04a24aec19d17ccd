using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Cadastro de cliente.
///
/// Teclas do PDV: Enter em qualquer campo - confirma; Esc - sai sem salvar.
/// No CEP o Enter busca o endereco.
/// </summary>
public partial class CadClienteWindow : Window
{
    private CadClienteViewModel? Vm => DataContext as CadClienteViewModel;

    public CadClienteWindow()
    {
        InitializeComponent();
        CampoCidade.AsyncPopulator = BuscarCidadesAsync;
        // Focus is set on Opened because controls cannot take focus before the window is shown.
        Opened += AoAbrir;
    }

    /// <summary>
    /// Busca das cidades, recebida de fora. Devolve os candidatos.
    /// </summary>
    public Func<string, Task<IEnumerable<object>>>? BuscadorCidades { get; set; }

    /// <summary>Ao abrir, o cursor vai para o nome.</summary>
    private void AoAbrir(object? a, EventArgs b) => CampoNome.Focus();

    /// <summary>
    /// Busca as cidades para o suspenso. Se o texto ou a escolha mudaram enquanto a
    /// busca corria, a tarefa e cancelada e a lista nao e atualizada.
    /// </summary>
    private async Task<IEnumerable<object>> BuscarCidadesAsync(
        string texto, System.Threading.CancellationToken token)
    {
        // No search source or blank text yields an empty list instead of calling the search.
        if (BuscadorCidades is null || string.IsNullOrWhiteSpace(texto))
        {
            return Array.Empty<object>();
        }
        // Voltar o cursor para o campo Cidade NAO refaz a busca: o texto continua o
        // mesmo que o da cidade ja escolhida. Com o suspenso fechado nada muda; aberto,
        // a lista traz so a escolha atual. Sem este atalho, re-pesquisa o mesmo texto
        // e troca o item destacado.
        if (CampoCidade.SelectedItem is CidadeAmigavel atual && texto == atual.ToString())
        {
            if (!CampoCidade.IsDropDownOpen)
            {
                // Cancelling instead of returning an empty list leaves the current items alone
                // while the dropdown is closed.
                throw new TaskCanceledException();
            }
            return new object[] { atual };
        }
        IEnumerable<object> resultado = await BuscadorCidades(texto);
        // The search runs asynchronously; if the typed text or the chosen item changed meanwhile,
        // the results are stale and throwing cancellation keeps the dropdown list unchanged.
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCidade.Text, CampoCidade.SelectedItem))
        {
            throw new TaskCanceledException();
        }
        return resultado;
    }

    /// <summary>
    /// Foca o campo numero do endereco.
    /// </summary>
    public void FocarNumero() => CampoNumero.Focus();

    /// <summary>Enter no CEP busca o endereco.</summary>
    private async void AoTeclarNoCep(object? r, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm is null)
        {
            return;
        }
        // Handled before the await so the Enter does not also reach the window-level handler and
        // trigger a save.
        e.Handled = true;
        await Vm.PedirBuscaCepAsync();
    }

    private async void AoBuscarCep(object? r, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            await Vm.PedirBuscaCepAsync();
        }
    }

    private async void AoConfirmar(object? r, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            await Vm.PedirConfirmacaoAsync();
        }
    }

    private void AoVoltar(object? r, RoutedEventArgs e) => Close();

    /// <summary>
    /// Enter num seletor fechado ou numa opcao (RadioButton) tambem confirma o cadastro;
    /// com o suspenso aberto, o Enter fica para a escolha na lista.
    /// </summary>
    private async void AoTeclarEnterNoSeletor(object? r, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Enter on an open ComboBox is left unhandled so it picks the highlighted item; only a
        // closed ComboBox or a RadioButton confirms.
        bool confirma = e.Source is ComboBox combo
            ? !combo.IsDropDownOpen
            : e.Source is RadioButton;
        if (!confirma)
        {
            return;
        }
        e.Handled = true;
        // The event is marked handled before these checks, so a held-down Enter or a press while
        // busy is swallowed rather than passed on.
        if (Vm is null || Vm.Ocupado || TeclasPresas.EhRepeticao(e))
        {
            return;
        }
        await Vm.PedirConfirmacaoAsync();
    }

    /// <summary>Enter em qualquer campo confirma o cadastro; Esc fecha sem salvar.</summary>
    private async void AoTeclarNosCampos(object? r, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        // While the view model is busy the Enter is not handled, so a second confirmation cannot
        // start over one still running.
        if (e.Key != Key.Enter || Vm is null || Vm.Ocupado)
        {
            return;
        }
        e.Handled = true;
        await Vm.PedirConfirmacaoAsync();
    }
}
