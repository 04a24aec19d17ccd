using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QRCoder;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Pdv.App.Views;

// Modal com o QR do PIX.
// Gera o QR a partir da cópia e cola do banco; tarja escura no topo
// com o valor e ações no rodapé (ESC volta, ENTER confirma o recebimento).
public partial class PixQrWindow : Window
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public PixQrWindow()
    {
        InitializeComponent();
        // Starts focus on the confirm button so the cashier can confirm with the keyboard right
        // away.
        Opened += (_, _) => BotaoConfirmar.Focus();
    }

    private void AoConfirmar(object? r, RoutedEventArgs e) => Close(true);
    /// <summary>
    /// Esc also lands here, so the caller gets false.
    /// </summary>
    private void AoVoltar(object? r, RoutedEventArgs e) => Close(false);

    // Abre o QR como filho do dono e devolve o resultado.
    public static async Task<bool> MostrarAsync(
        Window dono, string payload, string beneficiario, decimal valor)
    {
        var janela = new PixQrWindow();
        // pt-BR culture fixes the format whatever the machine's culture: 1234.5 shows as "R$
        // 1.234,50".
        janela.TextoValor.Text = "R$ " + valor.ToString("#,##0.00", PtBr);
        janela.TextoBeneficiario.Text = beneficiario;

        using var gerador = new QRCodeGenerator();
        using var dados = gerador.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn 10 pixels wide.
        byte[] png = new PngByteQRCode(dados).GetGraphic(10);

        using var memoria = new MemoryStream(png);
        janela.ImagemQr.Source = new Bitmap(memoria);
        return await DialogoModal.MostrarAsync<bool>(janela, dono);
    }
}
