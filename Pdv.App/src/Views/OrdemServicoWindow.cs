/*
 * Hosts the editing screen for a service order: autocomplete fields for client, responsible,
 * product and vehicle, a code field fed by typing or a barcode reader, and quantity and unit-price
 * fields. The window does not do the work itself. The owner assigns the public Func properties,
 * and the window calls them from key shortcuts and field events, while edit state comes from the
 * OrdemServicoViewModel held in DataContext. A close request is cancelled and turned into Voltar
 * until Concluir sets the permission flag. While the view model reports Ocupado, shortcuts and
 * close requests do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    /// <summary>Quantidade mínima de letras para a lista de veículos aparecer</summary>
    public const int MinimoDaBuscaDeVeiculo = 2;

    private const string CelulaResponsavel = "responsavelItem";

    /// <summary>
    /// The three Buscar delegates get the typed text (empty instead of null) and return the
    /// dropdown items. When one is unassigned, its field's populator returns an empty array.
    /// </summary>
    public Func<string, Task<System.Collections.Generic.IEnumerable<object>>> BuscarClientes { get; set; }
    public Func<string, Task<System.Collections.Generic.IEnumerable<object>>> BuscarProdutos { get; set; }
    public Func<string, Task<System.Collections.Generic.IEnumerable<object>>> BuscarResponsaveis { get; set; }
    public Func<Task<bool>> Incluir { get; set; }
    public Func<string, Task<bool>> BuscarCodigo { get; set; }
    public Func<ProdutoAmigavel, Task<bool>> SelecionarProduto { get; set; }
    public Func<Task> Importar { get; set; }
    public Func<Task> Sincronizar { get; set; }
    public Func<Task> Desconto { get; set; }
    public Func<Task> CadastrarCliente { get; set; }
    public Func<Task> Salvar { get; set; }
    public Func<Task> SalvarWhatsApp { get; set; }
    public Func<Task> Faturar { get; set; }
    public Func<Task> Voltar { get; set; }
    public Func<ItemOrcamentoTela, string, string, Task> Editar { get; set; }
    public Func<ItemOrcamentoTela, Task> Remover { get; set; }
    public Func<ItemOrcamentoTela, Task> AbrirDetalhe { get; set; }
    public bool FocoNoItemDepoisDeIncluir { get; set; }

    /// <summary>
    /// Set only by Concluir; the Closing handler lets the window close only when this is true.
    /// </summary>
    private bool _permitirFechar;
    private bool _processandoCodigo;
    private bool _focarInicioAoLiberar;
    private bool _erroNovo;
    private bool _modalAberto;
    private OrdemServicoViewModel _vmDoErro;
    /// <summary>
    /// Holds 1920 until the first SizeChanged replaces it with the real width.
    /// </summary>
    private double _largura = 1920;
    private ProdutoParaVenda _produtoPreparado;
    private bool _incluindoEntrada;
    private bool _cancelandoCombos;
    private readonly HashSet<TextBox> _editandoCelulas = new();
    private Control[] _ordemTab = Array.Empty<Control>();
    private bool _listarVeiculos;
    private bool _aceiteDaLista;
    private VeiculoOficina _veiculoAoAbrir;
    private readonly HashSet<AutoCompleteBox> _responsaveisLigados = new();
    private AutoCompleteBox _listarTodosNaCelula;
    private bool _sincronizandoCelula;

    /// <summary>
    /// Null when DataContext is absent or of another type; Travada is then false, so nothing is
    /// locked.
    /// </summary>
    private OrdemServicoViewModel Vm => DataContext as OrdemServicoViewModel;
    private bool Travada => Vm is { Ocupado: true };

    public OrdemServicoWindow()
    {
        InitializeComponent();

        // Below 1200 the narrow layout is used. For example, a width of 1100 gives body columns
        // "*,240", while 1366 gives "*,300" and the wider entry columns. Every descendant Grid
        // with class "colunas" is then recomputed, so rows already on screen follow the new width.
        SizeChanged += (_, e) =>
        {
            _largura = e.NewSize.Width;
            Classes.Set("estreita", e.NewSize.Width < 1200);
            var estreita = Classes.Contains("estreita");
            GradeCorpo.ColumnDefinitions = new ColumnDefinitions(estreita ? "*,240" : "*,300");
            GradeEntrada.ColumnDefinitions = new ColumnDefinitions(estreita ? "90,*,56,72,72,88" : "105,*,64,86,86,100");
            foreach (var grade in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("colunas")))
                AtualizarColunas(grade);
        };

        // The four async fields wait 300 ms after typing before their populators run.
        CampoCliente.MinimumPopulateDelay = CampoProduto.MinimumPopulateDelay =
            CampoResponsavel.MinimumPopulateDelay = CampoVeiculo.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        // Two guards surround the search. Before it, the text is checked against the selected
        // client's name and the dropdown state, and a match ends population by throwing
        // TaskCanceledException. After the await, the result is checked against the field's
        // current text and selection, so a reply that arrives after the user has moved on is
        // dropped the same way.
        CampoCliente.AsyncPopulator = async (texto, _) =>
        {
            if (BuscarClientes is null) return Array.Empty<object>();
            // escolha direta (tab no 1º item)
            var cliente = CampoCliente.SelectedItem as ClienteAmigavel;
            if (EscolhaNoCombo.EcoDaEscolha(texto, cliente?.Nome, CampoCliente.IsDropDownOpen))
                throw new TaskCanceledException();
            var lista = await BuscarClientes(texto ?? "");
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
                throw new TaskCanceledException();
            return lista;
        };
        // Same two guards as the client field, checked against the selected responsible's name.
        CampoResponsavel.AsyncPopulator = async (texto, _) =>
        {
            if (BuscarResponsaveis is null) return Array.Empty<object>();
            var responsavel = CampoResponsavel.SelectedItem as ResponsavelAmigavel;
            if (EscolhaNoCombo.EcoDaEscolha(texto, responsavel?.Nome, CampoResponsavel.IsDropDownOpen))
                throw new TaskCanceledException();
            var lista = await BuscarResponsaveis(texto ?? "");
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoResponsavel.Text, CampoResponsavel.SelectedItem))
                throw new TaskCanceledException();
            return lista;
        };
        // Same two guards, checked against the selected product's name.
        CampoProduto.AsyncPopulator = async (texto, _) =>
        {
            if (BuscarProdutos is null) return Array.Empty<object>();
            var produto = CampoProduto.SelectedItem as ProdutoAmigavel;
            if (EscolhaNoCombo.EcoDaEscolha(texto, produto?.Nome, CampoProduto.IsDropDownOpen))
                throw new TaskCanceledException();
            var lista = await BuscarProdutos(texto ?? "");
            if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoProduto.Text, CampoProduto.SelectedItem))
                throw new TaskCanceledException();
            return lista;
        };
        CampoVeiculo.AsyncPopulator = PopularVeiculosAsync;
        ConfigurarNavegacao();

        // leitor de código de barras: código + Enter cai no campo (Enter no campo busca)
        CampoCodigo.KeyDown += async (_, e) =>
        {
            // Enter processes with true. Tab processes with false only when the field has text; an
            // empty Tab is left unhandled, so focus moves normally.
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
        // Leaving the field also processes the code with false, so the code is processed however
        // focus leaves the field.
        CampoCodigo.LostFocus += async (_, _) => await ProcessarCodigoAsync(false);

        // The entry total is recalculated only when no modal is open, the order is editable and an
        // entry product is present. The unit-price field below uses the same rule.
        CampoQtd.LostFocus += (_, _) =>
        {
            if (!_modalAberto && Vm is { PodeEditar: true, TemProdutoEntrada: true })
                Vm.RecalcularTotalEntrada();
        };
        CampoUnitario.LostFocus += (_, _) =>
        {
            if (!_modalAberto && Vm is { PodeEditar: true, TemProdutoEntrada: true })
                Vm.RecalcularTotalEntrada();
        };
        // Each new DataContext re-runs the error hookup, so it follows the current view model.
        DataContextChanged += (_, _) => LigarErroDaVm();
        Opened += (_, _) => FocarInicio();

        // e.Cancel is set before the await because an async handler cannot cancel the close after
        // yielding. Voltar then decides what happens, unless the screen is busy.
        Closing += async (_, e) =>
        {
            if (_permitirFechar)
                return;
            e.Cancel = true;
            if (!Travada)
                await Executar(Voltar);
        };

        // Tunnel routing lets the window see keys before the focused control. The checks run in a
        // fixed order: repeat suppression, busy lock, responsible-cell undo, Escape kept by a
        // closed combo with text, closing open lists, calendar flyouts, and finally the shortcuts.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            // A held function key or Escape runs its action once; repeats are swallowed here.
            if (e.Key is (>= Key.F1 and <= Key.F24) or Key.Escape &&
                Pdv.App.Teclado.TeclasPresas.EhRepeticao(e))
            {
                e.Handled = true;
                return;
            }
            // While busy, every key except the swallowed repeats passes through unhandled to the
            // focused control.
            if (Travada) return;
            // célula de responsável em edição: Escape desfaz sem fechar a tela
            if (DesfazerCelulasDeResponsavel(e.Key) && e.Key == Key.Escape)
            {
                e.Handled = true;
                return;
            }
            // Escape num combo fechado com texto fica com o próprio combo
            if (e.Key == Key.Escape && Vm?.PodeEditar == true &&
                Combos().Any(c => c.IsKeyboardFocusWithin && !c.IsDropDownOpen && !string.IsNullOrEmpty(c.Text)))
                return;
            // atalho com lista aberta: fecha as listas sem escolher
            if (e.Key is Key.Escape or Key.F2 or Key.F3 or Key.F4 or Key.F6 or Key.F9 or Key.F10)
            {
                // _cancelandoCombos is true only while the lists close and is reset in finally.
                // Escape stops here once the lists are closed, while F2 to F10 go on to run their
                // shortcut.
                if (Combos().Any(c => c.IsDropDownOpen))
                {
                    _cancelandoCombos = true;
                    try { foreach (var combo in Combos()) EscolhaNoCombo.FecharSemEscolher(combo); }
                    finally { _cancelandoCombos = false; }
                    if (e.Key == Key.Escape) { e.Handled = true; return; }
                }
            }
            // While either calendar flyout is open, only Escape acts, and it hides both flyouts.
            // Other keys stay with the calendar.
            if (BotaoCalendarioInicio.Flyout?.IsOpen == true || BotaoCalendarioPrevisao.Flyout?.IsOpen == true)
            {
                if (e.Key != Key.Escape) return;
                BotaoCalendarioInicio.Flyout?.Hide();
                BotaoCalendarioPrevisao.Flyout?.Hide();
                e.Handled = true;
                return;
            }
            // acao is null for keys outside the map or when the mapped delegate was never
            // assigned.
            var acao = e.Key switch
            {
                Key.Escape => Voltar,
                Key.F2 => Importar,
                Key.F3 => Salvar,
                Key.F4 => Faturar,
                Key.F6 => Desconto,
                Key.F9 => SalvarWhatsApp,
                Key.F10 => Sincronizar,
                _ => null
            };
            // Non-shortcut keys leave here unhandled.
            if (e.Key is not (Key.Escape or Key.F2 or Key.F3 or Key.F4 or Key.F6 or Key.F9 or Key.F10)) return;
            // Shortcut keys are marked handled even when the checks below stop them from running.
            e.Handled = true;
            if (acao is null || Travada) return;
            // F2, F6, F9 and F10 each need a view-model flag; a null Vm fails all four.
            if (e.Key == Key.F2 && Vm?.PodeImportar != true) return;
            if (e.Key == Key.F6 && Vm?.PodeDesconto != true) return;
            if (e.Key == Key.F9 && Vm?.PodeWhatsApp != true) return;
            if (e.Key == Key.F10 && Vm?.TemPendentes != true) return;
            // F3 and F9 share SalvarOrdemAsync with different delegates. Only Escape reaches the
            // plain Executar(Voltar) path.
            if (e.Key == Key.F4)
                await FaturarAsync();
            else if (e.Key == Key.F2)
                await ImportarOrdemAsync();
            else if (e.Key is Key.F3 or Key.F9)
                await SalvarOrdemAsync(acao);
            else if (e.Key == Key.F6)
                await DescontoAsync();
            else if (e.Key == Key.F10)
                await SincronizarAsync();
            else
                await Executar(acao);
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Builds a new array on each call; the keyboard handler and PrepararProximo both walk this set
    /// of seven fields.
    /// </summary>
    private AutoCompleteBox[] Combos() =>
        [CampoCliente, CampoVendedor, CampoStatus, CampoResponsavel, CampoGarantia, CampoProduto, CampoVeiculo];

    /// <summary>
    /// The flag must be set before Close so the Closing handler lets the window go.
    /// </summary>
    public void Concluir() { _permitirFechar = true; Close(); }

    /// <summary>Limpa os campos para uma ordem nova</summary>
    public void PrepararProximo()
    {
        // Each combo's selection is cleared before its text.
        foreach (var combo in Combos())
        {
            combo.SelectedItem = null;
            combo.Text = "";
        }
        // Both dates reset to today.
        DefinirDatas(DateTime.Today, DateTime.Today);
        _focarInicioAoLiberar = true;
        FocarInicio();
    }

    /// <summary>Prepara o formulário para abrir uma ordem existente</summary>
    public void PrepararEdicao(DateTime? inicio, DateTime? previsao)
    {
        // Unlike PrepararProximo, this leaves the combos untouched, accepts null dates and does
        // not move focus right away.
        _produtoPreparado = null;
        DefinirDatas(inicio, previsao);
        _focarInicioAoLiberar = true;
    }
}
