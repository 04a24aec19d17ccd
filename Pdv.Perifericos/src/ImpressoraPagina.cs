using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>
/// Impressora por "página": o documento já vem pronto em bitmaps e aqui só sobe para
/// a impressora, esticado até caber na área imprimível (tipo "Zoom p/ caber").
///
/// A página vai como MAPA DE BITS pela GDI: impressora, driver e destino PDF recebem
/// exatamente os mesmos pixels.
/// </summary>
public static class ImpressoraPagina
{
    public static string? Imprimir(string impressora, IReadOnlyList<SKBitmap> paginas, string titulo)
    {
        if (string.IsNullOrWhiteSpace(impressora))
        {
            return "Nenhuma impressora configurada. Configure em Configurações (clique no caixa).";
        }

        if (paginas.Count == 0)
        {
            return "Nada para imprimir: o documento não gerou nenhuma página.";
        }

        // Only the GDI path exists, so any other OS stops here before touching printer APIs.
        if (!OperatingSystem.IsWindows())
        {
            return "A impressão de página (A4) só funciona no Windows por enquanto; neste sistema ainda falta o caminho pelo CUPS.";
        }

        try
        {
            return ImprimirNoWindows(impressora, paginas, titulo);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return $"Falha ao imprimir em '{impressora}': {ex.Message}";
        }
    }

