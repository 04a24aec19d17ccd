/*
 * Click handlers and the per-row responsible cell of the service-order window. The cell state
 * keeps one PropertyChanged subscription on the item the field is bound to and decides when a
 * responsible search may run, cancelling unwanted searches by throwing TaskCanceledException. The
 * click handlers that edit first commit any cell still being edited (AplicarCelulaEmEdicaoAsync)
 * and stop if that fails. They then run the action through Executar and return focus only while
 * the window is still visible. CriarGrupoDeChips builds a bound title with a wrapping list of
 * chips.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    /// <summary>Estado da célula de responsável de uma linha: acompanha o
    /// item ligado ao campo e alimenta as sugestões da busca.</summary>
    private sealed partial class EstadoCelulaResponsavel
    {
        /// <summary>
        /// Unsubscribes from the old item before reading the new DataContext, so only the current
        /// row raises AoMudarItemLigado. When the DataContext is not an ItemOrcamentoTela, ligada
        /// becomes null and SincronizarResponsavel still runs with null.
        /// </summary>
        internal void Religar()
        {
            if (ligada != null)
            {
                ligada.PropertyChanged -= AoMudarItemLigado;
            }

            ligada = campo.DataContext as ItemOrcamentoTela;
            if (ligada != null)
            {
                ligada.PropertyChanged += AoMudarItemLigado;
            }

            janela.SincronizarResponsavel(campo, ligada);
        }

        internal void AoMudarDataContext(object? sender, EventArgs e)
        {
            Religar();
        }

        /// <summary>
        /// With no search delegate it returns an empty list. In the cases where it decides not to
        /// search, it throws instead of returning a result.
        /// </summary>
        internal async Task<IEnumerable<object>> BuscarResponsaveisAsync(string? texto)
        {
            if (janela.BuscarResponsaveis == null)
            {
                return Array.Empty<object>();
            }

            // Sem lista aberta, só busca quando o operador está digitando algo
            // diferente do nome que a linha já tem.
            if (!campo.IsDropDownOpen)
            {
                // Example: the list is closed, the field has focus, the text is " Ana " and the
                // row's name is "Ana". The trimmed values match, so no search runs.
                if (!campo.IsKeyboardFocusWithin
                    || (texto ?? "").Trim() == NomeDaLinha(campo.DataContext as ItemOrcamentoTela))
                {
                    throw new TaskCanceledException();
                }
            }

            var escolhido = (campo.SelectedItem as ResponsavelAmigavel)?.Nome;
            if (EscolhaNoCombo.EcoDaEscolha(texto, escolhido, campo.IsDropDownOpen))
            {
                throw new TaskCanceledException();
            }

            // One-shot flag: an empty query, meaning the full list, is sent only if the flag
            // points at this very cell and the text still equals the row's name. It is cleared
            // either way, so it affects a single search.
            var listarTodos = ReferenceEquals(janela._listarTodosNaCelula, campo)
                && (texto ?? "").Trim() == NomeDaLinha(campo.DataContext as ItemOrcamentoTela);
            janela._listarTodosNaCelula = null;

            var resultado = await janela.BuscarResponsaveis(listarTodos ? "" : texto ?? "");
            // After the await, the text and selection may have changed. BuscaChegouDepois compares
            // them with the text this search started with, and a late result is discarded.
            if (EscolhaNoCombo.BuscaChegouDepois(texto, campo.Text, campo.SelectedItem))
            {
                throw new TaskCanceledException();
            }

            return resultado;
        }
    }

    /// <summary>Abre o detalhe do item e, se a janela continua visível,
    /// devolve o foco ao controle indicado.</summary>
    private async Task AbrirDetalheDaLinhaAsync(ItemOrcamentoTela item, Control? devolverFoco)
    {
        // Does nothing when the view model is missing or not editable, or when no detail delegate
        // is set.
        if (Vm?.PodeEditar != true || AbrirDetalhe == null)
        {
            return;
        }

        await Executar(() => AbrirDetalhe(item));
        if (IsVisible && devolverFoco != null && devolverFoco.IsEffectivelyVisible)
        {
            devolverFoco.Focus();
        }
    }

    private async void CliqueCadastrarCliente(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // If the pending cell edit cannot be applied, the click is ignored.
        if (!await AplicarCelulaEmEdicaoAsync())
        {
            return;
        }

        await Executar(CadastrarCliente);
        if (IsVisible && (Vm?.PodeEditar ?? false))
        {
            CampoCliente.Focus();
        }
    }

    private async void CliqueVeiculoNovo(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null || !vm.PodeEditar || !vm.MostraVeiculo)
        {
            return;
        }

        if (!await AplicarCelulaEmEdicaoAsync())
        {
            return;
        }

        // Stays false when CadastrarVeiculo is null or the await does not complete normally. Focus
        // then goes back to CampoVeiculo.
        var cadastrou = false;
        await Executar(async () =>
        {
            if (CadastrarVeiculo != null)
            {
                await CadastrarVeiculo();
                cadastrou = true;
            }
        });

        if (IsVisible && (Vm?.PodeEditar ?? false))
        {
            // Veículo cadastrado segue para o KM; senão volta ao campo Veículo.
            FocarSelecionando(cadastrou ? CampoKm : CampoVeiculo);
        }
    }

    private async void CliqueRemoverItem(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Vm?.PodeEditar != true
            || sender is not Control controle
            || controle.DataContext is not ItemOrcamentoTela item)
        {
            return;
        }

        // Without a Remover delegate, the row is removed directly in the view model. Either way,
        // focus moves to CampoProduto afterwards.
        if (Remover == null)
        {
            Vm.Remover(item);
        }
        else
        {
            await Executar(() => Remover(item));
        }

        CampoProduto.Focus();
    }

    /// <summary>Grupo de etiquetas: título em destaque e as etiquetas
    /// (ChipInfo) quebrando linha abaixo dele.</summary>
    private static Control CriarGrupoDeChips(string caminhoTitulo, string caminhoChips, IDataTemplate modeloChip)
    {
        // Both bindings resolve against the DataContext the panel inherits. The WrapPanel lets
        // chips flow onto new lines.
        var painel = new StackPanel
        {
            Margin = new Thickness(0, 3, 0, 3),
            Spacing = 5
        };

        var titulo = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        titulo.Bind(TextBlock.TextProperty, new Binding(caminhoTitulo));
        painel.Children.Add(titulo);

        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = modeloChip
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding(caminhoChips));
        painel.Children.Add(chips);

        return painel;
    }
}
