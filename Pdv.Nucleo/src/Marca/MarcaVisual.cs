namespace Pdv.Nucleo.Marca;

/// <summary>
/// As cores e as 3 logos do app, de uma revenda, e as regras de como elas são
/// validadas e de qual texto fica legível sobre o fundo da logo.
/// </summary>
public sealed record MarcaVisual(
    string CorPrimaria,
    string CorSecundaria,
    string CorLogo,
    string? LogoTopbar,
    string? LogoIcone,
    string? LogoCadastro,
    bool EhPadrao)
{
    /// <summary>A marca padrão, mostrada quando a revenda é a 0.</summary>
    public static MarcaVisual Padrao { get; } = new(
        CorPrimaria: IxbemexLaranja,
        CorSecundaria: IxbemexRosa,
        CorLogo: IxbemexLaranja,
        LogoTopbar: null,
        LogoIcone: null,
        LogoCadastro: null,
        EhPadrao: true)
    {
        PodeMostrarIxbemex = true,
    };

    /// <summary>Neutra, para quando não há marca própria e a revenda não é a padrão.</summary>
    public static MarcaVisual Neutra { get; } = new(
        CorPrimaria: NeutroEscuro,
        CorSecundaria: NeutroClaro,
        CorLogo: NeutroEscuro,
        LogoTopbar: null,
        LogoIcone: null,
        LogoCadastro: null,
        EhPadrao: false)
    {
        EhNeutra = true,
    };

    public const string IxbemexLaranja = "#f08035";
    public const string IxbemexRosa = "#dc2f7a";
    public const string NeutroEscuro = "#475569";
    public const string NeutroClaro = "#64748b";
    /// <summary>Fundo padrão da logo.</summary>
    public const string FundoDaLogoPadrao = "#ffffff";
    public const string TextoSobreFundoClaro = "#0f172a";

    public bool EhNeutra { get; init; }

    public bool PodeMostrarIxbemex { get; init; }

    public string FundoDaLogo { get; init; } = FundoDaLogoPadrao;

    public static string TextoSobreFundoDaLogo(string? fundoDaLogo)
    {
        // CorOuPadrao always returns at least 7 characters, so this cut is safe. It drops the
        // alpha pair of an 8-digit color, so #11223344 becomes #112233.
        var fundo = CorOuPadrao(fundoDaLogo, FundoDaLogoPadrao).Substring(0, 7);
        // Picks whichever of white (luminance 1) or the dark text color gives more contrast
        // against the background.
        var contraFundoClaro = Luminancia(TextoSobreFundoClaro);
        var contraFundoDaLogo = Luminancia(fundo);
        // Empate cai no texto escuro.
        return Contraste(1, contraFundoDaLogo) > Contraste(contraFundoClaro, contraFundoDaLogo)
            ? FundoDaLogoPadrao
            : TextoSobreFundoClaro;
    }

    /// <summary>
    /// O fundo é escuro quando o branco dá contraste de pelo menos 3:1 sobre ele.
    /// </summary>
    public static bool FundoEhEscuro(string? fundoDaLogo)
    {
        var fundo = CorOuPadrao(fundoDaLogo, FundoDaLogoPadrao).Substring(0, 7);
        // The contrast ratio runs from 1 to 21. White on black gives (1+0.05)/(0+0.05) = 21.
        return Contraste(1, Luminancia(fundo)) >= 3;
    }

    public static MarcaVisual Montar(
        int? codRevenda,
        string? corPrimaria,
        string? corSecundaria,
        string? corLogo,
        string? logoTopbar,
        string? logoIcone,
        string? logoCadastro)
    {
        var primaria = CorOuPadrao(corPrimaria, IxbemexLaranja);
        var secundaria = CorOuPadrao(corSecundaria, IxbemexRosa);

        // Sem cor da logo na resposta, a logo segue a cor primária da revenda.
        var corDaLogo = CorOuPadrao(corLogo, primaria);
        var logo = Base64OuNulo(logoTopbar);
        var icone = Base64OuNulo(logoIcone);
        var cadastro = Base64OuNulo(logoCadastro);

        // Any non-default color or any valid logo makes a custom brand. codRevenda only chooses
        // between default and neutral when nothing is custom, and null falls to neutral.
        if (primaria != IxbemexLaranja || secundaria != IxbemexRosa
            || logo != null || icone != null || cadastro != null)
        {
            // The logo background uses corLogo alone and falls back to white, not to the primary
            // color as corDaLogo does.
            return new MarcaVisual(primaria, secundaria,
                corDaLogo,
                logo, icone, cadastro, EhPadrao: false)
            {
                PodeMostrarIxbemex = codRevenda == 0,
                FundoDaLogo = CorOuPadrao(corLogo, FundoDaLogoPadrao).Substring(0, 7),
            };
        }

        return codRevenda == 0 ? Padrao : Neutra;
    }

    /// <summary>
    /// O texto cru da API, validado. A API não garante #rrggbb: pode vir sem "#" ou com 3
    /// ou 8 dígitos; o que não for hexadecimal vira o padrão.
    /// </summary>
    public static string CorOuPadrao(string? valor, string padrao)
    {
        if (string.IsNullOrWhiteSpace(valor)) return padrao;

        var hex = valor.Trim();
        if (!hex.StartsWith('#')) hex = "#" + hex;

        // 3, 6 ou 8 dígitos depois do "#"
        var digitos = hex[1..];
        if (digitos.Length is not (3 or 6 or 8)) return padrao;

        foreach (var c in digitos)
            if (!Uri.IsHexDigit(c)) return padrao;

        // The short form expands, so "abc" becomes "#aabbcc".
        if (digitos.Length == 3)
            hex = "#" + digitos[0] + digitos[0] + digitos[1] + digitos[1] + digitos[2] + digitos[2];

        return hex.ToLower(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Luminances run from 0 to 1, and the 0.05 keeps black from dividing by zero.
    /// </summary>
    static double Contraste(double a, double b) => (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);

    static double Luminancia(string hex)
    {
        double Canal(string par)
        {
            var v = int.Parse(par, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture) / 255.0;
            // Standard sRGB linearization of one 0–255 channel before it is weighted.
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Canal(hex.Substring(1, 2))
            + 0.7152 * Canal(hex.Substring(3, 2))
            + 0.0722 * Canal(hex.Substring(5, 2));
    }

    /// <summary>
    /// Base64 bem formado, com pelo menos 32 caracteres; aceita o prefixo "data:".
    /// </summary>
    static string? Base64OuNulo(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;

        var bruto = valor.Trim();
        var data = bruto.IndexOf(",", StringComparison.Ordinal);
        // The "data:" header is removed only up to its first comma. Without a comma the whole text
        // is tested, and the ':' makes it fail as base64.
        if (bruto.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && data > 0)
            bruto = bruto[(data + 1)..];

        if (bruto.Length < 32) return null;

        // Decoded bytes never outnumber the text characters, so this buffer always fits. The value
        // returned is the base64 without the header.
        Span<byte> buffer = new byte[bruto.Length];
        return Convert.TryFromBase64String(bruto, buffer, out _) ? bruto : null;
    }
}
