/*
 * Routes Escape and the F2, F3, F4, F6, F9 and F10 shortcuts for the window, doing nothing while
 * Travada is set. Escape first unwinds transient UI (responsible cells, open combo drop-downs,
 * calendar flyouts) before it reaches its mapped action. Each function key runs its action only
 * when the view model's matching flag allows it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    // ---------------------------------------------------------------- teclado

    async void AoDigitarNoCampo(object? sender, KeyEventArgs e)
    {
        if (Travada) return;

        // DesfazerCelulasDeResponsavel runs for every key because it is evaluated first, but only
        // Escape is consumed here.
        if (DesfazerCelulasDeResponsavel(e.Key) && e.Key == Key.Escape)
        {
            e.Handled = true;
            return;
        }

        // Escape in a focused combo with text and a closed drop-down is left unhandled for the
        // combo itself.
        if (e.Key == Key.Escape && Vm?.PodeEditar == true
            && Combos().Any(c => c.IsKeyboardFocusWithin
                && !c.IsDropDownOpen && !string.IsNullOrEmpty(c.Text))) return;

        if ((e.Key is Key.Escape or Key.F2 or Key.F3
                or Key.F4 or Key.F6 or Key.F9 or Key.F10)
            && Combos().Any(c => c.IsDropDownOpen))
        {
            // The flag is raised only while the combos close and is cleared in finally even if
            // closing throws. Function keys then continue to their action.
            _cancelandoCombos = true;
            try
            {
                foreach (var c in Combos())
                    EscolhaNoCombo.FecharSemEscolher(c);
            }
            finally
            {
                _cancelandoCombos = false;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                return;
            }
        }

        if ((BotaoCalendarioInicio.Flyout?.IsOpen == true || BotaoCalendarioPrevisao.Flyout?.IsOpen == true))
        {
            // While a calendar flyout is open, other keys are left to the flyout.
            if (e.Key != Key.Escape) return;
            BotaoCalendarioInicio.Flyout?.Hide();
            BotaoCalendarioPrevisao.Flyout?.Hide();
            e.Handled = true;
            return;
        }

        Func<Task>? acao = e.Key switch
        {
            Key.Escape => Voltar,
            Key.F2 => Importar,
            Key.F3 => Salvar,
            Key.F4 => Faturar,
            Key.F6 => Desconto,
            Key.F9 => SalvarWhatsApp,
            Key.F10 => Sincronizar,
            _ => null
        };

        // Other keys return unhandled so the focused control still receives them.
        if (e.Key is not (Key.Escape or Key.F2 or Key.F3
            or Key.F4 or Key.F6 or Key.F9 or Key.F10))
            return;

        e.Handled = true;
        // Travada is checked again after the earlier steps.
        if (acao == null || Travada) return;
        if (e.Key == Key.F2 && Vm?.PodeImportar != true) return;
        if (e.Key == Key.F6 && Vm?.PodeDesconto != true) return;
        if (e.Key == Key.F9 && Vm?.PodeWhatsApp != true) return;
        if (e.Key == Key.F10 && Vm?.TemPendentes != true) return;

        if (e.Key == Key.F4) { await FaturarAsync(); return; }
        // F3 and F9 share SalvarOrdemAsync with their own action, while Escape falls through to
        // Executar.
        if (e.Key == Key.F2) await ImportarOrdemAsync();
        else if (e.Key == Key.F3 || e.Key == Key.F9) await SalvarOrdemAsync(acao);
        else if (e.Key == Key.F6) await DescontoAsync();
        else if (e.Key == Key.F10) await SincronizarAsync();
        else await Executar(acao);
    }
}
