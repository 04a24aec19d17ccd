/*
 * Handles keyboard shortcuts, warning dialogs, client selection and the building of list rows for
 * the sale-finalization window. Key presses are routed to the window's async request delegates
 * (price table, exchange, discount, finalize, transmit, NF-e), and each is gated by flags on the
 * view model. Warnings raised through the view model's Aviso property are shown one at a time, and
 * focus is restored afterwards. Client selection uses the fields _escolhaNaLista,
 * _clienteProcessado and _fluxosDoCliente to avoid processing the same client twice.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class FinalizacaoWindow : Window
{
    private async void TeclaPressionada(object? sender, KeyEventArgs e)
    {
        // Function keys are handled only on the tunnel pass and other keys only on the bubble
        // pass, so each press is processed once even when the handler is attached to both routes.
        if (EhTeclaDeFuncao(e.Key) != (e.Route == RoutingStrategies.Tunnel)) return;
        // While the view model is busy, every key is swallowed so that no second flow can start.
        if (Vm?.Ocupado == true) { e.Handled = true; return; }
        if (TeclaComAcao(e.Key)) FecharListasSemEscolher();
        switch (e.Key)
        {
            case Key.F1:
                // F1 and F2 fall through unhandled when the price table is hidden, so the focused
                // control still receives them.
                if (Vm?.MostraTabelaPreco != true) break;
                e.Handled = true;
                await (PediuTabelaPreco?.Invoke(1) ?? Task.CompletedTask);
                break;
            case Key.F2:
                if (Vm?.MostraTabelaPreco != true) break;
                e.Handled = true;
                await (PediuTabelaPreco?.Invoke(2) ?? Task.CompletedTask);
                break;
            case Key.F4:
                e.Handled = true;
                // Auto-repeat from a held key is marked handled but ignored, so F4, F6 and F10
                // open their flow only once per press.
                if (TeclasPresas.EhRepeticao(e)) break;
                await (PediuTroca?.Invoke() ?? Task.CompletedTask);
                break;
            case Key.F6:
                e.Handled = true;
                if (TeclasPresas.EhRepeticao(e)) break;
                await (PediuDescontoAcrescimo?.Invoke() ?? Task.CompletedTask);
                break;
            case Key.F8:
                // Without non-fiscal sale permission, F8 is left unhandled rather than swallowed.
                if (Vm?.PermiteVendaNaoFiscal != true) break;
                e.Handled = true;
                await (PediuFinalizar?.Invoke() ?? Task.CompletedTask);
                break;
            case Key.F9:
                e.Handled = true;
                await (PediuTransmitir?.Invoke() ?? Task.CompletedTask);
                break;
            case Key.F10:
                if (Vm?.PermiteNfe != true) break;
                e.Handled = true;
                if (TeclasPresas.EhRepeticao(e)) break;
                await (PediuNfe?.Invoke() ?? Task.CompletedTask);
                break;
            case Key.Escape:
                // Escape undoes one thing per press, in order: it closes the presence dropdown,
                // then clears the focused client, seller or payment-form field if it has text.
                // Only when none of these applies does it try to close the window.
                if (TeclasPresas.EhRepeticao(e)) { e.Handled = true; break; }
                if (CampoPresenca.IsDropDownOpen) { CampoPresenca.IsDropDownOpen = false; e.Handled = true; break; }
                if (CampoCliente.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoCliente.Text)) { LimparClienteNoCampo(); e.Handled = true; break; }
                if (CampoVendedor.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoVendedor.Text)) { CampoVendedor.SelectedItem = null; CampoVendedor.Text = ""; e.Handled = true; break; }
                if (CampoForma.IsKeyboardFocusWithin && !string.IsNullOrEmpty(CampoForma.Text)) { CampoForma.SelectedItem = null; CampoForma.Text = ""; e.Handled = true; break; }
                e.Handled = true;
                // When the TEF blocks leaving, the user is warned and the window stays open.
                if (SaidaBarradaPeloTef()) { await AvisarSaidaComTefAsync(); break; }
                Close(false);
                break;
        }
    }

    /// <summary>
    /// Mostra o aviso do modelo sobre esta janela e, ao fechar, devolve o foco ao campo pedido
    /// ou ao que estava ativo antes do aviso.
    /// </summary>
    private void AcompanharAvisos(FinalizacaoViewModel vm)
    {
        vm.PropertyChanged += async (_, e) =>
        {
            // _avisoAberto keeps a second warning from opening while one is already showing.
            if (e.PropertyName != "Aviso") return;
            var texto = vm.Aviso;
            if (string.IsNullOrWhiteSpace(texto) || _avisoAberto) return;
            _avisoAberto = true;
            try
            {
                // Clearing Aviso raises PropertyChanged again, but that event returns early
                // because the text is blank.
                vm.Aviso = "";
                var ativo = FocusManager?.GetFocusedElement() as Control;
                await AvisoWindow.MostrarAsync(this, texto, "ATENÇÃO", true);
                // A focus callback set in _focoPosAviso wins over the element that was focused
                // before the dialog. It is cleared so it runs only once.
                var foco = _focoPosAviso;
                _focoPosAviso = null;
                if (foco != null) foco();
                else ativo?.Focus();
            }
            finally { _avisoAberto = false; }
        };
    }

    /// <summary>Foca e seleciona a caixa de texto com a marca dada na linha da grade de formas.</summary>
    private void FocarCampoDaForma(int indice, string tag)
    {
        // This is posted to the UI thread so that it runs after pending layout. Until then the
        // grid row containers may not exist yet.
        Dispatcher.UIThread.Post(() =>
        {
            if (indice >= GradeFormas.ItemCount) return;
            var linha = GradeFormas.ContainerFromIndex(indice);
            // A row that has not been materialized returns null, and in that case nothing is
            // focused.
            if (linha == null) return;
            // The text box is found by comparing its Tag with the given tag.
            var caixa = linha.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => Equals(t.Tag, tag));
            caixa?.Focus();
            caixa?.SelectAll();
        });
    }

    /// <summary>
    /// Processa o cliente escolhido no campo. Um mesmo cliente só é processado de novo quando
    /// vem de uma escolha na lista e nenhum outro fluxo de troca está em andamento.
    /// </summary>
    private async void ProcessarClienteEscolhido(bool focarFormaAoFinal)
    {
        // This returns while _repondoCliente is set, so setting the client in code does not start
        // the flow.
        if (_repondoCliente) return;
        if (CampoCliente.SelectedItem is not ClienteAmigavel cliente) return;
        bool escolhaNaLista = _escolhaNaLista;
        // The list-choice flag is consumed before the busy check, so it does not carry over to a
        // later selection.
        _escolhaNaLista = false;
        if (Vm?.Ocupado == true) return;
        // For example, if the same client is picked from the list while no flow is running, it is
        // processed again. If the same client comes back by typing, or while a flow is still
        // running, it is skipped.
        if (ClienteNoCombo.MesmoCliente(cliente, _clienteProcessado) && (!escolhaNaLista || _fluxosDoCliente > 0)) return;
        _clienteProcessado = cliente;
        _fluxosDoCliente++;
        try
        {
            await (EscolheuCliente?.Invoke(cliente) ?? Task.CompletedTask);
            // The focus moves to the payment form only after the client flow finishes without an
            // exception.
            if (focarFormaAoFinal) FocarForma();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            (DataContext as FinalizacaoViewModel)?.AvisarErro("Falha ao carregar o cliente: " + ex.Message);
        }
        finally
        {
            // The counter is decremented in finally, so a failed flow does not block later
            // selections.
            _fluxosDoCliente--;
        }
    }

    /// <summary>Linha com a inicial num círculo e o nome ao lado.</summary>
    private static Control CriarLinhaComInicial()
    {
        var linha = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 2, 0, 2),
        };

        var circulo = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
        };
        // The background comes from a resource observable, so the color follows changes to the
        // resource.
        circulo.Bind(Border.BackgroundProperty, circulo.GetResourceObservable("PdvRosaSuave"));

        var inicial = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The bindings are resolved against the row's DataContext, which must expose Inicial and
        // Cliente.Nome.
        inicial.Bind(TextBlock.TextProperty, new Binding("Inicial"));
        inicial.Bind(TextBlock.ForegroundProperty, inicial.GetResourceObservable("PdvMarcaRosa"));
        circulo.Child = inicial;
        linha.Children.Add(circulo);

        var nome = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nome.Bind(TextBlock.TextProperty, new Binding("Cliente.Nome"));
        linha.Children.Add(nome);

        return linha;
    }
}
