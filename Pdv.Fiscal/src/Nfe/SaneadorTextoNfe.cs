/*
 * Cleans free-text fields before they go into an NF-e. S1, S2 and S3 strip accents, symbols and
 * punctuation and return uppercase text. S4 keeps accents and more punctuation and turns control
 * characters into spaces. G keeps only Basic Latin and Latin-1 characters, collapses blank runs
 * and caps the length. Aparar, Maiusculas and the character filters are shared steps that these
 * sanitizers combine in different orders.
 */
using System.Text.RegularExpressions;

namespace Pdv.Fiscal.Nfe;

// limpeza dos textos livres da emissao de NF-e
public static class SaneadorTextoNfe
{
    /// <summary>
    /// Each regex replaces a whole group of accented vowels with the plain letter; ç and ñ are
    /// handled in TirarAcentos.
    /// </summary>
    static readonly (Regex From, string To)[] Acentos =
    [
        (new Regex("[ãâàáä]"), "a"),
        (new Regex("[êèéë]"), "e"),
        (new Regex("[îìíï]"), "i"),
        (new Regex("[õôòóö]"), "o"),
        (new Regex("[ûúùü]"), "u"),
        (new Regex("[ÃÂÀÁÄ]"), "A"),
        (new Regex("[ÊÈÉË]"), "E"),
        (new Regex("[ÎÌÍÏ]"), "I"),
        (new Regex("[ÕÔÒÓÖ]"), "O"),
        (new Regex("[ÛÙÚÜ]"), "U"),
    ];

    static readonly Regex SimbolosS1 = new(@"[><=$@!*()#%!']");
    static readonly Regex SimbolosS2 = new(@"[><=&$@!*()#%!']");
    static readonly Regex SimbolosS4 = new(@"[><=&$!*()#%!']");
    static readonly Regex Pontuacao = new(@"[.;\-_+'ªº:;/]");
    static readonly Regex PontuacaoS4 = new(@"[_+'ª]");
    static readonly Regex ControleAscii = new(@"[\x00-\x1F\x7F]");

    /// <summary>
    /// These are removed only as exact whole sequences, not as single characters.
    /// </summary>
    const string Lixo1 = "[´`?!@#$%¨*";
    const string Lixo1S4 = "[´`?!#$%¨*";
    const string Lixo2 = "()={}[]~^]";

    public static string S1(string texto)
    {
        if (texto == null) return "";
        string novaStr = TirarAcentos(texto);
        novaStr = SimbolosS1.Replace(novaStr, "");
        novaStr = novaStr.Replace("\"", "");
        // Tilde, caret and comma become spaces rather than vanishing, which keeps words apart.
        novaStr = novaStr.Replace('"', ' ').Replace('~', ' ').Replace('^', ' ').Replace(',', ' ');
        novaStr = novaStr.Replace("!", "");
        novaStr = novaStr.Replace(Lixo1, "");
        novaStr = novaStr.Replace(Lixo2, "");
        novaStr = Pontuacao.Replace(novaStr, "");
        novaStr = Maiusculas(Aparar(novaStr));
        return ReduzirEspacos(novaStr);
    }

    /// <summary>
    /// Same steps as S1, except that &amp; is also removed.
    /// </summary>
    public static string S2(string texto)
    {
        if (texto == null) return "";
        string novaStr = TirarAcentos(texto);
        novaStr = SimbolosS2.Replace(novaStr, "");
        novaStr = novaStr.Replace("\"", "");
        novaStr = novaStr.Replace('"', ' ').Replace('~', ' ').Replace('^', ' ').Replace(',', ' ');
        novaStr = novaStr.Replace("!", "");
        novaStr = novaStr.Replace(Lixo1, "");
        novaStr = novaStr.Replace(Lixo2, "");
        novaStr = Pontuacao.Replace(novaStr, "");
        novaStr = Maiusculas(Aparar(novaStr));
        return ReduzirEspacos(novaStr);
    }

    public static string S3(string texto)
    {
        if (texto == null) return "";
        string a = TirarAcentos(texto);
        // Double spaces are deleted rather than collapsed, so "A  B" becomes "AB" while "A   B"
        // keeps one space.
        a = a.Replace("!", "").Replace("#", "").Replace("  ", "");
        a = a.Replace(Lixo1, "");
        a = a.Replace(Lixo2, "");
        a = Pontuacao.Replace(a, "");
        a = Maiusculas(Aparar(a));
        return Maiusculas(Aparar(
            a.Replace("  ", "").Replace("   ", "").Replace("    ", "")));
    }

    public static string S4(string texto)
    {
        if (texto == null) return "";
        // Tab and line breaks become spaces here, before the symbol filters run.
        string novaStr = ControleAscii.Replace(texto, " ");
        novaStr = SimbolosS4.Replace(novaStr, "");
        novaStr = novaStr.Replace("\"", "");
        novaStr = novaStr.Replace('"', ' ');
        novaStr = novaStr.Replace("!", "");
        novaStr = novaStr.Replace(Lixo1S4, "");
        novaStr = novaStr.Replace(Lixo2, "");
        // Periods, hyphens, slashes, colons, semicolons, @ and º survive in S4, unlike in S1 and
        // S2.
        novaStr = PontuacaoS4.Replace(novaStr, "");
        novaStr = Maiusculas(Aparar(novaStr));
        novaStr = novaStr
            .Replace("  ", " ").Replace("   ", " ").Replace("    ", " ").Replace("     ", " ")
            .Replace("\t", " ");
        return Aparar(novaStr);
    }

