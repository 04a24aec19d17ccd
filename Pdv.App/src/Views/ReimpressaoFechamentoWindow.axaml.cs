/*
 * Code-behind for a window where the user types or picks a start and end date, searches, and
 * confirms, forwarding each action to the view model held in DataContext. Enter in the start field
 * jumps to the end field, and Enter there starts the search. F10 confirms, and Esc or the back
 * button closes the window. While the view model reports Ocupado, the window refuses to close
 * except on application or OS shutdown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using System;
namespace Pdv.App.Views;

public partial class ReimpressaoFechamentoWindow : Window
{
    public ReimpressaoFechamentoWindow()
    {
        InitializeComponent();
        // Caps the window height to the measured usable screen height so it never grows past the
        // visible area.
        MaxHeight = AreaUtilDaTela.Medir().Altura;
        CalendarioOrcamento.Configurar(BotaoCalendarioInicial, CalendarioInicial, CampoDataInicial);
        CalendarioOrcamento.Configurar(BotaoCalendarioFinal, CalendarioFinal, CampoDataFinal);
        CalendarioOrcamento.LigarMascara(CampoDataInicial);
        CalendarioOrcamento.LigarMascara(CampoDataFinal);

        Opened += AoAbrir;
        CampoDataInicial.KeyDown += AoTeclarNaDataInicial;
        CampoDataFinal.KeyDown += AoTeclarNaDataFinal;
        // Tunnel routing lets the window see Esc and F10 before the focused date field does.
        AddHandler(KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel);
        Closing += AoFecharJanela;
    }
    /// <summary>
    /// Null when DataContext is unset or of another type, and every handler checks for that.
    /// </summary>
    private ReimpressaoFechamentoViewModel? Vm => DataContext as ReimpressaoFechamentoViewModel;
    private void AoAbrir(object? remetente, EventArgs e)
    {
        // O campo da data inicial precisa do foco depois da janela aparecer por completo.
        Dispatcher.UIThread.Post(() => CampoDataInicial.Focus(), DispatcherPriority.Background);
    }
    private void AoFecharJanela(object? remetente, WindowClosingEventArgs e)
    {
        bool ocupado = Vm?.Ocupado ?? false;
        // Shutdown closes are let through so a busy window cannot block the application or OS from
        // exiting.
        bool loginOuSistema = e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown;
        if (ocupado && !loginOuSistema)
        {
            e.Cancel = true;
        }
    }
    private void AoTeclarNaDataInicial(object? remetente, KeyEventArgs e)
    {
        if (e.Key is not Key.Enter)
        {
            return;
        }
        e.Handled = true;
        CampoDataFinal.Focus();
        CampoDataFinal.SelectAll();
    }
    private async void AoTeclarNaDataFinal(object? remetente, KeyEventArgs e)
    {
        if (e.Key is not Key.Enter || Vm is null)
        {
            return;
        }
        e.Handled = true;
        await Vm.PedirBuscaAsync();
    }
    private async void AoTeclar(object? remetente, KeyEventArgs e)
    {
        // Com qualquer calendário aberto, o Esc pertence a ele — do contrário
        // fecharia a janela inteira por engano.
        bool escolhendoData = BotaoCalendarioInicial.Flyout?.IsOpen == true
            || BotaoCalendarioFinal.Flyout?.IsOpen == true;
        if (escolhendoData)
        {
            if (e.Key is Key.Escape)
            {
                // Both flyouts are hidden because the check above does not record which one is
                // open.
                BotaoCalendarioInicial.Flyout?.Hide();
                BotaoCalendarioFinal.Flyout?.Hide();
                e.Handled = true;
            }
            // Other keys are left unhandled and pass on to the open calendar.
            return;
        }
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                // Esc is marked handled even when busy, so it is swallowed rather than closing the
                // window.
                if (Vm?.Ocupado != true) Close();
                break;
            case Key.F10:
                e.Handled = true;
                if (Vm is not null) await Vm.PedirConfirmacaoAsync();
                break;
        }
    }
    private async void AoBuscar(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.PedirBuscaAsync();
    }
    private async void AoConfirmar(object? remetente, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.PedirConfirmacaoAsync();
    }
    private void AoVoltar(object? remetente, RoutedEventArgs e)
    {
        // Uses the same busy rule as Esc.
        if (Vm?.Ocupado != true) Close();
    }
}
