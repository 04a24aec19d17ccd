using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>Confirmação do recebimento de TÍTULOS: o operador informa a forma e o valor pago (podendo gerar troco).</summary>
public partial class ConfirmaTituloWindow : Window
{
    // Marca que o ESC está fechando o dropdown, pra não deixar a troca de seleção mover o foco.
    private bool _fechandoComEsc;

    public ConfirmaTituloWindow()
    {
        InitializeComponent();
        Opened += OnWindowOpened;
        // Tunnel, so Enter/Esc with the list open are decided here before the box handles them.
        CampoForma.AddHandler(KeyDownEvent, AoApertarEnterForma, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        CampoForma.KeyDown += AoTerFocoForma;
        CampoForma.KeyDown += AoApertarEscNoCampo;
        CampoForma.SelectionChanged += ForcaSeEscolheu;
        CampoForma.Populating += AoCarregarLista;
        CampoForma.TextChanged += AoMudarForma;
        CampoValorPago.KeyDown += AoApertarEscNoCampo;
    }

    private ConfirmaTituloViewModel? Vm => DataContext as ConfirmaTituloViewModel;

    /// <summary>Joga o foco no Valor Pago e seleciona o que tem lá -- pronto pra zerar e digitar outro valor.</summary>
    private void FocarValor()
    {
        CampoValorPago.Focus();
        CampoValorPago.SelectAll();
    }

    private async void AoConfirmar(object? r, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Vm is null) return;
        switch (Vm.Validar())
        {
            case VereditoQuitacao.Invalido:
                // o campo errado leva o cursor: com forma escolhida e valor zerado vai pro valor; senão, pra forma
                if (Vm.FormaSelecionada is not null && Vm.ValorPago <= 0m) FocarValor();
                else CampoForma.Focus();
                return;
            case VereditoQuitacao.Ok:
                break;
            case VereditoQuitacao.TrocoAlto:
                // Only the high-change verdict asks; declining returns without confirming, leaving
                // the dialog open for correction.
                if (!await ConfirmacaoWindow.PerguntarAsync(this, "TROCO ALTO", "O valor do TROCO está muito alto, confirma mesmo assim?")) return;
                break;
            default:
                return;
        }
        Vm.ConfirmarDefinitivo();
    }

    private void AoListarTodasFormas(object? r, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CampoForma.Focus();
        // Empty text would not refire the filter, so the list is opened directly; otherwise
        // clearing the text repopulates with every method.
        if (string.IsNullOrEmpty(CampoForma.Text)) CampoForma.IsDropDownOpen = true;   // abre a lista inteira
        else CampoForma.Text = "";                                                     // renova o filtro -- volta a listar tudo
    }

    private void AoCancelar(object? r, Avalonia.Interactivity.RoutedEventArgs e) => Vm?.Cancelar();

    /// <summary>Foca o campo da forma ao abrir a janela.</summary>
    private void OnWindowOpened(object? sender, System.EventArgs e) => CampoForma.Focus();

    /// <summary>ENTER no controle recolhido (sem a lista aberta) e com forma escolhida avança pro Valor Pago.</summary>
    private void AoTerFocoForma(object? s, Avalonia.Input.KeyEventArgs e)
    {
        // With the list open, Enter belongs to the list handler that picks the first filtered
        // item.
        if (e.Key != Avalonia.Input.Key.Enter || CampoForma.IsDropDownOpen) return;
        if (CampoForma.SelectedItem is null) return;
        e.Handled = true;
        FocarValor();
    }

    /// <summary>Item escolhido: depois que o evento termina de ser tratado, se o foco segue no campo ou na lista,
    /// avança pro Valor Pago. Ignorado enquanto o ESC fecha a lista.</summary>
    private void ForcaSeEscolheu(object? s, System.EventArgs e)
    {
        // The flag is raised only for the duration of FecharSemEscolher, so a selection change
        // fired while Esc closes the list must not push focus to the amount.
        if (_fechandoComEsc) return;
        // Posted at Background priority so focus is checked after the control finishes its own
        // selection and dropdown handling; checking immediately would see the focus state before
        // that settles.
        Dispatcher.UIThread.Post(() =>
        {
            // Focus still in the field or its popup list means the cashier chose with the
            // keyboard; if focus already went elsewhere, it is not pulled back.
            if (CampoForma.SelectedItem is not null && (CampoForma.IsKeyboardFocusWithin || EscolhaNoCombo.FocoNaLista(CampoForma))) FocarValor();
        }, DispatcherPriority.Background);
    }

    private void ForcaSeEscolheuSync()
    {
        if (CampoForma.SelectedItem is not null && (CampoForma.IsKeyboardFocusWithin || EscolhaNoCombo.FocoNaLista(CampoForma))) FocarValor();
    }

    /// <summary>Reordena as formas pelo filtro digitado; pulado quando o texto ainda é o da escolha atual.</summary>
    private void AoCarregarLista(object? s, PopulatingEventArgs e)
    {
        // Skipping the reorder while the text still matches the current choice keeps the list
        // order stable when the control repopulates after a selection.
        if (!EscolhaNoCombo.EscolhaIntacta(CampoForma.SelectedItem, e.Parameter)) Vm?.OrdenarPeloFiltro(e.Parameter);
    }

    /// <summary>Apagou o texto sem nada escolhido no campo: esquece a forma escolhida antes.</summary>
    private void AoMudarForma(object? s, TextChangedEventArgs e)
    {
        // Clears the view model's choice only when the control itself has no item, so an empty
        // text with a live selection does not drop the chosen method.
        if (string.IsNullOrWhiteSpace(CampoForma.Text) && CampoForma.SelectedItem is null && Vm?.FormaSelecionada is not null)
            Vm.FormaSelecionada = null;
    }

    /// <summary>ENTER com a lista aberta e nada escolhido: escolhe a primeira do filtro e fecha a lista.
    /// ESC com a lista aberta fecha sem escolher; com ela fechada, limpa o texto e a escolha.</summary>
    private void AoApertarEnterForma(object? s, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter && CampoForma.IsDropDownOpen && CampoForma.SelectedItem is null)
        {
            // Nothing selected yet, so Enter takes the first match of the typed filter; if nothing
            // matches, Enter falls through unhandled.
            var primeira = Vm?.PrimeiraDoFiltro(CampoForma.Text);
            if (primeira is not null)
            {
                e.Handled = true;
                CampoForma.SelectedItem = primeira;
                CampoForma.IsDropDownOpen = false;
                return;
            }
        }
        if (e.Key != Avalonia.Input.Key.Escape) return;
        if (CampoForma.IsDropDownOpen)
        {
            e.Handled = true;
            // Reset in finally so an exception while closing cannot leave selection-driven focus
            // moves disabled for good.
            _fechandoComEsc = true;
            try { EscolhaNoCombo.FecharSemEscolher(CampoForma); }
            finally { _fechandoComEsc = false; }
        }
        else if (!string.IsNullOrEmpty(CampoForma.Text))
        {
            e.Handled = true;
            // Selection is cleared before the text so the text-changed handler does not run while
            // an item is still selected.
            CampoForma.SelectedItem = null;
            CampoForma.Text         = "";
        }
    }

    /// <summary>ESC no próprio campo cancela a janela.</summary>
    private void AoApertarEscNoCampo(object? s, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Escape) return;
        Vm?.Cancelar();
        e.Handled = true;
    }
}
