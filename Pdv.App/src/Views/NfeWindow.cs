/*
 * Code-behind for the NF-e window. It restores the customer field from the view model and passes
 * confirmation, notice and pending-item prompts to their dialog windows, with this window as
 * owner. It forwards size changes and keeps Enter or Space from firing the emit button. When the
 * screen is in the context-error state, it focuses the retry button. It also keeps a calendar
 * popup in step with the exit date-time text field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class NfeWindow : Window
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    private static readonly string[] FormatosSaida =
    {
        "dd/MM/yyyy HH:mm", "d/M/yyyy H:mm", "dd/MM/yyyy H:mm", "d/M/yyyy HH:mm",
    };

    private void MostrarClienteDaNota()
    {
        if (Vm is not { } vm)
        {
            return;
        }
        // The selected item is cleared before the text is set, so an earlier selection does not
        // override the name from the view model. SetCurrentValue changes the value without
        // removing any binding on the property.
        CampoCliente.SetCurrentValue(AutoCompleteBox.SelectedItemProperty, null);
        CampoCliente.Text = vm.ClienteNome;
    }

    private Task<bool> Perguntar(string titulo, string mensagem) =>
        ConfirmacaoWindow.PerguntarAsync(this, titulo, mensagem, IconeNfe);

    private Task Avisar(string titulo, string mensagem) =>
        AvisoWindow.MostrarAsync(this, mensagem, titulo, true);

    private Task<AlvoPendencia> EscolherOndeResolver(string titulo, string orientacao,
        IReadOnlyList<PendenciaTela> pendencias, PendenciaTela escolhida) =>
        PendenciasNfeWindow.MostrarAsync(this, titulo, orientacao, pendencias, escolhida);

    private void AoNotificarTamanho(object? quem, SizeChangedEventArgs e) =>
        AtualizarLargura(e.NewSize.Width);

    /// <summary>Enter ou espaço com o foco no botão de emitir não disparam a emissão.</summary>
    private void SegurarTeclaNoBotaoEmitir(object? quem, KeyEventArgs e)
    {
        bool teclaDeAcionar = e.Key == Key.Enter || e.Key == Key.Space;
        if (teclaDeAcionar && BotaoEmitir.IsKeyboardFocusWithin)
        {
            e.Handled = true;
        }
    }

    private void FocarTentarDeNovo()
    {
        if (Vm?.Estado == EstadoTelaNfe.ErroContexto)
        {
            BotaoTentarDeNovo.Focus(NavigationMethod.Tab, KeyModifiers.None);
        }
    }

    private void AoAbrirCalendario(object? quem, EventArgs e)
    {
        // The flag is up only while the calendar is being preset, and the finally block lowers it
        // even if parsing or assignment throws.
        _preparandoCalendario = true;
        try
        {
            DateTime? data = null;
            string texto = (CampoSaida.Text ?? "").Trim();
            // Only the first ten characters are read, and they must have two-digit day and month.
            // Text that is shorter or unpadded leaves no selection and shows today.
            if (texto.Length >= 10 &&
                DateTime.TryParseExact(texto.Substring(0, 10), "dd/MM/yyyy", PtBr, DateTimeStyles.None, out DateTime lida))
            {
                data = lida.Date;
            }
            CalendarioSaida.SelectedDate = data;
            CalendarioSaida.DisplayDate = data ?? DateTime.Today;
        }
        finally
        {
            _preparandoCalendario = false;
        }
    }

    private void AoMudarDataDoCalendario(object? quem, SelectionChangedEventArgs e) =>
        AplicarDataDoCalendario(false);

    private void AoSoltarNoCalendario(object? quem, PointerReleasedEventArgs e)
    {
        // Only a release on a day cell applies the date, so clicks on navigation or header parts
        // do not.
        if (e.Source is CalendarDayButton)
        {
            AplicarDataDoCalendario(true);
        }
    }

    private void AoTeclarNoCalendario(object? quem, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        AplicarDataDoCalendario(true);
        // Marking Enter handled keeps it from reaching other handlers after the date is applied.
        e.Handled = true;
    }
}
