/*
 * Service order window: the constructor applies theme and header setup, attaches a parts modal
 * host to the content, and subscribes open and activate handlers plus window-level keyboard,
 * text-input and pointer handlers. Each key press goes first to AtalhoOverlay. If the overlay does
 * not take it, the handler works through these in order: Escape cancels active alts in service
 * lists, keys typed in a text box may move focus, Enter on the item detail list goes to the view
 * model, and anything else is offered as a quick restyle shortcut. Holding Alt while pressing the
 * pointer prepares the shortcut overlay, and releasing Alt closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Pdv.App.Ui;
using Pdv.App.ViewModels;
using Pdv.App.Visualizacao.Modais;
using Pdv.App.Visualizacao.Janelas.Lancamento;
using ResponsavelAmigavel = Pdv.App.ViewModels.ResponsavelAmigavel;
using Pdv.App.Visualizacao.Ui;
using Pdv.Dados.Ordens;
using Pdv.Fiscal;
using Pdv.Nucleo;
using Pdv.Tef;
using Pdv.App.Visualizacao.Ui.Cores;
using Pdv.App.Views.Controls;
using Pdv.App.Ui.Pecas;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    /// <summary>
    /// Set only while the Enter branch for the item detail list runs, and cleared in its finally
    /// block, so it is true only during that synchronous handling.
    /// </summary>
    private bool _moverSelecaoListaComFoco;
    private ListBox? _listaItensDetalhe;

    public OrdemServicoWindow()
    {
        InitializeComponent();

        if (X07TemaAvaloniaFusao.JanelaSemIconeEdicaoPecas && Icon is not null)
            Icon = null;
        X23DialogoMonitorCabecalho.Aplicar(this);

        var backend = SkiaGradientCache.Backend<SkiaGradientCache.PartsRegionSnapshot>(Content as Visual);
        TemaPartsModalHost.AttachStandard(Content as Visual, backend,
            TemaLocalPartsFusaoIndice.SurfaceLayer);

        // Handlers on the same event run in the order they were subscribed, so settings are synced
        // before the first field is focused and before pending outputs are collected.
        Opened += AoAbrirSincronizarConfiguracoes;
        Opened += AoFocarPrimeiroCampo;
        Opened += AoRecolherSaidasOsPendentesAoAbrir;

        Activated += (_, _) => CorrigirFocoSeNecessario();
        Opened += (_, _) => X27FocoFluxoVk7.Aplicar(this);

        // Tunnel routing lets the window see the key before the focused child, so shortcuts can
        // act before a TextBox uses the key.
        AddHandler(KeyDownEvent, AoTeclarJanela, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, AoSoltarAceleradorVista, RoutingStrategies.Tunnel | RoutingStrategies.Direct);
        AddHandler(TextInputEvent, AoInterceptarDigitoDetalheEmImpressao, RoutingStrategies.Tunnel | RoutingStrategies.Direct);
        AddHandler(PointerPressedEvent, AoPrepararAcelerador, RoutingStrategies.Tunnel);
    }

    private void AoRecolherSaidasOsPendentesAoAbrir(object? sender, System.EventArgs e)
    {
        if (DataContext is not OrdemServicoViewModel viewModel)
            return;
        viewModel.RecolherAoAbrirJanela();
    }

    private void AoSoltarAceleradorVista(object? sender, KeyEventArgs e)
    {
        // Releasing either Alt key closes the overlay that a pointer press with Alt held prepared.
        if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt)
            AtalhoOverlay.EncerrarNaJanela(this);
    }

    private void AoPrepararAcelerador(object? sender, PointerPressedEventArgs e)
    {
        Avalonia.Input.KeyModifiers modificadores = e.KeyModifiers;

        if ((modificadores & Avalonia.Input.KeyModifiers.Alt) == Avalonia.Input.KeyModifiers.Alt)
            AtalhoOverlay.PrepararParaPrefixo(this);
    }

    // Na impressão manual a marca "4ª como manual" não tem votação (é o usuário
    // quem decide por qual aparelho sai) — então qualquer dígito serve de "votar
    // no 4" para o detalhe, e o dígito não vai para o campo de busca.
    private void AoInterceptarDigitoDetalheEmImpressao(object? sender, TextInputEventArgs e)
    {
        if (DataContext is not OrdemServicoViewModel viewModel
            || !viewModel.MarcaVirarTextoManualVisivel)
            return;
        // Input that is already handled, or that arrives while the launch modal is opening, is
        // left alone.
        if (e.Handled || viewModel.AberturaModalLancamento)
            return;
        // Only a single character from '0' to '9' counts: "7" votes, while "12" or "a" go on to
        // the field.
        if (e.Text is not { Length: 1 } || e.Text[0] is not (>= '0' and <= '9'))
            return;
        viewModel.VotarNaQuartaViaSeTela();
        e.Handled = true;
    }

    private void AoTeclarJanela(object? sender, KeyEventArgs e)
    {
        // If the overlay captured the key, or an earlier handler marked it handled, nothing below
        // runs.
        bool atalhoOverlayCapturado = AtalhoOverlay.ProcessarChaveNaJanela(this, e);

        if (atalhoOverlayCapturado || e.Handled)
            return;

        // Escape is consumed only when at least one service list has an active alt; then every
        // list cancels its alts, otherwise Escape falls through.
        if (e.KeyModifiers == KeyModifiers.None
            && e.Key == Key.Escape
            && Content is Visual visualConteudo
            && visualConteudo.FindAll<OsServicosLista>().Any(servicos => servicos.TemAltAtivo))
        {
            foreach (OsServicosLista servicos in visualConteudo.FindAll<OsServicosLista>())
                servicos.CancelarAltsAtivos();
            e.Handled = true;
            return;
        }

        if (this.FocoAtualEstaEmTextBox() && e.KeyModifiers == KeyModifiers.None)
        {
            // The key stays unhandled so the TextBox still receives it; for Enter, the focus move
            // is posted at Background priority so it runs after the TextBox has processed the key.
            if (!this.EhNavegacaoPorTeclado())
            {
                if (e.Key == Key.Enter)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Focus is read again when the post runs, and it moves unless that text
                        // box reports unmarked text after insertion.
                        if (!CampoTemTextoNaoMarcadoAposInsercao(GetFocusManager()?.GetFocusedElement() as TextBox))
                            this.MoverFocoAutomatico(e.Key);
                    }, DispatcherPriority.Background);
                }
                return;
            }

            this.MoverFocoAutomatico(e.Key);
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter && EhListaItensDetalhe())
        {
            PoderDeGerenciamentoFocosEntrada.ConcederCota(this);
            _moverSelecaoListaComFoco = true;

            try
            {
                e.Handled = true;
                if (DataContext is OrdemServicoViewModel viewModelEnter
                    && TryGetFocus() is ListBox listaEnter)
                {
                    // The returned value is discarded, so the flag is reset as soon as this call
                    // returns.
                    _ = viewModelEnter.EncerrarEnterNaLista(listaEnter);
                }
                else
                    AbrirDetalheDoFocoSePossivel();
                return;
            }
            finally
            {
                _moverSelecaoListaComFoco = false;
            }
        }

        VisualEstiloRedefinirAtalho(e);
    }

    private void AoEditarQuantidade(object? sender, RoutedEventArgs e)
    {
        // The item comes from the sending TextBox's Tag; a sender without an ItemOrdemServico tag
        // is ignored.
        if (!ViewModelPode("item") || DataContext is not OrdemServicoViewModel viewModel)
            return;

        if (sender is TextBox { Tag: ItemOrdemServico item })
            viewModel.EditarQuantidade(item);
    }

    /// <summary>
    /// Returns true and marks the key handled only if there are no modifiers, the focus allows edit
    /// shortcuts and the view model accepts the key.
    /// </summary>
    private bool VisualEstiloRedefinirAtalho(KeyEventArgs e)
    {
        if (DataContext is not OrdemServicoViewModel viewModel)
            return false;

        if (e.KeyModifiers == KeyModifiers.None
            && FocoAtualPermitirAtalhosEdicao()
            && viewModel.VisualEstiloRedefinirRapidoAtalho(e.Key))
        {
            e.Handled = true;
            return true;
        }
        return false;
    }
}
