/*
 * Keyboard handling for the pre-sale import window. Enter moves focus from the salesperson combo
 * to the order field and then to the end date, Space toggles the marking of the focused pre-sale,
 * and CampoCliente_KeyDown handles Esc, F10, F4 and Enter. The _fechandoComEsc flag is true only
 * while Esc is closing open dropdowns, so CampoVendedor_DropDownClosed can tell a cancel from a
 * choice. FocarListaSePronta puts focus inside the list when it has items.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ImportarPreVendaWindow : Window
{
    private void CampoVendedor_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter with the list open is left to the combo to pick the highlighted item; the focus
        // move then happens in CampoVendedor_DropDownClosed.
        if (e.Key != Key.Enter || CampoVendedor.IsDropDownOpen)
        {
            return;
        }

        e.Handled = true;
        FocarTexto(CampoPedido);
    }

    private void CampoVendedor_DropDownClosed(object? sender, EventArgs e)
    {
        // A close caused by Esc leaves focus where it is; any other close counts as a choice and
        // advances to CampoPedido.
        if (!_fechandoComEsc)
        {
            AvancarAposEscolha(CampoVendedor, CampoPedido);
        }
    }

    private void CampoPedido_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        FocarTexto(CampoDataFinal);
    }

    // Enter no botão Filtrar dispara a busca.
    private async void BotaoFiltrar_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Handled is set before the await, because once the handler yields the event has already
        // finished routing.
        e.Handled = true;
        await BuscarAsync();
    }

    // Espaço marca ou desmarca a pré-venda em foco.
    private void ListaPreVendas_KeyDown(object? sender, KeyEventArgs e)
    {
        // While busy, Space is not marked handled, so it keeps its default behaviour in the list.
        if (e.Key != Key.Space || Vm.Ocupado)
        {
            return;
        }

        e.Handled = true;
        Vm.AlternarMarcacaoDaAtual();
    }

    private void CampoCliente_KeyDown(object? sender, KeyEventArgs e)
    {
        // Open calendars are checked first, so Esc, F10, F4 and Enter never act behind an open
        // calendar.
        bool algumCalendarioAberto = (BotaoCalendarioInicial.Flyout?.IsOpen ?? false)
            || (BotaoCalendarioFinal.Flyout?.IsOpen ?? false);
        if (algumCalendarioAberto)
        {
            // Esc com o calendário aberto apenas fecha o calendário, sem fechar a janela.
            if (e.Key == Key.Escape)
            {
                BotaoCalendarioInicial.Flyout?.Hide();
                BotaoCalendarioFinal.Flyout?.Hide();
                e.Handled = true;
            }

            // As demais teclas ficam com o calendário aberto.
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                // Com a lista aberta, Esc só fecha o dropdown, sem escolher nada.
                if (CampoCliente.IsDropDownOpen || CampoVendedor.IsDropDownOpen)
                {
                    e.Handled = true;
                    _fechandoComEsc = true;
                    // The finally clears the flag even if closing throws, so later closes by
                    // choice still advance focus.
                    try
                    {
                        EscolhaNoCombo.FecharSemEscolher(CampoCliente);
                        EscolhaNoCombo.FecharSemEscolher(CampoVendedor);
                    }
                    finally
                    {
                        _fechandoComEsc = false;
                    }
                }
                else
                {
                    // Sem lista aberta, Esc fecha a janela.
                    e.Handled = true;
                    Close();
                }

                break;

            case Key.F10:
                // Returning without setting Handled lets F10 keep routing while the view model is
                // busy.
                if (Vm.Ocupado)
                {
                    return;
                }

                e.Handled = true;
                Confirmar();
                break;

            case Key.F4:
                if (Vm.Ocupado)
                {
                    return;
                }

                e.Handled = true;
                Limpar();
                break;

            case Key.Enter when CampoSemCliente.IsFocused:
                e.Handled = true;
                // Holding Enter down starts only one search; the task is discarded so this handler
                // stays synchronous.
                if (!TeclasPresas.EhRepeticao(e))
                {
                    _ = BuscarAsync();
                }

                break;
        }
    }

    // Havendo pré-vendas, o foco vai ao item selecionado (ou à própria lista), para o
    // usuário seguir navegando com as setas.
    private void FocarListaSePronta()
    {
        if (!IsVisible || Vm.PreVendas.Count == 0)
        {
            return;
        }

        // SelectedIndex is -1 with no selection, which Math.Max turns into 0, the first item; an
        // item with no container yet falls back to focusing the list.
        int indice = Math.Max(0, ListaPreVendas.SelectedIndex);
        if (ListaPreVendas.ContainerFromIndex(indice) is { } container)
        {
            container.Focus();
            return;
        }

        ListaPreVendas.Focus();
    }
}
