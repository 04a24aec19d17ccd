/*
 * Handles the consignment sale window's keyboard, focus, closing and autocomplete events, passing
 * results to the view model Vm. The client and product autocomplete lookups call the
 * BuscarClientes and BuscarProdutos delegates. They end by throwing TaskCanceledException when
 * EscolhaNoCombo says the search is unwanted or stale. Enter moves between fields (Data, Previsão,
 * Obs, Código, and Quantidade, Unitário, Total), and Enter on Total adds the entry. Janela_KeyDown
 * handles most Tab presses through _ordemTab. Closing is blocked unless _permitirFechar is set,
 * and Voltar runs instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Pdv.App;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

/// <summary>
/// Tela do módulo de Venda em Consignado.
/// </summary>
public partial class ConsignadoWindow : Window
{
    /// <summary>
    /// ct is not checked here. Without a search delegate the list is simply empty.
    /// </summary>
    private async Task<IEnumerable<object>> CompletarClientesAsync(string texto, CancellationToken ct)
    {
        if (BuscarClientes is null)
        {
            return Array.Empty<object>();
        }
        var escolhido = (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome;
        // Before querying, EscolhaNoCombo judges from the typed text, the selected client's name
        // and whether the drop-down is open whether this text only echoes the current choice. If
        // so, the lookup is abandoned by cancellation instead of returning a list.
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoCliente.IsDropDownOpen))
        {
            throw new TaskCanceledException();
        }

        var resultado = await BuscarClientes(texto ?? "");
        // After the await the box may have changed. EscolhaNoCombo compares the searched text with
        // the current Text and SelectedItem, and a result that no longer fits is dropped the same
        // way.
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
        {
            throw new TaskCanceledException();
        }
        return resultado;
    }

    /// <summary>
    /// Same two-step check as the client lookup, applied to CampoProduto and BuscarProdutos.
    /// </summary>
    private async Task<IEnumerable<object>> CompletarProdutosAsync(string texto, CancellationToken ct)
    {
        if (BuscarProdutos is null)
        {
            return Array.Empty<object>();
        }
        var escolhido = (CampoProduto.SelectedItem as ProdutoAmigavel)?.Nome;
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoProduto.IsDropDownOpen))
        {
            throw new TaskCanceledException();
        }

        var resultado = await BuscarProdutos(texto ?? "");
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoProduto.Text, CampoProduto.SelectedItem))
        {
            throw new TaskCanceledException();
        }
        return resultado;
    }

    // ── Código: Enter lê, e tirar o foco conta como Enter ─────────────────

    private async void CampoCodigo_KeyDown(object? sender, KeyEventArgs e)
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

    private async void CampoCodigo_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        await ProcessarCodigoAsync(false);
    }

    private void CampoQuantidade_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        // While _modalAberto is set, losing focus does not recalculate the entry total.
        if (_modalAberto)
        {
            return;
        }
        if ((Vm?.PodeEditar ?? false) && Vm.TemProdutoEntrada)
        {
            Vm.RecalcularTotalEntrada();
        }
    }

    private void CampoUnitario_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (_modalAberto)
        {
            return;
        }
        if ((Vm?.PodeEditar ?? false) && Vm.TemProdutoEntrada)
        {
            Vm.RecalcularTotalEntrada();
        }
    }

    private void AoMudarDataContext(object? sender, EventArgs e)
    {
        LigarErroDaVm();
    }

    private void AoAbrir(object? sender, EventArgs e)
    {
        FocarInicio();
    }

    private async void AoFechar(object? sender, WindowClosingEventArgs e)
    {
        if (_permitirFechar)
        {
            return;
        }
        // Cancel must be set before the first await, because the closing event is finished once
        // this async void method yields.
        e.Cancel = true;
        // A Travada window stays open and does not run Voltar.
        if (!Travada)
        {
            await Executar(Voltar);
        }
    }

    private Task SalvarSimplesAsync()
    {
        return SalvarConsignadoAsync(false);
    }

    private Task SalvarCompletoAsync()
    {
        return SalvarConsignadoAsync(true);
    }

    private Task<bool> ConfirmarCliente(object escolhido)
    {
        // Any object that is not a ClienteAmigavel clears the client and its text, and the
        // confirmation still succeeds.
        Vm.Cliente = escolhido as ClienteAmigavel;
        Vm.ClienteTexto = Vm.Cliente?.Nome ?? "";
        return Task.FromResult(true);
    }

    private Task<bool> ConfirmarVendedor(object escolhido)
    {
        Vm.VendedorSelecionado = escolhido as VendedorAmigavel;
        Vm.VendedorTexto = Vm.VendedorSelecionado?.Vendedor.Nome ?? "";
        return Task.FromResult(true);
    }

    private async Task<bool> ConfirmarProdutoAsync(object escolhido)
    {
        if (escolhido is not ProdutoAmigavel produto || SelecionarProduto is null)
        {
            return false;
        }
        // SelecionarProduto runs again only if another product was picked or ProdutoTexto no
        // longer matches its Descricao. Confirming the same product twice skips the second call.
        if (_produtoPreparado != produto.Produto || Vm.ProdutoTexto != produto.Produto.Descricao)
        {
            if (!await SelecionarProduto(produto))
            {
                return false;
            }
            // The product is recorded as prepared only after SelecionarProduto succeeds. After a
            // failure the next confirmation tries again.
            _produtoPreparado = produto.Produto;
        }
        return true;
    }

    private bool PodeEditarCampo()
    {
        return Vm?.PodeEditar ?? false;
    }

    private bool PodeEditarEntrada()
    {
        return Vm?.PodeEditar ?? false;
    }

    private void CampoData_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var vm = Vm;
        if (vm is not null)
        {
            // Each keystroke pushes the value parsed by LerData into the view model.
            vm.Data = LerData(CampoData);
        }
    }

    private void CampoPrevisao_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var vm = Vm;
        if (vm is not null)
        {
            vm.Previsao = LerData(CampoPrevisao);
        }
    }

    private void CampoData_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocarSelecionando(CampoPrevisao);
        }
    }

    private void CampoPrevisao_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocarSelecionando(CampoObs);
        }
    }

    private void CampoQuantidade_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true)
        {
            return;
        }
        e.Handled = true;
        // The total is recalculated before moving on, so Unitário and Total reflect the new
        // quantity.
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoUnitario);
    }

    private void CampoUnitario_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true)
        {
            return;
        }
        e.Handled = true;
        Vm.RecalcularTotalEntrada();
        FocarSelecionando(CampoTotal);
    }

    private async void CampoTotal_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm?.PodeEditar != true)
        {
            return;
        }
        e.Handled = true;
        // Enter on Total adds the entry line, passing false.
        await IncluirEntradaAsync(false);
    }

    private void CampoObs_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocarSelecionando(CampoCodigo);
        }
    }

    private void Janela_KeyDown(object? sender, KeyEventArgs e)
    {
        // Tab is left alone while the view model is Ocupado.
        if (e.Key != Key.Tab || (Vm?.Ocupado ?? false))
        {
            return;
        }
        // atual is the first control in _ordemTab that holds focus. When it is null, Tab keeps its
        // default behaviour.
        var atual = _ordemTab.FirstOrDefault(c => c.IsKeyboardFocusWithin);
        // AutoCompleteBox controls and text boxes being edited inside the item grid keep their own
        // Tab handling.
        if (atual is null or AutoCompleteBox
            || atual == ListaItens && ListaItens.GetVisualDescendants().OfType<TextBox>().Any(t => t.IsKeyboardFocusWithin))
        {
            return;
        }
        if (atual == CampoCodigo && !string.IsNullOrWhiteSpace(CampoCodigo.Text))
        {
            return;
        }
        e.Handled = true;
        // Entering the grid with Shift+Tab focuses the last cell of the last item. Plain Tab
        // focuses the first cell of the selected item, or of the first item.
        if (atual == ListaItens && Vm?.Itens.Count > 0)
        {
            bool voltando = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            var item = voltando ? Vm.Itens[Vm.Itens.Count - 1] : Vm.ItemSelecionado ?? Vm.Itens[0];
            FocarCelula(item, voltando ? CelulasDaLinha.Length - 1 : 0);
            return;
        }
        // Otherwise ProximoTab picks the neighbouring control in _ordemTab, going backwards when
        // Shift is held.
        FocarSelecionando(ProximoTab(atual, e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
    }

    private void ListaItens_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        var vm = Vm;
        // Enter does nothing while editing is off or the grid is empty. This guard also makes
        // Itens[0] below safe to read.
        if (vm is null || !vm.PodeEditar || !vm.TemItens)
        {
            return;
        }
        e.Handled = true;
        FocarCelula(Vm.ItemSelecionado ?? Vm.Itens[0], 0);
    }
}
