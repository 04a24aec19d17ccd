using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.ViewModels;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

/// <summary>
/// Tela "Importar orçamento": grade de orçamentos abertos sob filtros (cliente, vendedor e
/// datas). F10 confirma, F4 limpa e Esc fecha a janela sem importar.
/// </summary>
public partial class ImportarOrcamentoWindow : Window
{
    private CancellationTokenSource? _consulta;
    private bool _fechandoComEsc;

    // Ligados pelo orquestrador.
    public Func<ImportarOrcamentoViewModel, CancellationToken, Task<IReadOnlyList<OrcamentoResumo>>>? Buscar { get; set; }
    public Func<string, Task<IEnumerable<object>>>? BuscarClientes { get; set; }
    public Func<Task>? CadastrarCliente { get; set; }

    private ImportarOrcamentoViewModel Vm => (ImportarOrcamentoViewModel)DataContext!;

    /// <summary>Clientes do servidor enquanto se digita, calendários e máscara das datas, duplo clique que marca, atalhos.</summary>
    private void LigarFiltros()
    {
        CampoCliente.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoCliente.AsyncPopulator = async (texto, _) =>
            BuscarClientes is null ? [] : await BuscarClientes(texto ?? "");
        CalendarioOrcamento.Configurar(BotaoCalendarioInicial, CalendarioInicial, CampoDataInicial);
        CalendarioOrcamento.Configurar(BotaoCalendarioFinal, CalendarioFinal, CampoDataFinal);
        CalendarioOrcamento.LigarMascara(CampoDataInicial);
        CalendarioOrcamento.LigarMascara(CampoDataFinal);
        ListaOrcamentos.DoubleTapped += (_, _) => Vm.AlternarMarcacaoDaAtual();
        // Em túnel, antes dos campos: Esc com calendário ou lista aberta fecha só ela.
        AddHandler(KeyDownEvent, Atalho, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Opened += (_, _) => CampoCliente.Focus();
        Closing += (_, _) => _consulta?.Cancel();
    }

    /// <summary>
    /// Lê as datas digitadas e consulta; um resultado vazio avisa e limpa a pesquisa. Com um
    /// resultado na tela, só depois de Limpar se consulta de novo.
    /// </summary>
    private async Task BuscarAsync()
    {
        if (Vm.Ocupado || Vm.Consultado || Buscar is null) return;
        string? erro = null;
        var vazio = false;
        Vm.Ocupado = true;
        using var consulta = _consulta = new CancellationTokenSource();
        try
        {
            Vm.Inicio = CalendarioOrcamento.Ler(CampoDataInicial, "Data inicial");
            Vm.Fim = CalendarioOrcamento.Ler(CampoDataFinal, "Data final");
            if (Vm.Inicio > Vm.Fim)
                throw new InvalidOperationException("Data inicial não pode ser posterior à data final.");
            var resultado = await Buscar(Vm, consulta.Token);
            consulta.Token.ThrowIfCancellationRequested();
            vazio = !Vm.AplicarResultado(resultado);
        }
        catch (OperationCanceledException) when (consulta.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { erro = ex.Message; }
        finally
        {
            _consulta = null;
            Vm.Ocupado = false;
        }
        if (!IsVisible) return;
        if (erro is not null)
            await AvisoWindow.MostrarAsync(this, erro);
        else if (vazio)
        {
            await AvisoWindow.MostrarAsync(this, ImportarOrcamentoViewModel.MsgNenhumRegistro);
            Limpar();
        }
        else
            FocarLinhaSelecionada();
    }

    /// <summary>Limpar não sai da janela: zera filtros e resultado e volta ao cliente.</summary>
    private void Limpar()
    {
        if (Vm.Ocupado) return;
        Vm.LimparPesquisa();
        CampoCliente.Text = "";
        CampoVendedor.Text = "";
        CampoDataInicial.Text = "";
        CampoDataFinal.Text = "";
        CampoCliente.Focus();
    }

    /// <summary>Fecha com os marcados; sem marcação, com o orçamento aberto; com a grade vazia, sem resultado.</summary>
    private void Confirmar()
    {
        if (Vm.Ocupado) return;
        if (Vm.Marcados is { Count: > 0 } marcados)
            Close(marcados);
        else if (Vm.Atual is { } atual)
            Close(new[] { atual.Orcamento });
        else
            Close(null);
    }

    /// <summary>Atalhos da janela; Esc → fecha sem resultado (null).</summary>
    private void Atalho(object? sender, KeyEventArgs e)
    {
        // Com um calendário aberto, Esc fecha só o calendário e as demais teclas ficam com ele.
        if ((BotaoCalendarioInicial.Flyout?.IsOpen ?? false) || (BotaoCalendarioFinal.Flyout?.IsOpen ?? false))
        {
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
                // Esc dentro de dropdown aberto = fecha sem escolher e NÃO fecha a tela.
                if (CampoCliente.IsDropDownOpen || CampoVendedor.IsDropDownOpen)
                {
                    e.Handled = true;
                    // The flag is raised before closing the dropdowns and cleared in finally, so
                    // whatever reads it during the close sees the Escape origin, and it is never
                    // left set if a close throws.
                    _fechandoComEsc = true;
                    try
                    {
                        // Both are closed unconditionally; closing one that is not open is
                        // expected to be harmless.
                        EscolhaNoCombo.FecharSemEscolher(CampoCliente);
                        EscolhaNoCombo.FecharSemEscolher(CampoVendedor);
                    }
                    finally
                    {
                        _fechandoComEsc = false;
                    }
                    return;
                }
                e.Handled = true;
                Close(null);
                break;
            case Key.F10:
                // While busy the key is left unhandled and nothing runs, so F10 cannot start a
                // second confirmation over one in progress.
                if (Vm.Ocupado) return;
                e.Handled = true;
                Confirmar();
                break;
            case Key.F4:
                if (Vm.Ocupado) return;
                e.Handled = true;
                Limpar();
                break;
        }
    }

    /// <summary>Foco na linha selecionada da grade (recarga de orçamentos); sem seleção,
    /// a PRIMEIRA linha.</summary>
    private void FocarLinhaSelecionada()
    {
        if (!IsVisible || Vm.Orcamentos.Count == 0) return;
        // SelectedIndex is -1 with no selection; Math.Max turns it into 0, the first row.
        var idx = Math.Max(0, ListaOrcamentos.SelectedIndex);
        // The row may have no container yet (not realized); then focus goes to the list itself.
        if (ListaOrcamentos.ContainerFromIndex(idx) is { } item)
            item.Focus();
        else
            ListaOrcamentos.Focus();
    }
}
