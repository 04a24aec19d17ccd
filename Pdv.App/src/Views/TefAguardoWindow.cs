using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Threading;

namespace Pdv.App.Views;

/// <summary>Janela modal de aguardo de interação com o operador do TEF (confirmar/cancelar na ponta).</summary>
public partial class TefAguardoWindow : Window
{
    /// <summary>
    /// Volatile because ZerarCancelamento may be called off the UI thread while PedirCancelamento
    /// sets it on the UI thread; the payment loop polls it through CancelamentoPedido.
    /// </summary>
    volatile bool _cancelamento;
    bool _permiteCancelar;
    bool _podeFechar;
    bool _fechada;

    public TefAguardoWindow()
    {
        InitializeComponent();
        KeyDown += AoTeclar;
        Closing += AoFechando;
        Closed += AoFechada;
    }

    public bool CancelamentoPedido => _cancelamento;

    /// <summary>True quando a janela já foi fechada — aguardos que ficaram para trás não mexem na tela.</summary>
    public bool Fechada => _fechada;

    /// <summary>Desfaz um cancelamento ainda não consumido e devolve o botão de cancelar ao estado normal.</summary>
    public void ZerarCancelamento()
    {
        _cancelamento = false;
        // Posted to the UI thread; RestaurarBotaoCancelar rechecks the flag there, so a cancel
        // requested in between keeps the button disabled.
        Dispatcher.UIThread.Post(RestaurarBotaoCancelar);
    }

    void RestaurarBotaoCancelar()
    {
        // Once closed, or with a cancel still pending, the button must stay as it is.
        if (_fechada || _cancelamento) { return; }
        TextoCancelar.Text = TextoBotaoCancelar;
        BotaoCancelar.IsEnabled = true;
    }

    public const string TextoCancelando = "CANCELANDO...";

    public const string TextoBotaoCancelar = "CANCELAR (ESC)";

    void PedirCancelamento()
    {
        // When cancelling is not allowed, a press only reaches the button state if an earlier
        // cancel is still pending.
        if (_permiteCancelar) { _cancelamento = true; }
        if (!_cancelamento) { return; }
        TextoCancelar.Text = TextoCancelando;
        BotaoCancelar.IsEnabled = false;
    }

    string? _mensagemBase;

    public void DefinirMensagem(string mensagem, bool permiteCancelar)
    {
        _mensagemBase = mensagem;
        Mensagem.Text = mensagem;
        _permiteCancelar = permiteCancelar;
        BotaoCancelar.IsVisible = permiteCancelar;
        RestaurarBotaoCancelar();
    }

    /// <summary>
    /// Troca SÓ o estágio da transação — assinar, imprimir, aguardando débito… — e o novo texto passa a ser
    /// o padrão do aguardo.
    /// </summary>
    public void AtualizarMensagem(string mensagem)
    {
        _mensagemBase = mensagem;
        Mensagem.Text = mensagem;
    }

    /// <summary>
    /// Espelha na tela o que o PIN PAD mostra. 'operador' nulo mantém o texto atual; 'operador' vazio volta
    /// ao texto base do aguardo. 'cliente' nulo mantém o recado do cliente; 'cliente' vazio o esconde.
    /// </summary>
    public void DefinirDisplay(string? operador, string? cliente)
    {
        // An empty operator text falls back to the last stage text, which AtualizarMensagem keeps
        // current.
        if (operador != null) { Mensagem.Text = operador.Length > 0 ? operador : _mensagemBase; }
        if (cliente != null)
        {
            MensagemCliente.Text = cliente;
            MensagemCliente.IsVisible = cliente.Length > 0;
        }
    }

    void AoCancelar(object? r, RoutedEventArgs e) => PedirCancelamento();

    public static TefAguardoWindow Mostrar(Window dono, string mensagem, bool permiteCancelar, out Task fechou)
    {
        var janela = new TefAguardoWindow();
        janela.DefinirMensagem(mensagem, permiteCancelar);
        // Foco no aguardo a cada abertura, para que o Esc chegue a esta janela.
        janela.Opened += (_, _) => { janela.Focusable = true; janela.Focus(); };
        fechou = DialogoModal.MostrarAsync(janela, dono);
        return janela;
    }

    /// <summary>
    /// Encerra o aguardo por conta do resultado real da transação; sem esta chamada a janela não se deixa fechar.
    /// </summary>
    public void Fechar()
    {
        // After closing, a repeated call must not call Close again.
        if (_fechada) { return; }
        _podeFechar = true;
        Close();
    }

    void AoTeclar(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) { return; }
        e.Handled = true;
        PedirCancelamento();
    }

    void AoFechando(object? sender, WindowClosingEventArgs e)
    {
        // Closing by the title bar or the system is refused until Fechar sets _podeFechar.
        if (!_podeFechar) { e.Cancel = true; }
    }

    void AoFechada(object? sender, EventArgs e) => _fechada = true;
}
