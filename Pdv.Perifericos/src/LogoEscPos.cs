/*
 * Turns logo images into ESC/POS GS v 0 raster bytes for a thermal printer, and prepares logo PNGs
 * for other uses by fixing EXIF orientation and size, lightening a watermark, or trimming
 * transparent margins. Each path decodes with SkiaSharp and checks size limits before decoding
 * pixels. Printer paths then draw or resize a bitmap and pass it to Converter, which packs dark
 * pixels into bits. The PNG paths edit or redraw pixels and re-encode as PNG. Most public methods
 * catch every exception except OutOfMemoryException and return null, so an unreadable image just
 * means no image.
 */
using System.IO;
using SkiaSharp;

namespace Pdv.Perifericos;

/// <summary>Conversão da logo para o formato da impressora térmica.</summary>
public static class LogoEscPos
{
    /// <summary>
    /// Side and pixel-count limits for source images; the literal checks in NormalizarLogo and
    /// LimparParaMarcaDagua use these values, and PrepararLogoDaTela uses the larger 16384 and
    /// 64,000,000 pair declared below.
    /// </summary>
    public const int LadoMaximoDeOrigem = 8000;
    private const long PixelsMaximosDeOrigem = 25_000_000L;
    /// <summary>
    /// Ceiling on average ink per pixel, used by LimparParaMarcaDagua; 0.25 means a quarter of the
    /// area's worth of solid black.
    /// </summary>
    public const double TintaMaximaDaMarcaDagua = 0.25;
    /// <summary>
    /// Equals the alpha threshold inside AreaComTinta that decides which pixels count as ink when
    /// trimming.
    /// </summary>
    public const byte AlfaDeTintaDoRecorte = 8;
    public const int LadoMaximoDaLogoDaTela = 16384;
    private const long PixelsMaximosDaLogoDaTela = 64_000_000L;

