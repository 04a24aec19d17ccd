using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Pdv.App.ViewModels;
using Pdv.Nucleo;

namespace Pdv.App.Views;

/// Tela da troca: o operador lê ou busca os produtos devolvidos, importa a venda
/// de origem, escolhe entre troca, haver (crédito do cliente) ou sangria e confirma.
public partial class TrocaWindow : Window
{
    public event Func<Task>? PediuImportarVenda;
    public event Func<Task<bool>>? PediuConfirmar;

    private TrocaViewModel? Vm => DataContext as TrocaViewModel;

    public Func<string, Task<IEnumerable<object>>>? BuscadorClientes { get; set; }

    public Func<string, Task<IEnumerable<object>>>? BuscadorProdutos { get; set; }

    /// Lê o código e prepara o produto sem alterar os itens do cupom.
    public Func<string, Task<bool>>? PediuPrepararCodigo { get; set; }

    /// Prepara um produto escolhido por nome sem incluir antes da quantidade.
    public Func<ProdutoAmigavel, Task<bool>>? PediuPrepararProduto { get; set; }

    /// Inclui o produto e os valores já revisados pelo operador.
    public Func<EntradaProdutoTroca, Task<bool>>? PediuIncluirProduto { get; set; }

    private bool _confirmada;
    private bool _confirmandoFechamento;
    private bool _processandoEntrada;
    private bool _limpandoProdutoEntrada;
    private long? _produtoEntradaPreparado;
    private bool _fechandoComEsc;

    /// Descarta o produto que estava sendo preparado na entrada.
    public void LimparEntradaPendente() => LimparEntradaVisual();

