/*
 * Code-behind for a window that lists cash-register sales, filtered by a search box and two date
 * fields that each have a flyout calendar, with paging and every per-row action handed to the view
 * model or to delegates the host assigns. Row actions can start from a per-row context menu, from
 * Enter or F10, or from a double tap, and each of them ends in ExecutarAcaoAsync. That method
 * checks again that the sale is still selected and listed, and it blocks reentry through
 * _executandoAcaoDaLinha. A width under 1200 sets the "estreita" class, which decides whether the
 * wide or the narrow fields get focus. Closing can be vetoed by FechamentoPermitido, and the view
 * model is disposed once the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using System.ComponentModel;
using System.Globalization;

namespace Pdv.App.Views;

public partial class VendasCaixaWindow : Window
{
    /// <summary>
    /// Fixed culture, so dates are written and parsed as dd/MM/yyyy whatever the machine's culture
    /// is.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// The menu currently tied to a row. It is set to null before closing when an action is chosen,
    /// which lets its Closed handler tell an action apart from a dismissal.
    /// </summary>
    private ContextMenu? _menuAcoes;
    /// <summary>
    /// Reentrancy guard that is true while a row action awaits its delegate; new menus and actions
    /// are ignored until it clears.
    /// </summary>
    private bool _executandoAcaoDaLinha;
    /// <summary>
    /// True while PrepararCalendario sets the calendar from code, so AplicarData ignores the
    /// SelectedDatesChanged this raises.
    /// </summary>
    private bool _preparandoCalendario;
    /// <summary>
    /// Makes AoAbrir do its setup once, even if it is raised again.
    /// </summary>
    private bool _aberta;

    /// <summary>
    /// Host-assigned callbacks; a null one makes its action do nothing.
    /// </summary>
    public Func<Task>? ReenvioSolicitado { get; set; }
    public Func<bool>? FechamentoPermitido { get; set; }
    public Func<VendaCaixaItemViewModel, Task>? VisualizacaoSolicitada { get; set; }
    public Func<VendaCaixaItemViewModel, Task>? ReimpressaoSolicitada { get; set; }
    public Func<VendaCaixaItemViewModel, Task>? CancelamentoSolicitado { get; set; }
    /// <summary>
    /// A true result means the duplication went ahead, and ExecutarAcaoAsync then closes the
    /// window.
    /// </summary>
    public Func<VendaCaixaItemViewModel, Task<bool>>? DuplicacaoSolicitada { get; set; }
    public Func<VendaCaixaItemViewModel, Task>? CompartilhamentoSolicitado { get; set; }
    public Func<VendaCaixaItemViewModel, Task>? ValeTrocaSolicitado { get; set; }

    private VendasCaixaViewModel? Vm => DataContext as VendasCaixaViewModel;

    public VendasCaixaWindow()
    {
        InitializeComponent();
        // The focused row (ListBoxItem) handles Enter itself, so the window's KeyDown never sees it;
        // the list takes it on the tunnel pass, before the row does.
        ListaVendas.AddHandler(KeyDownEvent, AoTeclarNaLista, RoutingStrategies.Tunnel);
        ConfigurarCalendario(BotaoCalendarioInicial, CalendarioInicial, CampoDataInicial);
        ConfigurarCalendario(BotaoCalendarioFinal, CalendarioFinal, CampoDataFinal);
    }
    /// <summary>
    /// While either date flyout is open, AoTeclar reacts only to Escape, which closes them.
    /// </summary>
    private bool AlgumCalendarioAberto => BotaoCalendarioInicial.Flyout?.IsOpen == true ||
                                          BotaoCalendarioFinal.Flyout?.IsOpen == true;

    /// <summary>
    /// Layout class and focus are set before awaiting InicializarAsync, so they take effect without
    /// waiting for the load.
    /// </summary>
    private async void AoAbrir(object? remetente, EventArgs e)
    {
        if (_aberta)
            return;
        _aberta = true;
        AtualizarResponsividade(Bounds.Width);
        FocarBusca();
        if (Vm is not null)
            await Vm.InicializarAsync();
    }

    private void AtualizarResponsividade(double largura)
    {
        // A width of 0 keeps the wide layout. For example, 1000 gives narrow and 1200 gives wide.
        Classes.Set("estreita", largura > 0 && largura < 1200);
    }

    private void FocarBusca()
    {
        // Picks the search field that belongs to the current layout class.
        var campoAtivo = Classes.Contains("estreita") ? CampoBuscaEstreito : CampoBusca;
        campoAtivo.Focus();
        campoAtivo.SelectAll();
    }

    private void ConfigurarCalendario(Button botao, Avalonia.Controls.Calendar calendario, TextBox campo)
    {
        // Days after today cannot be picked, in line with TentarLerData, which rejects future
        // dates.
        calendario.DisplayDateEnd = DateTime.Today;
        // A selection change, such as one made with the arrow keys, only writes the text and
        // leaves the flyout open.
        calendario.SelectedDatesChanged += (_, _) => AplicarData(calendario, campo, false);

        // handledEventsToo lets this see releases on day buttons even when the calendar has
        // already handled them; a click on a day writes the date and closes.
        calendario.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, e) =>
            {
                if (e.Source is CalendarDayButton)
                    AplicarData(calendario, campo, true);
            },
            RoutingStrategies.Bubble,
            handledEventsToo: true);

        calendario.AddHandler(
            InputElement.KeyUpEvent,
            (_, e) =>
            {
                // Enter confirms the highlighted date and closes, and the key is marked handled so
                // it does not also run the window's search.
                if (e.Key != Key.Enter)
                    return;
                AplicarData(calendario, campo, true);
                e.Handled = true;
            },
            RoutingStrategies.Bubble,
            handledEventsToo: true);

        // Each time the flyout opens, the calendar is synced to what the field holds.
        if (botao.Flyout is { } flyout)
            flyout.Opened += (_, _) => PrepararCalendario(calendario, campo);
    }

    private void PrepararCalendario(Avalonia.Controls.Calendar calendario, TextBox campo)
    {
        // Empty, unreadable or future text falls back to today.
        if (!TentarLerData(campo.Text, out var data))
            data = DateTime.Today;
        // Both assignments run under the flag, and the finally block clears it even if one of them
        // throws.
        _preparandoCalendario = true;
        try
        {
            calendario.DisplayDate = data.Date;
            calendario.SelectedDate = data.Date;
        }
        finally
        {
            _preparandoCalendario = false;
        }
    }

    private void AplicarData(Avalonia.Controls.Calendar calendario, TextBox campo, bool fechar)
    {
        // Nothing happens while the calendar is being prepared or when no date is selected.
        if (_preparandoCalendario || calendario.SelectedDate is not { } data)
            return;
        // For example, day 5 of month 3 gives "05/03/" followed by the four-digit year.
        campo.Text = data.ToString("dd/MM/yyyy", PtBr);
        if (!fechar)
            return;
        // Both layouts use the flyouts of the wide buttons (the narrow buttons only anchor them),
        // so they are hidden through those.
        var flyout = calendario == CalendarioInicial
            ? BotaoCalendarioInicial.Flyout
            : BotaoCalendarioFinal.Flyout;
        flyout?.Hide();
        // In the narrow layout, focus goes to the narrow field that matches this calendar, and the
        // caret is placed at the end of its text.
        var campoAtivo = Classes.Contains("estreita")
            ? (calendario == CalendarioInicial ? CampoDataInicialEstreito : CampoDataFinalEstreito)
            : campo;
        campoAtivo.Focus();
        campoAtivo.CaretIndex = campoAtivo.Text?.Length ?? 0;
    }

    private void AoAbrirCalendarioInicialEstreito(object? remetente, RoutedEventArgs e)
    {
        // Shows the wide button's flyout and calendar anchored at the narrow button.
        BotaoCalendarioInicial.Flyout?.ShowAt(BotaoCalendarioInicialEstreito);
    }

    private void AoAbrirCalendarioFinalEstreito(object? remetente, RoutedEventArgs e)
    {
        BotaoCalendarioFinal.Flyout?.ShowAt(BotaoCalendarioFinalEstreito);
    }

    private static bool TentarLerData(string? texto, out DateTime data)
    {
        // Input is trimmed and accepts both padded and unpadded day and month, as in "05/03/yyyy"
        // or "5/3/yyyy". Null counts as empty and fails, and a date after today returns false even
        // when it parses.
        return DateTime.TryParseExact(
            (texto ?? "").Trim(),
            ["dd/MM/yyyy", "d/M/yyyy"],
            PtBr,
            DateTimeStyles.None,
            out data) && data.Date <= DateTime.Today;
    }

    /// <summary>
    /// The order of checks matters: an open menu comes first, then an open calendar, and only then
    /// the normal shortcuts.
    /// </summary>
    private async void AoTeclar(object? remetente, KeyEventArgs e)
    {
        // While the menu is open, only Escape and F10 act here; other keys return unhandled and
        // are left to the menu.
        if (_menuAcoes?.IsOpen == true)
        {
            if (e.Key == Key.Escape)
            {
                _menuAcoes.Close();
                e.Handled = true;
            }
            else if (e.Key == Key.F10)
            {
                // The menu is let go before it closes, so the selection survives for the cancel
                // that follows.
                FecharMenuParaAcao();
                e.Handled = true;
                await CancelarSelecionadaAsync();
            }
            return;
        }

        if (AlgumCalendarioAberto)
        {
            if (e.Key == Key.Escape)
            {
                BotaoCalendarioInicial.Flyout?.Hide();
                BotaoCalendarioFinal.Flyout?.Hide();
                e.Handled = true;
            }
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Close();
                break;
            case Key.F10:
                e.Handled = true;
                await CancelarSelecionadaAsync();
                break;
            case Key.Enter:
                // Enter in any text box, search or date, runs the search.
                if (e.Source is TextBox)
                {
                    e.Handled = true;
                    if (Vm is not null)
                        await Vm.PesquisarAsync();
                }
                else if (!OrigemEmBotaoOuMenu(e.Source)
                         && ListaVendas.SelectedItem is VendaCaixaItemViewModel)
                {
                    e.Handled = true;
                    await VisualizarSelecionadaAsync();
                }
                break;
        }
    }

    /// <summary>
    /// Tunnel handler for the list, with the same conditions as the Enter branch of AoTeclar. It
    /// steps aside while the menu is open.
    /// </summary>
    private async void AoTeclarNaLista(object? remetente, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _menuAcoes?.IsOpen == true || OrigemEmBotaoOuMenu(e.Source)
            || ListaVendas.SelectedItem is not VendaCaixaItemViewModel)
            return;
        e.Handled = true;
        await VisualizarSelecionadaAsync();
    }

    /// <summary>
    /// Closes the action menu for an action chosen on its row. The menu is let go first, so its
    /// Closed handler keeps the row selected for ExecutarAcaoAsync.
    /// </summary>
    private void FecharMenuParaAcao()
    {
        // Clearing the field first makes the ReferenceEquals check in Closed false, so the
        // selection is not cleared.
        var menu = _menuAcoes;
        _menuAcoes = null;
        menu?.Close();
    }

    private async void AoBuscar(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not null)
            await Vm.PesquisarAsync();
    }

    private async void AoAnterior(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not null)
            await Vm.AnteriorAsync();
    }

    private async void AoProximo(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not null)
            await Vm.ProximaAsync();
    }

    private async void AoReenviar(object? remetente, RoutedEventArgs e)
    {
        // Both the view model's flag and a delegate are required.
        if (Vm?.PodeReenviar != true || ReenvioSolicitado is null)
            return;
        await ReenvioSolicitado();
    }

    private async void AoDuploClique(object? remetente, TappedEventArgs e)
    {
        // Taps on the row's action button or on a menu item do not open the view.
        if (OrigemEmBotaoOuMenu(e.Source))
            return;
        await VisualizarSelecionadaAsync();
    }

    private async Task VisualizarSelecionadaAsync()
    {
        if (Vm?.VendaSelecionada is { } venda)
            await ExecutarAcaoAsync(venda, AcaoVenda.Visualizar);
    }

    private async Task CancelarSelecionadaAsync()
    {
        if (Vm?.VendaSelecionada is { } venda)
            await ExecutarAcaoAsync(venda, AcaoVenda.Cancelar);
    }

    private void AoFechar(object? remetente, RoutedEventArgs e)
    {
        Close();
    }

    private void AoMudarTamanho(object? remetente, SizeChangedEventArgs e)
    {
        AtualizarResponsividade(e.NewSize.Width);
    }

    private void AoAbrirAcoes(object? remetente, RoutedEventArgs e)
    {
        // Marked handled at once, whether or not a menu opens.
        e.Handled = true;
        // Skipped while an action runs, when the sender is not a button bound to a sale, when the
        // view model forbids actions, or when the sale has left the list.
        if (_executandoAcaoDaLinha
            || remetente is not Button botao
            || botao.DataContext is not VendaCaixaItemViewModel venda
            || Vm is not { PodeAbrirAcoes: true } vm
            || !vm.Vendas.Contains(venda))
            return;

        // Closing the previous menu runs its Closed handler, which may clear the selection, so the
        // new sale is selected only after that.
        _menuAcoes?.Close();
        vm.VendaSelecionada = venda;
        var menu = new ContextMenu
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            CornerRadius = new CornerRadius(8)
        };
        // Bound to resource observables, so the brushes follow theme changes.
        menu.Bind(BackgroundProperty, this.GetResourceObservable("PdvPainel"), BindingPriority.LocalValue);
        menu.Bind(BorderBrushProperty, this.GetResourceObservable("PdvBorda"), BindingPriority.LocalValue);
        _menuAcoes = menu;

        void Adicionar(string rotulo, string icone, AcaoVenda acao, string propriedade)
        {
            var item = new MenuItem { Header = rotulo };
            // The icon is looked up in the window's resources for the current theme variant; if
            // none is found, the item has no icon.
            var graficoResource = Resources.TryGetResource(
                icone,
                ActualThemeVariant,
                out var conteudo);
            if (graficoResource && conteudo is not null)
            {
                item.Icon = new ContentControl
                {
                    Width = 20,
                    Height = 20,
                    ContentTemplate = new FuncDataTemplate<object?>(
                        (_, _) => new ContentControl { Content = conteudo,Tag = icone},
                        supportsRecycling: true)
                };
            }
            // IsEnabled tracks the view-model property whose name is passed in.
            item.Bind(IsEnabledProperty, new Binding(propriedade) { Source = vm });
            // Runs the action on pointer release. The item is deselected and the menu let go
            // before ExecutarAcaoAsync is awaited.
            item.PointerReleased += async (_, e) =>
            {
                e.Handled = true;
                item.IsSelected = false;
                FecharMenuParaAcao();
                await ExecutarAcaoAsync(venda, acao);
            };
            menu.Items.Add(item);
        }

        Adicionar("VISUALIZAR", "IcoVisualizar", AcaoVenda.Visualizar, nameof(VendasCaixaViewModel.PodeVisualizar));
        Adicionar("REIMPRIMIR", "IcoImprimir", AcaoVenda.Reimprimir, nameof(VendasCaixaViewModel.PodeReimprimir));
        Adicionar("ENVIAR WHATSAPP", "IcoWhatsApp", AcaoVenda.Compartilhar, nameof(VendasCaixaViewModel.PodeCompartilhar));
        Adicionar("DUPLICAR", "IcoDuplicar", AcaoVenda.Duplicar, nameof(VendasCaixaViewModel.PodeDuplicar));
        Adicionar("VALE TROCA", "IcoPresente", AcaoVenda.ValeTroca, nameof(VendasCaixaViewModel.PodeValeTroca));
        menu.Items.Add(new Separator());
        Adicionar("CANCELAR VENDA", "IcoCancelar", AcaoVenda.Cancelar, nameof(VendasCaixaViewModel.PodeCancelar));

        // A tunnel handler, so these keys reach it before the menu items do: Enter views, and R,
        // W, D, T and C map to the other actions. Any other key returns unhandled, for normal menu
        // navigation.
        menu.AddHandler(
            KeyDownEvent,
            async (_, e) =>
            {
                AcaoVenda acao;
                switch (e.Key)
                {
                    case Key.Enter: acao = AcaoVenda.Visualizar; break;
                    case Key.R: acao = AcaoVenda.Reimprimir; break;
                    case Key.W: acao = AcaoVenda.Compartilhar; break;
                    case Key.D: acao = AcaoVenda.Duplicar; break;
                    case Key.T: acao = AcaoVenda.ValeTroca; break;
                    case Key.C: acao = AcaoVenda.Cancelar; break;
                    default: return;
                }
                e.Handled = true;
                FecharMenuParaAcao();
                await ExecutarAcaoAsync(venda, acao);
            },
            RoutingStrategies.Tunnel);

        // A change of selection closes the menu so it never acts on another row; a change of a
        // permission flag only turns its item on or off (the bindings above).
        void AoMudarSelecao(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(VendasCaixaViewModel.VendaSelecionada))
                return;
            menu.Close();
        }
        // Removed in Closed, so a closed menu no longer listens to the view model.
        vm.PropertyChanged += AoMudarSelecao;
        menu.Closed += (_, _) =>
        {
            vm.PropertyChanged -= AoMudarSelecao;
            // Runs only when the menu was dismissed rather than let go for an action. The
            // selection is cleared if it is still this sale or already empty, and a different row
            // selected in the meantime is kept.
            if (ReferenceEquals(_menuAcoes, menu))
            {
                var controle = Vm;
                if (controle?.VendaSelecionada == null || Equals(controle.VendaSelecionada, venda))
                {
                    ListaVendas.SelectedItem = null;
                    if (controle is not null) controle.VendaSelecionada = null;
                }
            }
        };
        // Anchored to the row's own button.
        menu.Open(botao);
    }

    /// <summary>
    /// The only path that runs row actions, shared by menu items, menu keys, Enter, F10 and double
    /// tap.
    /// </summary>
    private async Task ExecutarAcaoAsync(VendaCaixaItemViewModel venda, AcaoVenda acao)
    {
        // Checks again because the selection or the list may have changed while the menu was open;
        // the selected instance must be this very sale.
        if (_executandoAcaoDaLinha || Vm is not { PodeAbrirAcoes: true } vm
            || !ReferenceEquals(vm.VendaSelecionada, venda)
            || !vm.Vendas.Contains(venda))
            return;

        _executandoAcaoDaLinha = true;
        try
        {
            switch (acao)
            {
                // Viewing needs only a delegate and has no permission flag.
                case AcaoVenda.Visualizar:
                    if (VisualizacaoSolicitada is not null)
                        await VisualizacaoSolicitada(venda);
                    break;
                // When a permission flag is false or its delegate is null, no case matches and
                // nothing runs.
                case AcaoVenda.Reimprimir when vm.PodeReimprimir && ReimpressaoSolicitada is not null:
                    await ReimpressaoSolicitada(venda);
                    break;
                case AcaoVenda.Compartilhar when vm.PodeCompartilhar && CompartilhamentoSolicitado is not null:
                    await CompartilhamentoSolicitado(venda);
                    break;
                case AcaoVenda.Duplicar when vm.PodeDuplicar && DuplicacaoSolicitada is not null:
                    if (await DuplicacaoSolicitada(venda))
                        Close();
                    break;
                case AcaoVenda.ValeTroca when vm.PodeValeTroca && ValeTrocaSolicitado is not null:
                    await ValeTrocaSolicitado(venda);
                    break;
                case AcaoVenda.Cancelar when vm.PodeCancelar && CancelamentoSolicitado is not null:
                    await CancelamentoSolicitado(venda);
                    break;
            }
        }
        finally
        {
            // The guard is released even if a delegate throws.
            _executandoAcaoDaLinha = false;
        }
    }

    private void AoFechando(object? remetente, WindowClosingEventArgs e)
    {
        // A null delegate allows closing; only an explicit false cancels it.
        if (FechamentoPermitido?.Invoke() == false)
            e.Cancel = true;
    }

    private void AoFechado(object? remetente, EventArgs e)
    {
        // Closes any open menu, then disposes the view model after the window has closed.
        _menuAcoes?.Close();
        Vm?.Dispose();
    }

    private static bool OrigemEmBotaoOuMenu(object? origem)
    {
        // True when the source is a button or menu item, or lies inside one; a source that is not
        // a Visual gives false.
        return origem is Visual visual
               && (visual is Button or MenuItem
                   || visual.GetVisualAncestors().Any(pai => pai is Button or MenuItem));
    }
}
