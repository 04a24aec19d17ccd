using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

// Tela do orçamento: cabeçalho, entrada de produto, lista de itens e
// pagamento.
namespace Pdv.App.Views
{
    public partial class OrcamentoWindow : Window
    {
        /// <summary>
        /// Set only by Concluir, just before Close; MostrarErroAsync and ProcessarCodigoAsync both
        /// check it so no dialog or queued code runs while the window is closing.
        /// </summary>
        private bool _permitirFechar;
        private bool _processandoCodigo;
        private bool _codigoNaFila;
        // Marca uma mensagem da VM que ainda não foi mostrada.
        private bool _erroNovo;
        /// <summary>
        /// True while a warning dialog is up; EditarCampo and AoSairTotal return early while it is
        /// set, so losing focus to the dialog does not apply or recalculate a cell.
        /// </summary>
        private bool _modalAberto;
        private OrcamentoViewModel? _vmDoErro;
        /// <summary>
        /// Identity of the last product prepared by SelecionarProduto; a new pick of the same
        /// product with its description still in the field skips the second preparation.
        /// </summary>
        private Pdv.Nucleo.Venda.ProdutoParaVenda? _produtoPreparado;
        private bool _incluindoEntrada;
        private bool _cancelandoCombos;
        // Células da grade em edição: a mesma célula não é aplicada duas
        // vezes ao mesmo tempo.
        private readonly HashSet<TextBox> _editandoCelulas = new();
        private Control[] _ordemTab = null!;

        // Ligados pelo orquestrador.
        public Func<string, Task<IEnumerable<object>>>?                   BuscarClientes { get; set; }
        public Func<string, Task<IEnumerable<object>>>?                   BuscarProdutos { get; set; }
        public Func<Task<bool>>?                                          Incluir        { get; set; }
        public Func<string, Task<bool>>?                                  BuscarCodigo   { get; set; }
        public Func<ProdutoAmigavel, Task<bool>>?                         SelecionarProduto { get; set; }
        public Func<Task>?                                                Importar       { get; set; }
        public Func<Task>?                                                Sincronizar    { get; set; }
        public Func<Task>?                                                Desconto       { get; set; }
        public Func<Task>?                                                CadastrarCliente { get; set; }
        public Func<bool, Task>?                                          Confirmar      { get; set; }
        public Func<Task>?                                                Faturar        { get; set; }
        public Func<Task>?                                                Voltar         { get; set; }
        public Func<ItemOrcamentoTela, string, bool, Task>?               Editar         { get; set; }
        public Func<ItemOrcamentoTela, Task>?                             Remover        { get; set; }
        public Func<Task>?                                                Tabela1        { get; set; }
        public Func<Task>?                                                Tabela2        { get; set; }

        private OrcamentoViewModel? Vm => DataContext as OrcamentoViewModel;

        public OrcamentoWindow()
        {
            InitializeComponent();
            CampoCliente.AsyncPopulator = PopularClientesAsync;
            CampoProduto.AsyncPopulator = PopularProdutosAsync;
            CalendarioOrcamento.Configurar(BotaoCalendario, CalendarioValidade, CampoValidade);
            ConfigurarNavegacao();
            AddHandler(KeyDownEvent, IgnorarAtalhoRepetido, RoutingStrategies.Tunnel);
        }

        // Nada roda com uma ação em andamento nem com o pagamento
        // incluindo.
        private bool Travada => Vm is { } v && (v.Ocupado || v.Pagamento.Incluindo);

        // A tela só fecha pelo resultado.
        public void Concluir(ResultadoOrcamento resultado)
        {
            // Set before Close so the closing check can let this close through; other ways of
            // closing depend on this flag.
            _permitirFechar = true;
            Close(resultado);
        }

        // As 8 colunas da grade de itens: largas, ou estreitas quando a
        // janela tem a classe «estreita».
        private void AoCarregarColunas(object? s, RoutedEventArgs e)
        {
            if (s is Grid grid) AtualizarColunas(grid);
        }

