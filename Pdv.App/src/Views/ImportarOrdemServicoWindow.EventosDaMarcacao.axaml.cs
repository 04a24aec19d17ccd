using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;
using Pdv.App.Views.Fiscal;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

// Tela para importar uma ordem de servico: o cliente e os filtros da OS sao escolhidos
// antes da venda.
public partial class ImportarOrdemServicoWindow : Window
{
    // Abaixo de 1100px a janela ganha a classe "estreita"; as linhas em colunas e o
    // filtro do veiculo se reajustam ao novo tamanho.
    private void Janela_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The 1100 threshold is strict: at exactly 1100px wide the window is not "estreita".
        Classes.Set("estreita", e.NewSize.Width < 1100);

        // Every Grid marked "colunas" is re-laid out on each resize, so grids added later only
        // adjust on the next size change.
        foreach (var linha in this.GetVisualDescendants().OfType<Grid>()
                     .Where(g => g.Classes.Contains("colunas")))
        {
            AtualizarColunas(linha);
        }

        AjustarFiltroVeiculo();
    }

    private void Filtros_OnAlterados(object? sender, EventArgs e) => AjustarFiltroVeiculo();

    private async Task<IEnumerable<object>> BuscarClientesAsync(string? texto, CancellationToken ct)
    {
        if (BuscarClientes == null)
            return Array.Empty<object>();

        // Cliente escolhido no campo: enquanto o texto e ele mesmo, a busca nao reabre a lista.
        var escolhido = (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome;
        // Throwing TaskCanceledException instead of returning empty keeps the current list as it
        // is rather than replacing it with an empty result.
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, CampoCliente.IsDropDownOpen))
            throw new TaskCanceledException();

        var resultado = await BuscarClientes(texto ?? "");
        // The text or selection changed while awaiting, so this result is stale; cancelling drops
        // it instead of overwriting a newer search.
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
            throw new TaskCanceledException();

        return resultado;
    }

    private async Task<IEnumerable<object>> BuscarVeiculosAsync(string? texto, CancellationToken ct)
    {
        // Seta para baixo com a lista fechada: todos os veiculos do cliente, de uma vez,
        // mesmo com o texto que ficou no campo.
        var listarTodos = _listarVeiculos;
        // The flag is cleared before any early return, so one Down press affects only the next
        // search.
        _listarVeiculos = false;

        if (BuscarVeiculos == null)
            return Array.Empty<object>();

        // Veiculo escolhido no campo: enquanto o texto e ele mesmo, a busca nao reabre a lista.
        var escolhido = CampoVeiculo.SelectedItem as VeiculoOficina;
        if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido?.Descricao, CampoVeiculo.IsDropDownOpen))
            throw new TaskCanceledException();

        // O escolhido fica na frente da lista, e a busca nao filtra pelo texto dele.
        var chaveDoEscolhido = escolhido?.Descricao;
        // Only an exact match of the text with the chosen vehicle's description counts; extra
        // spaces or edits make it a normal text search.
        var escolhidoNoTexto = chaveDoEscolhido != null && (texto ?? "") == chaveDoEscolhido;

        // Sem texto, sem listar todos e sem escolhido na frente: nada a buscar.
        if (!escolhidoNoTexto && !listarTodos && (texto ?? "").Trim().Length == 0)
            return Array.Empty<object>();

        // With the chosen vehicle in the field, an empty query lists all of the client's vehicles,
        // and the chosen one is put first below.
        var resultado = await BuscarVeiculos(escolhidoNoTexto ? "" : (texto ?? ""));
        if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoVeiculo.Text, CampoVeiculo.SelectedItem))
            throw new TaskCanceledException();

        // ReferenceEquals removes the chosen vehicle from the results so it shows only once,
        // assuming the search returns the same instance.
        return escolhidoNoTexto
            ? [(object)escolhido!, .. resultado.Where(v => !ReferenceEquals(v, escolhido))]
            : resultado;
    }

    // Ao abrir, o foco vai para o campo do cliente.
    private void OnOpened(object? sender, EventArgs e)
    {
        CampoCliente.Focus();

        // Aberta com cliente ja escolhido: o foco vai para as datas.
        if (Vm.Cliente != null)
            FocarDataInicial();
    }

    /// <summary>
    /// Cancelling the running query on close keeps its result from arriving at a closed window.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e) => _consulta?.Cancel();

    // Enter com a lista fechada vai para as datas.
    private void CampoCliente_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !CampoCliente.IsDropDownOpen)
        {
            e.Handled = true;
            FocarDataInicial();
        }
    }

    // Ao virar escolha, o foco avanca, exceto quando o Esc fechou a lista.
    private void CampoCliente_OnSelectionChanged(object? sender, EventArgs e)
    {
        if (!_fechandoComEsc)
            AvancarAposEscolha();
    }

    // Enter na data inicial vai para a final.
    private void DataInicial_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocarTexto(CampoDataFinal);
        }
    }

    // Enter na data final vai para o numero.
    private void DataFinal_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocarTexto(CampoNumero);
        }
    }

    // Seta para baixo com a lista fechada pede todos os veiculos do cliente. No Enter fica
    // lembrado se a lista estava aberta, pois os eventos seguintes ja a encontram fechada.
    private void Veiculo_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && !CampoVeiculo.IsDropDownOpen)
        {
            _listarVeiculos = true;
        }

        if (e.Key != Key.Enter)
            return;

        // KeyDown sees the list still open; later handlers for the same Enter find it closed and
        // read this flag instead.
        _enterComListaDoVeiculo = CampoVeiculo.IsDropDownOpen;
        _escolhaDoVeiculoPeloEnter = _enterComListaDoVeiculo;
    }

    // Sem lista aberta no veiculo, o Enter busca as ordens.
    private async void Veiculo_OnEnter(object? sender, KeyEventArgs e)
    {
        // An Enter that chose an item from the list must not also start the search.
        if (e.Key != Key.Enter || _enterComListaDoVeiculo || CampoVeiculo.IsDropDownOpen)
            return;

        e.Handled = true;
        await BuscarAsync();
    }

    // Ao virar escolha, o foco avanca, sabendo se a escolha veio do Enter na lista.
    private void Veiculo_OnSelectionChanged(object? sender, EventArgs e)
    {
        // The flag is consumed here so a later selection by mouse is not taken as coming from
        // Enter.
        var pelaLista = _escolhaDoVeiculoPeloEnter;
        _escolhaDoVeiculoPeloEnter = false;
        if (!_fechandoComEsc)
            AvancarAposEscolherVeiculo(pelaLista);
    }

    // Enter confirma, se nada estiver em andamento.
    private void Veiculo_OnCtrlEnter(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !Vm.Ocupado)
        {
            e.Handled = true;
            _ = ConfirmarAsync();
        }
    }

    // Esc fecha o calendario ou a lista aberta; sem nada aberto, fecha a janela.
    // F10 confirma e F4 limpa.
    private async void Janela_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Com o calendario aberto, so o Esc e tratado: fecha o calendario.
        if (BotaoCalendarioInicial.Flyout?.IsOpen == true
            || BotaoCalendarioFinal.Flyout?.IsOpen == true)
        {
            // Every other key is ignored while a calendar is open, so F10 and F4 cannot act behind
            // it.
            if (e.Key == Key.Escape)
            {
                BotaoCalendarioInicial.Flyout?.Hide();
                BotaoCalendarioFinal.Flyout?.Hide();
                e.Handled = true;
            }
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                if (CampoCliente.IsDropDownOpen || CampoVeiculo.IsDropDownOpen)
                {
                    // Esc fecha a lista sem escolher.
                    e.Handled = true;
                    // The flag lets the SelectionChanged handlers skip moving focus while the
                    // lists close; the finally resets it even if closing throws.
                    _fechandoComEsc = true;
                    try
                    {
                        EscolhaNoCombo.FecharSemEscolher(CampoCliente);
                        EscolhaNoCombo.FecharSemEscolher(CampoVeiculo);
                    }
                    finally
                    {
                        _fechandoComEsc = false;
                    }
                    break;
                }

                // Esc closes the window only when no list or calendar was open.
                e.Handled = true;
                Close();
                break;

            case Key.F10:
                e.Handled = true;
                await ConfirmarAsync();
                break;

            case Key.F4:
                e.Handled = true;
                Limpar();
                break;
        }
    }

    // Com cliente escolhido e o foco no campo ou na lista dele, o foco vai para as datas.
    private void AvancarAposEscolha()
    {
        if (CampoCliente.SelectedItem == null)
            return;

        // A selection made while focus is elsewhere, such as by Limpar, does not pull focus to the
        // dates.
        if (!CampoCliente.IsKeyboardFocusWithin && !EscolhaNoCombo.FocoNaLista(CampoCliente))
            return;

        FocarDataInicial();
    }

    // So conta o controle habilitado, visivel e que esta nesta janela.
    private bool AoAlcance(Control? c) =>
        c != null && c.IsEffectivelyEnabled && c.IsEffectivelyVisible
                  && TopLevel.GetTopLevel(c) == this;

    // Com ordens achadas, o foco vai para a ordem selecionada (ou a primeira), ou para a lista.
    private void IrParaLista()
    {
        if (!IsVisible || Vm.Ordens.Count == 0)
            return;

        // With no selection SelectedIndex is -1, so the first order is used.
        var indice = Math.Max(0, ListaOrdens.SelectedIndex);
        var item = ListaOrdens.ContainerFromIndex(indice);
        // The container may not exist yet, as with a virtualised or not yet laid out list; then
        // focus goes to the list itself.
        if (item != null)
        {
            item.Focus();
            return;
        }

        ListaOrdens.Focus();
    }
}
