/*
 * Window for editing a consignment that holds no business logic itself: the host supplies every
 * operation through the public delegate properties, and the window decides when to call them.
 * Keyboard shortcuts arrive through a tunnelling KeyDown handler, are filtered by the view model's
 * flags (Ocupado, PodeEditar and others), and run through Executar. Executar shows any exception
 * in an AvisoWindow and then any error the view model raised. The fields _modalAberto and
 * _erroNovo are shared across these paths, so only one dialog shows at a time and each error shows
 * once. Closing is refused and routed to Voltar unless Concluir has set _permitirFechar first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.Teclado;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using Pdv.App.ViewModels;
using System.Linq;
using Pdv.Nucleo.Venda;
using System.Windows.Input;

namespace Pdv.App.Views;

public partial class ConsignadoWindow : Window
{
    /// <summary>
    /// A null delegate makes its action a no-op: Executar returns at once, and the autocomplete
    /// populators return an empty list.
    /// </summary>
    public Func<string, Task<IEnumerable<object>>>? BuscarClientes { get; set; }
    public Func<string, Task<IEnumerable<object>>>? BuscarProdutos { get; set; }
    public Func<Task<bool>>? Incluir { get; set; }
    public Func<string, Task<bool>>? BuscarCodigo { get; set; }
    public Func<ProdutoAmigavel, Task<bool>>? SelecionarProduto { get; set; }
    public Func<Task>? Importar { get; set; }
    public Func<Task>? Sincronizar { get; set; }
    public Func<Task>? Desconto { get; set; }
    public Func<Task>? CadastrarCliente { get; set; }
    public Func<bool, Task>? Salvar { get; set; }
    public Func<Task>? Faturar { get; set; }
    public Func<Task>? Voltar { get; set; }
    public Func<Task>? DevolverPorLeitor { get; set; }
    public Func<Task>? DevolverTudo { get; set; }
    public Func<ItemOrcamentoTela, string, string, Task>? Editar { get; set; }
    public Func<ItemOrcamentoTela, Task>? Remover { get; set; }
    /// <summary>Tabela de preço 1 (alternada pelo F1)</summary>
    public Func<Task>? Tabela1 { get; set; }
    /// <summary>Tabela de preço 2 (alternada pelo F1)</summary>
    public Func<Task>? Tabela2 { get; set; }
    /// <summary>
    /// Set only by Concluir; while false, every close request is cancelled in the Closing handler.
    /// </summary>
    private bool _permitirFechar;
    private bool _processandoCodigo;
    /// <summary>
    /// Raised when the view model reports a new error and consumed by MostrarErroAsync, so the same
    /// error is not shown twice.
    /// </summary>
    private bool _erroNovo;
    /// <summary>
    /// True while an AvisoWindow is open; it blocks a second error dialog and keeps lost-focus
    /// recalculation from running behind the dialog.
    /// </summary>
    private bool _modalAberto;
    /// <summary>
    /// Keeps the view model whose PropertyChanged is hooked, so the handler can be detached when
    /// DataContext changes.
    /// </summary>
    private ConsignadoViewModel? _vmDoErro;
    private ProdutoParaVenda? _produtoPreparado;
    private bool _incluindoEntrada;
    private bool _cancelandoCombos;
    private readonly HashSet<TextBox> _editandoCelulas = [];
    private Control[] _ordemTab = [];
    private ConsignadoViewModel? Vm => DataContext as ConsignadoViewModel;
    /// <summary>
    /// A missing view model counts as not busy, so only an explicit Ocupado == true locks the
    /// window.
    /// </summary>
    private bool Travada => Vm?.Ocupado == true;

    public ConsignadoWindow()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            // Width threshold is 1200; at 1100 the window is narrow, so the side column becomes
            // 240 and the entry grid uses the smaller widths.
            Classes.Set("estreita", e.NewSize.Width < 1200);
            var estreita = Classes.Contains("estreita");
            GradeCorpo.ColumnDefinitions = new ColumnDefinitions(estreita ? "*,240" : "*,300");
            GradeEntrada.ColumnDefinitions = new ColumnDefinitions(estreita ? "90,*,56,72,72,88" : "105,*,64,86,86,100");
            // Grids already on screen are resized here; item grids created later get their columns
            // from AoCarregarColunas when they load.
            foreach (var g in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("colunas")))
                AtualizarColunas(g);
        };
        // Lookups wait 300 ms after typing stops, so each keystroke does not trigger a search.
        CampoCliente.MinimumPopulateDelay = CampoProduto.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoCliente.AsyncPopulator = async (texto, _) =>
        {
            if (BuscarClientes == null)
                return [];

            var nome = (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome;
            // Throwing cancellation instead of returning a list abandons this populate and leaves
            // the current list as it is; the check uses the typed text, the selected client's name
            // and the dropdown state.
            if (EscolhaNoCombo.EcoDaEscolha(texto, nome, CampoCliente.IsDropDownOpen))
                throw new TaskCanceledException();

            var itens = await BuscarClientes(texto ?? "");
            // After the await, the user may have typed more or picked an item, so late results are
            // discarded rather than shown.
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
                throw new TaskCanceledException();
            return itens;
        };
        CampoProduto.AsyncPopulator = async (texto, _) =>
        {
            if (BuscarProdutos == null)
                return [];

            // Same cancellation rules as the client field, applied to the selected product.
            var nome = (CampoProduto.SelectedItem as ProdutoAmigavel)?.Nome;
            if (EscolhaNoCombo.EcoDaEscolha(texto, nome, CampoProduto.IsDropDownOpen))
                throw new TaskCanceledException();

            var itens = await BuscarProdutos(texto ?? "");
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoProduto.Text, CampoProduto.SelectedItem))
                throw new TaskCanceledException();
            return itens;
        };
        ConfigurarNavegacao();
        // Enter always processes the code; Tab does so only when the field has text, so Tab on an
        // empty field moves focus normally.
        CampoCodigo.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await ProcessarCodigoAsync(true);
            }
            else if (e.Key == Key.Tab && !string.IsNullOrWhiteSpace(CampoCodigo.Text))
            {
                e.Handled = true;
                await ProcessarCodigoAsync(false);
            }
        };
        // Leaving the field also processes the code, with the same false argument the Tab path
        // passes.
        CampoCodigo.LostFocus += async (_, _) => await ProcessarCodigoAsync(false);
        CampoQtd.LostFocus += (_, _) =>
        {
            // com o alerta aberto não mexe na tela: o total ficaria calculando sozinho atrás do aviso
            if (!_modalAberto && Vm?.PodeEditar == true && Vm.TemProdutoEntrada)
                Vm.RecalcularTotalEntrada();
        };
        CampoUnitario.LostFocus += (_, _) =>
        {
            // Same guard as the quantity field: no recalculation while a dialog is open, the sale
            // is not editable, or no product is in the entry line.
            if (!_modalAberto && Vm?.PodeEditar == true && Vm.TemProdutoEntrada)
                Vm.RecalcularTotalEntrada();
        };
        // Re-hooks the error listener whenever the view model is replaced.
        DataContextChanged += (_, _) => LigarErroDaVm();
        Opened += (_, _) => FocarInicio();
        Closing += async (_, e) =>
        {
            if (_permitirFechar) return;
            // Cancel is set before the first await because the window reads it as soon as the
            // handler yields; the close then runs Voltar, unless the window is busy.
            e.Cancel = true;
            if (!Travada) await Executar(Voltar);
        };
        // Tunnel routing lets the window see keys before the focused control consumes them.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            // Repeats from a held function key or Escape are swallowed, so one long press does not
            // fire the action many times.
            if (e.Key is >= Key.F1 and <= Key.F24 or Key.Escape && TeclasPresas.EhRepeticao(e))
            {
                e.Handled = true;
                return;
            }
            if (Travada)
                return;
            if (e.Key == Key.Escape && Vm?.PodeEditar == true)
            {
                // Escape in the vendor or product field with text and a closed list is left to
                // that control.
                if ((CampoVendedor.IsKeyboardFocusWithin && !CampoVendedor.IsDropDownOpen && !string.IsNullOrEmpty(CampoVendedor.Text))
                    || (CampoProduto.IsKeyboardFocusWithin && !CampoProduto.IsDropDownOpen && !string.IsNullOrEmpty(CampoProduto.Text)))
                    return;
            }
            // With any list open, Escape closes all three lists without selecting and goes no
            // further.
            if (e.Key == Key.Escape && new[] { CampoProduto, CampoCliente, CampoVendedor }.Any(c => c.IsDropDownOpen))
            {
                _cancelandoCombos = true;
                try { foreach (var c in new[] { CampoProduto, CampoCliente, CampoVendedor }) EscolhaNoCombo.FecharSemEscolher(c); }
                finally { _cancelandoCombos = false; }
                e.Handled = true;
                return;
            }
            // While a calendar is open, other keys reach it untouched and Escape only hides it.
            if (BotaoCalendarioData.Flyout?.IsOpen == true || BotaoCalendarioPrevisao.Flyout?.IsOpen == true)
            {
                if (e.Key != Key.Escape) return;
                BotaoCalendarioData.Flyout?.Hide();
                BotaoCalendarioPrevisao.Flyout?.Hide();
                e.Handled = true;
                return;
            }
            Func<Task>? acao = e.Key switch
            {
                Key.Escape => Voltar,
                Key.F1 => AlternarTabelaAsync,
                Key.F2 => Importar,
                Key.F3 => () => SalvarConsignadoAsync(false),
                Key.F4 => Faturar,
                Key.F5 => DevolverPorLeitor,
                Key.F6 => Desconto,
                Key.F9 => () => SalvarConsignadoAsync(true),
                Key.F10 => Sincronizar,
                _ => null
            };
            if (acao == null || Travada) return;
            // Marked handled before the checks below, so a refused shortcut is still swallowed.
            e.Handled = true;
            // F1, F2, F5 and F6 need an editable sale, F1 also needs the price-table option, and
            // F10 needs pending items.
            if ((e.Key is Key.F1 or Key.F2 or Key.F5 or Key.F6) && Vm?.PodeEditar != true) return;
            if (e.Key == Key.F1 && Vm?.MostraTabelaPreco != true) return;
            if (e.Key == Key.F10 && Vm?.TemPendentes != true) return;
            // F4 and F5 go to their own methods, which add their own guard or focus step.
            if (e.Key == Key.F4)
            {
                await FaturarAsync();
                return;
            }
            if (e.Key == Key.F5)
            {
                await AbrirDevolverPorLeitorAsync();
                return;
            }
            // Escape runs Voltar through Executar; F1, F3 and F9 call their methods directly; F6
            // goes through DescontoAsync; the rest are wrapped in ComCelulaAplicadaAsync and
            // Executar.
            if (e.Key == Key.Escape)
                await Executar(acao);
            else if (e.Key is Key.F1 or Key.F3 or Key.F9)
                await acao();
            else if (e.Key == Key.F6)
                await DescontoAsync();
            else
                await ComCelulaAplicadaAsync(() => Executar(acao));
        }, RoutingStrategies.Tunnel);
    }
    public void Concluir(ResultadoOrcamento resultado)
    {
        // The flag must be set before Close, or the Closing handler would cancel this close.
        _permitirFechar = true;
        Close(resultado);
    }

    /// <summary>
    /// Clears the selections, sets both dates to today and puts focus back on the client field for
    /// a new consignment.
    /// </summary>
    public void PrepararProximo()
    {
        CampoCliente.SelectedItem = null;
        CampoCliente.Text = "";
        CampoVendedor.SelectedItem = null;
        CampoVendedor.Text = "";
        CampoProduto.SelectedItem = null;
        CampoProduto.Text = "";
        DefinirDatas(DateTime.Today, DateTime.Today);
        FocarInicio();
    }
    private void LigarErroDaVm()
    {
        // Detaches from the old view model first, so a replaced one no longer sets _erroNovo.
        if (_vmDoErro != null) _vmDoErro.PropertyChanged -= AoMudarErro;
        _vmDoErro = Vm;
        if (_vmDoErro != null) _vmDoErro.PropertyChanged += AoMudarErro;
    }
    private void AoMudarErro(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConsignadoViewModel.Erro) && Vm?.TemErro == true)
            _erroNovo = true;
    }
    private void InformarErro(string? mensagem)
    {
        Vm?.InformarErro(mensagem);
        // The flag follows whether the view model now holds an error, not whether a message was
        // passed.
        _erroNovo = Vm?.TemErro == true;
    }

    public async Task MostrarErroAsync(bool enterFecha = true)
    {
        // An error is shown only if it is new, no dialog is open, the window is visible and not
        // closing; it also needs an idle view model that holds an error.
        if (!_erroNovo || _modalAberto || !IsVisible || _permitirFechar) return;
        var vm = Vm;
        if (vm is not { TemErro: true, Ocupado: false }) return;
        // Cleared before awaiting, so a call made while the dialog is open finds nothing to show.
        _erroNovo = false;
        _modalAberto = true;
        try
        {
            await AvisoWindow.MostrarAsync(this, vm.Erro!, "ATENÇÃO", enterFecha);
        }
        finally
        {
            _modalAberto = false;
        }
    }
    private void AoCarregarColunas(object? s, RoutedEventArgs e)
    {
        if (s is Grid g) AtualizarColunas(g);
    }
    /// <summary>
    /// Nine columns; in the narrow layout the second column is 0, which hides it.
    /// </summary>
    private void AtualizarColunas(Grid grid) => grid.ColumnDefinitions = new ColumnDefinitions(Classes.Contains("estreita")
        ? "70,0,*,58,62,68,120,80,32"
        : "92,105,*,72,72,90,150,100,34");
    public void FocarCodigo()
    {
        CampoCodigo.Focus();
        CampoCodigo.SelectAll();
    }
    public void FocarInicio() => FocarSelecionando(CampoCliente);
    /// <summary>
    /// Toggles the table: when table one is active Tabela2 is applied, otherwise Tabela1.
    /// </summary>
    private async Task AlternarTabelaAsync() => await AplicarTabelaAsync((Vm?.TabelaUmAtiva == true ? Tabela2 : Tabela1)!);
    private Task AplicarTabelaAsync(Func<Task> troca)
    {
        if (troca is null) return Task.CompletedTask;
        return ComCelulaAplicadaAsync(() => Executar(troca));
    }
    private async Task Executar(Func<Task>? acao)
    {
        // Busy or unset means nothing runs and no error dialog appears.
        if (acao == null || Travada) return;
        try { await acao(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _modalAberto = true; try { await AvisoWindow.MostrarAsync(this, ex.Message, "ATENÇÃO", true); } finally { _modalAberto = false; } }
        // Runs even after an exception, so an error the view model set during the action is still
        // shown.
        await MostrarErroAsync();
    }
    private async void AoIncluir(object? s, RoutedEventArgs e) => await IncluirEntradaAsync(false);
    private async void AoImportar(object? s, RoutedEventArgs e) => await Executar(Importar);
    private async void AoSincronizar(object? s, RoutedEventArgs e) => await Executar(Sincronizar);
    private async void AoDesconto(object? s, RoutedEventArgs e) => await DescontoAsync();
    private async void AoTabela1(object? s, RoutedEventArgs e) => await AplicarTabelaAsync(Tabela1!);
    private async void AoTabela2(object? s, RoutedEventArgs e) => await AplicarTabelaAsync(Tabela2!);
    private async void AoDevolverPorLeitor(object? s, RoutedEventArgs e) => await AbrirDevolverPorLeitorAsync();
    private Task DescontoAsync() => Vm?.PodeEditar == true ? ComCelulaAplicadaAsync(() => Executar(Desconto)) : Task.CompletedTask;
    private Task AbrirDevolverPorLeitorAsync() => ComCelulaAplicadaAsync(async () =>
    {
        await Executar(DevolverPorLeitor);
        // Focus returns to the code field only if the window is still open and the sale is still
        // editable.
        if (IsVisible && Vm?.PodeEditar == true) FocarCodigo();
    });

    private async void AoDevolverTudo(object? s, RoutedEventArgs e)
    {
        await Executar(DevolverTudo);
        FocarPeloErro();
    }

    private async void AoSalvar(object? s, RoutedEventArgs e) => await SalvarConsignadoAsync(false);
    private async void AoWhatsApp(object? s, RoutedEventArgs e) => await SalvarConsignadoAsync(true);

    private async void AoFaturar(object? s, RoutedEventArgs e) => await FaturarAsync();
    private async Task FaturarAsync()
    {
        // Does nothing unless the view model allows invoicing.
        if (Vm is not { PodeFaturar: true }) return;
        await ComCelulaAplicadaAsync(async () =>
        {
            await Executar(Faturar);
            FocarPeloErro();
        });
    }
    private async void AoVoltar(object? s, RoutedEventArgs e) => await Executar(Voltar);
    private void AoListarVendedores(object? s, RoutedEventArgs e) => CampoVendedor.IsDropDownOpen = true;
    /// <summary>
    /// One click shows the full list when the field is empty and clears it otherwise.
    /// </summary>
    private void AoListarClientes(object? s, RoutedEventArgs e)
    {
        CampoCliente.Focus();
        if (string.IsNullOrEmpty(CampoCliente.Text))
            CampoCliente.IsDropDownOpen = true; // vazio: abre a lista cheia
        else
            CampoCliente.Text = ""; // com texto o clique limpa o campo
    }
    private async void AoCadastrarCliente(object? s, RoutedEventArgs e) => await Executar(CadastrarCliente);
    private async void AoRemover(object? s, RoutedEventArgs e)
    {
        // The item comes from the clicked control's DataContext; clicks without an item or without
        // Remover are ignored.
        if (s is Control { DataContext: ItemOrcamentoTela item } && Remover != null)
            await Executar(() => Remover(item));
    }
    /// <summary>
    /// Each editor passes EditarCampo a field name string to say which item value changes.
    /// </summary>
    private async void AoEditarQuantidade(object? s, RoutedEventArgs e) => await EditarCampo(s, "quantidadeItem");
    private async void AoEditarDevolvida(object? s, RoutedEventArgs e) => await EditarCampo(s, "quantidadeDevolvida");
    private async void AoEditarDesconto(object? s, RoutedEventArgs e) => await EditarCampo(s, "descontoItem");
}