        private void AtualizarColunas(Grid grid)
        {
            // The second column is 0 wide in the narrow layout, so its content is hidden rather
            // than removed; both lists must keep 8 entries to match the grid.
            grid.ColumnDefinitions = Classes.Contains("estreita")
                ? ColumnDefinitions.Parse("76,0,*,60,70,128,84,32")
                : ColumnDefinitions.Parse("92,105,*,72,90,150,100,34");
        }

        public void FocarCodigo()
        {
            CampoCodigo.Focus();
            CampoCodigo.SelectAll();
        }

        // O cabeçalho começa por vendedor e cliente; se já vem preso
        // (um vendedor operador), parte do cliente direto.
        public void FocarInicio() =>
            FocarSelecionando(Vm?.VendedorTravado == true ? CampoCliente : CampoVendedor);

        /// <summary>
        /// Switches to table 2 when table 1 is active, and to table 1 in every other case,
        /// including when there is no VM.
        /// </summary>
        private Task AlternarTabelaAsync()
            => AplicarTabelaAsync(Vm?.TabelaUmAtiva == true ? Tabela2 : Tabela1);

        private Task AplicarTabelaAsync(Func<Task>? troca)
            => troca is { } t ? ComCelulaAplicadaAsync(() => Executar(t)) : Task.CompletedTask;

        // Leva o foco de volta à célula onde a edição parou, só se nada
        // dialogou na frente depois.
        private void VoltarACelula(ItemOrcamentoTela? linha, bool desconto)
        {
            // Nothing is refocused when a modal has focus, the window is hidden, editing is
            // blocked, or the row has since left Itens.
            if (linha is not null && IsVisible && DialogoModal.SemFoco(this)
                && Vm is { PodeEditar: true } vm && vm.Itens.Contains(linha))
                FocarCelula(linha, desconto);
        }

        // Qualquer mensagem nova na VM fica marcada para ser mostrada. A
        // janela assiste o PropertyChanged da VM em vez de assinar um
        // evento dela — quem troca o DataContext não precisa saber desta
        // tela.
        private void LigarErroDaVm()
        {
            // Unhooks the previous VM first, so switching DataContext leaves no handler on the old
            // VM and no double handler on the same one.
            if (_vmDoErro is not null) _vmDoErro.PropertyChanged -= AoMudarErro;
            _vmDoErro = Vm;
            if (_vmDoErro is not null) _vmDoErro.PropertyChanged += AoMudarErro;
        }