    /// Guarda o foco no campo de código depois da janela estar de pé por inteiro.
    private void AoAbrir(object? remetente, EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(FocarCodigoEntrada, Avalonia.Threading.DispatcherPriority.Background);

    /// Busca de produtos pelo texto do combo. A resposta é descartada quando a
    /// busca ficou vencida (ver <see cref="BuscaDoProdutoVencida"/>).
    private async Task<IEnumerable<object>> BuscarProdutos(string? texto, CancellationToken _)
    {
        if (BuscadorProdutos is null || string.IsNullOrWhiteSpace(texto))
            return [];

        // Checked before and after the awaited search, because the operator may pick an item or
        // start processing while the lookup runs; throwing TaskCanceledException makes the combo
        // drop the stale result instead of replacing the list.
        if (BuscaDoProdutoVencida(texto))
            throw new TaskCanceledException();

        var resultado = await BuscadorProdutos(texto);

        // Second check covers changes that happened while BuscadorProdutos was still running.
        if (BuscaDoProdutoVencida(texto))
            throw new TaskCanceledException();

        return resultado;
    }

    /// A busca está vencida quando a entrada está sendo processada, quando o texto
    /// do combo já não é o buscado com um produto escolhido, ou quando o texto é
    /// apenas o eco da escolha.
    private bool BuscaDoProdutoVencida(string texto) =>
        _processandoEntrada ||
        (CampoProdutoEntrada.SelectedItem is ProdutoAmigavel &&
         texto != (CampoProdutoEntrada.Text ?? "")) ||
        EscolhaNoCombo.EcoDaEscolha(texto,
            (CampoProdutoEntrada.SelectedItem as ProdutoAmigavel)?.Nome,
            CampoProdutoEntrada.IsDropDownOpen);

    /// Produto escolhido no combo é preparado para a entrada.
    private void AoMudarTextoProduto(object? remetente, TextChangedEventArgs e)
    {
        if (_limpandoProdutoEntrada) return;
        // Closing the dropdown with Esc fires TextChanged; this flag, set only inside
        // AoEscNaLista, keeps that event from preparing a product.
        if (_fechandoComEsc) return;      // Esc fechou a lista: nada foi escolhido

        // Posted at Background priority so the combo finishes updating SelectedItem before it is
        // read.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (_processandoEntrada)
                return;

            // Prepara o produto escolhido uma única vez e solta a seleção.
            if (CampoProdutoEntrada.SelectedItem is ProdutoAmigavel produto)
            {
                // The selection itself raises TextChanged again; comparing CodPlu with the last
                // prepared one stops a second preparation of the same product.
                if (_produtoEntradaPreparado == produto.Produto.CodPlu)
                    return;

                // Clearing SelectedItem raises TextChanged too; _limpandoProdutoEntrada makes that
                // nested event return at once.
                _limpandoProdutoEntrada = true;
                try { CampoProdutoEntrada.SelectedItem = null; }
                finally { _limpandoProdutoEntrada = false; }
                await PrepararProdutoSelecionadoAsync(produto);
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// Busca de cliente, com a mesma guarda que a do produto: o eco da escolha
    /// não pode varrer o cliente que acabou de ser escolhido.
    private async Task<IEnumerable<object>> BuscarClientes(string? texto, CancellationToken _)
    {
        if (BuscadorClientes is null)
            return [];

        // Without this guard, the text written back by the selection would trigger a search that
        // clears the client just chosen.
        if (EscolhaNoCombo.EcoDaEscolha(texto,
                (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome, CampoCliente.IsDropDownOpen))
            throw new TaskCanceledException();

        var resultado = await BuscadorClientes(texto ?? "");

        // O combo pode ter mudado de mãos ENQUANTO a busca rodava lá fora.
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
            throw new TaskCanceledException();

        return resultado;
    }

    /// Esc na lista do combo fecha SEM escolher, e a janela não recebe a tecla.
    /// "_fechandoComEsc" cobre o "TextChanged" que o fechar do combo provoca.
    private void AoEscNaLista(object? remetente, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || remetente is not AutoCompleteBox combo || !combo.IsDropDownOpen)
            return;

        // Marked handled so AoTeclarJanela does not also see Esc and ask to close the window.
        e.Handled = true;
        _fechandoComEsc = true;
        try { EscolhaNoCombo.FecharSemEscolher(combo); }
        finally { _fechandoComEsc = false; }
    }

    private void AoEscolherTroca(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.Tipo = TipoCreditoTroca.Troca;
    }

    private void AoEscolherHaver(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.Tipo = TipoCreditoTroca.Haver;

        // Haver precisa do cliente: escolher a opção já leva o foco até ele.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => CampoCliente.Focus(),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private void AoEscolherSangria(object? remetente, RoutedEventArgs e) =>
        Vm?.Tipo = TipoCreditoTroca.Sangria;

    /// Mostra a lista inteira de clientes; com a troca ocupada não faz nada.
    private void AoListarTodosClientes(object? remetente, RoutedEventArgs e)
    {
        if (Vm?.Ocupado == true) return;

        CampoCliente.Focus();
        // With text present, clearing it makes the combo search with an empty text and list
        // everyone; an empty field only needs the dropdown opened.
        if (!string.IsNullOrEmpty(CampoCliente.Text))
        {
            // Se o campo traz o cliente já escolhido, a lista que abre é dele
            // mesmo: limpa e procura "" senão ficaria filtrada pelo nome atual.
            CampoCliente.SelectedItem = null;
            CampoCliente.Text = "";
            // The client is also dropped from the view model so it cannot stay chosen while the
            // field is empty.
            if (Vm is not null) Vm.Cliente = null;
        }
        else
            CampoCliente.IsDropDownOpen = true;
    }

    private async void AoImportarVenda(object? remetente, RoutedEventArgs e) =>
        await InvocarAsync(PediuImportarVenda);

    private async void AoTeclarCodigoEntrada(object? remetente, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await ProcessarCodigoAsync(incluirAutomaticamente: true);
            return;
        }

        // Tab (sem Shift) com código preenchido prepara o produto sem incluir.
        if (e.Key != Key.Tab || e.KeyModifiers.HasFlag(KeyModifiers.Shift) ||
            string.IsNullOrWhiteSpace(CampoCodigoEntrada.Text))
            return;

        e.Handled = true;
        await ProcessarCodigoAsync(incluirAutomaticamente: false);
    }

    private async Task<bool> ProcessarCodigoAsync(bool incluirAutomaticamente)
    {
        if (Vm is null || PediuPrepararCodigo is null)
            return false;

        string codigo = CampoCodigoEntrada.Text?.Trim() ?? "";
        // Enter uses the typed code; Tab searches by the product combo text, or by the code when
        // the combo is empty, so either field alone is enough to continue.
        string busca = incluirAutomaticamente ? codigo : CampoProdutoEntrada.Text?.Trim() ?? "";
        if (codigo.Length == 0 && busca.Length == 0)
        {
            Vm.InformarErro("Leia ou digite o código da mercadoria.");
            FocarCodigoEntrada();
            return false;
        }

        // Set for the whole call so concurrent searches, edit handlers and window shortcuts stand
        // aside until it finishes.
        _processandoEntrada = true;
        try
        {
            bool preparado;
            if (incluirAutomaticamente || busca.Length == 0)
                preparado = await PediuPrepararCodigo(codigo);
            else
            {
                // An item picked in the combo wins; otherwise the first product the combo listed
                // whose name or any code equals the text, ignoring case. A partial match is not
                // accepted.
                var produto = CampoProdutoEntrada.SelectedItem as ProdutoAmigavel ??
                    (CampoProdutoEntrada.ItemsSource?.OfType<ProdutoAmigavel>() ?? []).FirstOrDefault(p =>
                        p.Nome.Equals(busca, StringComparison.OrdinalIgnoreCase) ||
                        new[] { p.Produto.CodInterno, p.Produto.CodEan }.Any(c => (c ?? "").Equals(
                            busca, StringComparison.OrdinalIgnoreCase)));
                if (produto is not null)
                    await PrepararProdutoSelecionadoAsync(produto);
                // Preparation counts as done only if the view model really holds a product
                // afterwards.
                preparado = produto is not null && Vm.ProdutoEntrada is not null;
            }
            if (!preparado)
            {
                FocarCampoComErroEntrada();
                return false;
            }

            // Enter inclui direto; Tab só prepara e leva à quantidade.
            if (incluirAutomaticamente)
            {
                _processandoEntrada = false;
                return await IncluirEntradaAsync();
            }

            FocarESelecionar(CampoQuantidadeEntrada);
            return true;
        }
        finally { _processandoEntrada = false; }
    }

    private async Task PrepararProdutoSelecionadoAsync(ProdutoAmigavel produto)
    {
        if (Vm is null || PediuPrepararProduto is null)
            return;

        bool preparado = await PediuPrepararProduto(produto);

        // Guarda o produto preparado: o "TextChanged" que a própria escolha
        // provoca não o prepara de novo.
        _produtoEntradaPreparado = Vm.ProdutoEntrada?.Produto.CodPlu;

        // Produto recusado: o nome fica no campo para o operador corrigir;
        // a seleção e o código são limpos.
        if (!preparado)
        {
            _limpandoProdutoEntrada = true;
            try { CampoProdutoEntrada.SelectedItem = null; }
            finally { _limpandoProdutoEntrada = false; }
            CampoCodigoEntrada.Text = "";
            FocarCampoComErroEntrada();
            return;
        }

        // Shown as a notice, not an error: after a successful preparation Vm.Erro carries the unit
        // message, which is cleared right after.
        await AvisoWindow.MostrarAsync(this, Vm.Erro, "UNIDADE DO PRODUTO", erro: false);
        Vm.LimparErro();

        FocarCodigoEntrada();
    }

    private void AoEditarQuantidadeEntrada(object? remetente, RoutedEventArgs e)
    {
        // Edits made by the code itself during processing must not recalculate totals.
        if (_processandoEntrada) return;
        if (Vm?.TemProdutoEntrada == true)
            Vm.RecalcularTotalEntrada();
    }

    private void AoEditarUnitarioEntrada(object? remetente, RoutedEventArgs e)
    {
        if (_processandoEntrada) return;
        if (Vm?.TemProdutoEntrada == true)
            Vm.RecalcularTotalEntrada();
    }

    private void AoEditarTotalEntrada(object? remetente, RoutedEventArgs e)
    {
        if (_processandoEntrada) return;
        // Editing the total derives the unit price; editing quantity or unit price derives the
        // total.
        if (Vm?.TemProdutoEntrada == true)
            Vm.RecalcularUnitarioEntrada();
    }

    private void AoTeclarQuantidadeEntrada(object? remetente, KeyEventArgs e)
    {
        var vm = Vm;
        if (e.Key != Key.Enter || vm is null) return;
        e.Handled = true;
        // Focus moves on only when the recalculation succeeds; otherwise it stays on the field so
        // the value can be retyped.
        if (vm.RecalcularTotalEntrada())
            FocarESelecionar(CampoUnitarioEntrada);
        else
            FocarESelecionar(CampoQuantidadeEntrada);
    }

    private void AoTeclarUnitarioEntrada(object? remetente, KeyEventArgs e)
    {
        var vm = Vm;
        if (e.Key != Key.Enter || vm is null) return;
        e.Handled = true;
        if (vm.RecalcularTotalEntrada())
            FocarESelecionar(CampoTotalEntrada);
        else
            FocarESelecionar(CampoUnitarioEntrada);
    }

    private async void AoTeclarTotalEntrada(object? remetente, KeyEventArgs e)
    {
        var vm = Vm;
        if (e.Key != Key.Enter || vm is null) return;
        e.Handled = true;
        // Enter on the total is the last step of the entry: a valid total includes the product.
        if (vm.RecalcularUnitarioEntrada())
            await IncluirEntradaAsync();
        else
            FocarESelecionar(CampoTotalEntrada);
    }

    private async void AoIncluirProduto(object? remetente, RoutedEventArgs e)
    {
        // With no prepared product but a typed code, the button behaves like Enter on the code
        // field.
        if (Vm?.ProdutoEntrada is null && !string.IsNullOrWhiteSpace(CampoCodigoEntrada.Text))
            await ProcessarCodigoAsync(incluirAutomaticamente: true);
        else
            await IncluirEntradaAsync();
    }

    private async Task<bool> IncluirEntradaAsync()
    {
        // Refused while another entry runs or the exchange is busy, so a double Enter or click
        // cannot include the item twice.
        if (_processandoEntrada || Vm?.Ocupado == true) return false;
        _processandoEntrada = true;
        try { return await IncluirEntradaInternoAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { Vm?.InformarErro(ex.Message); FocarCampoComErroEntrada(); return false; }
        finally { _processandoEntrada = false; }
    }

    private async Task<bool> IncluirEntradaInternoAsync()
    {
        var vm = Vm;
        if (vm is null || PediuIncluirProduto is null)
            return false;
        // A validação inteira acontece antes de incluir. Se algo falhar, o
        // foco cai exatamente no campo que precisa ser corrigido.
        if (!vm.ValidarEntrada(out var entrada) || entrada is null)
        {
            FocarCampoComErroEntrada();
            return false;
        }

        if (!await PediuIncluirProduto(entrada))
            return false;

        LimparEntradaVisual();
        FocarCodigoEntrada();
        return true;
    }

    /// <summary>
    /// Picks the field by searching the error text for words, so changing the view model messages
    /// can change where focus lands.
    /// </summary>
    private void FocarCampoComErroEntrada()
    {
        string erro = Vm?.Erro ?? "";
        // Checked in this order: quantity, unit price, total, then product or code.
        if (erro.Contains("Quantidade", StringComparison.OrdinalIgnoreCase))
            FocarESelecionar(CampoQuantidadeEntrada);
        else if (erro.Contains("unitário", StringComparison.OrdinalIgnoreCase))
            FocarESelecionar(CampoUnitarioEntrada);
        else if (erro.Contains("total", StringComparison.OrdinalIgnoreCase))
            FocarESelecionar(CampoTotalEntrada);
        else if (Vm?.ProdutoEntrada is null)
            CampoProdutoEntrada.Focus();
        else
            FocarCodigoEntrada();
    }

    private void LimparEntradaVisual()
    {
        _limpandoProdutoEntrada = true;
        try
        {
            Vm?.LimparEntrada();
            _produtoEntradaPreparado = null;
            CampoProdutoEntrada.SelectedItem = null;
            CampoProdutoEntrada.Text = "";
        }
        finally { _limpandoProdutoEntrada = false; }
    }

    private void FocarCodigoEntrada()
    {
        FocarESelecionar(CampoCodigoEntrada);
    }

    private static void FocarESelecionar(TextBox campo)
    {
        campo.Focus();
        campo.SelectAll();
    }

    private void AoIncrementar(object? remetente, RoutedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is not ItemTrocaTela linha) return;
        Vm?.Incrementar(linha);
        ListaItens.SelectedItem = linha;
    }

    private void AoDecrementar(object? remetente, RoutedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is not ItemTrocaTela linha) return;
        Vm?.Decrementar(linha);
        // Decrementing may remove the row, so the selection comes back from the view model instead
        // of reusing the row.
        ListaItens.SelectedItem = Vm?.ItemSelecionado;
    }

    private void AoRemover(object? remetente, RoutedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is not ItemTrocaTela linha) return;
        Vm?.Remover(linha);
    }

    /// Quantidade editada direto na linha da lista.
    private void AoEditarQuantidade(object? remetente, RoutedEventArgs e)
    {
        if (remetente is not TextBox box) return;
        if (box.DataContext is ItemTrocaTela linha)
            Vm?.DefinirQuantidade(linha, box.Text);
    }

    private void AoTeclarQuantidade(object? remetente, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || remetente is not TextBox box) return;
        e.Handled = true;
        if (box.DataContext is ItemTrocaTela linha)
            Vm?.DefinirQuantidade(linha, box.Text);
        CampoMotivo.Focus();
    }

