/*
 * Main sales screen of the point of sale. The constructor wires keyboard, text, focus and pointer
 * handlers on the code, quantity, description, numeric and discount-chip fields, and each one
 * calls the VendaOrquestrador in Venda or an optional delegate. Many of these handlers are async,
 * so boolean fields and Venda.InteracaoVendaBloqueada carry state between them, for example
 * whether the description list is open or was dismissed. A one-second timer refreshes the view
 * model's clock from Opened until Closed. Grid columns are adjusted again when the header resizes
 * or when the current view model changes a MostrarColuna property.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.App.Marca;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;
using Pdv.Dados;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Atalhos;
using Pdv.Nucleo.Marca;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each tick asks whatever view model is the DataContext at that moment to refresh its clock.
    /// It does nothing when the DataContext is not a VendaViewModel.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _relogio;

    /// <summary>
    /// Abre a tela de Configuração do PDV. Quem detém os repositórios e os
    /// serviços é o App; a janela só sabe quando chamar.
    /// </summary>
    public Func<Window, Task>? AbrirConfiguracao { get; set; }

    /// <summary>
    /// Abre as Funções do Caixa. Quem detém os repositórios e os
    /// serviços é o App; a janela só sabe quando chamar.
    /// </summary>
    public Func<Window, Task>? AbrirFuncoesCaixa { get; set; }

    /// <summary>
    /// Null until assigned. Handlers that use it either check for null or use null-conditional
    /// calls, so keys do nothing to the sale before it is set.
    /// </summary>
    public VendaOrquestrador? Venda { get; set; }

    /// <summary>
    /// Set once the operator confirms, so the Close call made from inside Closing passes through
    /// without asking again.
    /// </summary>
    private bool _fecharConfirmado;
    /// <summary>
    /// True while the exit confirmation is being awaited, so a second close attempt does not open
    /// another dialog.
    /// </summary>
    private bool _perguntandoFechar;
    private bool _configuracaoEmUso;
    private bool _saindoEmUso;

    internal const double DescricaoMinima = 200;

    /// <summary>
    /// View model whose PropertyChanged is currently subscribed, kept so the subscription can be
    /// removed when the DataContext changes.
    /// </summary>
    private ViewModels.VendaViewModel? _vmDasColunas;

    public const double AlturaBaixa = 760;

    /// <summary>
    /// True when the last TextBox to receive focus was CampoQtd. Focus moving to a non-TextBox
    /// leaves it unchanged.
    /// </summary>
    private bool _qtdFoiOUltimoCampo;
    /// <summary>
    /// Read by the description populator: it makes the next empty query return no results. Every
    /// populator call resets it, so it affects only one call.
    /// </summary>
    private bool _limpandoBusca;
    /// <summary>
    /// Set on open and cleared on close. The close handler does nothing unless it was set, so a
    /// close without a matching open is ignored.
    /// </summary>
    private bool _listaDescricaoAberta;
    /// <summary>
    /// Set by a press outside the open list. The next close then skips registering the selected
    /// product.
    /// </summary>
    private bool _listaDescricaoDispensada;

    private const string ClasseQuantidade = "quantidadeItem";
    private const string ClasseDesconto = "descontoItem";

    public const string MsgCelulaNaoAplicada =
        "A alteração digitada na grade não foi aplicada: havia outra operação em andamento. Confira a linha e digite de novo.";

    private bool _aplicandoCelula;
    private bool _avisandoCelulaBloqueada;
    private CelulaEmEspera? _celulaEmEspera;
    private bool _chipTrocadoPeloMouse;

    public MainWindow()
    {
        // Named controls only exist after this call, so every handler below must be attached after
        // it.
        InitializeComponent();

        // Tunnel routing lets the window see keys before the focused control can handle them.
        AddHandler(KeyDownEvent, AoPressionarTecla, RoutingStrategies.Tunnel);

        AddHandler(TextInputEvent, AoDigitarNaCelula, RoutingStrategies.Tunnel);

        // handledEventsToo makes the window see focus changes even when a child has already marked
        // the event handled.
        AddHandler(GotFocusEvent, AoFocarNaJanela, RoutingStrategies.Bubble, handledEventsToo: true);

        AddHandler(PointerReleasedEvent, AoSoltarNaJanela, RoutingStrategies.Tunnel,
            handledEventsToo: true);

        _relogio = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _relogio.Tick += (_, _) =>
            (DataContext as ViewModels.VendaViewModel)?.AtualizarRelogio();

        CabecalhoGrade.SizeChanged += (_, _) => AjustarColunasDaGrade();
        DataContextChanged += (_, _) => AcompanharColunas(DataContext as ViewModels.VendaViewModel);
        SizeChanged += (_, e) => AtualizarAltura(e.NewSize.Height);
        PainelEntrada.SizeChanged += (_, _) => AjustarLogo();
        CamposEntrada.SizeChanged += (_, _) => AjustarLogo();

        // The clock is refreshed right away so it does not show a stale time until the first tick.
        Opened += (_, _) =>
        {
            (DataContext as ViewModels.VendaViewModel)?.AtualizarRelogio();
            _relogio.Start();
            CampoCodigo.Focus();
        };

        // A janela pode voltar a ficar ativa sem disparar Opened: o foco é
        // devolvido depois do Activated.
        Activated += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Posted so it runs after activation settles. IsActive is checked again because
                // the window may have lost activation in between.
                if (IsActive) FocarDeVolta();
            });

        AddHandler(GotFocusEvent, (_, e) =>
        {
            if (e.Source is TextBox t)
                _qtdFoiOUltimoCampo = ReferenceEquals(t, CampoQtd);
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        CampoQtd.AddHandler(TextInputEvent, (_, e) =>
        {
            // Only input containing a comma or dot is rewritten. The check runs against the text
            // as it would be once the current selection is replaced.
            var texto = e.Text;
            if (texto is null || !(texto.Contains('.') || texto.Contains(',')))
                return; // quase tudo passa batido; só vírgula/ponto mexe na regra

            // Estado como ficaria SEM o caractere (a seleção sai no simulado: a
            // digitação a substitui).
            var atual = CampoQtd.Text ?? "";
            // Min/Max accept a selection made backwards, and Clamp keeps stale indices inside the
            // text. Example: "1,25" with start 3 and end 1 gives range 1..3, so the simulated text
            // is "15" and jaTemVirgula is false.
            int simuladoIni = Math.Clamp(Math.Min(CampoQtd.SelectionStart, CampoQtd.SelectionEnd), 0, atual.Length);
            int simuladoFim = Math.Clamp(Math.Max(CampoQtd.SelectionStart, CampoQtd.SelectionEnd), 0, atual.Length);
            var simulado = atual.Remove(simuladoIni, simuladoFim - simuladoIni);

            var filtrado = UmaVirgulaSo(texto, jaTemVirgula: simulado.Contains(','));
            // An empty filtered result swallows the input. Because this handler is registered
            // first, the handler below then does not run and the quantity is not marked as typed.
            if (filtrado.Length == 0)
            {
                e.Handled = true;                  // nada sobra do que foi digitado
                return;
            }

            e.Text = filtrado;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        CampoQtd.AddHandler(TextInputEvent, (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Text)) Venda?.MarcarQuantidadeDigitada();
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Apagar, recortar e colar mexem na quantidade sem passar pelo TextInput.
        CampoQtd.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Backspace and Delete count whatever the modifiers. Ctrl+V or Ctrl+X count with
            // Control held, and Shift+Insert counts only with Shift alone.
            bool cmd = (e.KeyModifiers & KeyModifiers.Control) != 0;
            bool apaga = e.Key is Key.Back or Key.Delete;
            bool edicao = apaga || (cmd && e.Key is Key.V or Key.X)
                || (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.Insert);
            if (edicao) Venda?.MarcarQuantidadeDigitada();
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        CampoCodigo.KeyDown += async (_, e) =>
        {
            if (Venda is null) return;
            // Enter registers by code. Tab with no modifiers and non-empty text loads the product
            // and moves to quantity, or reselects the code if nothing was found. Shift+Tab or Tab
            // on an empty field keeps normal navigation. The numpad * and / keys set quantity or
            // price from the code.
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    await Venda.RegistrarPorCodigoAsync();
                    break;
                case Key.Tab
                    when e.KeyModifiers == KeyModifiers.None && !string.IsNullOrWhiteSpace(CampoCodigo.Text):
                {
                    e.Handled = true;
                    if (await Venda.CarregarPorCodigoAsync())
                        FocarQuantidade();
                    else
                    {
                        CampoCodigo.Focus();
                        CampoCodigo.SelectAll();
                    }

                    break;
                }
                case Key.Multiply:
                    e.Handled = true;
                    await Venda.DefinirQuantidadePeloCodigoAsync();
                    break;
                case Key.Divide:
                    e.Handled = true;
                    Venda.DefinirPrecoPeloCodigo();
                    break;
            }
        };

        CampoCodigo.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Back) return;
            // Só despacha com o texto todo selecionado (ou com um caractere só).
            var digitado = CampoCodigo.Text;
            // Dispatches only for a single character or fully selected text. For example, "789"
            // with only the caret at the end gets a normal backspace.
            if (string.IsNullOrEmpty(digitado) || digitado.Length < 1
                || (digitado.Length > 1 && CampoCodigo.SelectedText != digitado))
                return;
            // Handled keeps the TextBox from also deleting the character.
            e.Handled = true;
            Despachar(AcaoPdv.LimpaCampos);
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Sair do campo com um código digitado carrega o produto; não achou,
        // volta ao código com o texto selecionado.
        CampoCodigo.LostFocus += async (_, _) =>
        {
            // The first check avoids yielding for nothing. Yield lets the focus change finish, and
            // the same conditions are checked again because Enter or Tab handling may have cleared
            // the field meanwhile.
            if (Venda is null || Venda.InteracaoVendaBloqueada || string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;
            await Task.Yield();
            if (Venda.InteracaoVendaBloqueada || string.IsNullOrWhiteSpace(CampoCodigo.Text))
                return;
            // O alvo é quem recebeu o foco, caso o carregar não troque o foco.
            var destino = FocusManager?.GetFocusedElement() as Control;

            var carregou = await Venda.CarregarPorCodigoAsync();

            // If the destination does not accept focus, the code field gets it, so focus is never
            // left nowhere after a successful load.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (Venda.InteracaoVendaBloqueada) return;
                if (!carregou)
                {
                    CampoCodigo.Focus();
                    CampoCodigo.SelectAll();
                    return;
                }
                if (destino is null) { CampoCodigo.Focus(); return; }
                destino.Focus();
                if (FocusManager?.GetFocusedElement() != destino) CampoCodigo.Focus();
            });
        };

        // O código não aceita hífen.
        CampoCodigo.AddHandler(TextInputEvent, (_, e) =>
        {
            // Any input chunk containing a hyphen is dropped entirely, so a pasted "1-2" adds
            // nothing.
            if (e.Text?.Contains('-') ?? false) e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        CampoDescricao.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        // BuscarNaDescricao takes precedence over Venda. With neither set, the list gets no items.
        CampoDescricao.AsyncPopulator = async (texto, _) =>
        {
            // Com o campo zerado a chamada chega vazia: o buscador nem roda.
            if (_limpandoBusca && string.IsNullOrEmpty(texto))
            {
                _limpandoBusca = false;
                return Array.Empty<object>();
            }
            _limpandoBusca = false;
            if (BuscarNaDescricao is not null)
                return await BuscarNaDescricao(texto ?? "");
            return Venda is null
                ? Array.Empty<object>()
                : await Venda.BuscarProdutosAsync(texto ?? "");
        };

        // Bubbling KeyUp with handledEventsToo runs after the box has applied the backspace.
        // Fields are cleared only when that backspace left the description empty and the sale is
        // not blocked.
        CampoDescricao.AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key != Key.Back || !string.IsNullOrEmpty(CampoDescricao.Text)
                || Venda?.InteracaoVendaBloqueada == true) return;
            Despachar(AcaoPdv.LimpaCampos);
            CampoDescricao.Focus();
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        CampoDescricao.DropDownOpened += (_, _) => _listaDescricaoAberta = true;

        // Clique fora da lista aberta dispensa a escolha no próximo fechamento.
        CampoDescricao.DropDownOpened += (_, _) => _listaDescricaoDispensada = false;
        // Tunnel with handledEventsToo, so a press anywhere in the window is seen even if a
        // control handles it.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (CampoDescricao.IsDropDownOpen
                && !NaListaDaDescricao(e.Source as Avalonia.Visual))
                _listaDescricaoDispensada = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Does nothing when neither Venda nor EscolherNaDescricao exists to receive the choice.
        CampoDescricao.DropDownClosed += (_, _) =>
        {
            if (Venda is null && EscolherNaDescricao is null) return;
            if (!_listaDescricaoAberta) return;
            _listaDescricaoAberta = false;
            // The flags are copied and reset before posting, so the next open starts clean even
            // before the posted work runs.
            var dispensada = _listaDescricaoDispensada;
            _listaDescricaoDispensada = false;

            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                if (CampoDescricao.SelectedItem is not ProdutoAmigavel escolhido) return;
                // Cleared at once so a later close does not find the same selection again.
                CampoDescricao.SelectedItem = null;
                // Registers only if the list was not dismissed and focus is still in the
                // description, its list, or the quantity field.
                if (dispensada
                    || !(CampoDescricao.IsKeyboardFocusWithin
                        || EscolhaNoCombo.FocoNaLista(CampoDescricao)
                        || CampoQtd.IsFocused)) return;
                // EscolherNaDescricao takes precedence. The Venda path also requires that
                // interaction is not blocked.
                if (EscolherNaDescricao is not null)
                    await EscolherNaDescricao(escolhido.Produto);
                else if (Venda is { InteracaoVendaBloqueada: false }) await Venda.RegistrarEscolhidoAsync(escolhido.Produto);
            });
        };

        // A foto do produto selecionado na lista aparece num cartão ao lado.
        CampoDescricao.SelectionChanged += (_, _) =>
        {
            // The card shows only while the list is open and a large photo exists for the
            // product's CodPlu. Any other selection change hides it.
            if (CampoDescricao.IsDropDownOpen
                && CampoDescricao.SelectedItem is ProdutoAmigavel sel
                && FotosDeProduto.Grande(sel.Produto.CodPlu) is { } grande)
            {
                FotoPreview.Source = grande;
                NomePreview.Text = sel.Nome;
                CartaoFotoPreview.IsVisible = true;
                return;
            }
            CartaoFotoPreview.IsVisible = false;
        };
        CampoDescricao.DropDownClosed += (_, _) => CartaoFotoPreview.IsVisible = false;
        // A press with the list closed hides a card that may still be visible.
        AddHandler(PointerPressedEvent, (_, _) =>
        {
            if (!CampoDescricao.IsDropDownOpen) CartaoFotoPreview.IsVisible = false;
        }, RoutingStrategies.Tunnel);

        // Keeps the view model's BuscaProdutoAberta matching the dropdown state.
        CampoDescricao.DropDownOpened += (_, _) =>
        {
            if (DataContext is ViewModels.VendaViewModel vm)
                vm.BuscaProdutoAberta = true;
        };
        CampoDescricao.DropDownClosed += (_, _) =>
        {
            if (DataContext is ViewModels.VendaViewModel vm)
                vm.BuscaProdutoAberta = false;
        };

        // Enter in any of these four fields registers the current item.
        foreach (var numerico in new[] { CampoQtd, CampoUnitario, CampoDesconto, CampoTotalItem })
            numerico.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter || Venda is null) return;
                e.Handled = true;
                await Venda.RegistrarAtualAsync();
            };

        // Enter no chip do desconto registra o item.
        ChipTipoDesconto.AddHandler(KeyDownEvent, async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Handled is already set before this check, so a repeated Enter still does not reach
            // the chip itself. RegistrarPeloChip takes precedence over Venda.
            if (TeclasPresas.EhRepeticao(e)) return;
            if (RegistrarPeloChip is not null)
                await RegistrarPeloChip();
            else if (Venda is not null)
                await Venda.RegistrarAtualAsync();
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // handledEventsToo records the press even when the chip handles it. Losing focus clears
        // the flag.
        ChipTipoDesconto.AddHandler(PointerPressedEvent,
            (_, _) => _chipTrocadoPeloMouse = true,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        ChipTipoDesconto.LostFocus += (_, _) => _chipTrocadoPeloMouse = false;

        CarregarLogo();

        // Removed again in Closed so the handler does not outlive the window.
        AplicadorDeMarca.Alterada += AoMudarMarca;

        // Stops the timer, detaches from AplicadorDeMarca, calls PararSessao and disposes the logo
        // and watermark bitmaps.
        Closed += (_, _) =>
        {
            _relogio.Stop();
            AplicadorDeMarca.Alterada -= AoMudarMarca;
            PararSessao?.Invoke();
            (LogoMarca.Source as Avalonia.Media.Imaging.Bitmap)?.Dispose();
            (MarcaDaguaLoja.Source as Avalonia.Media.Imaging.Bitmap)?.Dispose();
        };

        // Fechar a janela pede confirmação ao operador.
        Closing += async (_, e) =>
        {
            if (_fecharConfirmado) return; // Saída confirmada: segue.
            // While the sale is blocked, closing is refused without asking.
            if (Venda?.InteracaoVendaBloqueada == true)
            {
                e.Cancel = true;
                return;
            }
            // Cancel is set before any await because the event reads it when the handler first
            // yields. Closing happens later through the second Close call.
            e.Cancel = true;
            // Evita abrir o diálogo duplicado.
            if (_perguntandoFechar) return;
            _perguntandoFechar = true;
            try
            {
                if (await ConfirmacaoWindow.PerguntarAsync(
                        this,
                        "SAIR DO PDV",
                        "Deseja realmente fechar o PDV?",
                        "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4 M16 17l5-5-5-5 M21 12H9"))
                {
                    _fecharConfirmado = true;
                    Close();
                }
            }
            catch
            {
                // Não dá pra confirmar: mantém aberto.
            }
            finally
            {
                // Reset even if the dialog throws, so a later close attempt can ask again.
                _perguntandoFechar = false;
            }
        };
    }

    private void AcompanharColunas(ViewModels.VendaViewModel? vm)
    {
        // Detaching the old view model first keeps a replaced one from triggering column
        // adjustments. The grid is then adjusted at once for the new one.
        if (_vmDasColunas is not null)
            _vmDasColunas.PropertyChanged -= AoMudarColunaDaGrade;
        _vmDasColunas = vm;
        if (vm is not null)
            vm.PropertyChanged += AoMudarColunaDaGrade;
        AjustarColunasDaGrade();
    }

    private void AoMudarColunaDaGrade(object? remetente, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Mostrar/ocultar uma coluna não muda o tamanho do cabeçalho: a grade é
        // reajustada depois da troca da propriedade.
        if (e.PropertyName?.StartsWith("MostrarColuna", StringComparison.Ordinal) == true)
            Avalonia.Threading.Dispatcher.UIThread.Post(AjustarColunasDaGrade);
    }
}
