/*
 * Code-behind for a window that searches workshop service orders and hands the chosen one to the
 * owning shell. When the window opens, it subscribes to the view model's ItemConsultado event and
 * unsubscribes when it closes. When that event fires, AoReceberItem forwards the item and closes
 * the window. After the search and clear buttons run, focus returns to the client field.
 * Registering a new client opens ClienteWindow, whose saved client is then selected here.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Pdv.App.Configuracao;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Entidades;
using Pdv.Nucleo.Idioma;
using Pdv.Nucleo.Venda;
using Pdv.Perifericos.Teclado;

namespace Pdv.App.Views;

/// <summary>
/// A consulta de ordens de serviço da oficina; a OS escolhida abre na tela da ordem de serviço.
/// </summary>
public partial class ImportarOrdemServicoWindow : Window
{
    /// <summary>
    /// Remembers which view model has AoReceberItem attached, so the handler can be detached on
    /// close or when a different instance replaces it.
    /// </summary>
    private ImportarOrdemServicoViewModel? _viewModelAssinada;

    public ImportarOrdemServicoWindow()
    {
        InitializeComponent();
        PdvTema.AplicarJanela(this);
        PosicionarPopupEntreTeclas();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        AssinarViewModel();
        // Background priority lets higher-priority queued work, such as layout, run before focus
        // and column adjustment.
        Dispatcher.UIThread.Post(() =>
        {
            CampoCliente.Focus();
            AguardarEAjustarColunas(6);
        }, DispatcherPriority.Background);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModelAssinada is not null)
            _viewModelAssinada.ItemConsultado -= AoReceberItem;
        base.OnClosed(e);
    }

    private void AssinarViewModel()
    {
        // Returns early when DataContext is not the expected view model or is the instance already
        // subscribed, so the handler is never attached twice.
        if (DataContext is not ImportarOrdemServicoViewModel vm || ReferenceEquals(vm, _viewModelAssinada)) return;

        if (_viewModelAssinada is not null)
            _viewModelAssinada.ItemConsultado -= AoReceberItem;

        _viewModelAssinada = vm;
        vm.ItemConsultado += AoReceberItem;
    }

    private void AoEntrarGrade(object? remetente, FocusChangedEventArgs e)
    {
        if (DataContext is ImportarOrdemServicoViewModel vm) vm.AcordarGrade();
    }

    private void AoAlterarCampoCliente(string? texto)
    {
        // Only an emptied field clears the client in the view model; any typed text is ignored
        // here.
        if (!string.IsNullOrEmpty(texto)) return;
        if (DataContext is ImportarOrdemServicoViewModel vm) vm.AoLimparCliente();
    }

    private void AoEscolherCliente(Cliente cliente)
    {
        // Selection, text and suggestions are all reset before the client goes to the view model,
        // leaving the field empty for the next search.
        CampoCliente.SelectedItem = null;
        CampoCliente.Text = null;
        CampoCliente.ItemsSource = null;
        CampoCliente.IsDropDownOpen = false;
        if (DataContext is ImportarOrdemServicoViewModel vm) vm.ClienteEscolhido = cliente;
    }

    private void AoCadastrarCliente(object? remetente, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not ImportarOrdemServicoViewModel vm) return;

        var janela = new ClienteWindow { DataContext = vm.NovoClientePara(CampoCliente.Text) };
        // Once the registration window saves, the view model learns of the new client, and it is
        // then selected as if picked from the list.
        janela.AoGravar += cliente =>
        {
            vm.ClienteCadastrado(cliente);
            AoEscolherCliente(cliente);
        };
        // The registration window opens only when this window's top level is a Window.
        var origem = TopLevel.GetTopLevel(this) as Window;
        if (origem is not null) janela.Abrir(origem, Margem.LocalEscura);
    }

    private void AoBuscar(object? remetente, Avalonia.Interactivity.RoutedEventArgs e) => BuscarERetornarFoco();
    private void AoLimpar(object? remetente, Avalonia.Interactivity.RoutedEventArgs e) => LimparERetornarFoco();

    // O mesmo cuidado da venda avulsa: o botão fica com o foco depois do clique, e a próxima tecla então não chega à janela.
    private void BuscarERetornarFoco()
    {
        if (DataContext is ImportarOrdemServicoViewModel vm) vm.Buscar();
        // Input priority defers the focus change until the click has finished, so the button does
        // not keep focus.
        Dispatcher.UIThread.Post(() => CampoCliente.Focus(), DispatcherPriority.Input);
    }

    private void LimparERetornarFoco()
    {
        if (DataContext is ImportarOrdemServicoViewModel vm) vm.LimparFiltros();
        Dispatcher.UIThread.Post(() => CampoCliente.Focus(), DispatcherPriority.Input);
    }

    private void AoListarVeiculos(object? remetente, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not ImportarOrdemServicoViewModel vm) return;
        vm.CarregarVeiculosCadastrados();
        // The dropdown opens after loading, so it shows the refreshed vehicle list.
        CampoVeiculo.IsDropDownOpen = true;
    }

    private void AoReceberItem(ItemVenda item)
    {
        if (Owner is ShellWindow shell) shell.ReceberOrdemServico(item);
        // The window closes whether or not the owner is a ShellWindow; the close is posted so it
        // runs after the current event handling returns.
        Dispatcher.UIThread.Post(Close, DispatcherPriority.Loaded);
    }

    private void AoCarregarColunas(object? remetente, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is ImportarOrdemServicoViewModel vm) PintarColunas(vm);
    }

    private void AoDuploClique(object? remetente, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is ImportarOrdemServicoViewModel vm) vm.EscolherDoDuploClique();
    }

    private void AoIncluirVeiculo(string nome)
    {
        if (DataContext is not ImportarOrdemServicoViewModel vm) return;

        vm.CarregarVeiculosCadastrados();
        // Matches by name ignoring case, so "gol" finds a registered "Gol"; with no match,
        // ConsultaVeiculo keeps its previous value.
        var escolhido = vm.VeiculosCadastrados.FirstOrDefault(v => string.Equals(v.Nome, nome, System.StringComparison.OrdinalIgnoreCase));
        if (escolhido is not null) vm.ConsultaVeiculo = escolhido;
    }
}
