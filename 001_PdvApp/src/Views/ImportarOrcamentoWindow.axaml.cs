using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace Pdv.App.Views;

/// <summary>
/// Tela "Importar orçamento": grade de orçamentos abertos sob filtros (cliente, vendedor e
/// datas). F10 confirma, F4 limpa e Esc fecha a janela sem importar.
/// </summary>
public partial class ImportarOrcamentoWindow : Window
{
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
