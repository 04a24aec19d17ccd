using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QRCoder;

namespace Pdv.App.Views;

public partial class TefQrWindow : Window
{
    /// <summary>
    /// Volatile because the caller may poll the cancellation flag from a thread other than the UI
    /// thread that sets it.
    /// </summary>
    private volatile bool _cancelamento;
    private bool _podeFechar;
    private bool _fechada;

    public TefQrWindow()
    {
        InitializeComponent();
        // Tunnel routing catches Escape before any focused child control can consume it.
        AddHandler(KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel);
        Closing += AoPedirParaFechar;
        Closed += AoFechar;
        Opened += AoAbrir;
    }

    /// <summary>Cancelamento pedido pelo lojista.</summary>
    public bool CancelamentoPedido => _cancelamento;

    /// <summary>A janela já fechou de fato — quem abre já pode seguir o fluxo.</summary>
    public bool Fechada => _fechada;

    /// <summary>Limpa o pedido de cancelamento — antes de uma nova tentativa sobre o mesmo QR.</summary>
    public void ZerarCancelamento() => _cancelamento = false;

    /// <summary>Foco na janela assim que aparece.</summary>
    private void AoAbrir(object? remetente, EventArgs e) => Dispatcher.UIThread.Post(FocarJanela);

    /// <summary>
    /// Posted from Opened so activation and focus run after the window is shown; focusing the
    /// Window itself keeps Enter or Space from triggering a button.
    /// </summary>
    private void FocarJanela()
    {
        Activate();
        Focusable = true;
        Focus(); // foco no próprio Window, nunca num botão
    }

    // ESC pede o cancelamento.
    private void AoTeclar(object? remetente, KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Escape) return;

        e.Handled = true;
        PedirCancelamento();
    }

    private void AoVoltar(object? remetente, RoutedEventArgs e) => PedirCancelamento();

    // X da barra: enquanto a janela não pode fechar, vira pedido de cancelamento.
    private void AoPedirParaFechar(object? remetente, System.ComponentModel.CancelEventArgs e)
    {
        // Only Fechar sets this, so every other close attempt is cancelled and turned into a
        // cancellation request.
        if (_podeFechar) return;

        e.Cancel = true;
        PedirCancelamento();
    }

    private void AoFechar(object? remetente, EventArgs e) => _fechada = true;

    private void PedirCancelamento()
    {
        // The request is one-way here: the dialog stays open until the caller calls Fechar, and
        // ZerarCancelamento is the only reset.
        _cancelamento = true;
        TextoSituacao.Text = "Cancelando a transação...";
        TextoVoltar.Text = "CANCELANDO...";
        BotaoVoltar.IsEnabled = false;
    }

    /// <summary>Gera a imagem do QR Code a partir dos dados do pagamento.</summary>
    public void DefinirDados(string dados)
    {
        using var gerador = new QRCodeGenerator();
        using var dadosQr = gerador.CreateQrCode(dados, QRCodeGenerator.ECCLevel.M);

        using var png = new MemoryStream(new PngByteQRCode(dadosQr).GetGraphic(10));
        // The old bitmap is disposed only after the new one is assigned, so the Image never holds
        // a disposed source.
        var antiga = ImagemQr.Source as IDisposable;
        ImagemQr.Source = new Bitmap(png);
        antiga?.Dispose();
    }

    /// <summary>
    /// Fecha de fato — <c>_podeFechar</c> deixa o fechamento passar sem virar pedido de cancelamento.
    /// </summary>
    public void Fechar()
    {
        // Makes repeated calls harmless once Closed has fired.
        if (_fechada) return;

        _podeFechar = true;
        Close();
    }

    /// <summary>Abre a janela com o QR Code dos dados do pagamento TEF.</summary>
    public static TefQrWindow Mostrar(Window dono, string dados, out Task fechou)
    {
        var janela = new TefQrWindow();
        janela.DefinirDados(dados);
        fechou = DialogoModal.MostrarAsync(janela, dono);

        return janela;
    }
}
