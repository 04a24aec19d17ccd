using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Atalhos;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
    // Edição de célula da grade cuja confirmação ficou adiada porque o foco saiu da janela
    // ou foi para um botão pelo ponteiro.
    private sealed record CelulaEmEspera(
        LinhaItem Linha, bool Desconto, string Texto, bool AguardandoClique);

    private async void CelulaPerdeuFoco(object? remetente, RoutedEventArgs e)
    {
        // This is cleared on every focus loss, even when the cell is not confirmed.
        if (DataContext is VendaViewModel visual) visual.CelulaDaGradeEmFoco = false;
        if (_aplicandoCelula) return;
        // Só as células da grade com edição pendente são confirmadas ao sair.
        if (remetente is not TextBox celula || celula.DataContext is not LinhaItem linha
            || !CelulaPendente(celula)) return;

        // The kind of cell and its text are captured now. The await below can run after the cell's
        // state has changed.
        var desconto = EhDesconto(celula);
        // Null text is applied as an empty string.
        var texto = celula.Text ?? "";
        // Com a interação da venda desabilitada a edição é desfeita e o aviso é mostrado.
        if (DataContext is VendaViewModel venda && !venda.InteracaoVendaHabilitada)
        {
            Desfazer(celula);
            venda.MensagemEhErro = true;
            venda.Mensagem = MsgCelulaNaoAplicada;
            return;
        }

        var novoFoco = (e as FocusChangedEventArgs)?.NewFocusedElement as Control;

        // Foco fora da janela ou num botão clicado: a confirmação fica guardada para depois.
        if (ForaDaJanela(novoFoco) ||
            (novoFoco is Button && e is FocusChangedEventArgs mudanca
             && mudanca.NavigationMethod == NavigationMethod.Pointer))
        {
            // This replaces any edit already waiting. AguardandoClique is true only when the new
            // focus is a button.
            _celulaEmEspera = new CelulaEmEspera(linha, desconto, texto,
                AguardandoClique: novoFoco is Button);
            return;
        }

        // The flag stays set across the yield, so any focus-loss events raised while the focus
        // change finishes return early instead of confirming the same edit twice.
        _aplicandoCelula = true;
        // Yielding lets the focus change settle before the text is applied and the focus is moved
        // again.
        await Task.Yield();
        _aplicandoCelula = false;
        await ConfirmarAsync(linha, desconto, texto, celula, novoFoco);
    }

    // Aplica o texto da célula e leva o foco ao destino: outra célula da grade, um campo de
    // entrada visível e habilitado, ou o foco padrão da venda.
    private async Task<bool> ConfirmarAsync(LinhaItem linha, bool desconto, string texto,
        TextBox celula, Control? destino)
    {
        (int Numero, bool Desconto)? celulaDestino =
            destino is TextBox proxima && destino.DataContext is LinhaItem linhaDestino
            && EhCelula(proxima)
                ? (linhaDestino.Numero, EhDesconto(proxima))
                : null;

        // If applying fails, the default sale focus is used and the captured destination is
        // ignored.
        if (!await AplicarTextoAsync(linha.Numero, desconto, texto, celula))
        {
            FocarPadraoDaVenda();
            return false;
        }

        if (celulaDestino is { } alvo)
            FocarCelula(alvo.Numero, alvo.Desconto);
        else if (EhCampoDeEntrada(destino) && destino is not null && destino.IsEffectivelyEnabled
                 && destino.IsEffectivelyVisible && !ForaDaJanela(destino))
            destino.Focus();
        else
            FocarPadraoDaVenda();
        return true;
    }

    // --- Atalho de venda por código e quantidade ---

    // Tab no código: carrega o produto; código inexistente devolve o foco ao código com o texto
    // selecionado. Enter registra pelo código; * define a quantidade e / o preço.
    private async void CampoCodigoKeyDown(object? sender, KeyEventArgs e)
    {
        if (Venda is null) return;
        switch (e.Key)
        {
            case Key.Tab:
                // Tab with modifiers, or with an empty code, keeps its normal focus navigation.
                if (e.KeyModifiers != KeyModifiers.None || string.IsNullOrWhiteSpace(CampoCodigo.Text))
                    return;
                // This is marked handled before the await because the handler returns to the
                // caller at its first await. Marking it later would let Tab also move the focus.
                e.Handled = true;
                if (await Venda.CarregarPorCodigoAsync()) FocarQuantidade();
                else { CampoCodigo.Focus(); CampoCodigo.SelectAll(); }
                return;
            case Key.Multiply:
                e.Handled = true;
                await Venda.DefinirQuantidadePeloCodigoAsync();
                return;
            case Key.Divide:
                e.Handled = true;
                Venda.DefinirPrecoPeloCodigo();
                return;
            case Key.Enter:
                e.Handled = true;
                await Venda.RegistrarPorCodigoAsync();
                return;
        }
    }

    // Carrega o produto do código e devolve o foco ao campo que o recebeu.
    private async void RodapeClique(object? sender, RoutedEventArgs e)
    {
        if (Venda is null || Venda.InteracaoVendaBloqueada
            || string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;
        // Deixa a troca de foco terminar antes de ler o destino.
        await Task.Yield();
        // This is checked again because the sale may have been blocked, or the code cleared,
        // during the yield.
        if (Venda.InteracaoVendaBloqueada || string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;
        // The destination is read only after the yield, so it is the element that received the
        // focus.
        var destino = FocusManager?.GetFocusedElement() as Control;
        var carregou = await Venda.CarregarPorCodigoAsync();
        // Posting runs the focus moves after the current input processing, so they are not
        // overridden by it.
        Dispatcher.UIThread.Post(() =>
        {
            // The block is checked again because it may have started while the product was
            // loading.
            if (Venda.InteracaoVendaBloqueada) return;
            if (!carregou)
            {
                // O cursor continua no código para digitar outro.
                CampoCodigo.Focus();
                CampoCodigo.SelectAll();
            }
            else if (destino is null)
            {
                CampoCodigo.Focus();
            }
            else
            {
                // Recoloca no campo de destino; se ele não aceitar o foco, volta ao código.
                destino.Focus();
                // Focus may be refused, for example by a disabled or hidden control. Comparing
                // with the focused element catches that case.
                if (FocusManager?.GetFocusedElement() != destino)
                    CampoCodigo.Focus();
            }
        });
    }
}
