using System.Text;

namespace Pdv.Tef;

/// <summary>
/// Codificação do texto trocado com o plug-in TEF: Windows-1252 (ANSI), com variantes
/// terminadas em zero.
/// </summary>
public static class TextoTef
{
    /// <summary>No .NET Core o encoding "Windows-1252" só existe depois de registrar o
    /// codepage provider do System.Text.Encoding.CodePages.</summary>
    static TextoTef()
    {
        // Must run before GetEncoding(1252), which fails on .NET Core without the provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp1252 = Encoding.GetEncoding(1252);
    }

    public static Encoding Cp1252 { get; }

    /// <summary>Texto em Windows-1252; null vira vazio. Ver
    /// <see cref="ParaAnsiZ"/> para os campos que exigem zero final.</summary>
    public static byte[] ParaAnsi(string texto) => Cp1252.GetBytes(texto ?? "");

    /// <summary>Texto em Windows-1252 seguido de um byte zero.</summary>
    public static byte[] ParaAnsiZ(string texto)
    {
        var bytes = Cp1252.GetBytes(texto ?? "");
        // The array is new and zero-filled, so the last byte is already the terminator without
        // being written.
        var z = new byte[bytes.Length + 1];
        bytes.CopyTo(z, 0);
        return z;
    }

    /// <summary>Como <see cref="ParaAnsiZ"/>, mas devolve null para texto nulo ou vazio.</summary>
    public static byte[]? ParaAnsiZOuNulo(string? texto) =>
        string.IsNullOrEmpty(texto) ? null : ParaAnsiZ(texto);

    /// <summary>
    /// Verdadeiro se o texto cabe em Windows-1252 sem trocar nenhum caractere.
    /// </summary>
    public static bool CabeEmAnsi(string texto) =>
        string.Equals(Cp1252.GetString(Cp1252.GetBytes(texto ?? "")), texto ?? "", StringComparison.Ordinal);

    /// <summary>Texto em Windows-1252 até o primeiro byte zero (ou o buffer inteiro, se não houver).</summary>
    public static string DeAnsi(ReadOnlySpan<byte> bytes)
    {
        // Bytes after the first zero are ignored even if the buffer continues.
        var fim = bytes.IndexOf((byte)0);
        return Cp1252.GetString(fim >= 0 ? bytes[..fim] : bytes);
    }
}
