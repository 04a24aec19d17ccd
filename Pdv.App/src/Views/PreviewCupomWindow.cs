namespace Pdv.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using SkiaSharp;
using System.Diagnostics.CodeAnalysis;
using Pdv.App.Teclado;
using Pdv.Perifericos;

/// <summary>
/// Visualização do cupom — a saída que aparece na tela antes de ir para a
/// impressora. As linhas do cupom viram uma bobina de papel branca, com o
/// mesmo alinhamento da impressão.
///
///   * ENTER imprime; ESC fecha sem imprimir; F10 “salva em PDF”.
/// </summary>
public partial class PreviewCupomWindow : Window
{
    static readonly FontFamily Mono = new("Consolas, Menlo, monospace");
    static readonly IBrush Tinta = new SolidColorBrush(Color.Parse("#1e293b"));

    Func<IReadOnlyList<PaginaImpressa>>? _paginas;
    string? _nomeDoDocumento;

    public PreviewCupomWindow()
    {
        InitializeComponent();
        KeyDown += AoTeclarF10;
        // Tunnel, so a held Enter is caught here before the default button prints again.
        AddHandler(KeyDownEvent, AoTeclarEnter, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Tela que mostra a FOLHA já desenhada (a primeira página) e deixa
    /// salvar em PDF. As páginas montadas aqui são liberadas ao fim; o PDF
    /// pede as páginas de novo a quem chamou.</summary>
    public static async Task<bool> MostrarFolhaAsync(Window dono, string titulo,
        Func<IReadOnlyList<PaginaImpressa>> paginas, string? nomeArquivo = null)
    {
        var janela = new PreviewCupomWindow();
        janela.Titulo.Text = titulo;
        janela._paginas = paginas;
        janela._nomeDoDocumento = nomeArquivo ?? titulo;

        // Maior que a bobina, mas sem passar da área útil da tela.
        var (telaLargura, telaAltura) = TelaUtil();
        // The sheet window is larger than the receipt view and resizable, but never beyond the
        // usable screen area.
        janela.Width = Math.Min(860, telaLargura);
        janela.Height = Math.Min(940, telaAltura);
        janela.CanResize = true;

        // The pages are built once here only to take the first one as the on-screen image; with
        // zero pages the sheet stays hidden and the window shows an empty roll.
        var paginasAgora = paginas();
        try
        {
            if (paginasAgora.Count > 0)
            {
                // PNG re-encode copies the native SkiaSharp bitmap into an Avalonia Bitmap, which
                // is what lets the finally block dispose every page right after.
                using var folha = paginasAgora[0].Bitmap.Encode(SKEncodedImageFormat.Png, 90);
                using var ms = new MemoryStream(folha.ToArray());
                janela.Folha.Source = new Bitmap(ms);
                janela.Folha.IsVisible = true;
            }
        }
        finally
        {
            // A imagem da tela é uma cópia: os bitmaps nativos podem ser liberados.
            foreach (var pagina in paginasAgora) pagina.Dispose();
        }
        return await DialogoModal.MostrarAsync<bool>(janela, dono);
    }

    /// <summary>F10: grava as páginas do cupom num PDF escolhido pelo
    /// operador.</summary>
    async void AoSalvarPdf(object? r, RoutedEventArgs e)
    {
        if (_paginas is null) return;
        try
        {
            var escolha = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Salvar em PDF",
                SuggestedFileName = SaidaDeImpressao.NomeSugerido(_nomeDoDocumento, DateTime.Now),
                DefaultExtension = "pdf",
                ShowOverwritePrompt = true,
                FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"], MimeTypes = ["application/pdf"] }],
            });
            if (escolha is null) return;
            // Starts empty, so the finally block has nothing to dispose when the page callback
            // throws before returning.
            IReadOnlyList<PaginaImpressa> porSalvar = [];
            try
            {
                // The page callback is called again on every save, so each PDF gets freshly drawn
                // bitmaps that this method owns and must dispose.
                porSalvar = _paginas();
                var caminho = SaidaDeImpressao.SalvarPdf(
                    escolha.Path.LocalPath, porSalvar, _nomeDoDocumento);
                // A null path from the save still counts as success and shows a fixed message.
                Titulo.Text = caminho?.ToUpperInvariant() ?? "PDF SALVO";
            }
            finally
            {
                // Bitmaps nativos: liberados assim que o PDF foi gravado.
                foreach (var pagina in porSalvar) pagina.Dispose();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Titulo.Text = $"NÃO FOI POSSÍVEL SALVAR: {ex.Message.ToUpperInvariant()}";
        }
    }

    /// <summary>As MESMAS linhas montadas para a impressão viram a tela — um
    /// único desenho do cupom, não dois.</summary>
    public static async Task<bool> MostrarAsync(
        Window dono, string titulo, IReadOnlyList<LinhaCupom> linhas, string? caminhoLogo,
        IReadOnlyList<string>? cabecalho = null, byte[]? qrPng = null, string? nomeArquivo = null)
    {
        var janela = new PreviewCupomWindow();
        janela.Titulo.Text = titulo;
        janela._nomeDoDocumento = nomeArquivo ?? titulo;
        // Não passa da altura útil da tela.
        var (_, telaAltura) = TelaUtil();
        // The starting height is the 640 from the XAML, capped by the usable screen height.
        janela.Height = Math.Min(janela.Height, telaAltura);

        // F10: grava num PDF o desenho do cupom em imagem.
        janela._paginas = () => [CupomEmImagem.Desenhar(linhas, caminhoLogo, cabecalho, 160f)];

        // Logo e cabeçalho saem como no cupom impresso: acima da bobina.
        if (caminhoLogo is not null && cabecalho is not null && File.Exists(caminhoLogo))
        {
            try
            {
                janela.Logo.Source = new Bitmap(caminhoLogo);
                for (var i = 0; i < cabecalho.Count; i++)
                    janela.CabecalhoTextos.Children.Add(new TextBlock
                    {
                        Text = cabecalho[i],
                        FontFamily = Mono,
                        FontSize = i == 0 ? 12.5 : 11,
                        FontWeight = i == 0 ? FontWeight.Bold : FontWeight.Normal, Foreground = Tinta,
                    });
                janela.Cabecalho.IsVisible = true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* logo numa imagem ilegível não derruba o preview */ }
        }

        foreach (var l in linhas)
        {
            // QR de verdade aparece como imagem, no mesmo lugar da impressão.
            if (qrPng is { Length: > 0 } && l.Texto == "[ QR CODE ]")
            {
                // Disposing the stream after constructing the Bitmap relies on the bitmap having
                // read the bytes in its constructor.
                using var ms = new MemoryStream(qrPng);
                janela.Bobina.Children.Add(new Image
                {
                    Source = new Bitmap(ms),
                    Width = 150,
                    Height = 150,
                    Margin = new Thickness(0, 6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
                continue;
            }
            var bloco = new TextBlock
            {
                FontFamily = Mono,
                FontSize = l.Dupla ? 17 : 12,
                FontWeight = l.Negrito ? FontWeight.Bold : FontWeight.Normal,
                TextAlignment = l.Centrada ? TextAlignment.Center : TextAlignment.Left,
                Foreground = Tinta,
            };
            var rotulo = l.RotuloNegrito;
            if (rotulo is not null)
            {
                bloco.Inlines!.Add(new Run(rotulo) { FontWeight = FontWeight.Bold });
                bloco.Inlines.Add(new Run(l.Texto));
            }
            else bloco.Text = l.Texto.Length == 0 ? " " : l.Texto;
            janela.Bobina.Children.Add(bloco);
        }
        return await DialogoModal.MostrarAsync<bool>(janela, dono);
    }

    void AoImprimir(object? r, RoutedEventArgs e) => Close(true);

    void AoFechar(object? r, RoutedEventArgs e) => Close(false);

    /// <summary>Área útil da tela, em pixels de janela.</summary>
    static (double Largura, double Altura) TelaUtil() => AreaUtilDaTela.Medir();

    void AoTeclarF10(object? r, KeyEventArgs e)
    {
        if (e.Key != Key.F10) return;
        // Marked handled before the save starts so F10 does not reach other handlers.
        e.Handled = true;
        AoSalvarPdf(this, new RoutedEventArgs());
    }

    void AoTeclarEnter(object? r, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Auto-repetição (segurando Enter) NÃO dispara comprovante repetido.
        if (TeclasPresas.EhRepeticao(e)) return;
        Close(true);
    }
}