    /// <summary>GS v 0 — imagem “raster” do padrão ESC/POS.</summary>
    public static byte[]? Raster(string? caminhoPng, int larguraMax = 384)
    {
        // A null path returns null before the file system is touched.
        if (caminhoPng is null) return null;
        try
        {
            if (!File.Exists(caminhoPng)) return null;
            using var original = SKBitmap.Decode(caminhoPng);
            if (original is null || original.Width == 0 || original.Height == 0) return null;
            // Reduzir always returns a new bitmap (a copy or a resized one), so it can be disposed
            // independently of the decoded original.
            using var bitmap = Reduzir(original, larguraMax);
            return Converter(bitmap);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>Bitmap do cabeçalho (logo à esquerda + linhas de texto) na largura da impressora; null = imprimir só o texto.</summary>
    public static byte[]? CabecalhoRaster(string? caminhoLogo, IReadOnlyList<string> linhas, int largura = 384)
    {
        if (caminhoLogo is null) return null;
        try
        {
            if (!File.Exists(caminhoLogo) || linhas.Count == 0) return null;
            using var original = SKBitmap.Decode(caminhoLogo);
            if (original is null || original.Width == 0 || original.Height == 0) return null;
            // Height is at least 100 px and otherwise grows 17 px per line plus 10; for example 3
            // lines give 61, so 100, and 6 lines give 112.
            var altura = (int)Math.Ceiling(Math.Max(100f, linhas.Count * 17f + 10f));
            using var bitmap = new SKBitmap(largura, altura, false);
            using var tela = new SKCanvas(bitmap);
            tela.Clear(SKColors.White);
            // The logo is fitted into an 88×88 box keeping its aspect ratio; a 200×100 logo gets
            // scale 0.44, becomes 88×44 and is centred vertically at x = 6.
            var escala = Math.Min(88f / original.Width, 88f / original.Height);
            var (w, h) = (original.Width * escala, original.Height * escala);
            var destino = SKRect.Create(6, (altura - h) / 2f, w, h);
            tela.DrawBitmap(original, destino, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), new SKPaint { IsAntialias = true });
            // Text starts at x = 104, which is the 6 px margin plus the 88 px logo box plus a 10
            // px gap.
            const float x = 104, fonteTitulo = 15, fonteResto = 12.5f, passo = 17;
            // With the default width of 384 this leaves 274 px for each line, keeping a 6 px right
            // margin.
            var larguraDisponivel = largura - x - 6;
            // Baseline of the first line, chosen so the block of lines is centred vertically; with
            // 3 lines and height 100 this is (100 − 51) / 2 + 13 = 37.5, giving baselines at 37.5,
            // 54.5 and 71.5.
            var topo = (altura - linhas.Count * passo) / 2f + passo - 4;
            using var tinta = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            for (var i = 0; i < linhas.Count; i++)
            {
                // Título 15 / resto 12,5; linha maior que o disponível é encolhida em vez de cortada.
                using var fonte = new SKFont(SKTypeface.FromFamilyName(null, i == 0 ? SKFontStyle.Bold : SKFontStyle.Normal), i == 0 ? fonteTitulo : fonteResto);
                var larguraTexto = fonte.MeasureText(linhas[i]);
                // Font size shrinks by the ratio of widths, so a 300 px line becomes 274/300 of
                // its size and fits exactly.
                if (larguraTexto > larguraDisponivel) fonte.Size *= larguraDisponivel / larguraTexto;
                tela.DrawText(linhas[i], x, topo + i * passo, SKTextAlign.Left, fonte, tinta);
            }
            return Converter(bitmap);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>Normaliza a logo enviada: aplica a orientação EXIF, reduz ao lado máximo e devolve PNG.</summary>
    public static byte[]? NormalizarLogo(byte[]? bytes, int ladoMaximo = 600)
    {
        // A non-positive side is rejected because it would give a zero or negative scale.
        if (bytes is not { Length: > 0 } || ladoMaximo <= 0) return null;
        try
        {
            using var data = SKData.CreateCopy(bytes);
            using var codec = SKCodec.Create(data);
            if (codec is null) return null;
            var info = codec.Info;
            // Limits are checked on the header alone, so oversized images are rejected before any
            // pixel memory is allocated.
            if (info.Width <= 0 || info.Height <= 0 || info.Width > 8_000 || info.Height > 8_000 || (long)info.Width * info.Height > 25_000_000) return null;
            // The EXIF origin is read from the codec because decoding returns the raw, unrotated
            // pixels.
            var origem = codec.EncodedOrigin;
            using var original = SKBitmap.Decode(codec, new SKImageInfo(info.Width, info.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            if (original is null || original.Width == 0 || original.Height == 0) return null;
            // LeftTop through LeftBottom are the four orientations that swap width and height on
            // display.
            var girada = origem is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
            var larguraExibida = girada ? original.Height : original.Width;
            var alturaExibida = girada ? original.Width : original.Height;
            // Scale is capped at 1 so small logos are never enlarged; a displayed 1200×800 image
            // with side 600 gets 0.5 and becomes 600×400.
            var escala = Math.Min(1f, ladoMaximo / (float)Math.Max(larguraExibida, alturaExibida));
            var largura = Math.Max(1, (int)Math.Round(larguraExibida * escala));
            var altura = Math.Max(1, (int)Math.Round(alturaExibida * escala));
            using var normalizado = new SKBitmap(new SKImageInfo(largura, altura, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            // Cleared to transparent so any uncovered edge stays transparent in the PNG instead of
            // holding undefined pixels.
            normalizado.Erase(SKColors.Transparent);
            using (var tela = new SKCanvas(normalizado))
            using (var imagem = SKImage.FromBitmap(original))
            {
                // O redesenho descartaria a orientação EXIF; ela é aplicada antes de desenhar.
                tela.Scale(largura / (float)larguraExibida, altura / (float)alturaExibida);
                // The matrix is built in displayed dimensions; after Concat, image coordinates
                // pass through it first and then through the scale set above.
                var matriz = MatrizDaOrigem(origem, larguraExibida, alturaExibida);
                tela.Concat(ref matriz);
                tela.DrawImage(imagem, 0, 0, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            }
            using var imagemFinal = SKImage.FromBitmap(normalizado);
            using var encoded = imagemFinal.Encode(SKEncodedImageFormat.Png, 100);
            // A failed encode yields null.
            return encoded?.ToArray();
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>Marca d'água precisa ter pouca tinta: tira o fundo uniforme da imagem e limita a densidade de tinta restante.</summary>
    public static byte[]? LimparParaMarcaDagua(byte[] png)
    {
        if (png is not { Length: > 0 }) return null;
        try
        {
            using var baseEntrada = SKData.CreateCopy(png);
            using var codec = SKCodec.Create(baseEntrada);
            if (codec is null) return null;
            var (largura, altura) = (codec.Info.Width, codec.Info.Height);
            // Same header-only limits as NormalizarLogo, checked before decoding.
            if (largura <= 0 || altura <= 0 || largura > 8_000 || altura > 8_000 || (long)largura * altura > 25_000_000) return null;
            // Unpremultiplied RGBA keeps the true colour values, so colour distances and ink can
            // be computed from RGB and alpha can be rescaled on its own.
            var info = new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var bitmap = SKBitmap.Decode(codec, info);
            if (bitmap is null) return null;
            // Copied into a managed array so the pixels can be edited and then re-encoded with
            // FromPixelCopy.
            var pixels = bitmap.GetPixelSpan().ToArray();
            // Later indexing treats rows as tightly packed (4 bytes × width); this rejects a
            // buffer too short for that.
            if (pixels.Length < largura * altura * 4) return null;
            // Só tira o fundo quando os quatro cantos mostram a mesma cor opaca.
            if (FundoDosCantos(pixels, largura, altura) is { } fundo)
                TirarFundo(pixels, fundo);
            // A densidade é medida no traço já limpo.
            double tinta = 0;
            var observados = 0;
            for (var i = 0; i < pixels.Length; i += 4)
            {
                var alfa = pixels[i + 3];
                // Nearly transparent pixels are ignored; if every pixel is, there is nothing to
                // print and the method returns null.
                if (alfa < 16) continue;
                observados++;
                // Ink of a pixel is its alpha fraction times its darkness; opaque black gives 1,
                // white 0, and opaque grey 128,128,128 gives (765 − 384) / 765 ≈ 0.498.
                tinta += alfa / 255.0 * (765 - pixels[i] - pixels[i + 1] - pixels[i + 2]) / 765.0;
            }
            if (observados == 0) return null;
            // Divided by all pixels, not just observed ones, so transparent areas dilute the
            // density.
            var densidade = tinta / ((long)largura * altura);
            if (densidade > LogoEscPos.TintaMaximaDaMarcaDagua)
            {
                // Clareia o alfa na mesma proporção para a tinta ficar no teto.
                var fator = LogoEscPos.TintaMaximaDaMarcaDagua / densidade;
                // Ink is linear in alpha, so multiplying each alpha by the factor brings the
                // density down to the ceiling, apart from rounding; a density of 0.5 gives a
                // factor of 0.5.
                for (var i = 3; i < pixels.Length; i += 4)
                    pixels[i] = (byte)Math.Round(pixels[i] * fator);
            }
            using var limpo = SKImage.FromPixelCopy(info, pixels);
            using var saida = limpo?.Encode(SKEncodedImageFormat.Png, 100);
            return saida?.ToArray();
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>Recorta a margem transparente; devolve a imagem original quando não é possível prepará-la.</summary>
    public static byte[]? RecortarMargemTransparente(byte[] imagem)
        => PrepararLogoDaTela(imagem, int.MaxValue, int.MaxValue)?.Imagem ?? imagem;

    /// <summary>Recorta a margem transparente e reduz a área de tinta para caber no tamanho máximo; null quando a imagem não pode ser lida.</summary>
    public static LogoDaTela? PrepararLogoDaTela(byte[] imagem, int larguraMaxima, int alturaMaxima)
    {
        // Non-positive maxima are rejected because they would produce a zero or negative fit
        // scale.
        if (imagem is not { Length: > 0 } || larguraMaxima <= 0 || alturaMaxima <= 0) return null;
        try
        {
            using var data = SKData.CreateCopy(imagem);
            using var codec = SKCodec.Create(data);
            if (codec is null) return null;
            var (largura, altura) = (codec.Info.Width, codec.Info.Height);
            if (largura <= 0 || altura <= 0 || largura > 16_384 || altura > 16_384 || (long)largura * altura > 64_000_000) return null;
            var espacoColor = SKColorSpace.CreateSrgb();
            // Decoded as premultiplied RGBA in sRGB; only the alpha byte at offset 3 is read from
            // it, and the scaled bitmap reuses the same colour space.
            var entrada = new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul, espacoColor);
            using var bitmap = SKBitmap.Decode(codec, entrada);
            if (bitmap is null) return null;
            var pixels = bitmap.GetPixelSpan();
            var passo = bitmap.RowBytes;
            // RowBytes is used as the stride because rows may be padded; this confirms the buffer
            // reaches the end of the last row.
            if (passo < largura * 4 || pixels.Length < passo * (altura - 1) + largura * 4) return null;
            // Images whose codec reports no alpha skip the scan and keep their full area.
            var area = codec.Info.AlphaType == SKAlphaType.Opaque ? new SKRectI(0, 0, largura, altura) : AreaComTinta(pixels, passo, largura, altura);
            // No pixel with alpha ≥ 8 means no ink, so the result is null;
            // RecortarMargemTransparente then falls back to the unchanged input.
            if (area.IsEmpty) return null;
            // Opacity is tested on the corners of the whole image, not of the trimmed area.
            var opaca = codec.Info.AlphaType == SKAlphaType.Opaque || CantosOpacos(pixels, passo, new SKRectI(0, 0, largura, altura));
            // Fit scale is never above 1; an 800×200 area with a 400×400 maximum gives min(0.5, 2)
            // = 0.5, so 400×100, and int.MaxValue maxima give 1, so the image is only trimmed.
            var caber = Math.Min(1, Math.Min(larguraMaxima / (double)area.Width, alturaMaxima / (double)area.Height));
            // With nothing to trim or shrink, the original bytes are returned as they are, without
            // re-encoding.
            if (area.Width == largura && area.Height == altura && caber >= 1) return new LogoDaTela(imagem, opaca);
            using var recorte = new SKBitmap();
            if (!bitmap.ExtractSubset(recorte, area)) return null;
            var larguraFinal = Math.Max(1, (int)Math.Round(area.Width * caber));
            var alturaFinal = Math.Max(1, (int)Math.Round(area.Height * caber));
            using var escalado = new SKBitmap(new SKImageInfo(larguraFinal, alturaFinal, SKImageInfo.PlatformColorType, SKAlphaType.Premul, espacoColor));
            escalado.Erase(SKColors.Transparent);
            using (var tela = new SKCanvas(escalado))
            using (var imagemRecorte = SKImage.FromBitmap(recorte))
                tela.DrawImage(imagemRecorte, SKRect.Create(larguraFinal, alturaFinal), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            using var img = SKImage.FromBitmap(escalado);
            using var dados = img.Encode(SKEncodedImageFormat.Png, 100);
            return dados is null ? null : new LogoDaTela(dados.ToArray(), opaca);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>Área ocupada por pixels de tinta (alfa ≥ 8); vazia quando não há nenhum.</summary>
    private static SKRectI AreaComTinta(ReadOnlySpan<byte> pixels, int passo, int largura, int altura)
    {
        const int limiar = 8;
        // Bounds start inverted so the first ink pixel sets all four; dir stays −1 when nothing is
        // found.
        var (esq, topo, dir, @base) = (largura, altura, -1, -1);
        for (var y = 0; y < altura; y++)
        {
            var linha = y * passo;
            for (var x = 0; x < largura; x++)
                if (pixels[linha + x * 4 + 3] >= limiar)
                {
                    if (x < esq) esq = x;
                    if (x > dir) dir = x;
                    if (y < topo) topo = y;
                    // Rows are scanned top to bottom, so the last row with ink becomes the bottom.
                    @base = y;
                }
        }
        // Right and bottom are exclusive; ink only at (3,5) gives the 1×1 rect (3,5,4,6).
        return dir < 0 ? SKRectI.Empty : new SKRectI(esq, topo, dir + 1, @base + 1);
    }

    /// <summary>Verdadeiro quando os quatro cantos da área são opacos (alfa ≥ 250).</summary>
    private static bool CantosOpacos(ReadOnlySpan<byte> pixels, int passo, SKRectI area)
    {
        const int alfaMinimo = 250;
        // Right and Bottom are exclusive edges, hence the −1 to reach the last column and row.
        return pixels[area.Top * passo + area.Left * 4 + 3] >= alfaMinimo
            && pixels[area.Top * passo + (area.Right - 1) * 4 + 3] >= alfaMinimo
            && pixels[(area.Bottom - 1) * passo + area.Left * 4 + 3] >= alfaMinimo
            && pixels[(area.Bottom - 1) * passo + (area.Right - 1) * 4 + 3] >= alfaMinimo;
    }

    /// <summary>Cor média dos cantos quando os quatro são opacos e parecidos (diferença máxima de 24 em R/G/B); null caso contrário.</summary>
    private static (int r, int g, int b)? FundoDosCantos(byte[] pixels, int largura, int altura)
    {
        // Each corner samples up to a 4×4 block; in images smaller than 4 px the blocks shrink and
        // may overlap.
        var lado = Math.Min(4, Math.Min(largura, altura));
        var cantos = new[] { MediaDoCanto(pixels, largura, 0, 0, lado), MediaDoCanto(pixels, largura, largura - lado, 0, lado), MediaDoCanto(pixels, largura, 0, altura - lado, lado), MediaDoCanto(pixels, largura, largura - lado, altura - lado, lado) };
        // Any corner with mean alpha below 250 means there is no opaque background to remove.
        if (cantos.Any(c => c.a < 250)) return null;
        var (r, g, b) = ((int)Math.Round(cantos.Average(c => c.r)), (int)Math.Round(cantos.Average(c => c.g)), (int)Math.Round(cantos.Average(c => c.b)));
        foreach (var c in cantos)
            if (Math.Abs(c.r - r) > 24 || Math.Abs(c.g - g) > 24 || Math.Abs(c.b - b) > 24) return null;
        return (r, g, b);
    }

    private static (double r, double g, double b, double a) MediaDoCanto(byte[] pixels, int largura, int x0, int y0, int lado)
    {
        double r = 0, g = 0, b = 0, a = 0;
        for (var y = y0; y < y0 + lado; y++)
            for (var x = x0; x < x0 + lado; x++)
            {
                // Indexing assumes tightly packed rows of width × 4 bytes, as checked by the
                // caller.
                var i = (y * largura + x) * 4;
                r += pixels[i];
                g += pixels[i + 1];
                b += pixels[i + 2];
                a += pixels[i + 3];
            }
        var n = (double)lado * lado;
        return (r / n, g / n, b / n, a / n);
    }

    /// <summary>Alfa cai com a distância ao <paramref name="fundo"/>: até 24 o pixel fica transparente, de 24 a 64 o alfa é reduzido proporcionalmente.</summary>
    private static void TirarFundo(byte[] pixels, (int r, int g, int b) fundo)
    {
        for (var i = 0; i < pixels.Length; i += 4)
        {
            if (pixels[i + 3] == 0) continue;
            // Distance is the largest single-channel difference; background 250,250,250 and pixel
            // 200,240,250 give 50.
            var distancia = Math.Max(Math.Abs(pixels[i] - fundo.r), Math.Max(Math.Abs(pixels[i + 1] - fundo.g), Math.Abs(pixels[i + 2] - fundo.b)));
            if (distancia <= 24) pixels[i + 3] = 0;
            else if (distancia < 64) pixels[i + 3] = (byte)(pixels[i + 3] * (distancia - 24) / 40);
        }
    }

    /// <summary>Matriz que leva a imagem crua à orientação de exibição indicada pelo EXIF (2–8).</summary>
    private static SKMatrix MatrizDaOrigem(SKEncodedOrigin origem, float largura, float altura) => origem switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, largura, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, largura, 0, -1, altura, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, altura, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, largura, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, largura, -1, 0, altura, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, altura, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    private static SKBitmap Reduzir(SKBitmap original, int larguraMax)
    {
        // Only width is limited; a narrow image is copied unchanged whatever its height.
        if (original.Width <= larguraMax) return original.Copy();
        // Height keeps the proportion by integer division; 1000×500 reduced to 384 gives 192.
        var altura = Math.Max(1, original.Height * larguraMax / original.Width);
        // If Resize fails, an unscaled copy is used instead.
        return original.Resize(new SKImageInfo(larguraMax, altura), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) ?? original.Copy();
    }

    /// <summary>Converte o bitmap (1 bit por pixel) no padrão GS v 0 do ESC/POS.</summary>
    public static byte[] RasterDoBitmap(SKBitmap bitmap) => Converter(bitmap);

    private static byte[] Converter(SKBitmap bitmap)
    {
        // Rows are padded to whole bytes; width 384 gives 48 bytes and width 100 gives 13.
        var bytesPorLinha = (bitmap.Width + 7) / 8;
        var dados = new byte[8 + bytesPorLinha * bitmap.Height];
        // Header GS 'v' '0' with mode 0, followed by bytes per row and row count, each as low byte
        // then high byte.
        dados[0] = 0x1D; dados[1] = (byte)'v'; dados[2] = (byte)'0'; dados[3] = 0;
        dados[4] = (byte)(bytesPorLinha & 0xFF); dados[5] = (byte)(bytesPorLinha >> 8);
        dados[6] = (byte)(bitmap.Height & 0xFF); dados[7] = (byte)(bitmap.Height >> 8);
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
            {
                var cor = bitmap.GetPixel(x, y);
                // Pixel transparente ou claro não imprime.
                if (cor.Alpha < 128) continue;
                // Luminance uses 0.299/0.587/0.114 weights; only pixels darker than 200 are
                // printed.
                var luminancia = 0.299 * cor.Red + 0.587 * cor.Green + 0.114 * cor.Blue;
                // Bits go most significant first: x = 0 sets 0x80 of the row's first byte and x =
                // 9 sets 0x40 of the second.
                if (luminancia < 200) dados[8 + y * bytesPorLinha + x / 8] |= (byte)(0x80 >> x % 8);
            }
        return dados;
    }
}