    /// <summary>
    /// Largura física da área imprimível (mm) que o driver da impressora informa.
    /// null quando não é Windows, não há impressora ou o driver não responde.
    /// </summary>
    public static float? LarguraImprimivelMm(string impressora)
    {
        if (string.IsNullOrWhiteSpace(impressora))
        {
            return null;
        }

        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return LarguraNoWindows(impressora);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static float? LarguraNoWindows(string impressora)
    {
        var hdc = CreateDC(driver: "WINSPOOL", dispositivo: impressora, saida: null, modo: IntPtr.Zero);
        if (hdc == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // HORZSIZE is in millimetres, not device dots, so this result can be compared directly
            // with paper widths.
            var largura = GetDeviceCaps(hdc, HORZSIZE);
            // A zero or negative value is treated the same as an unresponsive driver.
            return largura > 0 ? largura : null;
        }
        finally
        {
            // The device context is always released, including on the early return paths.
            DeleteDC(hdc);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? ImprimirNoWindows(string impressora, IReadOnlyList<SKBitmap> paginas, string titulo)
    {
        var hdc = CreateDC(driver: "WINSPOOL", dispositivo: impressora, saida: null, modo: IntPtr.Zero);
        if (hdc == IntPtr.Zero)
        {
            return $"Impressora '{impressora}' não encontrada ou sem driver instalado " +
                   $"(erro {Marshal.GetLastWin32Error()}).";
        }

        try
        {
            // HORZRES/VERTRES give the printable area in device dots; every page is scaled to fit
            // inside this rectangle.
            var largura = GetDeviceCaps(hdc, HORZRES);
            var altura = GetDeviceCaps(hdc, VERTRES);
            if (largura <= 0 || altura <= 0)
            {
                return $"O driver de '{impressora}' não informou a área imprimível " +
                       $"({largura}x{altura}).";
            }

            // COLORONCOLOR: ao esticar, descarta pixels em vez de misturá-los — nenhuma
            // cor nova aparece, o que é seguro também em impressoras de 1 bit.
            SetStretchBltMode(hdc, COLORONCOLOR);

            var documento = new DOCINFO
            {
                cbSize = Marshal.SizeOf<DOCINFO>(),
                lpszDocName = string.IsNullOrWhiteSpace(titulo) ? "Documento" : titulo
            };

            // Nothing has been sent to the spooler yet, so returning here leaves no job to cancel.
            if (StartDoc(hdc, ref documento) <= 0)
            {
                return $"O spooler recusou o documento (erro {Marshal.GetLastWin32Error()}).";
            }

            for (var i = 0; i < paginas.Count; i++)
            {
                var falha = ImprimirPagina(hdc, paginas[i], largura, altura);
                if (falha is not null)
                {
                    // AbortDoc discards the pages already sent, so a half-printed document never
                    // reaches the paper.
                    AbortDoc(hdc);
                    return $"Página {i + 1} de {paginas.Count}: {falha}";
                }
            }

            // Only a successful EndDoc releases the job for printing; a failure here is reported
            // even though every page was accepted.
            if (EndDoc(hdc) <= 0)
            {
                return $"Falha ao fechar o documento na impressora (erro {Marshal.GetLastWin32Error()}).";
            }

            return null;
        }
        finally
        {
            DeleteDC(hdc);
        }
    }

    /// <summary>
    /// Sobe um mapa de bits esticado até caber na área imprimível (proporção mantida,
    /// centralizado). Falha = motivo legível; null = foi para o papel.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ImprimirPagina(IntPtr hdc, SKBitmap pagina, int largura, int altura)
    {
        if (pagina.Width <= 0 || pagina.Height <= 0)
        {
            return "a página veio sem conteúdo.";
        }

        if (StartPage(hdc) <= 0)
        {
            return $"o driver recusou abrir a página (erro {Marshal.GetLastWin32Error()}).";
        }

        // Uniform scale limited by the tighter axis. Example: a 1000x2000 bitmap on a 4800x6600
        // area gives min(4.8, 3.3) = 3.3, so 3300x6600.
        var zoom = Math.Min((double)largura / pagina.Width, (double)altura / pagina.Height);
        // Rounding can drop a tiny dimension to 0, so it is held at a minimum of 1 pixel to keep
        // the StretchDIBits rectangle valid.
        var destinoLargura = Math.Max(1, (int)Math.Round(pagina.Width * zoom));
        var destinoAltura = Math.Max(1, (int)Math.Round(pagina.Height * zoom));
        // Integer halving centres the page; any odd leftover pixel goes to the right or bottom
        // edge.
        var destinoX = (largura - destinoLargura) / 2;
        var destinoY = (altura - destinoAltura) / 2;

        // O mapa de bits é achatado sobre branco antes do envio: SRCCOPY não mistura
        // alpha, então a transparência da página sai como papel em branco.
        var pixels = BytesBgra(pagina);
        // The array is pinned so the GC cannot move it while GDI reads it through the raw pointer.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var bitmap = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = pagina.Width,
                biHeight = -pagina.Height,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = BI_RGB,
                biSizeImage = pixels.Length
            };

            if (StretchDIBits(hdc, destinoX, destinoY, destinoLargura, destinoAltura,
                              0, 0, pagina.Width, pagina.Height, handle.AddrOfPinnedObject(),
                              ref bitmap, DIB_RGB_COLORS, SRCCOPY) <= 0)
            {
                return $"o driver não aceitou a imagem da página (erro {Marshal.GetLastWin32Error()}).";
            }
        }
        finally
        {
            handle.Free();
        }

        // EndPage is reached only after a successful StretchDIBits; after any failure the caller
        // aborts the whole document.
        if (EndPage(hdc) <= 0)
        {
            return $"o driver recusou fechar a página (erro {Marshal.GetLastWin32Error()}).";
        }

        return null;
    }

    /// <summary>Mapa de bits como DIB top-down 32 bpp BGRA (B,G,R,A), uma linha depois da outra.</summary>
    private static byte[] BytesBgra(SKBitmap pagina)
    {
        // Opaque BGRA matches the byte order GDI expects for a 32 bpp BI_RGB DIB, so no channel
        // swap is needed.
        using var aplainado = new SKBitmap(new SKImageInfo(
            pagina.Width, pagina.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var tela = new SKCanvas(aplainado))
        {
            // A white background first, so transparent areas come out as paper colour after alpha
            // is dropped.
            tela.Clear(SKColors.White);
            tela.DrawBitmap(pagina, SKRect.Create(0, 0, pagina.Width, pagina.Height),
                new SKSamplingOptions(SKFilterMode.Nearest), new SKPaint());
        }

        // The buffer is packed at width*4 bytes per row, with no padding.
        var linha = aplainado.Width * 4;
        var dibli = new byte[linha * aplainado.Height];
        var pixels = aplainado.GetPixelSpan();
        for (var y = 0; y < aplainado.Height; y++)
        {
            // Copying row by row because Skia's RowBytes may include padding beyond width*4.
            pixels.Slice(y * aplainado.RowBytes, linha).CopyTo(dibli.AsSpan(y * linha));
        }

        return dibli;
    }

    // --- GDI (gdi32.dll): Device Context da impressora, orientados a página -------------

    private const int HORZSIZE = 4; // largura física da área imprimível, em mm
    private const int HORZRES = 8; // largura imprimível do papel, em pontos do driver
    private const int VERTRES = 10; // altura imprimível do papel, em pontos do driver
    private const int COLORONCOLOR = 3; // descarta pixels ao esticar, sem misturar cores
    private const int BI_RGB = 0; // sem compressão: DIB 32 bpp BGRA direto
    private const int DIB_RGB_COLORS = 0; // entradas são cores RGB literais (sem tabela)
    private const int SRCCOPY = 0x00CC0020; // copia o retângulo bruto, sem mesclar

    [DllImport("gdi32.dll", EntryPoint = "CreateDC", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDC(string driver, string dispositivo, string? saida, IntPtr modo);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps", SetLastError = true)]
    private static extern int GetDeviceCaps(IntPtr hdc, int indice);

    [DllImport("gdi32.dll", EntryPoint = "SetStretchBltMode", SetLastError = true)]
    private static extern int SetStretchBltMode(IntPtr hdc, int modo);

    [DllImport("gdi32.dll", EntryPoint = "StartDocW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDoc(IntPtr hdc, ref DOCINFO documento);

    [DllImport("gdi32.dll", EntryPoint = "EndDoc", SetLastError = true)]
    private static extern int EndDoc(IntPtr hdc);

    [DllImport("gdi32.dll", EntryPoint = "AbortDoc", SetLastError = true)]
    private static extern int AbortDoc(IntPtr hdc);

    [DllImport("gdi32.dll", EntryPoint = "StartPage", SetLastError = true)]
    private static extern int StartPage(IntPtr hdc);

    [DllImport("gdi32.dll", EntryPoint = "EndPage", SetLastError = true)]
    private static extern int EndPage(IntPtr hdc);

    [DllImport("gdi32.dll", EntryPoint = "StretchDIBits", SetLastError = true)]
    private static extern int StretchDIBits(IntPtr hdc, int destinoX, int destinoY,
        int destinoLargura, int destinoAltura, int origemX, int origemY,
        int origemLargura, int origemAltura, IntPtr bits,
        ref BITMAPINFOHEADER cabecalho, int uso, int operacao);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        public int cbSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszOutput;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszDatatype;
        public int fwType;
    }

    /// <summary>
    /// Cabeçalho DIB (40 bytes, exigido para biSize=40). Com biHeight negativo o
    /// mapa de bits é top-down (a primeira linha de pixels no buffer é a de cima).
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }
}
