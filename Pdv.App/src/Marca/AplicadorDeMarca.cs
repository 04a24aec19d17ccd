/*
 * Publishes a brand's visual identity as application-wide colours and brushes, and notifies
 * subscribers. Aplicar records the brand in Atual first. Only when an Avalonia Application exists
 * does it derive every resource from the brand's three colour strings. It then raises Alterada
 * whether or not resources were written. CarregarLogo turns a stored base64 logo into a Bitmap,
 * returning null instead of throwing.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Pdv.Nucleo.Marca;

namespace Pdv.App.Marca;

/// <summary>
/// Publica a marca nos recursos da aplicação (os DynamicResource Marca* do App.axaml) e avisa
/// as janelas abertas.
/// </summary>
public static class AplicadorDeMarca
{
    public static MarcaVisual Atual { get; private set; } = MarcaVisual.Padrao;

    public static event Action<MarcaVisual>? Alterada;

    public static void Aplicar(MarcaVisual marca)
    {
        Atual = marca;
        if (Application.Current is { } app)
        {
            // Color.Parse throws on an unparsable string, so a bad colour leaves Atual changed
            // while no resource is written and Alterada is not raised.
            var primaria = Color.Parse(marca.CorPrimaria);
            var secundaria = Color.Parse(marca.CorSecundaria);
            var fundoDaLogo = Color.Parse(marca.FundoDaLogo);
            var recursos = app.Resources;
            recursos["MarcaPrimariaCor"] = primaria;
            recursos["MarcaSecundariaCor"] = secundaria;
            recursos["MarcaPrimaria"] = new SolidColorBrush(primaria);
            // PdvMarcaLaranja and PdvMarcaRosa get the same primary and secondary colours as the
            // Marca* brushes.
            recursos["PdvMarcaLaranja"] = new SolidColorBrush(primaria);
            recursos["PdvMarcaRosa"] = new SolidColorBrush(secundaria);
            recursos["MarcaSecundaria"] = new SolidColorBrush(secundaria);
            recursos["MarcaSecundariaEscura"] = new SolidColorBrush(Misturar(secundaria, Colors.Black, 0.165));
            recursos["MarcaSuave"] = new SolidColorBrush(Misturar(secundaria, Colors.White, 0.885));
            // The secondary colour with alpha 0x26 out of 255, which gives a faint translucent
            // tint.
            recursos["MarcaHover"] = new SolidColorBrush(Color.FromArgb(0x26, secundaria.R, secundaria.G, secundaria.B));
            recursos["MarcaSelecao"] = new SolidColorBrush(Misturar(secundaria, Colors.White, 0.8));
            recursos["MarcaGradiente"] = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(primaria, 0), new GradientStop(secundaria, 1) },
            };
            recursos["MarcaFundoLogoCor"] = fundoDaLogo;
            recursos["MarcaFundoLogo"] = new SolidColorBrush(fundoDaLogo);
            recursos["MarcaTextoSobreLogo"] = SolidColorBrush.Parse(MarcaVisual.TextoSobreFundoDaLogo(marca.FundoDaLogo));
            recursos["MarcaFundoLogoEhEscuro"] = MarcaVisual.FundoEhEscuro(marca.FundoDaLogo);
        }
        Alterada?.Invoke(marca);
    }

    /// <summary>Uma logo em base64 (como a marca a guarda); <c>null</c> quando não decodifica.</summary>
    public static Bitmap? CarregarLogo(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Invalid base64 and bytes that do not decode as an image both return null here; only
            // out-of-memory propagates.
            return null;
        }
    }

    /// <summary>
    /// Blends each channel linearly toward com by the fraction quanto, and the result is opaque: a
    /// channel of 200 toward white at 0.885 gives 200 + 55 × 0.885 = 248.675, rounded to 249.
    /// </summary>
    private static Color Misturar(Color cor, Color com, double quanto) => Color.FromRgb(
        (byte)Math.Round(cor.R + (com.R - cor.R) * quanto),
        (byte)Math.Round(cor.G + (com.G - cor.G) * quanto),
        (byte)Math.Round(cor.B + (com.B - cor.B) * quanto));
}
