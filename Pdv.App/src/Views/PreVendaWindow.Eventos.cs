/*
 * Handles keyboard, focus, resize and close events for the pre-sale window and routes them to
 * view-model operations and async delegates such as Incluir, BuscarClientes and SelecionarProduto.
 * Focus moves follow the custom order in _ordemTab through ProximoTab, and after a failed
 * validation the exact text in Vm.Erro is mapped to the field that caused it. Item cells in the
 * list are reached through FocarCelula, which waits for layout before it searches for the cell.
 * Flags such as _incluindoEntrada and _cancelandoCombos are set around operations, and Travada,
 * _modalAberto and Vm.PodeEditar are checked so that handlers do nothing while other work or a
 * locked state is in effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>Janela de pré-venda.</summary>
public partial class PreVendaWindow : Window
{
    /// <summary>Foca o campo e, se for texto, seleciona todo o conteúdo.</summary>
    private static void FocarSelecionando(Control campo)
    {
        // A control that is disabled, itself or through an ancestor, is skipped so focus never
        // lands where input cannot be typed.
        if (!campo.IsEffectivelyEnabled)
            return;
        campo.Focus();
        // Selecting the whole text lets the next keystroke replace the old value.
        if (campo is TextBox texto)
            texto.SelectAll();
    }

    /// <summary>Próximo controle habilitado e visível na ordem de tabulação.</summary>
    private Control ProximoTab(Control atual, bool voltar)
    {
        // If atual is not in the order, IndexOf gives -1, so a forward search starts at index 0
        // and a backward one at the last control.
        int posicao = Array.IndexOf(_ordemTab, atual);
        for (int tic = 1; tic <= _ordemTab.Length; tic++)
        {
            // Adding Length before the modulo keeps the index non-negative when stepping back. For
            // example, with 5 controls, posicao 0 and voltar, tic 1 gives (0-1+5)%5 = 4, the last
            // control. Each other control is visited once, and at tic == Length the index comes
            // back to atual.
            Control proximo = _ordemTab[((posicao + (voltar ? -tic : tic)) + _ordemTab.Length) % _ordemTab.Length];
            if (proximo.IsEffectivelyEnabled && proximo.IsEffectivelyVisible)
                return proximo;
        }
        // If no control qualifies, focus stays where it is.
        return atual;
    }

    /// <summary>Confirma a pré-venda depois de aplicar a célula em edição.</summary>
    private Task ConfirmarPreVendaAsync(bool whatsApp) =>
        ComCelulaAplicadaAsync(() => ConfirmarAsync(whatsApp));

    /// <summary>Leva o foco ao campo ligado ao erro atual.</summary>
    private void FocarPeloErro()
    {
        if (!IsVisible || Vm is not { PodeEditar: true, TemErro: true })
            return;

        // Matching uses the exact message text, so a message with any other wording falls through
        // and focus does not move.
        switch (Vm.Erro)
        {
            case "Obrigatório informar Vendedor!":
            case "Vendedor informado não existe.":
                FocarSelecionando(CampoVendedor);
                break;
            case "Cliente informado não existe.":
            case "Forma de pagamento configurada para informar cliente!":
                FocarSelecionando(CampoCliente);
                break;
            case "Nenhum produto inserido.":
                FocarSelecionando(CampoCodigo);
                break;
            case "Não permitido pagamento parcial, informe o valor total ou vazio.":
            case "É obrigatório incluir a forma de pagamento.":
            case "Deve-se escolher uma forma de pagamento":
                Pagamento.FocarForma();
                break;
            case "Campo Valor Recebido deve ser maior que 0.":
                Pagamento.FocarValor();
                break;
        }
    }

    /// <summary>
    /// Inclui o produto da linha de entrada e devolve o foco conforme o resultado.
    /// </summary>
    private async Task IncluirEntradaAsync(bool bipe = false)
    {
        // _incluindoEntrada blocks a second inclusion from starting while the first is still
        // awaiting, for example on a quick double Enter.
        if (_incluindoEntrada || Vm?.PodeEditar != true || Incluir == null)
            return;
        _incluindoEntrada = true;
        try
        {
            try
            {
                if (await Incluir())
                {
                    // Clearing the prepared product makes the next EscolherProdutoAsync call
                    // prepare again, even for the same product.
                    _produtoPreparado = null;
                    FocarCodigo();
                }
                else
                {
                    // bipe is passed negated, so the Enter path in AoTeclarTotal, which passes
                    // false, calls MostrarErroAsync(true).
                    await MostrarErroAsync(!bipe);
                    FocarErroEntrada();
                }
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                // Any exception except OutOfMemoryException is recorded as the view-model error,
                // so it takes the same display-and-focus path as a rejected inclusion.
                InformarErro(erro.Message);
                await MostrarErroAsync(!bipe);
                FocarErroEntrada();
            }
        }
        finally
        {
            // The flag is reset in finally so that a failure cannot leave inclusion blocked for
            // good.
            _incluindoEntrada = false;
        }
    }

    /// <summary>Foca o campo da linha de entrada ligado ao erro.</summary>
    private void FocarErroEntrada()
    {
        // A null or unmapped error falls back to the code field.
        Control? campo = Vm?.Erro switch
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
    /// Ao digitar em célula: ↑/↓ vertical, Tab entre quantidade e desconto, Enter aplica.
    /// </summary>
    private async void AoTeclarEdicao(object? s, KeyEventArgs e)
    {
        if ((e.Key != Key.Tab && e.Key != Key.Enter && e.Key != Key.Up && e.Key != Key.Down) || s is not TextBox campo ||
            campo.DataContext is not ItemOrcamentoTela item || Vm?.PodeEditar != true)
            return;
        // The key is marked handled before the await, so default Tab or arrow handling does not
        // also move focus.
        e.Handled = true;
        // The kind of cell is told apart by its style class: "descontoItem" means discount, and
        // anything else is treated as quantity.
        bool desconto = campo.Classes.Contains("descontoItem");
        // The typed value is applied first. The item can vanish or editing can be disabled during
        // this, so the index and state are checked again afterwards.
        await EditarCampo(campo, desconto);
        int indice = Vm.Itens.IndexOf(item);
        if (indice < 0 || !IsVisible || !Vm.PodeEditar)
            return;
        // Tab goes from quantity to discount on the same row, and from discount to quantity on the
        // next row. Shift reverses this. For example, Tab on row 2's discount reaches row 3's
        // quantity, and Shift+Tab on row 2's quantity reaches row 1's discount.
        if (e.Key == Key.Tab)
        {
            bool voltar = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (voltar && !desconto)
                indice--;
            else if (!voltar && desconto)
                indice++;
            desconto = !desconto;
            if (indice < 0 || indice >= Vm.Itens.Count)
            {
                // Tabbing past the first or last cell leaves the list for its neighbour in the
                // window's tab order.
                FocarSelecionando(ProximoTab(ListaItens, voltar));
                return;
            }
        }
        else
        {
            // Enter leaves the index unchanged, so focus returns to the same cell after it is
            // applied.
            indice += e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;
        }
        // Up on the first row or Down on the last row keeps focus on the current cell.
        if (indice < 0 || indice >= Vm.Itens.Count)
        {
            FocarSelecionando(campo);
            return;
        }
        FocarCelula(Vm.Itens[indice], desconto);
    }

    /// <summary>Seleciona o item e, após o layout, foca a célula de quantidade ou desconto.</summary>
    private void FocarCelula(ItemOrcamentoTela destino, bool desconto)
    {
        // The item is selected and scrolled into view first so that its row exists in the visual
        // tree before the search for its TextBox.
        ListaItens.SelectedItem = destino;
        ListaItens.ScrollIntoView(destino);
        // Background priority runs after pending layout, so the row's cells have been created.
        // Window state is checked again because it may have changed before the callback ran.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible || Vm?.PodeEditar != true)
                return;
            // The cell is found by reference equality with the item's data context plus the cell's
            // style class. If it is not found, focus is left unchanged.
            TextBox? celula = ListaItens.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(t => ReferenceEquals(t.DataContext, destino) &&
                    t.Classes.Contains(desconto ? "descontoItem" : "quantidadeItem"));
            if (celula != null)
                FocarSelecionando(celula);
        }, DispatcherPriority.Background);
    }

    /// <summary>Ajusta colunas e modo estreito conforme a largura da janela.</summary>
    private void AoMudarTamanho(object? s, SizeChangedEventArgs e)
    {
        // Widths under 1200 switch to the narrow layout. The class is then read back so the flag
        // and the class cannot disagree.
        Classes.Set("estreita", e.NewSize.Width < 1200d);
        bool estreita = Classes.Contains("estreita");
        Pagamento.AplicarEstreita(estreita);
        GradeCorpo.ColumnDefinitions = new ColumnDefinitions(estreita ? "*,280" : "*,320");
        GradeEntrada.ColumnDefinitions = new ColumnDefinitions(estreita ? "90,*,56,72,72,88" : "105,*,64,86,86,100");
        // Every grid tagged with the "colunas" class recalculates its columns for the new mode.
        foreach (Grid grade in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("colunas")))
            AtualizarColunas(grade);
    }

    /// <summary>Busca clientes para o combo, ignorando ecos da escolha e respostas atrasadas.</summary>
    private async Task<IEnumerable<object>> PopularClientesAsync(string? texto, CancellationToken cancelamento)
    {
        if (BuscarClientes == null)
            return Array.Empty<object>();
        string? escolhido = (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome;
        // When the typed text is only the echo of the name already chosen, as judged together with
        // the dropdown state, the population ends as cancelled without any search.
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoCliente.IsDropDownOpen))
            throw new TaskCanceledException();
        // A null text is searched as an empty string.
        IEnumerable<object> resultado = await BuscarClientes(texto ?? "");
        // After the await, results are dropped if the box's text or selection has moved on, so a
        // slow reply cannot replace newer input.
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
            throw new TaskCanceledException();
        return resultado;
    }

    /// <summary>Busca produtos para o combo, ignorando ecos da escolha e respostas atrasadas.</summary>
    private async Task<IEnumerable<object>> PopularProdutosAsync(string? texto, CancellationToken cancelamento)
    {
        if (BuscarProdutos == null)
            return Array.Empty<object>();
        string? escolhido = (CampoProduto.SelectedItem as ProdutoAmigavel)?.Nome;
        // Same echo and late-reply guards as the client search, applied to the product box.
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoProduto.IsDropDownOpen))
            throw new TaskCanceledException();
        IEnumerable<object> resultado = await BuscarProdutos(texto ?? "");
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoProduto.Text, CampoProduto.SelectedItem))
            throw new TaskCanceledException();
        return resultado;
    }

    /// <summary>
    /// Enter always processes the code with true. Tab processes it with false only when the field
    /// has text, and AoTeclarTabJanela skips that case, so the key is not handled twice.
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

    private async void AoSairCodigo(object? s, FocusChangedEventArgs e)
    {
        await ProcessarCodigoAsync(false);
    }

    /// <summary>
    /// While a modal is open, losing focus to it does not trigger a recalculation. The total is
    /// recomputed only when a product is in the entry line.
    /// </summary>
    private void AoSairQtd(object? s, FocusChangedEventArgs e)
    {
        if (_modalAberto)
            return;
        if (Vm?.PodeEditar == true && Vm.TemProdutoEntrada)
            Vm.RecalcularTotalEntrada();
    }

    private void AoSairUnitario(object? s, FocusChangedEventArgs e)
    {
        if (_modalAberto)
            return;
        if (Vm?.PodeEditar == true && Vm.TemProdutoEntrada)
            Vm.RecalcularTotalEntrada();
    }

    /// <summary>
    /// When the data context changes, the error binding is attached again to the new view model.
    /// </summary>
    private void AoMudarContexto(object? s, EventArgs e)
    {
        LigarErroDaVm();
    }

    private void AoAbrir(object? s, EventArgs e)
    {
        FocarInicio();
    }

    /// <summary>Fechar pela janela equivale a Voltar, salvo quando o fechamento já foi liberado.</summary>
    private async void AoFechar(object? s, WindowClosingEventArgs e)
    {
        // Once closing has been allowed, the window closes normally. Otherwise the close is
        // cancelled and Voltar runs, unless the window is locked.
        if (_permitirFechar)
            return;
        e.Cancel = true;
        if (!Travada)
            await Executar(Voltar);
    }

    /// <summary>Atalhos da janela: Esc fecha combos ou volta; F1–F9 executam as ações.</summary>
    private async void AoTeclarJanela(object? s, KeyEventArgs e)
    {
        // While the window is locked, every shortcut is ignored.
        if (Travada)
            return;

        if (e.Key == Key.Escape)
        {
            // The first Esc only closes open dropdowns without accepting a choice, with
            // _cancelandoCombos set for the duration. The return value of Pagamento.TratarEsc is
            // ignored there.
            AutoCompleteBox[] combos = { CampoProduto, CampoCliente, CampoVendedor };
            if (combos.Any(c => c.IsDropDownOpen) || Pagamento.CombosAbertos)
            {
                _cancelandoCombos = true;
                try
                {
                    foreach (AutoCompleteBox combo in combos)
                        EscolhaNoCombo.FecharSemEscolher(combo);
                    Pagamento.TratarEsc();
                }
                finally
                {
                    _cancelandoCombos = false;
                }
                e.Handled = true;
                return;
            }
            // Next the payment panel may consume Esc. Esc maps to Voltar only when neither step
            // used it.
            if (Pagamento.TratarEsc())
            {
                e.Handled = true;
                return;
            }
        }

        // F4 and F7 have no action and fall to null.
        Func<Task>? acao = e.Key switch
        {
            Key.Escape => Voltar,
            Key.F1 => AlternarTabelaAsync,
            Key.F2 => Importar,
            Key.F3 => Sincronizar,
            Key.F5 => Faturar,
            Key.F6 => Desconto,
            Key.F8 => () => ConfirmarPreVendaAsync(false),
            Key.F9 => () => ConfirmarPreVendaAsync(true),
            _ => null
        };
        if (acao == null || Travada)
            return;
        // The key is marked handled even when a guard below stops the action, so it does not reach
        // other controls.
        e.Handled = true;

        // F1, F2, F5 and F6 need an editable sale. F1 also needs the price table to be shown, and
        // F3 needs pending items.
        if (e.Key is Key.F1 or Key.F2 or Key.F5 or Key.F6 && Vm?.PodeEditar != true)
            return;
        if (e.Key == Key.F1 && Vm?.MostraTabelaPreco != true)
            return;
        if (e.Key == Key.F3 && Vm?.TemPendentes != true)
            return;
        // F5 and F6 run their own async methods instead of the mapped delegate.
        if (e.Key == Key.F5)
        {
            await FaturarAsync();
            return;
        }
        if (e.Key == Key.F6)
        {
            await DescontoAsync();
            return;
        }
        // Import and sync first apply the cell being edited.
        if (e.Key is Key.F2 or Key.F3)
        {
            await ComCelulaAplicadaAsync(() => Executar(acao));
            return;
        }
        await Executar(acao);
    }

    private Task<bool> EscolherVendedor(object? escolhido)
    {
        // A value that is not a VendedorAmigavel clears the selection and leaves the text empty.
        // The result is always true.
        Vm.VendedorSelecionado = escolhido as VendedorAmigavel;
        Vm.VendedorTexto = Vm.VendedorSelecionado?.Vendedor.Nome ?? "";
        return Task.FromResult(true);
    }

    private Task<bool> EscolherCliente(object? escolhido)
    {
        Vm.Cliente = escolhido as ClienteAmigavel;
        Vm.ClienteTexto = Vm.Cliente?.Nome ?? "";
        return Task.FromResult(true);
    }

    /// <summary>Prepara o produto escolhido, sem repetir quando já está preparado.</summary>
    private async Task<bool> EscolherProdutoAsync(object? escolhido)
    {
        if (escolhido is not ProdutoAmigavel produto || SelecionarProduto == null)
            return false;
        // The product is prepared again when it differs from the last prepared one or when the
        // entry description no longer matches it. Choosing the same product with unchanged text
        // skips SelecionarProduto.
        if (_produtoPreparado != produto.Produto || Vm.ProdutoTexto != produto.Produto.Descricao)
        {
            if (!await SelecionarProduto(produto))
                return false;
            // The product is recorded as prepared only after a successful preparation.
            _produtoPreparado = produto.Produto;
        }
        return true;
    }

    private void AoTeclarQtd(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true)
            return;
        e.Handled = true;
        // Enter moves along the chain quantity, unit price, total, and on the total it includes
        // the item, recalculating the total at each step.
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoUnitario);
    }

    private void AoTeclarUnitario(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true)
            return;
        e.Handled = true;
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoTotal);
    }

    private async void AoTeclarTotal(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true)
            return;
        e.Handled = true;
        await IncluirEntradaAsync(false);
    }

    private void AoTeclarObs(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter moves from the notes field to the internal notes, and from there to the
            // payment form.
            e.Handled = true;
            FocarSelecionando(CampoObsInterna);
        }
    }

    private void AoTeclarObsInterna(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        Pagamento.FocarForma();
    }

    private void FocarObsInterna()
    {
        FocarSelecionando(CampoObsInterna);
    }

    private void AoTeclarForma(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Tab || Vm?.PodeEditar != true)
            return;
        e.Handled = true;
        // Tab on the payment form follows the window's tab order and then closes its dropdown.
        FocarSelecionando(ProximoTab(Pagamento.CampoForma, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
        Pagamento.CampoForma.IsDropDownOpen = false;
    }

    /// <summary>Tab na janela segue a ordem própria; na lista entra nas células dos itens.</summary>
    private void AoTeclarTabJanela(object? s, KeyEventArgs e)
    {
        // While the view model is busy, Tab keeps its default behaviour.
        if (e.Key != Key.Tab || Vm?.Ocupado == true)
            return;
        Control? atual = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);
        // Tab is left alone when focus is outside the order, when it is in an autocomplete box, or
        // when a list cell is being edited, which AoTeclarEdicao handles.
        if (atual is null or AutoCompleteBox ||
            atual == ListaItens && ListaItens.GetVisualDescendants().OfType<TextBox>().Any(t => t.IsKeyboardFocusWithin))
            return;
        if (atual == CampoCodigo && !string.IsNullOrWhiteSpace(CampoCodigo.Text))
            return;
        e.Handled = true;
        bool voltar = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (atual == ListaItens && Vm?.Itens.Count > 0)
        {
            // Tab enters the quantity cell of the selected item, or of the first item if none is
            // selected. Shift+Tab enters the last item's discount cell, because voltar is passed
            // as the desconto flag.
            ItemOrcamentoTela destino = voltar ? Vm.Itens[Vm.Itens.Count - 1] : Vm.ItemSelecionado ?? Vm.Itens[0];
            FocarCelula(destino, voltar);
            return;
        }
        FocarSelecionando(ProximoTab(atual, voltar));
    }

    private void AoTeclarLista(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm is not { PodeEditar: true, TemItens: true })
            return;
        e.Handled = true;
        // Enter on the list opens the quantity cell of the selected item, or of the first item if
        // none is selected.
        FocarCelula(Vm.ItemSelecionado ?? Vm.Itens[0], false);
    }

}