    /// <summary>
    /// Deixa o texto apenas com caracteres aceitos (U+0020..U+007E e U+00A0..U+00FF): os
    /// demais viram espaco, espacos repetidos e nas pontas caem e o texto e cortado em
    /// <paramref name="maximo"/>.
    /// </summary>
    public static string G(string texto, int maximo)
    {
        // A maximo below 1 throws before null is checked.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximo, 1);
        if (texto == null) return "";
        // Text that already passes is returned untouched, even with inner double spaces, e.g. "A
        // B".
        if (Aceito(texto, maximo)) return texto;

        // normaliza para NFC antes de filtrar
        string baseStr = SemSurrogateSolto(texto).Normalize(System.Text.NormalizationForm.FormC);

        var sb = new System.Text.StringBuilder(baseStr.Length);
        foreach (char c in baseStr)
        {
            char novo = Permitido(c) ? c : ' ';
            // A space is appended only after a non-space, which drops leading spaces and collapses
            // runs to one.
            if (novo != ' ' || sb.Length != 0 && sb[^1] != ' ') sb.Append(novo);
        }

        string saida = sb.ToString().TrimEnd(' ');
        // The cut can end on a space, so the text is trimmed again after cutting.
        if (saida.Length > maximo) saida = saida[..maximo].TrimEnd(' ');
        return saida;
    }

    public static bool EhTString(string? texto, int minimo, int maximo) =>
        texto is not null && texto.Length >= Math.Max(1, minimo) && Aceito(texto, maximo);

    public static string CortarComoErp(string texto, int limite)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(limite);
        // Only text that was cut gets trimmed; shorter text is returned exactly as given.
        return texto.Length <= limite ? texto : Aparar(texto[..limite]);
    }

    /// <summary>
    /// Trims every character up to U+0020, control characters included, and returns the same
    /// instance when there is nothing to trim.
    /// </summary>
    public static string Aparar(string texto)
    {
        int inicio = 0, fim = texto.Length;
        while (inicio < fim && texto[inicio] <= ' ') inicio++;
        while (fim > inicio && texto[fim - 1] <= ' ') fim--;
        return inicio == 0 && fim == texto.Length ? texto : texto[inicio..fim];
    }

    static string TirarAcentos(string texto)
    {
        string saida = texto;
        foreach (var (from, to) in Acentos) saida = from.Replace(saida, to);
        return saida
            .Replace('ç', 'c').Replace('Ç', 'C')
            .Replace('ñ', 'n').Replace('Ñ', 'N');
    }

    static string ReduzirEspacos(string m) => Aparar(
        m.Replace("  ", " ").Replace("   ", " ").Replace("    ", " ").Replace("     ", " "));

    // maiusculas como o toUpperCase do Java: caracteres cuja forma maiuscula tem mais de
    // um caractere sao expandidos
    static string Maiusculas(string texto)
    {
        var sb = new System.Text.StringBuilder(texto.Length);
        foreach (char c in texto)
        {
            switch (c)
            {
                case 'ß': sb.Append("SS"); break;
                case 'µ': sb.Append('Μ'); break;
                case 'ÿ': sb.Append('Ÿ'); break;
                case 'ı': sb.Append('I'); break;
                case 'ſ': sb.Append('S'); break;
                case 'ﬀ': sb.Append("FF"); break;
                case 'ﬁ': sb.Append("FI"); break;
                case 'ﬂ': sb.Append("FL"); break;
                case 'ﬃ': sb.Append("FFI"); break;
                case 'ﬄ': sb.Append("FFL"); break;
                case 'ﬅ' or 'ﬆ': sb.Append("ST"); break;
                case 'ŉ': sb.Append("ʼ").Append('N'); break;
                case 'ǰ': sb.Append('J').Append('̌'); break;
                case 'ẖ': sb.Append('H').Append('̱'); break;
                case 'ẗ': sb.Append('T').Append('̈'); break;
                case 'ẘ': sb.Append('W').Append('̊'); break;
                case 'ẙ': sb.Append('Y').Append('̊'); break;
                case 'ẚ': sb.Append('A').Append('ʾ'); break;
                // Characters without a special case use invariant uppercasing, one character for
                // one.
                default: sb.Append(char.ToUpperInvariant(c)); break;
            }
        }
        return sb.ToString();
    }

    // aceitos: espaco..~ e U+00A0..U+00FF
    static bool Permitido(char c) => c is >= (char)0x20 and <= (char)0x7e or >= (char)0xa0 and <= (char)0xff;

    /// <summary>
    /// Empty text is accepted whatever maximo is; a blank at either end rejects the text.
    /// </summary>
    static bool Aceito(string texto, int maximo)
    {
        if (texto.Length > maximo) return false;
        if (texto.Length == 0) return true;
        if (texto[0] == ' ' || texto[^1] == ' ') return false;
        foreach (char c in texto) if (!Permitido(c)) return false;
        return true;
    }

    // surrogates que nao formam par viram espaco
    static string SemSurrogateSolto(string texto)
    {
        // The array is copied only when the first unpaired surrogate appears, so clean text comes
        // back as the same instance.
        char[]? copia = null;
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            bool solto = char.IsHighSurrogate(c)
                ? i + 1 >= texto.Length || !char.IsLowSurrogate(texto[i + 1])
                : char.IsLowSurrogate(c);
            // A valid high surrogate skips its low partner so the partner is not checked again.
            if (!solto) { if (char.IsHighSurrogate(c)) i++; continue; }
            (copia ??= texto.ToCharArray())[i] = ' ';
        }
        return copia is null ? texto : new string(copia);
    }
}