        private void AoMudarErro(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OrcamentoViewModel.Erro) && Vm?.TemErro == true)
                _erroNovo = true;
        }

        private void InformarErro(string? mensagem)
        {
            Vm?.InformarErro(mensagem);
            // Reads TemErro after the call, so a null or empty message leaves nothing marked to
            // show.
            _erroNovo = Vm?.TemErro == true;
        }

        // Mostra a mensagem nova da VM uma só vez, e só com a tela aberta
        // e sem outro aviso na frente.
        public async Task MostrarErroAsync(bool enterFecha = true)
        {
            // Returns without clearing _erroNovo, so a message blocked by an open dialog or a busy
            // VM is still shown by a later call.
            if (!_erroNovo || _modalAberto || !IsVisible || _permitirFechar) return;
            // A busy VM keeps the message for later instead of showing it in the middle of an
            // action.
            if (Vm is not { TemErro: true, Ocupado: false } vm) return;

            // Cleared before the await, so a second call made while the dialog is open finds
            // nothing new and returns.
            _erroNovo = false;
            _modalAberto = true;
            try   { await AvisoWindow.MostrarAsync(this, vm.Erro!, "ATENÇÃO", enterFecha); }
            finally { _modalAberto = false; }
        }

        // -- check-out: as duas entradas (manual e leitor) --------------

        private async Task ProcessarCodigoAsync(bool incluir)
        {
            // Enter repetido ou o F9 em cima de um Enter lento não pode
            // mandar dois códigos ao mesmo tempo: o Enter que chega no meio fica na fila.
            if (_processandoCodigo) { _codigoNaFila |= incluir; return; }
            if (string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;
            _processandoCodigo = true;
            try
            {
                // Yields first so the pending key event finishes before the lookup starts; the
                // flag set above already blocks a second Enter or F9 during that gap.
                await Task.Yield();
                // Código que não acha produto: o erro aparece e o foco volta ao código.
                if (!await BuscarCodigo!(CampoCodigo.Text ?? "")) { await MostrarErroAsync(); FocarCodigo(); }
                else if (incluir) await IncluirEntradaAsync();
            }
            finally
            {
                _processandoCodigo = false;
                // The queue is drained only while the window is still open and not closing through
                // Concluir, so nothing is processed on a screen about to close.
                if (IsVisible && !_permitirFechar) await ProcessarFila();
            }
        }

        /// <summary>O Enter que chegou durante a busca de um código roda agora, uma vez, com o código que estiver no campo.</summary>
        private async Task ProcessarFila()
        {
            if (!_codigoNaFila) return;
            _codigoNaFila = false;
            if (!string.IsNullOrWhiteSpace(CampoCodigo.Text)) await ProcessarCodigoAsync(true);
        }

        // -- despacho: operações assíncronas e exceções -----------------

        private async Task Executar(Func<Task>? acao)
        {
            // While Travada is true the call is dropped, not queued; the user has to repeat the
            // action.
            if (acao is null || Travada) return;
            try   { await acao(); }
            // OutOfMemory não é engolido aqui.
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The exception dialog sets _modalAberto like MostrarErroAsync, so grid edits
                // fired by the focus change are ignored until it closes.
                _modalAberto = true;
                try   { await AvisoWindow.MostrarAsync(this, ex.Message); }
                finally { _modalAberto = false; }
            }
            // Runs after the action whether it failed or not, so a message the action left in the
            // VM appears after any exception dialog, never on top of it.
            await MostrarErroAsync();
        }

        // -- handlers dos botões (ligados pela .axaml) ------------------

        private async void AoIncluir(object? s, RoutedEventArgs e) => await IncluirEntradaAsync();

        private async void AoImportar(object? s, RoutedEventArgs e)    => await Executar(Importar);
        private async void AoSincronizar(object? s, RoutedEventArgs e) => await Executar(Sincronizar);

        private async void AoDesconto(object? s, RoutedEventArgs e) => await DescontoAsync();

        private Task DescontoAsync()
        {
            return Vm?.PodeEditar == true
                ? ComCelulaAplicadaAsync(() => Executar(Desconto))
                : Task.CompletedTask;
        }

        private async void AoTabela1(object? s, RoutedEventArgs e) => await AplicarTabelaAsync(Tabela1);
        private async void AoTabela2(object? s, RoutedEventArgs e) => await AplicarTabelaAsync(Tabela2);
        private async void AoCadastrarCliente(object? s, RoutedEventArgs e) => await Executar(CadastrarCliente);

        private async void AoConfirmar(object? s, RoutedEventArgs e) => await ConfirmarOrcamentoAsync(false);
        private async void AoWhatsApp(object? s, RoutedEventArgs e) => await ConfirmarOrcamentoAsync(true);
        private async void AoFaturar(object? s, RoutedEventArgs e) => await FaturarAsync();

        private Task FaturarAsync()
        {
            return Vm?.PodeEditar == true
                ? ComCelulaAplicadaAsync(async () => { await Executar(Faturar); FocarPeloErro(); })
                : Task.CompletedTask;
        }

        private async void AoVoltar(object? s, RoutedEventArgs e) => await Executar(Voltar);

        // O botão de seta abre a lista de vendedores.
        private void AoListarVendedores(object? s, RoutedEventArgs e) => CampoVendedor.IsDropDownOpen = true;

        private void AoListarClientes(object? s, RoutedEventArgs e)
        {
            CampoCliente.Focus();
            // Campo vazio abre a lista; preenchido, a seta limpa o texto.
            if (string.IsNullOrEmpty(CampoCliente.Text)) CampoCliente.IsDropDownOpen = true;
            else CampoCliente.Text = "";
        }

        private async void AoRemover(object? s, RoutedEventArgs e)
        {
            if (s is Control { DataContext: ItemOrcamentoTela item })
                await Executar(() => Remover is { } r ? r(item) : Task.CompletedTask);
        }

        // Quantidade e desconto editados direto na grade: só o que mudou
        // chega na ação.
        private async void AoEditarQuantidade(object? s, RoutedEventArgs e) => await EditarCampo(s, false);
        private async void AoEditarDesconto(object? s, RoutedEventArgs e)   => await EditarCampo(s, true);

        private async Task EditarCampo(object? s, bool desconto)
        {
            // A cell already in _editandoCelulas is skipped, so the LostFocus raised when the
            // exception dialog takes focus cannot apply the same edit again.
            if (_modalAberto || s is not TextBox { DataContext: ItemOrcamentoTela item } campo
                || _editandoCelulas.Contains(campo)) return;
            if (Vm?.PodeEditar != true)
            {
                // When editing is not allowed, the typed text is thrown away and the item's
                // current value is put back.
                campo.Text = desconto ? item.DescontoItemTexto : item.QuantidadeTexto;
                return;
            }

            _editandoCelulas.Add(campo);
            try
            {
                string atual = desconto ? item.DescontoItemTexto : item.QuantidadeTexto;
                // Unchanged text does not reach Editar, so simply tabbing through a cell does
                // nothing.
                if (campo.Text == atual) return;

                await Executar(() => Editar?.Invoke(item, campo.Text ?? "", desconto) ?? Task.CompletedTask);
                // After Editar, the cell is rewritten from the item, so the text the VM formatted
                // or rejected replaces what was typed.
                campo.Text = desconto ? item.DescontoItemTexto : item.QuantidadeTexto;
            }
            finally
            {
                _editandoCelulas.Remove(campo);
            }
        }

        // Ao sair do Total, o unitário é recalculado a partir do total
        // digitado.
        private void AoSairTotal(object? s, RoutedEventArgs e)
        {
            if (!_modalAberto && Vm is { PodeEditar: true } vm) vm.RecalcularUnitarioEntrada(true);
        }

        // -- navegação por teclado ---------------------------------------

        private void ConfigurarNavegacao()
        {
            ConfigurarCombo(CampoVendedor, CampoCliente, escolhido =>
            {
                Vm!.VendedorSelecionado = escolhido as VendedorAmigavel;
                Vm.VendedorTexto = Vm.VendedorSelecionado?.Vendedor.Nome ?? "";
                return Task.FromResult(true);
            }, true, true);

            ConfigurarCombo(CampoCliente, CampoValidade, escolhido =>
            {
                Vm!.Cliente = escolhido as ClienteAmigavel;
                Vm.ClienteTexto = Vm.Cliente?.Nome ?? "";
                return Task.FromResult(true);
            }, true, false);
            ConfigurarCombo(CampoProduto, CampoQtd, async escolhido =>
            {
                if (escolhido is not ProdutoAmigavel p || SelecionarProduto is null) return false;
                // O produto já preparado não é preparado de novo.
                if (_produtoPreparado != p.Produto || Vm!.ProdutoTexto != p.Produto.Descricao)
                {
                    if (!await SelecionarProduto(p)) return false;
                    _produtoPreparado = p.Produto;
                }
                return true;
            }, false, true);

            CampoQtd.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && Vm?.PodeEditar == true)
                {
                    e.Handled = true;
                    Vm.RecalcularTotalEntrada();
                    FocarSelecionando(CampoUnitario);
                }
            };
            CampoUnitario.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && Vm?.PodeEditar == true)
                {
                    e.Handled = true;
                    Vm.RecalcularTotalEntrada();
                    FocarSelecionando(CampoTotal);
                }
            };
            CampoTotal.KeyDown += async (_, e) =>
            {
                if (e.Key == Key.Enter && Vm?.PodeEditar == true)
                {
                    e.Handled = true;
                    // O Enter no total inclui o item.
                    await IncluirEntradaAsync();
                }
            };
            // Letra a letra a entrada acompanha o campo em foco.
            foreach (TextBox campo in new[] { CampoQtd, CampoUnitario, CampoTotal })
                campo.TextChanged += (_, _) =>
                {
                    // Only the field holding keyboard focus writes back, so the programmatic
                    // updates made by the recalculations do not feed back into each other.
                    if (!(campo.IsKeyboardFocusWithin && Vm is { PodeEditar: true, TemProdutoEntrada: true } v)) return;
                    // Quantity and unit price drive the total; typing in the total drives the unit
                    // price instead.
                    if (campo == CampoQtd)            { v.QuantidadeEntrada = campo.Text ?? ""; v.RecalcularTotalEntrada(); }
                    else if (campo == CampoUnitario)  { v.UnitarioEntrada   = campo.Text ?? ""; v.RecalcularTotalEntrada(); }
                    else                              { v.TotalEntrada      = campo.Text ?? ""; v.RecalcularUnitarioEntrada(); }
                };
            CampoValidade.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; FocarSelecionando(CampoObs); } };
            CampoObs.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; FocarSelecionando(CampoObsInterna); } };
            CampoObsInterna.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Pagamento.FocarForma(); } };
            // A seção de pagamento pede a volta ao último campo do cabeçalho.
            Pagamento.PediuVoltarCampo += () => FocarSelecionando(CampoObsInterna);
            Pagamento.CampoForma.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // O Tab na forma de pagamento segue a ordem da tela e fecha
                // a lista.
                if (e.Key != Key.Tab || Vm?.PodeEditar != true) return;
                e.Handled = true;
                // Tunnel routing lets this handler see Tab before the combo box uses it.
                FocarSelecionando(ProximoTab(Pagamento.CampoForma, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
                Pagamento.CampoForma.IsDropDownOpen = false;
            }, RoutingStrategies.Tunnel);

            ConfigurarDigitacaoValidade();

            // This array is the only Tab order on the screen; a new control that is missing here
            // is skipped, because the window handler below only moves between the listed controls.
            _ordemTab =
            [
                BotaoSincronizar, BotaoImportar, CampoVendedor, CampoCliente,
                CampoObs, CampoObsInterna, CampoValidade,
                CampoCodigo, CampoProduto, CampoQtd, CampoUnitario, CampoTotal,
                BotaoIncluir, ListaItens,
                .. Pagamento.ControlesNaOrdemTab,
                BotaoVoltar, BotaoDesconto, BotaoWhatsApp, BotaoConfirmar, BotaoFaturar,
            ];

            // Tab e Shift+Tab seguem a ordem da tela; com a tela ocupada
            // ou o calendário aberto, o Tab fica como está.
            AddHandler(KeyDownEvent, (_, e) =>
            {
                // Tab is left alone while the VM is busy or the calendar flyout is open.
                if (e.Key != Key.Tab
                    || Vm?.Ocupado == true || BotaoCalendario.Flyout?.IsOpen == true) return;
                // The first listed control that holds focus wins, so a container such as
                // ListaItens also matches when focus is on a cell inside it.
                var atual = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);

                // No autocompletar e numa célula da lista em edição, o Tab
                // fica com o próprio controle.
                if (atual is null or AutoCompleteBox) return;
                // A TextBox focused inside the list handles Tab itself, moving between cells.
                if (atual == ListaItens && ListaItens.GetVisualDescendants()
                    .OfType<TextBox>().Any(t => t.IsKeyboardFocusWithin)) return;

                // Com código digitado, o Tab fica com o campo de código.
                if (atual == CampoCodigo && !string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;

                e.Handled = true;
                // With an empty list, Tab falls through and moves to the next control in the
                // order.
                if (atual == ListaItens)
                {
                    // Tab entra na quantidade do item selecionado (ou do
                    // primeiro); Shift+Tab, no desconto do último.
                    if (Vm is { Itens.Count: > 0 })
                    {
                        bool voltando = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                        // Shift+Tab enters the last item at its discount cell, the cell reached
                        // last when moving forward.
                        FocarCelula(voltando ? Vm.Itens[^1] : Vm.ItemSelecionado ?? Vm.Itens[0], voltando);
                        return;
                    }
                }
                FocarSelecionando(ProximoTab(atual, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
            }, RoutingStrategies.Tunnel);

            // O Enter na lista abre a célula de quantidade do item.
            ListaItens.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter || Vm is not { PodeEditar: true, TemItens: true }) return;
                e.Handled = true;
                // Enter reaches this only when editing is allowed and there are items, so Itens[0]
                // is never read on an empty list.
                FocarCelula(Vm.ItemSelecionado ?? Vm.Itens[0], false);
            };
        }
    }
}