    private async void AoConfirmar(object? remetente, RoutedEventArgs e) => await ConfirmarAsync();

    private async Task ConfirmarAsync()
    {
        // A quantity typed in a list row that still has focus is applied first; if it is invalid,
        // confirmation stops there.
        if (Vm is not null && !ValidarEdicaoPendente())
            return;

        var vm = Vm;
        if (vm is null || vm.Ocupado)
            return;

        // When a pending item blocks confirmation, focus moves first and the message is shown
        // after, so the operator lands where the fix is needed.
        if (vm.ResolverErroConfirmacao())
        {
            FocarPendenciaConfirmacao(vm);
            await MostrarErroConfirmacaoAsync(vm);
            return;
        }

        // Without a PediuConfirmar handler the window confirms on its own; with one, it closes
        // only when the handler returns true.
        if (PediuConfirmar is not null)
        {
            if (await PediuConfirmar())
            {
                _confirmada = true;
                Close(true);
            }
        }
        else
        {
            _confirmada = true;
            Close(true);
        }
    }

    private async Task MostrarErroConfirmacaoAsync(TrocaViewModel vm)
    {
        var aviso = vm.Erro.Trim();
        // An empty message shows nothing, but confirmation is still refused.
        if (aviso.Length == 0) return;

        await AvisoWindow.MostrarAsync(this, aviso, "CONFIRA A TROCA", erro: true);
        vm.LimparErro();
    }

