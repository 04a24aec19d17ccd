/*
 * Handles keyboard and focus for the quote window. Autocomplete combos accept the highlighted
 * entry, or else the first filtered entry, on Enter. Tab walks `_ordemTab`, skipping hidden or
 * disabled controls. Function keys run window actions, and after a failed validation focus goes to
 * the field that matches the view model's error text. Shared flags coordinate the handlers:
 * `_cancelandoCombos` is set while Esc closes combos, `_incluindoEntrada` blocks a second
 * inclusion, `_modalAberto` suppresses recalculation, and `_produtoPreparado` remembers the
 * product already loaded into the entry. Most handlers do nothing unless `Vm.PodeEditar` is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class OrcamentoWindow : Window
{
    /// <summary>
    /// Adds two KeyDown handlers to the combo. The tunnel handler sees Enter before the
    /// AutoCompleteBox and accepts the entry. The bubble handler, which also runs for handled
    /// events, closes the dropdown afterwards. `aceitar` returns false to reject an entry,
    /// `opcional` lets blank text skip to `CampoObs`, and `proximo` receives focus after a
    /// successful choice.
    /// </summary>
    private void ConfigurarCombo(AutoCompleteBox campo, Control? proximo,
        Func<object?, Task<bool>> aceitar, bool opcional = false, bool limparComEsc = false)
    {
        // Shared by both handlers: it is true between the tunnel handler's Enter (or an Up on an
        // open list) and the bubble handler's cleanup.
        var agendada = false;
        var cancelando = false;
        campo.DropDownClosed += (_, _) =>
            Dispatcher.UIThread.Post(() => cancelando = false, DispatcherPriority.Background);
        EscolhaNoCombo.GuardarEscolhaAoAbrir(campo);
        campo.AddHandler(InputElement.KeyDownEvent, async (s, e) =>
        {
            if (Vm?.PodeEditar != true || cancelando) return;
            // While Esc is closing every combo, keys reaching an open combo are swallowed, as is
            // Escape itself, so they cannot pick or reopen an entry.
            if (_cancelandoCombos)
            {
                if (e.Key != Key.Escape && !campo.IsDropDownOpen) return;
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            agendada = true;
            var texto = campo.Text?.Trim() ?? "";
            // An optional combo left blank is not accepted at all. Its list closes and focus jumps
            // straight to the observation field.
            if (opcional && texto.Length == 0) { campo.IsDropDownOpen = false; CampoObs.Focus(); return; }
            // With no arrowed selection, the top filtered suggestion is used. For example, typing
            // part of a name and pressing Enter takes the first match. An empty list, or an
            // `aceitar` that returns false, shows the error left in the VM.
            if ((campo.SelectedItem ?? campo.FilteredItemsSource?.Cast<object>().FirstOrDefault())
                is not { } escolhido || !await aceitar(escolhido)) { MostrarErroFiltro(); return; }
            // `Recolher` decides from the typed text whether the choice settled; only then does
            // focus advance.
            if (EscolhaNoCombo.Recolher(campo, texto)) proximo?.Focus();
        }, RoutingStrategies.Tunnel);
        campo.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            if (!agendada)
            {
                // Up on an open list marks `agendada` until the dispatcher reaches Background
                // priority, so any key event arriving in that window goes through the closing path
                // below.
                if (e.Key == Key.Up && campo.IsDropDownOpen)
                {
                    agendada = true;
                    await Dispatcher.UIThread.InvokeAsync(() => agendada = false, DispatcherPriority.Background);
                    return;
                }
                if (e.Key != Key.Back || !campo.IsDropDownOpen) return;
            }
            // Closes the list when there is a selected item or typed text. Without a selection,
            // the leftover typed text is cleared so it cannot pass for a choice.
            if (!string.IsNullOrWhiteSpace(campo.SelectedItem as string ?? campo.Text))
            { campo.IsDropDownOpen = false; if (campo.SelectedItem is null) campo.Text = ""; }
            agendada = false;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>A escolha do combo não foi aceita: mostra o erro que a aceitação deixou na VM.</summary>
    private async void MostrarErroFiltro() => await MostrarErroAsync();

    /// <summary>
    /// Disabled controls are skipped silently. In a TextBox all text is selected, so typing
    /// replaces the old value.
    /// </summary>
    private static void FocarSelecionando(Control campo)
    {
        if (!campo.IsEffectivelyEnabled) return;
        campo.Focus();
        if (campo is TextBox texto) texto.SelectAll();
    }

    /// <summary>
    /// Searches forward or backward with wrap-around and returns the first enabled, visible
    /// control. If none qualifies it returns `atual`. If `atual` is not in the list, the index is
    /// -1 and forward search starts at element 0.
    /// </summary>
    private Control ProximoTab(Control atual, bool voltar)
    {
        var indice = Array.IndexOf(_ordemTab, atual);
        for (var passo = 1; passo <= _ordemTab.Length; passo++)
        {
            // The double modulo keeps negative offsets in range. With 5 controls, index 0 going
            // back 1 step gives (-1 % 5 + 5) % 5 = 4, the last control.
            var destino = _ordemTab[((indice + (voltar ? -passo : passo)) % _ordemTab.Length + _ordemTab.Length) % _ordemTab.Length];
            if (destino.IsEffectivelyEnabled && destino.IsEffectivelyVisible) return destino;
        }
        return atual;
    }

    private void ConfigurarDigitacaoValidade()
    {
        CalendarioOrcamento.LigarMascara(CampoValidade, () => Vm?.PodeEditar == true);
    }

    /// <summary>
    /// F8 passes false and F9 passes true. The pending cell edit is applied before confirming.
    /// </summary>
    private Task ConfirmarOrcamentoAsync(bool whatsApp) =>
        ComCelulaAplicadaAsync(() => ConfirmarAsync(whatsApp));

    private void FocarPeloErro()
    {
        if (!IsVisible || Vm is not { PodeEditar: true, TemErro: true } vm) return;
        // Matches the VM error text exactly. Any message not listed leaves focus where it is, so a
        // reworded message in the VM silently loses its focus target.
        switch (vm.Erro)
        {
            case "Obrigatório informar Vendedor!":
            case "Vendedor informado não existe.":
                FocarSelecionando(CampoVendedor); break;
            case "Cliente informado não existe.":
            case "Forma de pagamento configurada para informar cliente!":
                FocarSelecionando(CampoCliente); break;
            case "Validade da proposta inválida. Informe dd/mm/aaaa.":
                FocarSelecionando(CampoValidade); break;
            case "Nenhum produto inserido.":
                FocarSelecionando(CampoCodigo); break;
            case "Não permitido pagamento parcial, informe o valor total ou vazio.":
            case "É obrigatório incluir a forma de pagamento.":
            case "Deve-se escolher uma forma de pagamento":
                Pagamento.FocarForma(); break;
            case "Campo Valor Recebido deve ser maior que 0.":
                Pagamento.FocarValor(); break;
        }
    }

    /// Confirma o produto montado na tela: chama <c>Incluir</c> e
    /// volta o foco ao código — ou, nas falhas, mostra o erro (sem
    /// pop-up num bipe) e foca o campo da entrada ligado ao erro.
    private async Task IncluirEntradaAsync(bool bipe = false)
    {
        // The flag stops repeated Enters from starting a second inclusion while `Incluir` is still
        // awaited.
        if (_incluindoEntrada || Vm?.PodeEditar != true || Incluir is null) return;
        _incluindoEntrada = true;
        try
        {
            if (await Incluir())
            {
                // Clearing the prepared product makes the next acceptance of the same product call
                // `SelecionarProduto` again, instead of reusing the entry just included.
                _produtoPreparado = null;
                FocarCodigo();
                return;
            }
            await MostrarErroAsync(!bipe);
            FocarErroEntrada();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The exception message is stored through `InformarErro`, so it follows the same
            // display and focus path as a validation failure.
            InformarErro(ex.Message);
            await MostrarErroAsync(!bipe);
            FocarErroEntrada();
        }
        finally
        { _incluindoEntrada = false; }
    }

    private void FocarErroEntrada()
    {
        // Each entry-field error maps to its field. Any other message, including no error, falls
        // back to the code field.
        Control campo = Vm?.Erro switch
        {
            "Quantidade do Item nao pode ser zero ou negativo" or
            "Não permite quantidade do produto maior que 999999999!" => CampoQtd,
            "Valor Unitario nao pode ser zero ou negativo" => CampoUnitario,
            "Valor Total nao pode ser zero ou negativo" => CampoTotal,
            "Produto não informado." or "Produto informado não existe." => CampoProduto,
            _ => CampoCodigo
        };
        FocarSelecionando(campo);
    }

    /// <summary>
    /// Handles Enter, Up, Down and Tab inside a list row's quantity or discount cell. The value is
    /// saved first, then the next cell is chosen. Tab alternates columns: quantity to discount on
    /// the same row, then discount to quantity on the next row. Shift+Tab reverses this, and
    /// leaving past either end continues the window's tab order.
    /// </summary>
    private async void AoTeclarEdicao(object? s, KeyEventArgs e)
    {
        if ((e.Key is not Key.Enter and not Key.Up and not Key.Down
            and not Key.Tab) || s is not TextBox campo
            || campo.DataContext is not ItemOrcamentoTela item
            || Vm?.PodeEditar != true) return;
        e.Handled = true;
        var desconto = campo.Classes.Contains("descontoItem");
        await EditarCampo(campo, desconto);
        // The edit may have removed the row. A negative index stops navigation.
        var posicao = Vm!.Itens.IndexOf(item);
        if (posicao < 0 || !IsVisible || !Vm.PodeEditar) return;
        if (e.Key == Key.Tab)
        {
            var voltar = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (voltar && !desconto) posicao--;
            else if (!voltar && desconto) posicao++;
            desconto = !desconto;
            if (posicao < 0 || posicao >= Vm.Itens.Count)
            { FocarSelecionando(ProximoTab(ListaItens, voltar)); return; }
        }
        else posicao += e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;
        // Up on the first row or Down on the last keeps focus in the edited cell.
        if (posicao < 0 || posicao >= Vm.Itens.Count) { FocarSelecionando(campo); return; }
        FocarCelula(Vm.Itens[posicao], desconto);
    }

    /// <summary>
    /// Selects and scrolls to the row first, then looks for the cell at Background priority. The
    /// row's TextBox may only exist after that layout pass. The cell is found by the item reference
    /// plus the column class.
    /// </summary>
    private void FocarCelula(ItemOrcamentoTela destino, bool desconto)
    {
        ListaItens.SelectedItem = destino;
        ListaItens.ScrollIntoView(destino);
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible || Vm?.PodeEditar != true) return;
            var celula = ListaItens.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t =>
                ReferenceEquals(t.DataContext, destino) &&
                t.Classes.Contains(desconto ? "descontoItem" : "quantidadeItem"));
            if (celula is not null) FocarSelecionando(celula);
        }, DispatcherPriority.Background);
    }

    private void AoMudarTamanho(object? s, SizeChangedEventArgs e)
    {
        // Windows narrower than 1200 wide get the `estreita` class. The class is then read back to
        // drive the payment panel and the column layouts.
        Classes.Set("estreita", e.NewSize.Width < 1200);
        var estreita = Classes.Contains("estreita");
        Pagamento.AplicarEstreita(estreita);
        GradeCorpo.ColumnDefinitions = new ColumnDefinitions(estreita ? "*,280" : "*,320");
        GradeEntrada.ColumnDefinitions = new ColumnDefinitions(estreita ? "90,*,56,72,72,88" : "105,*,64,86,86,100");
        // Grids marked `colunas` rebuild their columns for the new width.
        foreach (var grade in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("colunas")))
            AtualizarColunas(grade);
    }

    /// <summary>
    /// Throwing TaskCanceledException drops this population. This happens when the text is just the
    /// name of the already chosen client, or when the text or selection changed while the search
    /// was running, so stale results never replace newer ones.
    /// </summary>
    private async Task<IEnumerable<object>> PopularClientesAsync(string? texto, CancellationToken cancelamento)
    {
        if (BuscarClientes is null) return Array.Empty<object>();
        var escolhido = (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome;
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoCliente.IsDropDownOpen))
            throw new TaskCanceledException();
        // A null search text is sent as empty.
        var itens = await BuscarClientes(texto ?? "");
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
            throw new TaskCanceledException();
        return itens;
    }

    /// <summary>
    /// Same rules as the client search, applied to the product combo.
    /// </summary>
    private async Task<IEnumerable<object>> PopularProdutosAsync(string? texto, CancellationToken cancelamento)
    {
        if (BuscarProdutos is null) return Array.Empty<object>();
        var escolhido = (CampoProduto.SelectedItem as ProdutoAmigavel)?.Nome;
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoProduto.IsDropDownOpen))
            throw new TaskCanceledException();
        var itens = await BuscarProdutos(texto ?? "");
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoProduto.Text, CampoProduto.SelectedItem))
            throw new TaskCanceledException();
        return itens;
    }

    /// <summary>
    /// Enter always processes the code. Tab processes it only when the code is not blank; an empty
    /// code lets Tab fall through to normal tab order.
    /// </summary>
    private async void AoTeclarCodigo(object? s, KeyEventArgs e)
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
    }

    /// <summary>
    /// Leaving the code field processes the code the same way a Tab does.
    /// </summary>
    private async void AoSairCodigo(object? s, FocusChangedEventArgs e)
    {
        await ProcessarCodigoAsync(false);
    }

    private void AoSairQuantidade(object? s, FocusChangedEventArgs e)
    {
        // Focus loss caused by an open modal must not recalculate the entry.
        if (_modalAberto) return;
        if (Vm?.PodeEditar == true && Vm.TemProdutoEntrada) Vm.RecalcularTotalEntrada();
    }

    private void AoSairUnitario(object? s, FocusChangedEventArgs e)
    {
        if (_modalAberto) return;
        if (Vm?.PodeEditar == true && Vm.TemProdutoEntrada) Vm.RecalcularTotalEntrada();
    }

    private void AoMudarContexto(object? s, EventArgs e)
    {
        LigarErroDaVm();
    }

    private void AoAbrir(object? s, EventArgs e)
    {
        FocarInicio();
    }

    /// <summary>
    /// The window closes only once `_permitirFechar` is set. Otherwise closing is cancelled and
    /// runs Voltar, unless the window is locked.
    /// </summary>
    private async void AoFechar(object? s, WindowClosingEventArgs e)
    {
        if (_permitirFechar) return;
        e.Cancel = true;
        if (!Travada) await Executar(Voltar);
    }

    private async void AoTeclarJanela(object? s, KeyEventArgs e)
    {
        // While the calendar flyout is open, only Esc acts (it closes the flyout). Every other key
        // is ignored here.
        if (BotaoCalendario.Flyout?.IsOpen == true)
        {
            if (e.Key == Key.Escape)
            {
                BotaoCalendario.Flyout.Hide();
                e.Handled = true;
            }
            return;
        }
        if (Travada) return;
        if (e.Key == Key.Escape)
        {
            // Esc with any combo list open only closes the lists without choosing. The flag is
            // reset in `finally`, so an exception cannot leave combos swallowing keys.
            var combos = new[] { CampoProduto, CampoCliente, CampoVendedor };
            if (combos.Any(c => c.IsDropDownOpen) || Pagamento.CombosAbertos)
            {
                _cancelandoCombos = true;
                try
                {
                    foreach (var combo in combos) EscolhaNoCombo.FecharSemEscolher(combo);
                    Pagamento.TratarEsc();
                }
                finally
                { _cancelandoCombos = false; }
                e.Handled = true;
                return;
            }
        }
        // The payment panel may consume Esc for its own state before Esc means Voltar.
        if (e.Key == Key.Escape && Pagamento.TratarEsc())
        {
            e.Handled = true;
            return;
        }
        // The action is used mainly as a "key is mapped" check; F5 and F6 call their async
        // versions directly.
        Func<Task>? acao = e.Key switch
        {
            Key.Escape => Voltar,
            Key.F1 => AlternarTabelaAsync,
            Key.F2 => Importar,
            Key.F3 => Sincronizar,
            Key.F5 => Faturar,
            Key.F6 => Desconto,
            Key.F8 => () => ConfirmarOrcamentoAsync(false),
            Key.F9 => () => ConfirmarOrcamentoAsync(true),
            _ => null
        };
        if (acao is null || Travada) return;
        e.Handled = true;
        // The pattern binds first, so F1, F2, F5 and F6 are blocked when editing is not allowed.
        // The key is already marked handled, so it still does not reach other controls.
        if (e.Key is Key.F1 or Key.F2 or Key.F5 or Key.F6 && Vm?.PodeEditar != true) return;
        if (e.Key == Key.F1 && Vm?.MostraTabelaPreco != true) return;
        if (e.Key == Key.F3 && Vm?.TemPendentes != true) return;
        if (e.Key == Key.F5) { await FaturarAsync(); return; }
        if (e.Key == Key.F6) { await DescontoAsync(); return; }
        // Import and sync first apply any pending cell edit.
        if (e.Key is Key.F2 or Key.F3)
        {
            await ComCelulaAplicadaAsync(() => Executar(acao));
            return;
        }
        await Executar(acao);
    }

    /// <summary>
    /// Anything that is not a `VendedorAmigavel` clears the seller and its text, yet is still
    /// accepted.
    /// </summary>
    private Task<bool> AceitarVendedor(object? escolhido)
    {
        Vm!.VendedorSelecionado = escolhido as VendedorAmigavel;
        Vm.VendedorTexto = Vm.VendedorSelecionado?.Vendedor.Nome ?? "";
        return Task.FromResult(true);
    }

    private Task<bool> AceitarCliente(object? escolhido)
    {
        Vm!.Cliente = escolhido as ClienteAmigavel;
        Vm.ClienteTexto = Vm.Cliente?.Nome ?? "";
        return Task.FromResult(true);
    }

    /// <summary>
    /// The product is reloaded only when it differs from the prepared one, or when the VM text no
    /// longer shows its description. This way the repeated Enters of one choice do not reset
    /// quantity or price.
    /// </summary>
    private async Task<bool> AceitarProdutoAsync(object? escolhido)
    {
        if (escolhido is not ProdutoAmigavel produto || SelecionarProduto is null) return false;
        if (_produtoPreparado != produto.Produto || Vm!.ProdutoTexto != produto.Produto.Descricao)
        {
            if (!await SelecionarProduto(produto)) return false;
            _produtoPreparado = produto.Produto;
        }
        return true;
    }

    /// <summary>
    /// Enter chains quantity to unit price to total, recalculating the total at each step; Enter on
    /// the total then includes the item.
    /// </summary>
    private void AoTeclarQuantidade(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true) return;
        e.Handled = true;
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoUnitario);
    }

    private void AoTeclarUnitario(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true) return;
        e.Handled = true;
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoTotal);
    }

    private async void AoTeclarTotal(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true) return;
        e.Handled = true;
        await IncluirEntradaAsync(false);
    }

    private void AoTeclarIrParaObs(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocarSelecionando(CampoObs);
        }
    }

    private void AoTeclarIrParaObsInterna(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocarSelecionando(CampoObsInterna);
        }
    }

    private void AoTeclarIrParaPagamento(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Pagamento.FocarForma();
    }

    private void FocarObsInterna()
    {
        FocarSelecionando(CampoObsInterna);
    }

    /// <summary>
    /// Tab leaves the payment form combo by tab order and closes its list so the list does not stay
    /// open behind the focus.
    /// </summary>
    private void AoTeclarFormaPagamento(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Tab || Vm?.PodeEditar != true) return;
        e.Handled = true;
        FocarSelecionando(ProximoTab(Pagamento.CampoForma, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
        Pagamento.CampoForma.IsDropDownOpen = false;
    }

    private void AoTeclarTab(object? s, KeyEventArgs e)
    {
        // Combos, cells inside the item list, and a non-empty code field handle Tab themselves, so
        // they return here without marking the key handled.
        if (e.Key != Key.Tab || Vm?.Ocupado == true || BotaoCalendario.Flyout?.IsOpen == true) return;
        var atual = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);
        if (atual is null or AutoCompleteBox
            || atual == ListaItens && ListaItens.GetVisualDescendants().OfType<TextBox>().Any(t => t.IsKeyboardFocusWithin))
            return;
        if (atual == CampoCodigo && !string.IsNullOrWhiteSpace(CampoCodigo.Text)) return;
        e.Handled = true;
        var voltar = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Entering the item list: Shift+Tab lands on the last row's discount cell (`voltar` is
        // true). Forward Tab lands on the selected row, or the first row, in the quantity cell.
        if (atual == ListaItens && Vm?.Itens.Count > 0)
        {
            var destino = voltar ? Vm!.Itens[Vm.Itens.Count - 1] : Vm!.ItemSelecionado ?? Vm.Itens[0];
            FocarCelula(destino, voltar);
            return;
        }
        FocarSelecionando(ProximoTab(atual, voltar));
    }
}
