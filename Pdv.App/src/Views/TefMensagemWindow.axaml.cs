using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Pdv.App.Views;

public partial class TefMensagemWindow : Window
{
    /// <summary>
    /// Ticks every 200 ms only to refresh the countdown label and check for expiry; the Stopwatch,
    /// not the tick count, measures elapsed time, so late ticks do not shift the close moment.
    /// </summary>
    private readonly DispatcherTimer _relogio = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly Stopwatch _decorrido = new();
    /// <summary>
    /// Auto-close delay, set only through MostrarAsync before the window opens; zero means no
    /// countdown and no auto-close.
    /// </summary>
    private int _milissegundos;

    public TefMensagemWindow()
    {
        InitializeComponent();
        _relogio.Tick += AoPassarOTempo;
        Opened += AoAbrir;
        Closed += AoFecharJanela;
        // Tunnel routing lets the window see keys before the focused button does.
        AddHandler(KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel);
    }

    private void AoAbrir(object? remetente, EventArgs e)
    {
        // Posting queues the focus call to run after this Opened handler returns.
        Dispatcher.UIThread.Post(FocarOk);

        if (_milissegundos <= 0)
            return;

        _decorrido.Restart();
        AtualizarContagem();
        _relogio.Start();
    }

    private void FocarOk()
    {
        Activate();
        BotaoOk.Focus();
    }

    private void AoFecharJanela(object? remetente, EventArgs e)
    {
        _relogio.Stop();
    }

    private void AoTeclar(object? remetente, KeyEventArgs e)
    {
        // Enter passes through untouched so the focused OK button can handle it; any other key
        // cancels the auto-close, and Escape is also marked handled so it goes no further.
        if (e.Key == Key.Enter)
            return;

        PararContagem();
        if (e.Key == Key.Escape)
            e.Handled = true;
    }

    private void AoClicarNoTexto(object? remetente, PointerPressedEventArgs e)
    {
        PararContagem();
    }

    private void AoFechar(object? remetente, RoutedEventArgs e)
    {
        Close();
    }

    private void AoPassarOTempo(object? remetente, EventArgs e)
    {
        if (_decorrido.ElapsedMilliseconds >= _milissegundos)
        {
            _relogio.Stop();
            Close();
            return;
        }

        AtualizarContagem();
    }

    private void AtualizarContagem()
    {
        // Example: 3000 ms with 2100 elapsed leaves 0.9 s, rounded up to show "OK (1)"; Max keeps
        // the value from going negative.
        var restantes = Math.Max(0.0, _milissegundos - _decorrido.ElapsedMilliseconds) / 1000.0;
        var segundos = (int)Math.Ceiling(restantes);
        TextoOk.Text = "OK (" + segundos.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    private void PararContagem()
    {
        // Leaves the label alone when no countdown is running.
        if (!_relogio.IsEnabled)
            return;
        _relogio.Stop();
        TextoOk.Text = "OK";
    }

    public static async Task MostrarAsync(Window? dono, string mensagem, int milissegundos)
    {
        // A negative delay is clamped to 0, which makes AoAbrir skip the countdown.
        var janela = new TefMensagemWindow
        {
            _milissegundos = Math.Max(0, milissegundos),
            Mensagem = { Text = mensagem }
        };

        await DialogoModal.MostrarAsync(janela, dono);
    }
}