    private void FocarPendenciaConfirmacao(TrocaViewModel vm)
    {
        // O foco vai para a primeira pendência: itens, motivo, cliente do
        // haver, forma da sangria.
        if (!vm.TemItens)
            FocarCodigoEntrada();
        else if (string.IsNullOrWhiteSpace(vm.Motivo))
            CampoMotivo.Focus();
        else if (vm.EhHaver && vm.Cliente is null)
            CampoCliente.Focus();
        else if (vm.EhSangria && vm.FormaSangria is null)
            CampoFormaSangria.Focus();
        else
            ListaItens.Focus();
    }

    private async void AoFechar(object? remetente, RoutedEventArgs e) => await SolicitarFechamentoAsync();

    private void AoFecharPeloSistema(object? remetente, WindowClosingEventArgs e)
    {
        // _confirmada is set just before every Close this window issues, so its own closes are
        // never intercepted again.
        if (_confirmada) return;
        // While the close question is open or the exchange is busy, a system close is refused
        // outright; otherwise a second dialog or a close mid-operation could start.
        if (_confirmandoFechamento || Vm?.Ocupado == true) { e.Cancel = true; return; }
        if (!TemAlteracoesNaoConfirmadas) return;

        e.Cancel = true;
        // The close is cancelled here and retried through the same path as the Close button, which
        // only calls Close once the operator agrees; _confirmada then lets that second Closing
        // pass straight through.
        _ = SolicitarFechamentoAsync();
    }

