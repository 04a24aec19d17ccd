using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ConfirmaTituloAntigoWindow : Window
{
    //Esc do FECHAMENTO do dropdown: não é o Esc do diálogo.
    private bool _fechandoComEsc;

    private ConfirmaTituloAntigoViewModel? Vm => DataContext as ConfirmaTituloAntigoViewModel;

    private void FocarValor()
    {
        CampoValorPago.Focus();
        // Selecting everything lets the operator type over the amount rather than append to it.
        CampoValorPago.SelectAll();
    }

    public ConfirmaTituloAntigoWindow()
    {
        InitializeComponent();
        Opened += CampoForma_GotFocus;
        // Tunnel, so Enter/Esc with the list open are decided here before the box handles them.
        CampoForma.AddHandler(KeyDownEvent, CampoForma_PreviewKeyDown, RoutingStrategies.Tunnel);
        CampoForma.KeyDown += AoEnterNaForma;
        CampoForma.SelectionChanged += AoAbrirListaFormas;
        CampoForma.Populating += AoOrdenarListaForma;
        CampoForma.TextChanged += AoDigitarFormaPagto;
        KeyDown += AoSaltarFormaPagto;
    }

    private async void AoConfirmar(object? r, RoutedEventArgs e)
    {
        if (Vm == null) return;

        switch (Vm.Validar())
        {
            case VereditoQuitacao.Invalido:
                // When editing is off there is no field to fix, so focus stays where it is.
                if (Vm.PodeEditar)
                {
                    //Corrigir e confirmar de novo.
                    if (Vm.FormaSelecionada != null && Vm.ValorPagoBruto <= 0m)
                        FocarValor();
                    else
                        CampoForma.Focus();
                }
                return;

            case VereditoQuitacao.TrocoAlto:
                //"Tem certeza?" para o caso de o valor estar mal digitado.
                if (!await ConfirmacaoWindow.PerguntarAsync(this, "TROCO ALTO",
                        "O valor do TROCO está muito alto, confirma mesmo assim?")) return;
                // Validates again with the high-change warning accepted; the awaited dialog gave
                // room for other state to change, so only Ok goes through.
                if (Vm.Validar(true) != VereditoQuitacao.Ok) return;
                break;

            case VereditoQuitacao.Ok:
                break;

            default:
                return;
        }

        Vm.ConfirmarDefinitivo();
    }

    //A "setinha": com o campo vazio abre a lista inteira; com texto,
    //apaga o texto.
    private void AoListarTodasFormas(object? r, RoutedEventArgs e)
    {
        if (Vm?.PodeEditar == false) return;
        CampoForma.Focus();
        if (string.IsNullOrEmpty(CampoForma.Text)) CampoForma.IsDropDownOpen = true;
        else CampoForma.Text = "";
    }

    private void AoCancelar(object? r, RoutedEventArgs e) => Vm?.Cancelar();

    private void CampoForma_GotFocus(object? a, System.EventArgs b)
    {
        if (Vm?.PodeEditar == false) return;
        CampoForma.Focus();
    }

    //Enter na FORMA, já escolhida e com a lista fechada, vai direto ao VALOR.
    private void AoEnterNaForma(object? a, KeyEventArgs e)
    {
        // With the list open, Enter belongs to the dropdown, and with nothing chosen there is
        // nothing to move on from.
        if (e.Key != Key.Enter || CampoForma.IsDropDownOpen || CampoForma.SelectedItem == null)
            return;
        e.Handled = true;
        FocarValor();
    }

    //Com a escolha intacta não reordena; senão ordena pelo texto digitado.
    private void AoOrdenarListaForma(object? a, PopulatingEventArgs e)
    {
        // Re-sorting while the chosen item's text is unchanged would move the list under the
        // operator's selection.
        if (EscolhaNoCombo.EscolhaIntacta(CampoForma.SelectedItem, e.Parameter))
            return;
        Vm?.OrdenarPeloFiltro(e.Parameter);
    }

    //Campo apagado sem item escolhido: limpa a forma escolhida.
    private void AoDigitarFormaPagto(object? a, TextChangedEventArgs b)
    {
        // Only a blank field with no selected item clears the choice; while a pick is in progress
        // SelectedItem is still set.
        if (string.IsNullOrWhiteSpace(CampoForma.Text) && CampoForma.SelectedItem == null
            && Vm?.FormaSelecionada != null)
            Vm.FormaSelecionada = null;
    }

    private void CampoForma_PreviewKeyDown(object? a, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && CampoForma.IsDropDownOpen
            && CampoForma.SelectedItem == null
            && Vm?.PrimeiraDoFiltro(CampoForma.Text) is { } primeiro)
        {
            //Enter com a lista aberta e nada destacado: escolhe a primeira do filtro.
            if (primeiro != null)
            {
                e.Handled = true;
                CampoForma.SelectedItem = primeiro;
                CampoForma.IsDropDownOpen = false;
                return;
            }
        }

        if (e.Key != Key.Escape) return;

        if (CampoForma.IsDropDownOpen)
        {
            //Esc com a lista aberta só a fecha, sem escolher.
            e.Handled = true;
            _fechandoComEsc = true;
            try { EscolhaNoCombo.FecharSemEscolher(CampoForma); }
            finally { _fechandoComEsc = false; }
        }
        else if (!string.IsNullOrEmpty(CampoForma.Text))
        {
            //Sem lista, e com palavra, apaga a palavra e mantém o foco
            e.Handled = true;
            CampoForma.SelectedItem = null;
            CampoForma.Text = "";
        }
    }

    private void AoAbrirListaFormas(object? a, System.EventArgs b)
    {
        // Opening the dropdown while Esc closes it must not count as a pick; this flag stops the
        // jump to VALOR in that case.
        if (_fechandoComEsc) return;

        //Post: avaliado na hora, o foco ainda não chegou.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Moves to VALOR only when an item is chosen and focus is still on the combo or its
            // list, so a dropdown opened by the mouse elsewhere does not steal focus.
            if ((Vm?.PodeEditar ?? true) && CampoForma.SelectedItem != null
                && (CampoForma.IsKeyboardFocusWithin || EscolhaNoCombo.FocoNaLista(CampoForma)))
                FocarValor();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Esc outside an open list cancels the whole dialog.
    /// </summary>
    private void AoSaltarFormaPagto(object? a, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        Vm?.Cancelar();
        e.Handled = true;
    }
}
