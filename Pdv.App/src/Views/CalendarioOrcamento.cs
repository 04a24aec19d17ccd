/*
 * Gives text boxes a date field in dd/MM/yyyy format: reading the value, auto-inserting slashes
 * while typing, and a pop-up calendar. Configurar fills the calendar from the typed text when its
 * flyout opens and writes picked dates back into the same box.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Globalization;

namespace Pdv.App.Views;

/// <summary>Campo de data com calendário compacto.</summary>
internal static class CalendarioOrcamento
{
    private static readonly CultureInfo PtBr = new("pt-BR");
    public static DateTime? Ler(TextBox campo, string rotulo)
    {
        // Blank text means no date rather than an error; day and month may omit the leading zero,
        // and any time part is dropped.
        if (string.IsNullOrWhiteSpace(campo.Text)) return null;
        if (DateTime.TryParseExact(campo.Text.Trim(), ["dd/MM/yyyy", "d/M/yyyy"], PtBr, DateTimeStyles.None, out var valor)) return valor.Date;
        throw new InvalidOperationException($"{rotulo} inválida. Informe dd/mm/aaaa.");
    }
    public static void LigarMascara(TextBox campo, Func<bool>? habilitado = null)
    {
        campo.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            // Only a predicate that returns false turns the mask off; without one the mask is
            // always active.
            if (string.IsNullOrEmpty(e.Text) || habilitado?.Invoke() == false) return;
            // A single typed letter is swallowed, but multi-character non-digit input such as a
            // paste skips the mask and goes in as typed.
            if (e.Text.Length == 1 && !char.IsAsciiDigit(e.Text[0]) && e.Text != "/") { e.Handled = true; return; }
            if (!e.Text.All(char.IsAsciiDigit)) return;
            var atual = campo.Text ?? "";
            var inicio = Math.Min(campo.SelectionStart, campo.SelectionEnd);
            var fim = Math.Max(campo.SelectionStart, campo.SelectionEnd);
            var digito = e.Text;
            // For example, with "12" and the caret at the end, typing "0" produces "12/0".
            if (inicio == atual.Length && atual.Length is 2 or 5 && !atual.EndsWith('/') && atual.Count(c => c == '/') < 2) digito = $"/{digito}";
            var texto = atual[..inicio] + digito + atual[fim..];
            // Eight digits with no slash, such as "01022024", become "01/02/2024".
            if (!texto.Contains('/') && texto.Length == 8) texto = texto.Insert(4, "/").Insert(2, "/");
            // When the mask changed nothing, the TextBox inserts the input itself.
            if (texto == atual[..inicio] + e.Text + atual[fim..]) return;
            e.Handled = true;
            campo.Text = texto;
            campo.CaretIndex = inicio == 0 && fim == atual.Length ? texto.Length : inicio + digito.Length;
        }, RoutingStrategies.Tunnel);
    }
    public static void Configurar(Button botao, Avalonia.Controls.Calendar calendario, TextBox campo)
    {
        // Setting SelectedDate in Preparar fires SelectedDatesChanged, so this flag stops
        // Selecionar from rewriting the text at that moment.
        var preparando = false;
        void Preparar(object? sender, EventArgs args)
        {
            preparando = true;
            try
            {
                var interpretada = DateTime.TryParseExact(campo.Text?.Trim(), ["dd/MM/yyyy", "d/M/yyyy"], PtBr, DateTimeStyles.None, out var data);
                calendario.SelectedDate = interpretada ? data.Date : null;
                calendario.DisplayDate = interpretada ? data.Date : DateTime.Today;
            }
            finally { preparando = false; }
        }
        void Selecionar(bool fechar)
        {
            if (preparando || calendario.SelectedDate is not { } data) return;
            campo.Text = data.ToString("dd/MM/yyyy", PtBr);
            if (fechar)
            {
                botao.Flyout?.Hide();
                campo.Focus();
            }
        }
        if (botao.Flyout is { } popup) popup.Opened += Preparar;
        // A selection change only updates the text; a day click or Enter also closes the flyout,
        // with handled events included.
        calendario.SelectedDatesChanged += (_, _) => Selecionar(false);
        calendario.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (e.Source is CalendarDayButton) Selecionar(true);
        }, RoutingStrategies.Bubble, true);
        calendario.AddHandler(InputElement.KeyUpEvent, (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Selecionar(true);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, true);
    }
}
