/*
 * Handles keyboard input for this window. Space toggles the mark on the current row. Escape closes
 * an open calendar flyout first, then the client combo's dropdown, and only then the window. F10
 * and F4 run Confirmar and Limpar unless the view model reports Ocupado. Helpers move focus into
 * the list and test whether a control can take focus here.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ImportarConsignadoWindow : Window
{
    private void TratarEspaco(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || Vm.Ocupado)
            return;
        e.Handled = true;
        Vm.AlternarMarcacaoDaAtual();
    }

    private void TratarTeclas(object? sender, KeyEventArgs e)
    {
        // While either calendar flyout is open, other keys are left to the flyout, and Escape
        // hides both flyouts.
        if ((BotaoCalendarioInicial.Flyout?.IsOpen ?? false)
         || (BotaoCalendarioFinal.Flyout?.IsOpen ?? false))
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
                if (CampoCliente.IsDropDownOpen)
                {
                    e.Handled = true;
                    // The flag stays set only during the close call, and the finally clears it
                    // even if that call throws.
                    _fechandoComEsc = true;
                    try { EscolhaNoCombo.FecharSemEscolher(CampoCliente); }
                    finally { _fechandoComEsc = false; }
                }
                else
                {
                    e.Handled = true;
                    Close();
                }
                break;
            case Key.F10:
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

    private void EntrarNaLista()
    {
        if (!IsVisible || Vm.Consignados.Count == 0) return;

        // With no selection, SelectedIndex is -1, so Max clamps it to the first row.
        var idx = Math.Max(0, ListaConsignados.SelectedIndex);
        // If the row has no container yet, the result is null and focus falls back to the list
        // itself.
        var row = ListaConsignados.ContainerFromIndex(idx);
        if (row != null) row.Focus();
        else ListaConsignados.Focus();
    }

    /// <summary>
    /// The control must also belong to this window's top level, not another window.
    /// </summary>
    private bool PodeReceberFoco(Control? c)
        => c != null
        && c.IsEffectivelyEnabled
        && c.IsEffectivelyVisible
        && TopLevel.GetTopLevel(c) == this;
}
