/*
 * Sets up the NFe window's AutoCompleteBox fields: the client box fills its suggestions through an
 * asynchronous search on the view model, and the other boxes share ConfigurarCombo. In both, a
 * closed dropdown, a lost focus for the client, and Enter with the list closed all lead to one
 * resolution, ResolverClienteDigitado for the client and FecharLista for the others. Down with the
 * list closed opens the suggestions for the current text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class NfeWindow : Window
{
    private void ConfigurarComboCliente()
    {
        // Waits 300 ms after typing stops before searching, so each keystroke does not start a
        // query.
        CampoCliente.MinimumPopulateDelay = TimeSpan.FromMilliseconds(300);
        CampoCliente.AsyncPopulator = async (texto, cancelar) =>
        {
            // The box's cancellation token is passed along so a search overtaken by newer typing
            // can stop.
            IReadOnlyList<OfertaNfe> itens = await Vm!.BuscarClienteAsync(texto, cancelar);
            return itens.Select(o => (object)SugestaoEntidade.DoCadastro(o, Vm));
        };
        EscolhaNoCombo.GuardarEscolhaAoAbrir(CampoCliente);

        // Shared with the posted callback so several DropDownClosed events before it runs collapse
        // into one resolution.
        bool agendada = false;
        CampoCliente.DropDownClosed += (_, _) =>
        {
            if (agendada)
            {
                return;
            }
            agendada = true;
            // Posted to the UI queue so the resolution runs after the current close handling ends.
            Dispatcher.UIThread.Post(() =>
            {
                agendada = false;
                ResolverClienteDigitado();
            });
        };
        CampoCliente.LostFocus += (_, _) => ResolverClienteDigitado();

        // Tunnel routing sees Down before the box's own key handling, so it can open the list
        // itself.
        CampoCliente.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Down && !CampoCliente.IsDropDownOpen)
            {
                CampoCliente.PopulateText(CampoCliente.Text ?? "");
                CampoCliente.IsDropDownOpen = true;
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        // Enter com a lista fechada resolve o que foi digitado e não segue para a janela.
        CampoCliente.AddHandler(KeyDownEvent, (_, e) =>
        {
            // handledEventsToo makes the handler run for every Enter, but the e.Handled check
            // still skips one already taken by another handler.
            if (e.Key != Key.Enter || CampoCliente.IsDropDownOpen || e.Handled)
            {
                return;
            }
            ResolverClienteDigitado();
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void ConfigurarCombo(AutoCompleteBox campo, Control? proximo, bool opcional)
    {
        // Each configured field gets its own flag, so closing one field's list never blocks
        // another's.
        bool agendada = false;
        campo.DropDownClosed += (_, _) =>
        {
            if (agendada)
            {
                return;
            }
            agendada = true;
            Dispatcher.UIThread.Post(() =>
            {
                agendada = false;
                FecharLista(campo, proximo, opcional);
            });
        };
        EscolhaNoCombo.GuardarEscolhaAoAbrir(campo);
        campo.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Down && !campo.IsDropDownOpen)
            {
                campo.PopulateText(campo.Text ?? "");
                campo.IsDropDownOpen = true;
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        // Enter com a lista fechada fecha a escolha e não segue para a janela, que emitiria a nota.
        campo.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || campo.IsDropDownOpen || e.Handled)
            {
                return;
            }

            FecharLista(campo, proximo, opcional);
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }
}