    private async Task SolicitarFechamentoAsync()
    {
        // Reentrant calls while the question is open, after confirming, or while busy are ignored.
        if (_confirmada || _confirmandoFechamento || Vm?.Ocupado == true) return;

        if (!TemAlteracoesNaoConfirmadas)
        {
            // Nothing to lose: closing without asking, with false as the result, same as a cancel.
            _confirmada = true;
            Close(false);
            return;
        }

        _confirmandoFechamento = true;
        try
        {
            if (!await ConfirmacaoWindow.PerguntarAsync(
                    this, "Cancelar a troca?",
                    "A devolução ainda não foi gravada. O carrinho da venda continuará intacto.",
                    "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20Z M15 9l-6 6 M9 9l6 6"))
                return;

            _confirmada = true;
            Close(false);
        }
        finally { _confirmandoFechamento = false; }
    }

    private async void AoTeclarJanela(object? remetente, KeyEventArgs e)
    {
        // Shortcuts are ignored while an entry is processing, so Ctrl+Enter or Esc cannot confirm
        // or close mid-inclusion.
        if (_processandoEntrada) return;

        if (e.Key == Key.Return &&
            e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            await ConfirmarAsync();
        }
        else if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            CampoCodigoEntrada.Focus();
            CampoCodigoEntrada.SelectAll();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            await SolicitarFechamentoAsync();
        }
    }

    /// <summary>
    /// Text left in the product combo counts as pending work even when nothing was prepared.
    /// </summary>
    private bool TemEntradaVisualPendente =>
        Vm?.TemEntradaPreparada == true || !string.IsNullOrWhiteSpace(CampoProdutoEntrada.Text);

    private bool TemAlteracoesNaoConfirmadas => Vm?.TemItens == true || TemEntradaVisualPendente;

    private bool ValidarEdicaoPendente()
    {
        // Only applies when focus is on a quantity box inside a list row; any other focus passes.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not TextBox box ||
            box.DataContext is not ItemTrocaTela linha)
            return true;

        // With no view model the check passes.
        if (Vm?.DefinirQuantidade(linha, box.Text) ?? true)
            return true;

        box.Focus();
        box.SelectAll();
        return false;
    }
}
