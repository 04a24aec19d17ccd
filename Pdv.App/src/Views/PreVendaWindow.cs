/*
 * Window for editing a pre-sale: header fields, product entry, an editable item grid, payment and
 * final actions, with keyboard-driven focus flow. The host supplies every operation through the
 * public delegate properties. Most handlers route them through Executar, which skips work while
 * the view model is busy, turns exceptions into a warning dialog and then shows any pending
 * view-model error once. The boolean flags are shared guards: _modalAberto blocks reentry while a
 * dialog is up, and _erroNovo marks an error that has not yet been shown. ConfigurarNavegacao must
 * run once the named controls exist, because it subscribes handlers and builds the Tab order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

public partial class PreVendaWindow : Window
{
    /// <summary>
    /// Set only by Concluir just before Close; while true, MostrarErroAsync no longer opens
    /// warnings.
    /// </summary>
    private bool _permitirFechar;
    /// <summary>
    /// Reentrancy guard for ProcessarCodigoAsync, so a second Enter during a lookup is ignored.
    /// </summary>
    private bool _processandoCodigo;
    /// <summary>
    /// True when the view model's current error has not yet been displayed; AoMudarErro and
    /// InformarErro set it, and MostrarErroAsync clears it.
    /// </summary>
    private bool _erroNovo;
    private bool _modalAberto;
    /// <summary>
    /// The view model whose PropertyChanged is currently subscribed, kept so the handler can be
    /// detached from it later.
    /// </summary>
    private PreVendaViewModel _vmDoErro;
    /// <summary>
    /// Cell text boxes with an edit in flight; a second commit of the same box is dropped until the
    /// first finishes.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<Avalonia.Controls.TextBox> _editandoCelulas = new();
    /// <summary>
    /// Last product passed successfully to SelecionarProduto, so choosing the same product again
    /// does not prepare it twice.
    /// </summary>
    private ProdutoParaVenda _produtoPreparado;
    private bool _incluindoEntrada;
    /// <summary>
    /// Raised during an Escape cancel so DropDownClosed and the Enter/Tab handlers of every combo
    /// ignore the close it causes.
    /// </summary>
    private bool _cancelandoCombos;
    /// <summary>
    /// Window-level Tab order built in ConfigurarNavegacao; the payment control's own controls are
    /// spliced into the middle.
    /// </summary>
    private Control[] _ordemTab;

    /// <summary>
    /// Operations supplied by the host; a null delegate makes the matching action a no-op.
    /// </summary>
    public Func<string, Task<IEnumerable<object>>> BuscarClientes { get; set; }
    public Func<string, Task<IEnumerable<object>>> BuscarProdutos { get; set; }
    public Func<Task<bool>> Incluir { get; set; }
    public Func<string, Task<bool>> BuscarCodigo { get; set; }
    public Func<ProdutoAmigavel, Task<bool>> SelecionarProduto { get; set; }
    public Func<Task> Importar { get; set; }
    public Func<Task> Sincronizar { get; set; }
    public Func<Task> Desconto { get; set; }
    public Func<Task> CadastrarCliente { get; set; }
    public Func<bool, Task> Confirmar { get; set; }
    public Func<Task> Faturar { get; set; }
    public Func<Task> Voltar { get; set; }
    public Func<ItemOrcamentoTela, string, bool, Task> Editar { get; set; }
    public Func<ItemOrcamentoTela, Task> Remover { get; set; }
    public Func<Task> Tabela1 { get; set; }
    public Func<Task> Tabela2 { get; set; }
    private PreVendaViewModel Vm => DataContext as PreVendaViewModel;
    /// <summary>
    /// The window counts as locked when the view model is busy or the payment panel is adding a
    /// payment; Executar then ignores actions.
    /// </summary>
    private bool Travada => Vm is { Ocupado: true } or { Pagamento.Incluindo: true };

    public void Concluir(ResultadoOrcamento resultado)
    {
        _permitirFechar = true;
        Close(resultado);
    }

    private void AoCarregarColunas(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (s is Grid grid)
        {
            AtualizarColunas(grid);
        }
    }

    /// <summary>
    /// Both layouts define eight columns; the narrow one gives the second column width 0, so it
    /// collapses, and shrinks the rest, for example 92 becomes 76.
    /// </summary>
    private void AtualizarColunas(Grid grid)
    {
        grid.ColumnDefinitions = new ColumnDefinitions(
            Classes.Contains("estreita") ? "76,0,*,60,70,128,84,32" : "92,105,*,72,90,150,100,34");
    }

    public void FocarCodigo()
    {
        CampoCodigo.Focus();
        CampoCodigo.SelectAll();
    }

    public void FocarInicio()
    {
        // When the seller is locked, focus starts at the client instead.
        FocarSelecionando(Vm?.VendedorTravado == true ? CampoCliente : CampoVendedor);
    }

    private Task AlternarTabelaAsync()
    {
        // Toggles the price table: Tabela2 if table one is active, otherwise Tabela1.
        return AplicarTabelaAsync(Vm?.TabelaUmAtiva == true ? Tabela2 : Tabela1);
    }

    private Task AplicarTabelaAsync(Func<Task> troca)
    {
        return troca == null ? Task.CompletedTask : ComCelulaAplicadaAsync(() => Executar(troca));
    }

    /// <summary>
    /// Runs the action and then waits on a Background-priority no-op, so pending focus changes and
    /// input work finish before the caller continues.
    /// </summary>
    private async Task ComCelulaAplicadaAsync(Func<Task> acao)
    {
        await acao();

        // Focus termina no fim da rota de input; este ponto ocioso vem depois dela.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns focus to a grid cell only if the window is visible, DialogoModal.SemFoco reports
    /// true, editing is allowed and the row is still in the list.
    /// </summary>
    private void VoltarACelula(ItemOrcamentoTela linha, bool desconto)
    {
        if (linha != null && IsVisible && DialogoModal.SemFoco(this))
        {
            var vm = Vm;
            if (vm is { PodeEditar: true } && vm.Itens.Contains(linha))
                FocarCelula(linha, desconto);
        }
    }

    /// <summary>
    /// Moves the subscription to the current view model so errors are tracked from whichever view
    /// model is now the DataContext.
    /// </summary>
    private void LigarErroDaVm()
    {
        if (_vmDoErro != null)
            _vmDoErro.PropertyChanged -= AoMudarErro;
        _vmDoErro = Vm;
        if (_vmDoErro != null)
            _vmDoErro.PropertyChanged += AoMudarErro;
    }

    /// <summary>
    /// Only flags changes to Erro that leave an error present; clearing the error does not reset
    /// the flag.
    /// </summary>
    private void AoMudarErro(object s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PreVendaViewModel.Erro) && Vm?.TemErro == true)
            _erroNovo = true;
    }

    private void InformarErro(string mensagem)
    {
        Vm?.InformarErro(mensagem);
        // Recomputed from the view model, so a message that did not produce an error leaves
        // nothing pending.
        _erroNovo = Vm?.TemErro == true;
    }

    public async Task MostrarErroAsync(bool enterFecha = true)
    {
        // Shows at most one dialog per new error, and only while the window is visible, not
        // closing and not busy.
        if (!_erroNovo || _modalAberto || !IsVisible || _permitirFechar
            || Vm is not { TemErro: true, Ocupado: false })
            return;
        _erroNovo = false;
        _modalAberto = true;
        try { await AvisoWindow.MostrarAsync(this, Vm.Erro, "ATENÇÃO", enterFecha); }
        finally { _modalAberto = false; }
    }

    /// <summary>
    /// Central action wrapper: a locked window ignores the call, an exception other than
    /// OutOfMemoryException becomes a warning, and a view-model error is then surfaced.
    /// </summary>
    private async Task Executar(Func<Task> acao)
    {
        if (acao == null || Travada)
            return;
        try
        {
            await acao();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _modalAberto = true;
            try { await AvisoWindow.MostrarAsync(this, ex.Message, "ATENÇÃO", true); }
            finally { _modalAberto = false; }
        }
        await MostrarErroAsync(true);
    }

    private async void AoIncluir(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await IncluirEntradaAsync(false);
    }

    private async void AoImportar(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await Executar(Importar);
    }

    private async void AoSincronizar(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await Executar(Sincronizar);
    }

    private async void AoDesconto(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await DescontoAsync();
    }

    private Task DescontoAsync()
    {
        // Discount only applies while editing is allowed; the trailing idle wait lets focus settle
        // afterwards.
        return Vm?.PodeEditar != true ? Task.CompletedTask : ComCelulaAplicadaAsync(() => Executar(Desconto));
    }

    private async void AoTabela1(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await AplicarTabelaAsync(Tabela1);
    }

    private async void AoTabela2(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await AplicarTabelaAsync(Tabela2);
    }

    private async void AoCadastrarCliente(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // FocarPeloErro runs even when no registration delegate is set.
        await ComCelulaAplicadaAsync(async () =>
        {
            if (CadastrarCliente != null)
                await Executar(CadastrarCliente);
            FocarPeloErro();
        });
    }

    private async void AoConfirmar(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ConfirmarPreVendaAsync(false);
    }

    private async void AoWhatsApp(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ConfirmarPreVendaAsync(true);
    }

    private async void AoFaturar(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await FaturarAsync();
    }

    public async Task ConfirmarAsync(bool whatsApp)
    {
        await Executar(() => Confirmar(whatsApp));
        FocarPeloErro();
    }

    private Task FaturarAsync()
    {
        if (Vm?.PodeEditar != true)
            return Task.CompletedTask;
        return ComCelulaAplicadaAsync(async () =>
        {
            await Executar(Faturar);
            FocarPeloErro();
        });
    }

    private async void AoVoltar(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await Executar(Voltar);
    }

    private void AoListarVendedores(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CampoVendedor.IsDropDownOpen = true;
    }

    private void AoListarClientes(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CampoCliente.Focus();
        if (string.IsNullOrEmpty(CampoCliente.Text))
            CampoCliente.IsDropDownOpen = true;
        else
            CampoCliente.Text = "";
    }

    private async void AoRemover(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The row comes from the button's DataContext, so each row's button removes its own item.
        if (s is Button { DataContext: ItemOrcamentoTela item } && Vm?.PodeEditar == true)
            await Executar(() => Remover?.Invoke(item) ?? Task.CompletedTask);
    }

    private async void AoEditarQuantidade(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await EditarCampo(s, false);
    }

    private async void AoEditarDesconto(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await EditarCampo(s, true);
    }

    // A edição acontece na própria célula: sem mudança de valor nada é enviado, e depois
    // da edição o campo volta a mostrar o texto do item.
    private async Task EditarCampo(object s, bool desconto)
    {
        // Ignores the commit while a dialog is open or while this same cell is already being
        // saved.
        if (_modalAberto || s is not TextBox campo || campo.DataContext is not ItemOrcamentoTela item
            || _editandoCelulas.Contains(campo))
            return;
        if (Vm?.PodeEditar != true)
        {
            // Not editable: the typed text is discarded and the cell shows the item's value again.
            campo.Text = desconto ? item.DescontoItemTexto : item.QuantidadeTexto;
            return;
        }
        _editandoCelulas.Add(campo);
        try
        {
            var original = desconto ? item.DescontoItemTexto : item.QuantidadeTexto;
            // Unchanged text sends nothing, so leaving a cell without typing costs no call.
            if (campo.Text == original) return;
            await Executar(() => Editar?.Invoke(item, campo.Text ?? "", desconto) ?? Task.CompletedTask);

            // Rewritten from the item after the edit, so a rejected or reformatted value shows
            // what the item actually holds.
            campo.Text = desconto ? item.DescontoItemTexto : item.QuantidadeTexto;
        }
        finally
        {
            _editandoCelulas.Remove(campo);
        }
    }

    private void AoSairTotal(object s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Leaving the total field recalculates the unit price with true, unlike the false used
        // while typing.
        if (!_modalAberto && Vm?.PodeEditar == true)
            Vm.RecalcularUnitarioEntrada(true);
    }

    private void ConfigurarNavegacao()
    {
        // Seller and client are optional, so Escolher can clear them with null; each acceptance
        // mirrors the choice into the view model's text.
        ConfigurarCombo(CampoVendedor, CampoCliente, async escolhido =>
        {
            Vm!.VendedorSelecionado = escolhido as VendedorAmigavel;
            Vm.VendedorTexto = Vm.VendedorSelecionado?.Vendedor.Nome ?? "";
            return true;
        }, opcional: true, limparComEsc: true);

        ConfigurarCombo(CampoCliente, CampoObs, async escolhido =>
        {
            Vm!.Cliente = escolhido as ClienteAmigavel;
            Vm.ClienteTexto = Vm.Cliente?.Nome ?? "";
            return true;
        }, opcional: true);

        ConfigurarCombo(CampoProduto, CampoQtd, async escolhido =>
        {
            if (escolhido is not ProdutoAmigavel produtoRegistrado || SelecionarProduto == null) return false;
            // Re-prepares only when the product differs from the prepared one or the entry text no
            // longer matches its description.
            if (_produtoPreparado != produtoRegistrado.Produto || Vm!.ProdutoTexto != produtoRegistrado.Produto.Descricao)
            {
                if (!await SelecionarProduto(produtoRegistrado)) return false;
                _produtoPreparado = produtoRegistrado.Produto;
            }
            return true;
        }, limparComEsc: true);

        // Enter in quantity and unit price recalculates the total and moves on; Enter in total
        // adds the entry.
        CampoQtd.KeyDown += (_, e) => { if (e.Key == Key.Enter && Vm?.PodeEditar == true)
        {
            e.Handled = true; Vm.RecalcularTotalEntrada(); FocarSelecionando(CampoUnitario);
        } };
        CampoUnitario.KeyDown += (_, e) => { if (e.Key == Key.Enter && Vm?.PodeEditar == true)
        {
            e.Handled = true; Vm.RecalcularTotalEntrada(); FocarSelecionando(CampoTotal);
        } };
        CampoTotal.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && Vm?.PodeEditar == true)
            {
                e.Handled = true; await IncluirEntradaAsync(false);
            }
        };
        foreach (var campo in new[] { CampoQtd, CampoUnitario, CampoTotal })
            campo.TextChanged += (_, _) =>
            {
                // Only typing in the focused field updates the view model, so text set by the view
                // model itself does not loop back.
                if (campo.IsKeyboardFocusWithin && Vm is { PodeEditar: true, TemProdutoEntrada: true })
                {
                    if (campo == CampoQtd)
                    {
                        Vm.QuantidadeEntrada = campo.Text ?? "";
                        Vm.RecalcularTotalEntrada();
                    }
                    else if (campo == CampoUnitario)
                    {
                        Vm.UnitarioEntrada = campo.Text ?? "";
                        Vm.RecalcularTotalEntrada();
                    }
                    else
                    {
                        // Editing the total derives the unit price instead of the total.
                        Vm.TotalEntrada = campo.Text ?? "";
                        Vm.RecalcularUnitarioEntrada(false);
                    }
                }
            };

        CampoObs.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; FocarSelecionando(CampoObsInterna); }
        };
        CampoObsInterna.KeyDown += (_, e) => { if (e.Key == Key.Enter)
        {
            e.Handled = true; Pagamento.FocarForma();
        } };
        Pagamento.PediuVoltarCampo += () => FocarSelecionando(CampoObsInterna);
        // The tunnel handler takes Tab before the payment combo sees it, moves focus in window
        // order and closes its dropdown.
        Pagamento.CampoForma.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Tab || Vm?.PodeEditar != true) return;
            e.Handled = true;
            FocarSelecionando(ProximoTab(Pagamento.CampoForma, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
            Pagamento.CampoForma.IsDropDownOpen = false;
        }, RoutingStrategies.Tunnel);

        _ordemTab =
        [
            BotaoSincronizar, BotaoImportar, CampoVendedor, CampoCliente, CampoObs, CampoObsInterna,
            CampoCodigo, CampoProduto, CampoQtd, CampoUnitario, CampoTotal, BotaoIncluir, ListaItens,
            .. Pagamento.ControlesNaOrdemTab, BotaoVoltar, BotaoDesconto, BotaoWhatsApp, BotaoConfirmar, BotaoFaturar
        ];

        // Tunneling Tab handler for the whole window that replaces default navigation with
        // _ordemTab.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Tab || Vm?.Ocupado == true) return;
            var atual = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);
            // Leaves Tab alone for combo boxes, which handle it themselves, and for text boxes
            // being edited inside the grid.
            if (atual is null or AutoCompleteBox ||
                atual == ListaItens && ListaItens.GetVisualDescendants()
                    .OfType<TextBox>().Any(t => t.IsKeyboardFocusWithin)) return;
            // Tab with a code typed is left unhandled, so the code field can process it.
            if (atual == CampoCodigo && !string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;
            e.Handled = true;
            if (atual == ListaItens && Vm?.Itens.Count > 0)
            {
                var invertido = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                // Entering the grid: Tab goes to the selected or first item's quantity cell,
                // Shift+Tab to the last item's discount cell.
                FocarCelula(invertido ? Vm.Itens[^1] : (Vm.ItemSelecionado ?? Vm.Itens[0]), invertido);
            }
            else
                FocarSelecionando(ProximoTab(atual, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
        }, RoutingStrategies.Tunnel);

        // Enter na grade entra na célula da seleção (a primeira, se nenhuma estiver escolhida).
        ListaItens.KeyDown += (_, e) =>
        {
            // Only when editing is allowed and the grid has items, so Itens[0] exists.
            if (e.Key != Key.Enter || Vm is not { PodeEditar: true, TemItens: true }) return;
            e.Handled = true;
            FocarCelula(Vm.ItemSelecionado ?? Vm.Itens[0], false);
        };
    }

    /// <summary>
    /// Wires one AutoCompleteBox: Enter/Tab while open accepts or advances to proximo, Escape
    /// cancels or clears, and closing the list moves focus on.
    /// </summary>
    private void ConfigurarCombo(AutoCompleteBox campo, Control proximo,
        Func<object, Task<bool>> aceitar, bool opcional = false, bool limparComEsc = false)
    {
        // Per-combo state captured by the handlers below: agendada stops a second queued jump, and
        // cancelando marks an Escape in progress.
        var agendada = false;
        var cancelando = false;
        campo.DropDownClosed += (_, _) =>
        {
            // O salto vai para a fila: só acontece se o foco continuar no campo.
            if (!agendada && campo.IsKeyboardFocusWithin && !_cancelandoCombos)
            {
                // Posted at Input priority and checked again when it runs, so a focus change in
                // the meantime cancels the jump.
                agendada = true;
                Dispatcher.UIThread.Post(() =>
                {
                    agendada = false;
                    if (campo.IsKeyboardFocusWithin)
                        FocarSelecionando(proximo);
                }, DispatcherPriority.Input);
            }
        };

        EscolhaNoCombo.GuardarEscolhaAoAbrir(campo);

        void Alcancar(KeyEventArgs e)
        {
            e.Handled = true;
            // Nothing selected and no text: an empty choice goes to Escolher; otherwise focus just
            // moves to proximo.
            if (campo.SelectedItem is null or "" && (campo.Text == null || campo.Text.Length == 0))
            {
                _ = Escolher(campo, opcional, aceitar, proximo);
                return;
            }

            FocarSelecionando(proximo);
        }

        // Tunneling Escape: with the list closed it only clears text when limparComEsc is set;
        // with it open it closes and clears under both cancel flags.
        campo.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape)
                return;
            if (!campo.IsDropDownOpen)
            {
                if (limparComEsc && !string.IsNullOrEmpty(campo.Text))
                {
                    e.Handled = true;
                    campo.Text = "";
                }
                return;
            }
            e.Handled = true;
            cancelando = true;
            // The flags are reset in finally so a failure while closing cannot leave every combo
            // ignoring keys.
            _cancelandoCombos = true;
            try
            {
                campo.IsDropDownOpen = false;
                campo.Text = "";
            }
            finally
            {
                _cancelandoCombos = false;
                cancelando = false;
            }
        }, RoutingStrategies.Tunnel);

        campo.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // handledEventsToo lets this run even after the control handles the key; it applies
            // only while the list is open and no cancel is running.
            if ((e.Key != Key.Enter && e.Key != Key.Tab) || !campo.IsDropDownOpen ||
                cancelando || _cancelandoCombos)
                return;
            // Tab with Ctrl or Alt is ignored; plain Tab and Shift+Tab both advance.
            if (e.Key == Key.Tab && (e.KeyModifiers & ~KeyModifiers.Shift) != 0)
                return;
            Alcancar(e);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Caixa vazia na escolha: num campo opcional a escolha é limpa e o foco segue; num
    /// obrigatório o foco fica.
    /// </summary>
    private async Task Escolher(AutoCompleteBox campo, bool opcional, Func<object, Task<bool>> aceitar, Control proximo)
    {
        campo.IsDropDownOpen = false;
        // Passing null clears the choice; focus moves only if the acceptance returns true, so a
        // required field keeps focus.
        if (opcional && Vm?.PodeEditar == true && await aceitar(null!))
            FocarSelecionando(proximo);
    }

    /// <summary>
    /// Busca o código digitado ou lido (Enter, Tab com texto, saída do campo); com
    /// <paramref name="incluir"/>, o produto achado já entra. Um Enter repetido durante a busca
    /// não manda o código de novo.
    /// </summary>
    private async Task ProcessarCodigoAsync(bool incluir)
    {
        // Empty or whitespace-only codes and missing lookups do nothing.
        if (_processandoCodigo || BuscarCodigo == null || string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;
        _processandoCodigo = true;
        try
        {
            // Deixa o evento de tecla terminar antes da busca começar.
            await Task.Yield();
            // Código que não acha produto: o erro aparece e o foco volta ao código.
            if (!await BuscarCodigo(CampoCodigo.Text ?? "")) { await MostrarErroAsync(true); FocarCodigo(); }
            else if (incluir) await IncluirEntradaAsync();
        }
        finally
        {
            // Always released, so a failed lookup does not block later codes.
            _processandoCodigo = false;
        }
    }
}
