using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

/// Vendas deste caixa guardadas em espera. Esta janela as lista, mostra os itens da do foco e
/// devolve o código da escolhida ao fechar.
///
/// O operador resolve tudo daqui: Voltar (ESC), Retomar (F6 ou ENTER na grade) e apagar (F5).
/// Apagar passa pela chamada de cima, que devolve se apagou; então a lista é recarregada.
public partial class VendasEmEsperaWindow : Window
{
    /// Chave local da venda ja mostrada nos itens, para nao repetir consulta a cada mudanca de
    /// foco na lista de cima. 0 = mostrando "nenhum cupom" (selecao perdida).
    private long _codVendaEmItens;

    /// As vendas em espera deste caixa.
    public Func<Task<IReadOnlyList<VendaEsperaResumo>>>? Listar { get; set; }

    /// Os itens da venda de uma espera. Null deixa a grade de itens sem consulta.
    public Func<long, Task<IReadOnlyList<ItemVendaEspera>>>? Itens { get; set; }

    /// Apaga a espera escolhida. Devolve se apagou — a janela recarrega a lista quando apagou.
    /// Null desliga a acao.
    public Func<Window, VendaEsperaResumo, Task<bool>>? Apagar { get; set; }

    private VendasEmEsperaViewModel Vm => (VendasEmEsperaViewModel)DataContext!;

    public VendasEmEsperaWindow()
    {
        InitializeComponent(loadXaml: true);
        Opened += async (_, _) => await CarregarAsync();
        Closed += (_, _) => Vm.PropertyChanged -= AoMudarSelecao;

        // Setas andam pela grade, ENTER na grade devolve a venda do foco, ESC fecha sem escolher.
        ListaEsperas.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing lets ENTER be caught before the ListBox handles it itself.
            if (e.Key == Key.Enter && !Vm.Ocupado)
            {
                e.Handled = true;
                Retomar();
            }
        }, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            // While a query or delete runs, every shortcut is ignored, including ESC, so the
            // window cannot close mid-operation.
            if (Vm.Ocupado) return;
            switch (e.Key)
            {
                case Key.Escape: e.Handled = true; Close(null); break;
                case Key.F6:     e.Handled = true; Retomar(); break;
                case Key.F5:     e.Handled = true; await ApagarAsync(); break;
            }
        }, RoutingStrategies.Tunnel);
    }

    private async Task CarregarAsync()
    {
        if (Listar is null) return;
        // The selection handler stays detached while the list is replaced, so that Aplicar
        // resetting Atual does not fire item queries mid-load; CarregarItensAsync runs once
        // afterwards.
        Vm.PropertyChanged -= AoMudarSelecao;
        Vm.Ocupado = true;
        try
        {
            Vm.Aplicar(await Listar());
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Vm.Situacao = "Consulta não concluída.";
            // The warning is shown only while the window is still open; a closed window cannot own
            // it.
            if (IsVisible) await AvisoWindow.MostrarAsync(this, e.Message, "ATENÇÃO", erro: true);
            return;
        }
        finally
        {
            Vm.Ocupado = false;
            // Reattached in finally even on failure, otherwise selection changes would stop
            // loading items after one failed query.
            Vm.PropertyChanged += AoMudarSelecao;
        }
        await CarregarItensAsync();
        FocarGrade();
    }

    /// Trocar a venda do foco traz os itens dela. O handler fica desligado durante a carga da lista.
    private void AoMudarSelecao(object? remetente, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VendasEmEsperaViewModel.Atual))
            _ = CarregarItensAsync();
    }

    private async Task CarregarItensAsync()
    {
        if (Itens is null) return;
        var atual = Vm.Atual;
        if (atual is null)
        {
            _codVendaEmItens = 0;
            Vm.AplicarItens(Array.Empty<ItemVendaEspera>());
            return;
        }
        // Skips the query when the grid already shows this sale, so focus moving back and forth
        // over the same row costs nothing.
        if (_codVendaEmItens == atual.Espera.CodVenda) return;
        var venda = atual.Espera.CodVenda;
        try
        {
            var itens = await Itens(venda);
            // Items arrive asynchronously; if the selection moved while waiting, these belong to a
            // sale no longer in focus and are dropped, leaving the newer request to fill the grid.
            if (Vm.Atual?.Espera.CodVenda != venda) return; // o operador ja andou
            _codVendaEmItens = venda;
            Vm.AplicarItens(itens);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Zero after a failure lets a later return to the same sale try the query again.
            _codVendaEmItens = 0;
            Vm.AplicarItens(Array.Empty<ItemVendaEspera>());
            if (IsVisible) await AvisoWindow.MostrarAsync(this, e.Message, "ATENÇÃO", erro: true);
        }
    }

    /// Devolve para cima a venda do foco, ou nada quando a lista esta vazia.
    private void Retomar()
    {
        // Closing returns the sale code to the caller; ESC and Voltar return null, meaning nothing
        // chosen.
        if (Vm.Ocupado || Vm.Atual is not { } atual) return;
        Close(atual.Espera.CodVenda);
    }

    /// Apaga a venda do foco pela chamada de cima e, se apagou, recarrega a lista e a grade de itens.
    private async Task ApagarAsync()
    {
        if (Vm.Ocupado || Vm.Atual is not { } atual || Apagar is null) return;
        Vm.Ocupado = true;
        bool apagou;
        try
        {
            apagou = await Apagar(this, atual.Espera);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Lista intacta: so avisa e devolve o foco.
            if (IsVisible) await AvisoWindow.MostrarAsync(this, e.Message, "ATENÇÃO", erro: true);
            return;
        }
        finally
        {
            Vm.Ocupado = false;
            // Runs even after the warning closes, so the operator keeps working with arrows and
            // ENTER.
            FocarGrade();
        }
        if (!apagou || !IsVisible) return;
        // Clearing the key forces the item query after reload, even if the new focus has the same
        // CodVenda value.
        _codVendaEmItens = 0; // a venda sumiu: a grade de itens nao pode mostrar nela de novo
        await CarregarAsync();
    }

    /// Foco volta a grade para o operador seguir com setas e ENTER.
    private void FocarGrade()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible || Vm.Linhas.Count == 0) return;
            // With no selection (SelectedIndex -1) focus goes to the first row; posted at
            // Background priority so the containers exist after the list was rebuilt.
            var row = ListaEsperas.ContainerFromIndex(Math.Max(0, ListaEsperas.SelectedIndex));
            if (row is not null) row.Focus();
            else ListaEsperas.Focus();
        }, DispatcherPriority.Background);
    }

    private void AoVoltar(object? s, RoutedEventArgs e) { if (!Vm.Ocupado) Close(null); }
    private void AoRetomar(object? s, RoutedEventArgs e) => Retomar();
    private async void AoApagar(object? s, RoutedEventArgs e) => await ApagarAsync();
}
