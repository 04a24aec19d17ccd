/*
 * Shows a dialog that asks for the coupon number, register number and date of an earlier sale. If
 * all three are valid, it closes with a VendaOrigemSolicitada; Escape or the back action closes it
 * with no result. A calendar flyout is tied to the date field: opening the flyout reads the
 * field's date and preselects it, and picking a day writes that day back into the field.
 * PedirAsync builds the window with a default register number and waits on DialogoModal for the
 * result.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace Pdv.App.Views;

public partial class VendaOrigemWindow : Window
{
    private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

    /// <summary>Posiciona o calendario sem que isso reescreva o campo de data.</summary>
    private bool _preparandoCalendario;

    public VendaOrigemWindow()
    {
        InitializeComponent();
        Opened += AoAbrirJanela;
        KeyDown += AoTeclar;
        BotaoCalendario.Flyout!.Opened += AoAbrirCalendario;
        CalendarioData.SelectedDatesChanged += AoSelecionarNoCalendario;
        // The day buttons handle the release and Enter themselves, so these listen to handled events too.
        CalendarioData.AddHandler(PointerReleasedEvent, AoSoltarNoCalendario, RoutingStrategies.Bubble, handledEventsToo: true);
        CalendarioData.AddHandler(KeyDownEvent, AoTeclarNoCalendario, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Write-only; it only fills in the register field, which the user can still change before
    /// confirming.
    /// </summary>
    public int CaixaPadrao { set => CampoCaixa.Text = value.ToString(PtBr); }

    /// <summary>
    /// While the flyout is open, every key returns early, so Enter or F3 cannot confirm the form
    /// during date picking. Escape there closes only the flyout and puts focus back on the date
    /// field, not the window.
    /// </summary>
    private void AoTeclar(object? remetente, KeyEventArgs e)
    {
        if (BotaoCalendario.Flyout?.IsOpen == true)
        {
            if (e.Key == Key.Escape)
            {
                BotaoCalendario.Flyout.Hide();
                CampoData.Focus();
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        if (e.Key is Key.Enter or Key.F3)
        {
            e.Handled = true;
            Confirmar();
        }
    }

    private void AoVoltar(object? remetente, RoutedEventArgs e) => Close();

    private void AoConfirmar(object? remetente, RoutedEventArgs e) => Confirmar();

    private void AoSelecionarNoCalendario(object? remetente, SelectionChangedEventArgs e) =>
        AplicarDataDoCalendario(fechar: false);

    private void AoAbrirCalendario(object? remetente, EventArgs e) => PrepararCalendario();

    private void AoAbrirJanela(object? remetente, EventArgs e)
    {
        CampoCupom.Focus();
        CampoCupom.SelectAll();
    }

    /// <summary>
    /// Uses the same formats and no-future-date rule as Confirmar, so both padded and unpadded day
    /// and month work. If the text does not parse or is a future date, the calendar keeps its
    /// previous position and selection.
    /// </summary>
    private void PrepararCalendario()
    {
        if (!DateTime.TryParseExact(
                (CampoData.Text ?? "").Trim(),
                new[] { "dd/MM/yyyy", "d/M/yyyy" },
                PtBr,
                DateTimeStyles.None,
                out DateTime data) || data.Date > DateTime.Today)
            return;

        _preparandoCalendario = true;
        try
        {
            // Setting DisplayDate first brings the selected date's month into view.
            CalendarioData.DisplayDate = data.Date;
            CalendarioData.SelectedDate = data.Date;
        }
        finally
        {
            // The finally block resets the flag even if an assignment throws; otherwise later
            // selections would be ignored.
            _preparandoCalendario = false;
        }
    }

    private void AoSoltarNoCalendario(object? remetente, PointerReleasedEventArgs e)
    {
        // Releases on the header or navigation arrows are ignored, so moving between months keeps
        // the flyout open.
        if (e.Source is CalendarDayButton)
            AplicarDataDoCalendario(fechar: true);
    }

    private void AoTeclarNoCalendario(object? remetente, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        AplicarDataDoCalendario(fechar: true);
        e.Handled = true;
    }

    /// <summary>
    /// With fechar false, as for selection changes, only the text is updated. With true, the flyout
    /// is also hidden and the caret goes to the end of the date.
    /// </summary>
    private void AplicarDataDoCalendario(bool fechar)
    {
        if (_preparandoCalendario ||
            CalendarioData.SelectedDate is not DateTime data)
            return;

        CampoData.Text = data.ToString("dd/MM/yyyy", PtBr);
        if (!fechar)
            return;

        BotaoCalendario.Flyout?.Hide();
        CampoData.Focus();
        CampoData.CaretIndex = CampoData.Text.Length;
    }

    /// <summary>
    /// Fields are checked in screen order. The first one that fails shows its message, gets focus
    /// and stops the check. Input is trimmed first, so " 0 " as a coupon becomes 0 and is rejected.
    /// </summary>
    private void Confirmar()
    {
        PainelErro.IsVisible = false;
        if (!long.TryParse((CampoCupom.Text ?? "").Trim(), out long cupom) || cupom <= 0)
        {
            MostrarErro("Informe um número de cupom válido.", CampoCupom);
            return;
        }
        if (!int.TryParse((CampoCaixa.Text ?? "").Trim(), out int caixa) || caixa <= 0)
        {
            MostrarErro("Informe o número do caixa que emitiu a venda.", CampoCaixa);
            return;
        }
        if (!DateTime.TryParseExact(
                (CampoData.Text ?? "").Trim(),
                new[] { "dd/MM/yyyy", "d/M/yyyy" },
                PtBr,
                DateTimeStyles.None,
                out DateTime data) || data.Date > DateTime.Today)
        {
            MostrarErro("Informe uma data válida, no formato dd/mm/aaaa.", CampoData);
            return;
        }

        // The time part is dropped, so the result holds only the calendar day.
        Close(new VendaOrigemSolicitada(cupom, caixa, data.Date));
    }

    private void MostrarErro(string mensagem, Control campo)
    {
        TextoErro.Text = mensagem;
        PainelErro.IsVisible = true;
        campo.Focus();
        // Selecting the text lets the user type over the bad value straight away.
        if (campo is TextBox caixa)
            caixa.SelectAll();
    }

    public static async Task<VendaOrigemSolicitada?> PedirAsync(Window dono, int caixaPadrao)
    {
        var janela = new VendaOrigemWindow { CaixaPadrao = caixaPadrao };
        return await DialogoModal.MostrarAsync<VendaOrigemSolicitada?>(janela, dono);
    }
}
