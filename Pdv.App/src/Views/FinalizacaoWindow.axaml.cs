using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class FinalizacaoWindow : Window
{
    private bool _avisoAberto;
    private bool _repondoCliente;
    private bool _fechandoComEsc;
    private bool _avisoTefAberto;
    private string? _cpfDaLimpeza;
    private Action? _focoPosAviso;
    private bool _aplicandoForma;
    private ClienteAmigavel? _clienteProcessado;
    private bool _escolhaNaLista;
    private int _fluxosDoCliente;
    private int _entradasDoOperador;
    private int _entradasNoFimDoUltimoModal;

    public FinalizacaoWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not FinalizacaoViewModel vm) return;
            AcompanharAvisos(vm);
        };

        Opened += (_, _) => FocarForma();

        // Conta os toques do operador, comparados com a contagem no fim do último modal.
        AddHandler(KeyDownEvent, (_, _) => _entradasDoOperador++, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerPressedEvent, (_, _) => _entradasDoOperador++, RoutingStrategies.Tunnel, handledEventsToo: true);

        DialogoModal.Fechou += AoFecharModal;
        // The window unsubscribes from the static event on close, so the closed window is not kept
        // alive or called back.
        Closed += (_, _) => DialogoModal.Fechou -= AoFecharModal;

        // Enter no campo de vendedor: lista fechada confirma o item e segue.
        // Lista aberta (foi pra ela com seta): o fechamento da lista com um item escolhido
        // leva o foco adiante.
        CampoVendedor.KeyDown += (_, e) =>
        {
            // With the list open, Enter belongs to the list. Its closing moves focus through
            // DropDownClosed.
            if (e.Key == Key.Enter && !CampoVendedor.IsDropDownOpen)
            {
                e.Handled = true;
                CampoCliente.Focus();
            }
        };
        CampoVendedor.DropDownClosed += (_, _) =>
        {
            // When Esc closes a list, the list just closes without advancing focus.
            if (_fechandoComEsc) return;
            // The post runs at background priority, after the close has settled SelectedItem.
            // Closing with nothing chosen leaves focus where it is.
            Dispatcher.UIThread.Post(() =>
            {
                if (CampoVendedor.SelectedItem is not null) CampoCliente.Focus();
            }, DispatcherPriority.Background);
        };
        CampoCliente.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !CampoCliente.IsDropDownOpen)
            {
                e.Handled = true;
                CampoCpf.Focus();
            }
        };

        // Campos de dados do cliente: Enter segue, seta pra cima volta.
        CampoCpf.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CampoObs.Focus();
            }
            else if (e.Key == Key.Up)
            {
                e.Handled = true;
                CampoCliente.Focus();
            }
        };
        CampoObs.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CampoForma.Focus();
            }
            else if (e.Key == Key.Up)
            {
                e.Handled = true;
                CampoCpf.Focus();
            }
        };
        CampoForma.KeyDown += (_, e) =>
        {
            // Lista fechada confirma a forma e segue direto pro valor.
            // Lista aberta (foi pra ela com seta) só navega - o fechamento da lista
            // com um item escolhido leva ao valor.
            if (e.Key == Key.Enter && !CampoForma.IsDropDownOpen)
            {
                e.Handled = true;
                FocarValor();
            }
        };
        CampoForma.DropDownClosed += (_, _) =>
        {
            if (_fechandoComEsc) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (CampoForma.SelectedItem is not null) FocarValor();
            }, DispatcherPriority.Background);
        };
        // Apagar o campo desfaz a forma selecionada no VM.
        CampoForma.TextChanged += (_, _) =>
        {
            // The choice is undone only when the box is empty and has no item. Text left over from
            // a completed choice keeps it.
            if (string.IsNullOrWhiteSpace(CampoForma.Text)
                && CampoForma.SelectedItem is null
                && Vm is { FormaSelecionada: not null } vm)
                vm.FormaSelecionada = null;
        };
        CampoValRecebido.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                CampoForma.Focus();
            }
        };
        CampoParcelas.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                FocarValor();
            }
        };
        CampoVencimento.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                CampoParcelas.Focus();
            }
        };
        // This runs on the tunnel pass so Enter adds the payment before the check box acts on it.
        CaixaArredondar.AddHandler(KeyDownEvent, AoTeclarNoValor, RoutingStrategies.Tunnel);
        // Com a lista aberta, Enter escolhe a opção. Com a lista fechada Enter adiciona a forma.
        CampoPresenca.AddHandler(KeyDownEvent, (r, e) =>
        {
            // While the presence list is open, Enter is left to the list to pick the option.
            if (!CampoPresenca.IsDropDownOpen) AoTeclarNoValor(r, e);
        }, RoutingStrategies.Tunnel);

        CampoCliente.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoCliente.AsyncPopulator = async (texto, _) =>
        {
            // With no search delegate set, the list stays empty.
            if (BuscadorClientes is null) return [];
            // Busca vencida sai com TaskCanceledException, antes e depois da consulta.
            if (BuscaDoClienteVencida(texto)) throw new TaskCanceledException();

            var resultados = await BuscadorClientes(texto ?? "");
            if (BuscaDoClienteVencida(texto)) throw new TaskCanceledException();
            return resultados;
        };
        // Confirmou na lista ou saiu do campo: processa o cliente.
        CampoCliente.DropDownClosed += (_, _) => ConfirmarCliente(true);
        CampoCliente.LostFocus += (_, _) => ConfirmarCliente(false);
        // Enter em lista de cliente aberta marca escolha na lista.
        CampoCliente.AddHandler(KeyDownEvent, (_, e) =>
        {
            // This runs on the tunnel pass, so the flag is set before the box's own Enter handling
            // closes the list.
            if (e.Key == Key.Enter && CampoCliente.IsDropDownOpen) _escolhaNaLista = true;
        }, RoutingStrategies.Tunnel);
        // Clique escolhe como o Enter.
        CampoCliente.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Only a click on a list item counts as a choice. Clicks on the scrollbar or the text
            // do not.
            if (CampoCliente.IsDropDownOpen && e.Source is Visual v &&
                v.FindAncestorOfType<ListBoxItem>(includeSelf: true) is not null) _escolhaNaLista = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Lista que abre começa sem escolha.
        CampoCliente.DropDownOpened += (_, _) => _escolhaNaLista = false;
        CampoCliente.SelectionChanged += (_, _) =>
        {
            // Changes made by this window's own customer updates are ignored.
            if (_repondoCliente) return;
            // Seleção mexida com a lista aberta não é escolha de cliente.
            if (CampoCliente.IsDropDownOpen) return;
            if (_fechandoComEsc) return;
            // Post: a decisão roda depois do valor novo estar em Cliente.
            Dispatcher.UIThread.Post(() => ProcessarClienteEscolhido(true));
        };

        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoVendedor);
        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoCliente);
        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoForma);

        // Lista aberta aceita Esc. Vale em todos os combos da janela.
        CampoVendedor.AddHandler(KeyDownEvent, AoEscNaLista, RoutingStrategies.Tunnel);
        CampoCliente.AddHandler(KeyDownEvent, AoEscNaLista, RoutingStrategies.Tunnel);
        CampoForma.AddHandler(KeyDownEvent, AoEscNaLista, RoutingStrategies.Tunnel);

        PreviewKeyDown += async (_, e) =>
        {
            // Teclas de função são tratadas no Tunnel, as demais no Bubble.
            if (EhTeclaDeFuncao(e.Key) != (e.Route == RoutingStrategies.Tunnel)) return;
            // While the sale is busy, every key of the matching pass is swallowed, not only the
            // shortcuts. This stops typing from changing fields mid-payment.
            if (Vm?.Ocupado ?? false)
            {
                e.Handled = true;
                return;
            }

            // Tecla que mexe na venda fecha a lista de escolha sem escolher nada.
            if (TeclaComAcao(e.Key)) FecharListasSemEscolher();

            switch (e.Key)
            {
                case Key.Escape:
                    // Lista aberta de presença: Esc fecha a lista, não sai da janela.
                    if (TeclasPresas.EhRepeticao(e))
                    {
                        e.Handled = true;
                    }
                    else if (CampoPresenca.IsDropDownOpen)
                    {
                        CampoPresenca.IsDropDownOpen = false;
                        e.Handled = true;
                    }
                    else if (CampoCliente.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoCliente.Text))
                    {
                        LimparClienteNoCampo();
                        e.Handled = true;
                    }
                    else if (CampoVendedor.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoVendedor.Text))
                    {
                        CampoVendedor.SelectedItem = null;
                        CampoVendedor.Text = "";
                        e.Handled = true;
                    }
                    else if (CampoForma.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoForma.Text))
                    {
                        CampoForma.SelectedItem = null;
                        CampoForma.Text = "";
                        e.Handled = true;
                    }
                    else
                    {
                        // Esc is consumed in every branch. A block by TEF shows the notice instead
                        // of closing.
                        e.Handled = true;
                        // TEF em aberto trava a saída - NÃO pode tirar o operador e abandonar a transação.
                        if (SaidaBarradaPeloTef()) await AvisarSaidaComTefAsync();
                        else Close(false);
                    }
                    break;
                case Key.F1:
                    if (Vm?.MostraTabelaPreco ?? false)
                    {
                        e.Handled = true;
                        // With no subscriber, there is nothing to await and the key still counts
                        // as handled.
                        await (PediuTabelaPreco?.Invoke(1) ?? Task.CompletedTask);
                    }
                    break;
                case Key.F2:
                    if (Vm?.MostraTabelaPreco ?? false)
                    {
                        e.Handled = true;
                        await (PediuTabelaPreco?.Invoke(2) ?? Task.CompletedTask);
                    }
                    break;
                case Key.F4:
                    e.Handled = true;
                    if (!TeclasPresas.EhRepeticao(e)) await (PediuTroca?.Invoke() ?? Task.CompletedTask);
                    break;
                case Key.F6:
                    e.Handled = true;
                    if (!TeclasPresas.EhRepeticao(e)) await (PediuDescontoAcrescimo?.Invoke() ?? Task.CompletedTask);
                    break;
                case Key.F8:
                    // F8 is handled only when a non-fiscal sale is allowed. Otherwise the key
                    // stays unhandled. The button follows the same rule in AoFinalizar.
                    if (Vm?.PermiteVendaNaoFiscal ?? false)
                    {
                        e.Handled = true;
                        await (PediuFinalizar?.Invoke() ?? Task.CompletedTask);
                    }
                    break;
                case Key.F9:
                    e.Handled = true;
                    await (PediuTransmitir?.Invoke() ?? Task.CompletedTask);
                    break;
                case Key.F10:
                    // Atalho da NF-e: só quando a venda permite NF-e.
                    if (Vm?.PermiteNfe ?? false)
                    {
                        e.Handled = true;
                        if (!TeclasPresas.EhRepeticao(e)) await (PediuNfe?.Invoke() ?? Task.CompletedTask);
                    }
                    break;
            }
        };

        // Campo de cliente apagado desfaz o cliente escolhido.
        CampoCliente.TextChanged += (_, _) =>
        {
            if (_repondoCliente) return;
            // Only an emptied field clears the customer. Partial text is a search in progress.
            if (!string.IsNullOrWhiteSpace(CampoCliente.Text)) return;
            // The processed marker is reset even with no customer, so choosing the same customer
            // again is processed anew.
            _clienteProcessado = null;
            if (Vm?.Cliente is null) return;
            LimparClienteNoCampo();
        };

        // Fechar por fora (X): fechamento pelo programa não passa por aqui.
        Closing += (_, e) =>
        {
            // Only a user close from the title bar is checked here. Close calls from code and
            // other close reasons pass through.
            if (e.IsProgrammatic || e.CloseReason != WindowCloseReason.WindowClosing) return;
            // Venda em pagamento não fecha.
            if (Vm?.Ocupado ?? false) { e.Cancel = true; return; }
            // TEF em aberto trava a saída - mesma regra do Esc.
            if (SaidaBarradaPeloTef()) { e.Cancel = true; _ = AvisarSaidaComTefAsync(); }
        };
    }

    /// <summary>
    /// Leaving is blocked only while a TEF transaction is open and exit has not been released for
    /// it.
    /// </summary>
    private bool SaidaBarradaPeloTef()
        => Vm is { TemTransacaoTef: true, SaidaLiberadaComTef: false };

    private async Task AvisarSaidaComTefAsync()
    {
        // A repeated Esc or X while the notice is showing does not stack a second notice.
        if (_avisoTefAberto) return;
        _avisoTefAberto = true;
        try
        {
            await AvisoWindow.MostrarAsync(this,
                "Quando tem transação TEF, para Voltar voce tem que cancelar a transação TEF.",
                "ATENÇÃO", true);
        }
        finally { _avisoTefAberto = false; }
    }

    // Desfaz o limpar do cliente: o campo e o VM voltam como estavam, inclusive o CPF
    // apagado junto com o cliente.
    public void VoltarClienteNoCampo(ClienteAmigavel? cliente)
    {
        // This flag is set for the same reason as in LimparClienteNoCampo. Setting SelectedItem
        // and Text here must not start the customer flow or a new clear.
        _repondoCliente = true;
        try
        {
            CampoCliente.SelectedItem = cliente;
            CampoCliente.Text = cliente?.Nome ?? "";
            _clienteProcessado = cliente;

            if (Vm is not null)
            {
                Vm.Cliente = cliente;
                // The CPF is restored only while a clear's notice is in progress.
                if (_cpfDaLimpeza is not null) Vm.CpfCnpj = _cpfDaLimpeza;
            }
        }
        finally
        {
            _repondoCliente = false;
        }
    }

    private void LimparClienteNoCampo()
    {
        // Guardado antes de mexer: limpar o cliente apaga o CPF junto,
        // e quem desfaz tem que devolver o documento também.
        var cpfAnterior = Vm?.CpfCnpj ?? "";

        // This flag keeps TextChanged and SelectionChanged, which fire from the assignments below,
        // from treating them as operator edits. Without it, clearing the text would call
        // LimparClienteNoCampo again.
        _repondoCliente = true;
        try
        {
            CampoCliente.SelectedItem = null;
            CampoCliente.Text = "";
            _clienteProcessado = null;
            if (Vm is not null)
            {
                Vm.Cliente = null;
                Vm.CpfCnpj = "";
            }
        }
        finally
        {
            _repondoCliente = false;
        }

        // O documento anterior fica disponível só durante o aviso de cliente apagado.
        _cpfDaLimpeza = cpfAnterior;
        try { ClienteApagado?.Invoke(); }
        finally { _cpfDaLimpeza = null; }
    }

    private FinalizacaoViewModel? Vm => DataContext as FinalizacaoViewModel;

    /// <summary>
    /// Busca assíncrona de clientes, usada pelo AutoCompleteBox do cliente.
    /// </summary>
    public Func<string, Task<IEnumerable<object>>>? BuscadorClientes { get; set; }
    public event Func<Task>? PediuIncluir;
    public event Func<Task>? PediuFinalizar;
    public event Func<Task>? PediuDescontoAcrescimo;
    public event Func<int, Task>? PediuTabelaPreco;
    /// <summary>F4: troca.</summary>
    public event Func<Task>? PediuTroca;
    public event Func<Task>? PediuTransmitir;
    public event Func<Task>? PediuCadastrarCliente;
    public event Action<FormaGradeItem>? PediuRemoverForma;
    public event Action<FormaGradeItem>? FormaEditada;
    public event Func<ClienteAmigavel, Task>? EscolheuCliente;
    /// <summary>O cliente do campo foi apagado.</summary>
    public event Action? ClienteApagado;
    public event Func<Task>? PediuNfe;
    public event Action? NotificarQuebraTef;

    /// <summary>Foca o campo de valor recebido e seleciona seu conteúdo.</summary>
    public void FocarValor()
    {
        CampoValRecebido.Focus();
        CampoValRecebido.SelectAll();
    }

    /// <summary>Foca o campo de vendedor.</summary>
    public void FocarVendedor() => CampoVendedor.Focus();

    /// <summary>Aplica um cliente direto.</summary>
    public async Task DefinirClienteAsync(ClienteAmigavel cliente)
    {
        // The customer is marked as processed before the text is set, so the field's own handlers
        // do not run the flow again.
        _clienteProcessado = cliente;
        CampoCliente.SelectedItem = cliente;
        CampoCliente.Text = cliente.Nome;
        // Encadeado: se o fluxo do cliente abriu um modal, o foco vem depois dele.
        var modaisAntes = DialogoModal.ModaisJaAbertos(this);
        // This is nonzero while a customer flow is running, including nested calls.
        _fluxosDoCliente++;
        try { await (EscolheuCliente?.Invoke(cliente) ?? Task.CompletedTask); }
        finally
        {
            _fluxosDoCliente--;
            var abriuModal = DialogoModal.ModaisJaAbertos(this) != modaisAntes;
            // The two counters match only if no key or click reached this window after the last
            // modal closed.
            var operadorMexeu = _entradasDoOperador != _entradasNoFimDoUltimoModal;
            // This decides whether focus moves once the customer flow ends. If that flow opened a
            // modal and the operator has not touched anything since the last modal closed, focus
            // waits until no modal remains (Livre). Otherwise focus is set only when the window
            // has no focus (SemFoco), so it never takes focus from where the operator put it.
            if (abriuModal && !operadorMexeu ? DialogoModal.Livre(this) : DialogoModal.SemFoco(this))
            {
                // When a seller is required, focus goes to the seller first; otherwise it goes to
                // the payment method.
                if (Vm?.VendedorObrigatorio ?? false) FocarVendedor();
                else FocarForma();
            }
        }
    }

    public void FocarForma() => CampoForma.Focus(NavigationMethod.Tab);

    /// <summary>Ida pra presença pula os campos de dados do cliente.</summary>
    public void FocarPresenca() => CampoPresenca.Focus(NavigationMethod.Tab);

    /// <summary>Limpa a busca da forma.</summary>
    public void LimparForma() { CampoForma.SelectedItem = null; CampoForma.Text = ""; }
    public void FocarCliente() => CampoCliente.Focus();

    public void FocarParcelas()
    {
        CampoParcelas.Focus();
        CampoParcelas.SelectAll();
    }

    public void FocarVencimento()
    {
        CampoVencimento.Focus();
        CampoVencimento.SelectAll();
    }

    /// <summary>Foco que volta depois do fim do aviso.</summary>
    public void FocarAposAviso(Action foco) => _focoPosAviso = foco;

    // O que está visível na caixa, digitado ou não.
    public string TextoVendedor => CampoVendedor.Text ?? "";
    public string TextoCliente => CampoCliente.Text ?? "";

    private async void AoTeclarNoValor(object? r, KeyEventArgs e)
    {
        // Only Enter reaches here, and not while the sale is busy. A busy sale leaves the key
        // unhandled.
        if (e.Key != Key.Enter || (Vm?.Ocupado ?? false)) return;
        e.Handled = true;
        await (PediuIncluir?.Invoke() ?? Task.CompletedTask);
    }

    private async void AoIncluir(object? r, RoutedEventArgs e) { if (!(Vm?.Ocupado ?? false)) await (PediuIncluir?.Invoke() ?? Task.CompletedTask); }

    private async void AoFinalizar(object? r, RoutedEventArgs e)
    {
        if (!(Vm?.Ocupado ?? false) && (Vm?.PermiteVendaNaoFiscal ?? false))
            await (PediuFinalizar?.Invoke() ?? Task.CompletedTask);
    }

    private async void AoDescontoAcrescimo(object? r, RoutedEventArgs e) { if (!(Vm?.Ocupado ?? false)) await (PediuDescontoAcrescimo?.Invoke() ?? Task.CompletedTask); }
    private async void AoTroca(object? r, RoutedEventArgs e) { if (!(Vm?.Ocupado ?? false)) await (PediuTroca?.Invoke() ?? Task.CompletedTask); }
    private async void AoTransmitir(object? r, RoutedEventArgs e) { if (!(Vm?.Ocupado ?? false)) await (PediuTransmitir?.Invoke() ?? Task.CompletedTask); }
    private async void AoNfe(object? r, RoutedEventArgs e)
    {
        if (!(Vm?.Ocupado ?? false) && (Vm?.PermiteNfe ?? false))
            await (PediuNfe?.Invoke() ?? Task.CompletedTask);
    }
    private async void AoCadastrarCliente(object? r, RoutedEventArgs e) { if (!(Vm?.Ocupado ?? false)) await (PediuCadastrarCliente?.Invoke() ?? Task.CompletedTask); }
}
