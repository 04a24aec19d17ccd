using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// Modal do responsável, do problema e da solução de um item do orçamento; o que for digitado
/// vai para o objeto daquela linha.
public partial class DetalheItemOsWindow : Window
{
    private bool _permitirFechar;
    private bool _perguntando;
    /// Ligado enquanto o Esc ou o F3 fecha a lista do responsável, para esse fechamento não
    /// levar o foco ao problema.
    private bool _cancelandoLista;

    /// Busca os responsáveis pelo texto digitado.
    public Func<string, Task<IEnumerable<object>>>? BuscarResponsaveis { get; set; }

    /// <summary>
    /// This needs DataContext to be a DetalheItemOsViewModel; PedirAsync sets it.
    /// </summary>
    private DetalheItemOsViewModel Vm => (DetalheItemOsViewModel)DataContext!;

    public DetalheItemOsWindow()
    {
        InitializeComponent();

        // A 300 ms wait groups fast typing into one search.
        CampoResponsavel.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoResponsavel.AsyncPopulator = async (texto, _) =>
        {
            // With no search function the list is simply empty.
            if (BuscarResponsaveis is null) return Array.Empty<object>();
            var escolhido = (CampoResponsavel.SelectedItem as ResponsavelAmigavel)?.Nome;
            // When the text is only the echo of the chosen name, throwing cancels the populate.
            // The choice stays and no new search replaces the list.
            if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoResponsavel.IsDropDownOpen))
                throw new TaskCanceledException();

            // A null text searches with "".
            var sugestoes = await BuscarResponsaveis(texto ?? "");

            // Busca que chega depois do usuário já ter digitado mais — ou do editor ter
            // encostado num nome escolhido — apaga o que ele está vendo.
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoResponsavel.Text, CampoResponsavel.SelectedItem))
                throw new TaskCanceledException();
            return sugestoes;
        };
        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoResponsavel);

        // Escolhido o responsável e fechada a lista, o foco vai para o problema.
        CampoResponsavel.DropDownClosed += (_, _) =>
        {
            if (_cancelandoLista) return;
            // This is posted at Background so it runs after the combo finishes its own handling of
            // the close. The window may have closed or be closing by then, hence the checks.
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsVisible || _permitirFechar || CampoResponsavel.SelectedItem is null) return;
                Focar(CampoProblema);
            }, DispatcherPriority.Background);
        };

        // O Enter avança: do responsável (com a lista fechada) para o problema, do problema para
        // a solução e da solução para o botão de confirmar.
        CampoResponsavel.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // handledEventsToo is needed because the AutoCompleteBox may mark Enter as handled
            // itself. With the list open, Enter is left to pick the item.
            if (e.Key != Key.Enter || CampoResponsavel.IsDropDownOpen) return;
            e.Handled = true;
            Focar(CampoProblema);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        CampoProblema.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Focar(CampoSolucao);
        };
        CampoSolucao.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            BotaoConfirmar.Focus();
        };

        Opened += (_, _) => Focar(CampoResponsavel);
        Closing += (_, e) =>
        {
            // Every close goes through here, including the title-bar button. Without
            // _permitirFechar the close is cancelled and routed to VoltarAsync, so unsaved text is
            // never dropped silently. _perguntando keeps a second close attempt from opening a
            // second prompt.
            if (_permitirFechar) return;
            e.Cancel = true;
            if (!_perguntando) _ = VoltarAsync();
        };

        // Atalhos pelo túnel. Com a lista do responsável aberta, o Esc só a fecha sem escolher;
        // senão, o Esc volta. O F3 fecha a lista, se aberta, e confirma.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            // While the discard question is open, shortcuts are ignored so that Esc or F3 cannot
            // act on this window underneath it.
            if (_perguntando) return;
            if (e.Key == Key.Escape && CampoResponsavel.IsDropDownOpen)
            {
                // The flag is reset in finally, so a later close after a real choice still moves
                // focus even if closing throws.
                _cancelandoLista = true;
                try { EscolhaNoCombo.FecharSemEscolher(CampoResponsavel); }
                finally { _cancelandoLista = false; }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape) { e.Handled = true; await VoltarAsync(); return; }
            if (e.Key == Key.F3)
            {
                e.Handled = true;
                if (CampoResponsavel.IsDropDownOpen)
                {
                    _cancelandoLista = true;
                    try { EscolhaNoCombo.FecharSemEscolher(CampoResponsavel); }
                    finally { _cancelandoLista = false; }
                }
                Confirmar();
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// Abre o modal com o que a linha já tem e devolve o detalhe (ou null se voltar).
    public static async Task<DetalheItemOs?> PedirAsync(Window dono, ItemOrcamentoTela item,
        Func<string, Task<IEnumerable<object>>> buscarResponsaveis,
        bool obrigarResponsavel = false)
        => await DialogoModal.MostrarAsync<DetalheItemOs?>(new DetalheItemOsWindow
        {
            DataContext = new DetalheItemOsViewModel(item) { ObrigarResponsavel = obrigarResponsavel },
            BuscarResponsaveis = buscarResponsaveis
        }, dono);

    private static void Focar(Control campo)
    {
        campo.Focus();
        // Selecting all lets typing replace the existing text.
        if (campo is TextBox texto) texto.SelectAll();
    }

    private void Confirmar()
    {
        var detalhe = Vm.Confirmar();
        // A null result means the view model refused the data and set Erro. Focus goes back to the
        // responsible field.
        if (detalhe is null)
        {
            Focar(CampoResponsavel);
            return;
        }
        // This must be set before Close, or the Closing handler cancels the close and asks again.
        _permitirFechar = true;
        Close(detalhe);
    }

    private async Task VoltarAsync()
    {
        if (Vm.Alterado)
        {
            _perguntando = true;
            try
            {
                if (!await ConfirmacaoWindow.PerguntarAsync(
                        this, "DETALHE DO ITEM",
                        "Sair sem confirmar descarta o que foi digitado neste item. Voce tem certeza?"))
                    return;
            }
            finally { _perguntando = false; }
        }
        // This is set before Close for the same reason as in Confirmar.
        _permitirFechar = true;
        Close(null);
    }

    private void AoConfirmar(object? sender, RoutedEventArgs e) => Confirmar();
    private async void AoVoltar(object? sender, RoutedEventArgs e) => await VoltarAsync();

    /// Sem texto, abre a lista; com texto, limpa o campo.
    private void AoListarResponsaveis(object? sender, RoutedEventArgs e)
    {
        CampoResponsavel.Focus();
        // MinimumPrefixLength is 0, so opening with empty text lists all results of the search for
        // "".
        if (string.IsNullOrEmpty(CampoResponsavel.Text)) CampoResponsavel.IsDropDownOpen = true;
        else CampoResponsavel.Text = "";
    }
}
