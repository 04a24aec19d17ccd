/*
 * The constructor wires up keyboard, focus and search-list behaviour for the NF-e window, and
 * EmitirAsync checks the note before sending it. The client box and the three search combos follow
 * one pattern. Tunnel key handlers take over Escape and Tab, and DropDownClosed triggers
 * confirmation. The real change is posted to the UI dispatcher at Background priority, and a local
 * agendada flag makes several triggers in one cycle act once. _fechandoComEsc is set while a list
 * closes without a choice, so that close is not taken as a choice. EmitirAsync waits for any
 * delivery CEP lookup, recalculates, then shows pending issues or asks for confirmation before
 * emitting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Tela de NF-e: a mesma tela de venda. F9 emite a nota.</summary>
public partial class NfeWindow : Window
{
    public NfeWindow()
    {
        InitializeComponent();
        // Caixa de texto sem foco não puxa a lista de itens para a vista.
        ListaItens.AddHandler(RequestBringIntoViewEvent, (_, e) =>
        {
            // Only bring-into-view requests coming from a text presenter are filtered; other
            // targets scroll normally.
            if (e.TargetObject is not TextPresenter p) return;
            var caixa = p.FindAncestorOfType<TextBox>();
            // Handling the request on the tunnel route stops it before the list scrolls to an
            // unfocused box inside a row.
            if (caixa != null && !caixa.IsKeyboardFocusWithin) e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // Escolher um cliente no meio do preenchimento traz os dados dele.
        var agendada = false;
        // destino is where focus goes after the change; null leaves focus where it is.
        void AoTrocarCliente(Control? destino)
        {
            // agendada drops repeated triggers, such as Tab followed by the DropDownClosed it
            // causes, until the posted work runs; the finally below clears it even if the work
            // throws.
            if (agendada || _fechandoComEsc) return;
            if (Vm is not { Estado: EstadoTelaNfe.Editando }) return;
            agendada = true;
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var atual = Vm;
                    // State is checked again because the window may have been hidden or may have
                    // left editing between posting and running.
                    if (!IsVisible || atual is null || atual.Estado != EstadoTelaNfe.Editando) return;
                    var r = atual.TrocarCliente(CampoCliente.SelectedItem as ClienteAmigavel);
                    // A non-null result from TrocarCliente closes the window with that result
                    // instead of refreshing the client fields.
                    if (r is not null) { Fechar(r); return; }
                    MostrarClienteDaNota();
                    if (destino != null) Focar(destino);
                }
                finally { agendada = false; }
            }, DispatcherPriority.Background);
        }
        CampoCliente.AsyncPopulator = async (texto, ct) =>
        {
            var atual = Vm;
            if (atual is null) return Array.Empty<object>();
            var escolhido = (CampoCliente.SelectedItem as ClienteAmigavel)?.ToString();
            // Throwing TaskCanceledException makes the box discard this search instead of showing
            // results.
            if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoCliente.IsDropDownOpen))
                throw new TaskCanceledException();
            var clientes = await atual.BuscarClientesAsync(texto ?? "", ct);
            // After the await, results are dropped when BuscaChegouDepois reports that the text or
            // the selection moved on while the search ran.
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
                throw new TaskCanceledException();
            return clientes;
        };
        // Fechar a lista com um cliente escolhido troca o cliente; sem escolha,
        // volta ao cliente da nota.
        CampoCliente.DropDownClosed += (_, _) =>
        {
            if (CampoCliente.SelectedItem is ClienteAmigavel)
            {
                AoTrocarCliente(null);
                return;
            }
            // While the box still has focus, restoring the note's client would overwrite what is
            // being typed, so it only happens once focus has left.
            if (!CampoCliente.IsKeyboardFocusWithin) MostrarClienteDaNota();
        };
        CampoCliente.LostFocus += (_, _) =>
        {
            // Com a lista aberta (ou o foco dentro dela) quem trata a volta é o DropDownClosed.
            if (CampoCliente.IsDropDownOpen || EscolhaNoCombo.FocoNaLista(CampoCliente)) return;
            // Typed text that never became a chosen client is replaced by the note's client when
            // the box loses focus.
            if (CampoCliente.SelectedItem is not ClienteAmigavel) MostrarClienteDaNota();
        };
        CampoCliente.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (Vm?.PodeEditar != true) return;
            if (e.Key == Key.Escape && CampoCliente.IsDropDownOpen)
            {
                // ESC do Combo não escolhe: volta ao cliente da nota.
                e.Handled = true;
                // Because the flag is set during the close, the DropDownClosed it raises reaches
                // AoTrocarCliente and returns early, so Esc never switches the client.
                _fechandoComEsc = true;
                try { EscolhaNoCombo.FecharSemEscolher(CampoCliente); }
                finally { _fechandoComEsc = false; }
                MostrarClienteDaNota();
            }
            else if (e.Key == Key.Tab)
            {
                // Tab is taken over so focus follows ProximoTab over _ordemTab; Shift means
                // backwards.
                e.Handled = true;
                var atras = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                var destino = ProximoTab(CampoCliente, atras);
                // Tab on a highlighted client confirms it and posts focus to the Tab target. The
                // DropDownClosed raised by the next line is ignored because agendada is already
                // set.
                if (CampoCliente.IsDropDownOpen && CampoCliente.SelectedItem is ClienteAmigavel)
                {
                    AoTrocarCliente(destino);
                    CampoCliente.IsDropDownOpen = false;
                    return;
                }
                CampoCliente.IsDropDownOpen = false;
                MostrarClienteDaNota();
                IrParaControle(destino, atras);
            }
        }, RoutingStrategies.Tunnel);
        CampoCliente.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || Vm?.PodeEditar != true) return;
            e.Handled = true;
            // While the list is open, Enter belongs to the list; while a change is pending, the
            // posted work moves focus itself.
            if (CampoCliente.IsDropDownOpen || agendada) return;
            MostrarClienteDaNota();
            Focar(ProximoNaCadeia(CampoCliente));
        };

        // Tab order of the form. The slice below keeps CampoNatureza through CampoObservacao
        // inclusive, so CampoCfopTodos, ListaItens and BotaoEmitir are reached by Tab but not by
        // Enter.
        _ordemTab = [CampoNatureza, CampoSaida, ParRetirada, CampoCliente, CampoTipoPessoa, CampoDocumento,
            CampoIndicadorIe, CampoIe, ParConsumidorFinal, CampoCep, CampoEndereco, CampoNumero, CampoBairro,
            CampoComplemento, CampoCidade, CampoEmail, CampoSuframa, ParEntrega, CampoEntregaNome, CampoEntregaCep,
            CampoEntregaDocumento, CampoEntregaEndereco, CampoEntregaNumero, CampoEntregaBairro,
            CampoEntregaComplemento, CampoEntregaCidade, CampoModalidade, CampoTransportadora, CampoPlaca,
            CampoUfVeiculo, CampoQtdVolumes, CampoNumVolumes, CampoPesoLiquido, CampoPesoBruto, CampoObservacao,
            CampoCfopTodos, ListaItens, BotaoEmitir];
        // O Enter anda pelos campos até a observação, o último da cadeia.
        _cadeiaEnter = _ordemTab[..(Array.IndexOf(_ordemTab, CampoObservacao) + 1)];
        // The city combos are required. The carrier is optional, so Enter on an empty
        // CampoTransportadora moves on to CampoPlaca.
        ConfigurarCombo(CampoCidade, false, CampoEmail);
        ConfigurarCombo(CampoEntregaCidade, false, CampoModalidade);
        ConfigurarCombo(CampoTransportadora, true, CampoPlaca);
        ConfigurarSaida();
        ConfigurarBuscas();
        MostrarPendencias = EscolherOndeResolver;
        // Tab e Enter são decididos antes dos campos; no botão de emitir, Enter e Espaço não emitem.
        AddHandler(KeyDownEvent, AoTeclarAntes, RoutingStrategies.Tunnel);
        BotaoEmitir.AddHandler(KeyDownEvent, SegurarTeclaNoBotaoEmitir, RoutingStrategies.Tunnel);
    }

    /// Liga a escolha numa lista com busca: escolher (ou Enter num campo
    /// opcional vazio) segue para o próximo campo.
    private void ConfigurarCombo(AutoCompleteBox campo, bool opcional, Control proximo)
    {
        var agendada = false;
        // Same posted, flag-guarded pattern as the client change; permitirVazio is passed only by
        // Enter.
        void Confirmar(bool permitirVazio = false, Control? destino = null)
        {
            if (agendada || _fechandoComEsc) return;
            if (Vm is not { Estado: EstadoTelaNfe.Editando }) return;
            agendada = true;
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var atual = Vm;
                    if (!IsVisible || atual is not { Estado: EstadoTelaNfe.Editando }) return;
                    // With nothing chosen, the note is recalculated and focus stays, unless this
                    // is Enter on an optional combo with blank text. For example, Enter on an
                    // empty carrier moves on, and Enter on an empty city stays.
                    if (campo.SelectedItem == null)
                    {
                        atual.Recalcular();
                        if (!(permitirVazio && opcional) || !string.IsNullOrWhiteSpace(campo.Text)) return;
                    }
                    Focar(destino ?? proximo);
                }
                finally { agendada = false; }
            }, DispatcherPriority.Background);
        }
        campo.DropDownClosed += (_, _) => Confirmar();
        campo.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (Vm?.PodeEditar != true) return;
            if (e.Key == Key.Escape && campo.IsDropDownOpen)
            {
                e.Handled = true;
                _fechandoComEsc = true;
                try { EscolhaNoCombo.FecharSemEscolher(campo); }
                finally { _fechandoComEsc = false; }
            }
            else if (e.Key == Key.Tab)
            {
                e.Handled = true;
                var atras = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                var destino = ProximoTab(campo, atras);
                // Tab without a selection moves straight on. The close below still raises
                // DropDownClosed if the list was open, which only recalculates.
                if (campo.SelectedItem != null) Confirmar(false, destino);
                else IrParaControle(destino, atras);
                campo.IsDropDownOpen = false;
            }
        }, RoutingStrategies.Tunnel);
        campo.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || Vm?.PodeEditar != true) return;
            e.Handled = true;
            // With the list open, Enter is left to the list, and its closing confirms through
            // DropDownClosed.
            if (!campo.IsDropDownOpen) Confirmar(true);
        };
    }

    /// Foca a linha do item pelo número (ou a lista, se a linha não existe).
    private void FocarLinha(int numero)
    {
        // The item is looked up now and its row container later, in the posted callback.
        var item = ListaItens.Items.OfType<ItemNfeTela>().FirstOrDefault(i => i.NumItem == numero);
        Dispatcher.UIThread.Post(() =>
        {
            if (Vm?.PodeEditar != true) return;
            // When no item has that number or it has no container, focus falls back to the list
            // itself.
            Control linha = (item != null ? ListaItens.ContainerFromItem(item) : null) ?? ListaItens;
            linha.Focus(NavigationMethod.Tab);
        });
    }

    /// Abre a lista de transportadoras completa.
    private async void AbrirTransportadoras()
    {
        var vm = Vm;
        if (vm is null || !vm.PodeEditar) return;
        CampoTransportadora.Focus();
        // An empty search text asks for every carrier.
        var transportadoras = await vm.BuscarTransportadorasAsync("", default);
        // Editing is checked again after the await, and an empty result leaves the list closed.
        if (Vm?.PodeEditar != true || transportadoras.Count == 0) return;
        CampoTransportadora.ItemsSource = transportadoras;
        CampoTransportadora.IsDropDownOpen = true;
    }

    /// Emite a nota: confere as pendências e pergunta antes de transmitir.
    private async Task EmitirAsync()
    {
        // _emitindo blocks re-entry from repeated F9 until the finally below clears it.
        if (_emitindo || Vm?.Estado != EstadoTelaNfe.Editando) return;
        _emitindo = true;
        // Cleared here so that only an Esc pressed during this emission's CEP wait aborts it.
        _escNaEsperaDoF9 = false;
        try
        {
        // Célula de item focada: confirma o CFOP digitado antes de conferir.
        var celula = CelulaFocada();
        if (celula?.DataContext is ItemNfeTela ci) Vm.ConfirmarCfop(ci);
        // O CEP de entrega: com o campo focado dispara a busca, e espera a
        // busca pendente terminar antes de conferir.
        while (true)
        {
            // Each pass restarts the lookup if the field is focused, then waits on the current
            // lookup. It loops because a newer lookup may have started meanwhile.
            if (CampoEntregaCep.IsKeyboardFocusWithin) Vm!.BuscarCepEntregaAsync(false);
            var pendente = Vm!.BuscaCepEntrega;
            if (pendente is not { IsCompleted: false }) break;
            _esperandoCepNoF9 = true;
            try { await pendente; }
            finally { _esperandoCepNoF9 = false; }
            // The emission is abandoned if the window closed or is going back, if Esc was pressed
            // during the wait, if a dialog is open or if editing ended.
            if (_fechou || _voltando || _escNaEsperaDoF9 || OwnedWindows.Count > 0
                || Vm.Estado != EstadoTelaNfe.Editando) return;
        }
        if (Vm.Estado != EstadoTelaNfe.Editando) return;
        Vm.Recalcular();
        if (Vm.Estado != EstadoTelaNfe.Editando) return;
        // The focused control is kept so it can be restored after any dialog that ends without
        // emitting.
        var focoEncerrando = FocoAtual();

        if (Vm.QtdRecusas > 0)
        {
            // The chosen pending item, or else the first target, is shown; focus is restored only
            // when there is nothing to go to.
            if ((await ListarPendenciasAsync(Vm, "NF-E COM PENDÊNCIAS", OrientacaoDoF9) ?? Vm.PrimeiroAlvo)
                    is { } alvo && IrPara(alvo)) return;
            if (focoEncerrando != null) FocarSemSelecionar(focoEncerrando);
            return;
        }
        string? confirmacao = Vm.MensagemDaConfirmacao();
        // No confirmation message means emission stops silently.
        if (confirmacao == null) return;
        if (!await Perguntar(Vm.TituloDaConfirmacao, confirmacao) || Vm.Estado != EstadoTelaNfe.Editando)
        { if (focoEncerrando != null) FocarSemSelecionar(focoEncerrando); return; }

        _focoGuardado = focoEncerrando;
        var emissao = await Vm.EmitirAsync();
        // A Fechamento result closes the window; otherwise any warning is shown, and then any
        // refusals from the emission are listed again.
        if (emissao.Fechamento is { } d) { Fechar(d); return; }
        if (emissao.Aviso is { } av) await Avisar("NF-e", av);
        if (emissao.Recusas.Count > 0)
            if ((await ListarPendenciasAsync(Vm, "NF-E COM PENDÊNCIAS", OrientacaoDoF9) ?? Vm.PrimeiroAlvo) is { } al) IrPara(al);
        }
        finally { _emitindo = false; }
    }
}
