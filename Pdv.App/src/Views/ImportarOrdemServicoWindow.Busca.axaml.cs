using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

/// <summary>
/// Modal para importar uma Ordem de Serviço como nota do PDV.
/// </summary>
public partial class ImportarOrdemServicoWindow : Window
{
    private async void Filtro_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        // In workshop mode Enter in the filter moves on to the vehicle field instead of searching,
        // as long as that field can take input.
        if (Vm.Oficina && CampoVeiculo.IsEffectivelyEnabled)
        {
            CampoVeiculo.Focus(NavigationMethod.Unspecified);
            return;
        }
        await BuscarAsync();
    }

    /// <summary>
    /// Depois de escolher o veículo, segue direto para a busca das ordens quando a escolha
    /// veio pelo Enter; caso contrário leva o foco ao botão de buscar. Só vale enquanto o
    /// foco ainda está no campo de veículo ou na lista dele.
    /// </summary>
    private async void AbrirOrdensPosVeiculo(bool peloEnter)
    {
        if (!IsVisible || Vm.CodVeiculoEscolhido <= 0)
            return;
        // The focus check keeps a late selection event from jumping focus or starting a search
        // after the user has moved elsewhere.
        if (!CampoVeiculo.IsKeyboardFocusWithin && !EscolhaNoCombo.FocoNaLista(CampoVeiculo))
            return;
        if (peloEnter)
            await BuscarAsync();
        else
            BotaoBuscar.Focus();
    }

    /// <summary>Texto apresentado para um veículo da lista.</summary>
    private static string? DescricaoDoVeiculo(object item)
        => (item as VeiculoOficina)?.Descricao;

    /// <summary>Aceita só dígitos no campo.</summary>
    private static void SomenteDigitos(object? sender, TextInputEventArgs e)
    {
        // Checking the whole inserted text also rejects pasted strings that mix digits with other
        // characters; empty input passes through.
        if (!string.IsNullOrEmpty(e.Text) && !e.Text!.All(char.IsDigit))
            e.Handled = true;
    }

    /// <summary>Verdadeiro para todo item que não é o veículo escolhido.</summary>
    private static Func<object, bool> NaoEhOEscolhido(VeiculoOficina escolhido)
        => v => (v as VeiculoOficina)?.Id != escolhido.Id;

    /// <summary>
    /// Grupo de chips: título em destaque e, abaixo, os chips em linhas que quebram.
    /// </summary>
    private static Control CriarGrupoChips(string caminhoTitulo, string caminhoChips,
        Func<ChipInfo, Control> criarChip)
    {
        var painel = new StackPanel { Margin = new Thickness(0, 3, 0, 3), Spacing = 5 };

        var titulo = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        titulo.Bind(TextBlock.TextProperty, new Binding(caminhoTitulo));
        painel.Children.Add(titulo);

        // A WrapPanel lets chips flow onto new lines when the group is narrower than its content.
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<ChipInfo>((chip, _) => criarChip(chip))
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding(caminhoChips));
        painel.Children.Add(chips);

        return painel;
    }

    /// <summary>
    /// Guards against re-entry: a second Enter while a query is running, or after results are
    /// already shown, does nothing; with no Buscar delegate there is nothing to call.
    /// </summary>
    private async Task BuscarAsync()
    {
        if (Vm.Ocupado || Vm.Consultado || Buscar == null)
            return;

        // Um veículo informado que não existe é erro na chave de busca, e não pode chegar
        // aos cards como "Nenhum registro encontrado, conforme criterios de pesquisa".
        if (Vm.VeiculoOrfao)
        {
            if (IsVisible)
                await AvisoWindow.MostrarAsync(dono: this, mensagem: "Veículo informado não existe.",
                    titulo: "ATENÇÃO", enterFecha: true);

            if (IsVisible)
                CampoVeiculo.Focus();
            return;
        }

        // O foco de volta vem do elemento que pediu a busca, antes dele perder o foco.
        var anterior = (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement()) as Control;
        TextBox? foco = null;
        string? falha = null;

        Vm.TextoOcupado = "Consultando as ordens de serviço…";
        Vm.Ocupado = true;

        var naoEncontrou = false;
        var aviso = "";
        using var consulta = new CancellationTokenSource();
        // The field lets closing the modal cancel this query; it is cleared in finally so a later
        // close never cancels a disposed source.
        _consulta = consulta;
        try
        {
            Vm.Aviso = "";
            // foco tracks which field was being read when an exception escapes, so the warning can
            // return the user to the offending date field.
            foco = CampoDataInicial;
            Vm.Inicio = CalendarioOrcamento.Ler(CampoDataInicial, "Data inicial");
            foco = CampoDataFinal;
            Vm.Fim = CalendarioOrcamento.Ler(CampoDataFinal, "Data final");

            // Com número de OS a busca é direta, sem janela de datas: pega a ordem pelo número,
            // como o cliente faz no campo de número da OS.
            if (Vm.NumeroOs == null
                && Vm.Inicio is { } ini && Vm.Fim is { } fim && ini > fim)
            {
                foco = CampoDataInicial;
                throw new InvalidOperationException("Data inicial não pode ser posterior à data final.");
            }

            // Past this point a failure belongs to the query itself, not to a field, and focus
            // falls back to the previous element or the number field.
            foco = null;
            var res = await Buscar(Vm.Filtro, consulta.Token);
            // A query that finished just as the modal closed still counts as cancelled, so its
            // result is never applied to a window that is gone.
            consulta.Token.ThrowIfCancellationRequested();
            // O aviso vale quando é o único conteúdo e como adendo quando há resultados.
            Vm.Aviso = res.Aviso;
            aviso = res.Aviso;
            if (Vm.AplicarResultado(res.Ordens))
            {
                FocarGrade();
                return;
            }
            naoEncontrou = true;
        }
        catch (OperationCanceledException) when (consulta.IsCancellationRequested)
        {
            // O modal foi fechado no meio da consulta. Não reabre o foco nem grita aviso em uma tela que não está mais aqui
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Vm.Situacao = "Consulta não concluída.";
            falha = ex.Message;
        }
        finally
        {
            _consulta = null;
            Vm.Ocupado = false;
        }
        // Warnings are shown after finally so Ocupado is already false while the dialog is open.
        if (falha != null)
        {
            // Each await can outlive the window, so visibility is checked again before touching
            // focus.
            if (IsVisible)
                await AvisoWindow.MostrarAsync(dono: this, mensagem: falha, titulo: "ATENÇÃO", enterFecha: true);
            if (IsVisible)
                VoltarAoFiltro(foco, anterior, CampoNumero);
            return;
        }
        if (naoEncontrou && IsVisible)
        {
            await AvisoWindow.MostrarAsync(
                dono: this, titulo: "ATENÇÃO",
                mensagem: aviso.Length == 0 ? "Nenhum registro encontrado, conforme criterios de pesquisa"
                    : $"Nenhum registro encontrado, conforme criterios de pesquisa\n\n{aviso}",
                enterFecha: true);
            // An empty result clears the screen after the warning rather than leaving stale cards.
            Limpar();
        }
    }
}
