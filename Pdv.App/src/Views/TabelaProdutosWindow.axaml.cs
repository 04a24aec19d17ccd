/*
 * Code-behind for a product table window. The search box triggers debounced queries on the view
 * model. The list takes keyboard commands to add, subtract or remove quantities of selected items.
 * Closing either returns the selection or asks before discarding it. Every search or paging action
 * increments _versaoInteracaoBusca, and each async continuation compares the value it captured, so
 * a result that lands after a newer interaction does not move the selection. Closing goes through
 * Confirmar or SolicitarFechamentoAsync, which set _fechamentoConfirmado so the Closing handler
 * lets the close through; Encerrar runs on Closed to cancel the pending wait and dispose the view
 * model.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class TabelaProdutosWindow : Window
{
    /// <summary>
    /// Holds the single pending debounce wait. It is swapped atomically, so starting a new wait or
    /// cancelling one always drops the previous source.
    /// </summary>
    private CancellationTokenSource? _esperaBusca;
    /// <summary>
    /// Incremented on each search or page action. A continuation that captured an older value knows
    /// a newer interaction superseded it.
    /// </summary>
    private long _versaoInteracaoBusca;
    /// <summary>
    /// Set only after the initial search in AoAbrir completes, so text changes during startup do
    /// not start debounced searches.
    /// </summary>
    private bool _aberta;
    private bool _fechada;
    /// <summary>
    /// Once true, AoFecharPeloSistema lets the close proceed without asking again.
    /// </summary>
    private bool _fechamentoConfirmado;
    /// <summary>
    /// Prevents a second confirmation dialog while one is still awaiting an answer, for example
    /// when Escape is pressed twice.
    /// </summary>
    private bool _confirmacaoFechamentoAberta;

    private TabelaProdutosViewModel? Vm => DataContext as TabelaProdutosViewModel;

    public TabelaProdutosWindow()
    {
        InitializeComponent();
        // Em túnel: o ENTER chega antes de o item da lista o tratar.
        ListaProdutos.AddHandler(KeyDownEvent, AoTeclarLista, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// The initial search runs before _aberta is set. Focus is posted at Background priority so it
    /// lands after the window has laid out.
    /// </summary>
    private async void AoAbrir(object? remetente, EventArgs e)
    {
        AtualizarClasses();
        if (DataContext is TabelaProdutosViewModel vm)
            await vm.PesquisarAsync();
        _aberta = true;
        SelecionarPrimeiroResultado(false);
        Dispatcher.UIThread.Post(() => CampoBusca.Focus(), DispatcherPriority.Background);
    }

    private void AtualizarClasses()
    {
        AtualizarModoEstreito(Bounds.Width);
        Classes.Set("exibeCusto", Vm?.ExibirCusto == true);
    }

    private void AtualizarModoEstreito(double largura)
    {
        // With cost shown, a width of 1220 is narrow because it is below 1240; without cost it is
        // not, because it is above 1200. A width of 0, before layout, never counts as narrow.
        Classes.Set("estreita", largura > 0 && largura < (Vm?.ExibirCusto == true ? 1240 : 1200));
        Classes.Set("rodapeEstreito", largura > 0 && largura < 960);
    }

    private void Encerrar()
    {
        // Encerrar is idempotent, so the view model is disposed at most once.
        if (_fechada) return;
        _fechada = true;
        _aberta = false;
        CancelarEsperaBusca();
        Vm?.Dispose();
    }

    private void AoAlterarBusca(object? remetente, TextChangedEventArgs e)
    {
        if (!_aberta || _fechada || Vm is not { } vm) return;
        string textoAtual = CampoBusca.Text ?? "";
        // The view model's filter is written only when the text actually differs.
        if (!string.Equals(vm.Filtro, textoAtual, StringComparison.Ordinal))
            vm.Filtro = textoAtual;
        long versao = Interlocked.Increment(ref _versaoInteracaoBusca);
        IniciarBuscaComEspera(versao);
    }

    /// <summary>
    /// Debounce with a 280 ms wait. Typing "ab" quickly starts wait 1 for 'a', then 'b' cancels it
    /// and starts wait 2, so only wait 2 reaches PesquisarAsync.
    /// </summary>
    private async void IniciarBuscaComEspera(long versao)
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _esperaBusca, cts)?.Cancel();
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(280), cts.Token);
            if (_fechada || Vm is not { } vm) return;
            await vm.PesquisarAsync(cts.Token);
            // The first row is selected only if no newer key, page change or immediate search
            // happened meanwhile.
            if (!cts.IsCancellationRequested
                && versao == Volatile.Read(ref _versaoInteracaoBusca))
                SelecionarPrimeiroResultado(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Uma nova tecla invalidou esta busca antes dela iniciar no banco.
        }
        catch (ObjectDisposedException) when (_fechada)
        {
            // A janela foi descartada logo depois da espera terminar.
        }
        finally
        {
            // The field is cleared only if it still points to this source, so a newer wait stored
            // in the meantime is not lost.
            Interlocked.CompareExchange(ref _esperaBusca, null, cts);
            cts.Dispose();
        }
    }

    /// <summary>
    /// Runs the search immediately, skipping the debounce. It returns true only when this call is
    /// still the latest interaction, the view model is idle and the filter equals the text
    /// searched; callers treat false as "result not mine".
    /// </summary>
    private async Task<bool> PesquisarAgoraAsync(bool focarLista)
    {
        long versao = Interlocked.Increment(ref _versaoInteracaoBusca);
        CancelarEsperaBusca();
        if (_fechada || Vm is not { } vm) return false;
        string texto = CampoBusca.Text ?? "";
        if (!string.Equals(vm.Filtro, texto, StringComparison.Ordinal))
            vm.Filtro = texto;
        try
        {
            await vm.PesquisarAsync();
            if (_fechada || versao != Volatile.Read(ref _versaoInteracaoBusca)
                || vm.Ocupado || !string.Equals(vm.Filtro, texto, StringComparison.Ordinal))
                return false;
            SelecionarPrimeiroResultado(focarLista);
            return true;
        }
        catch (ObjectDisposedException) when (_fechada)
        {
            return false;
        }
    }

    private void CancelarEsperaBusca()
        => Interlocked.Exchange(ref _esperaBusca, null)?.Cancel();

    private void SelecionarPrimeiroResultado(bool focar)
    {
        // Does nothing when there is no view model or the result list is empty.
        if (Vm?.Produtos.Count is not > 0) return;
        ListaProdutos.SelectedIndex = 0;
        if (!focar) return;
        // Focusing is posted so the item container has a chance to exist after the list
        // regenerates its items.
        Dispatcher.UIThread.Post(
            () =>
            {
                Control? primeiro = ListaProdutos.ContainerFromIndex(0);
                if (primeiro is not null) primeiro.Focus();
                else ListaProdutos.Focus();
            }, DispatcherPriority.Background);
    }

    private async void AoTeclarBusca(object? remetente, KeyEventArgs e)
    {
        Key key = e.Key;
        if (key is Key.Down)
        {
            bool pesquisaAtualizada = await PesquisarAgoraAsync(true);
            // Resolve uma seta recebida logo após a última digitação, mas não
            // bloqueia a entrega natural das teclas digitadas em sequência.
            if (!pesquisaAtualizada && Vm?.TemResultados == true)
            {
                // Fallback for when the immediate search was superseded or skipped: results
                // already shown still receive focus on the first row.
                ListaProdutos.SelectedIndex = 0;
                ListaProdutos.ContainerFromIndex(0)?.Focus();
            }
            e.Handled = true;
        }
    }

    private void AoTeclarLista(object? remetente, KeyEventArgs e)
    {
        // Enter and Space on a button inside an item are left for that button instead of being
        // treated as list commands.
        if (e.Source is Button
            && e.Key is (Key.Enter or Key.Space))
            return;

        switch (e.Key)
        {
            case Key.Enter or Key.Add or Key.OemPlus:
                if (ListaProdutos.SelectedItem is ProdutoTabelaItem item)
                    Vm?.Incrementar(item);
                e.Handled = true;
                break;
            case Key.Subtract or Key.OemMinus:
                // Decrement and Delete act only on items already marked as selected; on other
                // items the key is simply swallowed.
                if (ListaProdutos.SelectedItem is ProdutoTabelaItem selecionado && selecionado.Selecionado)
                    Vm?.Decrementar(selecionado);
                e.Handled = true;
                break;
            // Backspace returns to the search box with its text selected, so the next keystroke
            // replaces the filter.
            case Key.Back:
                CampoBusca.Focus();
                CampoBusca.SelectAll();
                e.Handled = true;
                break;
            case Key.Delete:
                if (ListaProdutos.SelectedItem is ProdutoTabelaItem proximo && proximo.Selecionado)
                    Vm?.Remover(proximo);
                e.Handled = true;
                break;
        }
    }

    private async void AoTeclarJanela(object? remetente, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                // Handled is set before the await, because by the time the await resumes the key
                // event has finished routing.
                e.Handled = true;
                await SolicitarFechamentoAsync();
                break;
            case Key.F2:
                Confirmar();
                e.Handled = true;
                break;
        }
    }

    private void AoIncrementarProduto(object? remetente, RoutedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is ProdutoTabelaItem item)
        {
            Vm?.Incrementar(item);
            ListaProdutos.SelectedItem = item;
        }
        e.Handled = true;
    }

    private void AoDecrementarProduto(object? remetente, RoutedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is ProdutoTabelaItem item)
        {
            Vm?.Decrementar(item);
            ListaProdutos.SelectedItem = item;
        }
        e.Handled = true;
    }

    /// <summary>
    /// A double tap on a row increments it, the same as Enter.
    /// </summary>
    private void AoDuploCliqueProduto(object? remetente, Avalonia.Input.TappedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is ProdutoTabelaItem item)
        {
            Vm?.Incrementar(item);
            ListaProdutos.SelectedItem = item;
        }
        e.Handled = true;
    }

    private async void AoPaginaAnterior(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not { PodeVoltar: true } vm) return;
        // Paging also bumps the version and cancels any pending debounce, so a late typed search
        // cannot overwrite the new page's selection.
        long versao = Interlocked.Increment(ref _versaoInteracaoBusca);
        CancelarEsperaBusca();
        await vm.AnteriorAsync();
        if (versao == Volatile.Read(ref _versaoInteracaoBusca))
            SelecionarPrimeiroResultado(true);
    }

    private async void AoProximaPagina(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not { PodeAvancar: true } vm) return;
        long versao = Interlocked.Increment(ref _versaoInteracaoBusca);
        CancelarEsperaBusca();
        await vm.ProximaAsync();
        if (versao == Volatile.Read(ref _versaoInteracaoBusca))
            SelecionarPrimeiroResultado(true);
    }

    private async void AoTentarNovamente(object? remetente, RoutedEventArgs e)
        => await PesquisarAgoraAsync(false);

    private async void AoAbrirSelecionados(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not { TemSelecionados: true } vm) return;
        // A true result from the dialog confirms and closes with the selection; otherwise focus
        // goes back to the table.
        if (await ItensSelecionadosTabelaProdutosWindow.MostrarAsync(this, vm))
            Confirmar();
        else
            RestaurarFocoTabela();
    }

    private async void AoFechar(object? remetente, RoutedEventArgs e)
        => await SolicitarFechamentoAsync();

    private void AoConfirmar(object? remetente, RoutedEventArgs e)
        => Confirmar();

    /// <summary>
    /// With nothing selected, F2 or the confirm button leaves the window open. Otherwise the list
    /// becomes the window's close result.
    /// </summary>
    private void Confirmar()
    {
        IReadOnlyList<ProdutoTabelaSelecionado>? selecionados = Vm?.CriarSelecao();
        if (selecionados is not { Count: > 0 }) return;

        _fechamentoConfirmado = true;
        Close(selecionados);
    }

    private void AoFecharPeloSistema(object? remetente, WindowClosingEventArgs e)
    {
        // A close from the system, such as the title bar button, is cancelled while selections
        // exist and nothing has been confirmed. The question is asked fire-and-forget, and a
        // confirmed answer calls Close again with the flag set.
        if (_fechamentoConfirmado || Vm?.TemSelecionados != true) return;
        e.Cancel = true;
        _ = SolicitarFechamentoAsync();
    }

    private async Task SolicitarFechamentoAsync()
    {
        int quantidade;
        if (_fechada || _confirmacaoFechamentoAberta)
            return;
        if (Vm?.TemSelecionados != true)
        {
            _fechamentoConfirmado = true;
            Close(null);
            return;
        }

        _confirmacaoFechamentoAberta = true;
        try
        {
            // For example, a quantity of 3 produces "Os 3 itens selecionados serão descartados ao
            // fechar a tabela."
            quantidade = Vm.Selecionados.Count;
            string mensagem = quantidade == 1
                ? "O item selecionado será descartado ao fechar a tabela."
                : $"Os {quantidade} itens selecionados serão descartados ao fechar a tabela.";
            bool confirmado = await ConfirmacaoWindow.PerguntarAsync(
                this,
                "Descartar seleção?",
                mensagem,
                "M4 7h16 M9 7V4h6v3 M6 7l1 14h10l1-14 M10 11v6 M14 11v6");
            if (!confirmado)
            {
                RestaurarFocoTabela();
                return;
            }

            _fechamentoConfirmado = true;
            Close(null);
        }
        finally
        {
            // The flag is reset in finally, so later close requests can ask again even if the
            // dialog throws.
            _confirmacaoFechamentoAberta = false;
        }
    }

    private void RestaurarFocoTabela()
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                if (Vm?.TemResultados != true)
                {
                    CampoBusca.Focus();
                    return;
                }

                // A SelectedIndex of -1 (no selection) becomes 0, so the first row gets the focus.
                int indice = Math.Max(0, ListaProdutos.SelectedIndex);
                ListaProdutos.SelectedIndex = indice;
                Control? container = ListaProdutos.ContainerFromIndex(indice);
                if (container is not null) container.Focus();
                else ListaProdutos.Focus();
            }, DispatcherPriority.Background);
    }

    private void AoMudarContexto(object? remetente, EventArgs e)
        => AtualizarClasses();

    private void AoRedimensionar(object? remetente, SizeChangedEventArgs e)
        => AtualizarModoEstreito(e.NewSize.Width);

    /// <summary>
    /// Closed fires for every close path, so Encerrar always runs there.
    /// </summary>
    private void AoJanelaFechada(object? remetente, EventArgs e)
        => Encerrar();
}
