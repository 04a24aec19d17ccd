using System.Text.RegularExpressions;
using SysFile = System.IO.File;

namespace Pdv.Tef;

/// <summary>
/// Log diário da conversa TEF — um arquivo por dia dentro da pasta do jornal
/// (<see cref="JornalTef.PastaPadrao"/>\log), com segredos mascarados.
/// Nunca lança: o log é diagnóstico, não pode atrapalhar venda.
/// </summary>
public sealed class LogTef
{
    /// <summary>
    /// Matches a key, then ':' '=' or whitespace, an optional Bearer/Basic scheme, and a quoted or
    /// unquoted value; only the key and separator are kept. Example: "senha=abc" becomes
    /// "senha=***".
    /// </summary>
    private static readonly Regex Segredo = new(
        @"(?i)(authorization|token|senha|password|secret|cliente_chave|x-api-key|api[_-]?key)(""?\s*[:=]\s*|\s+)((?:bearer|basic)\s+)?(""[^""]*""|[^\s,;&}]+)",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Runs after Segredo on its output and catches Bearer/Basic credentials that appear without
    /// one of the listed keys.
    /// </summary>
    private static readonly Regex Portador = new(
        @"(?i)\b(bearer|basic)\s+[^\s,;&}]+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    private static readonly object Trava = new();

    public LogTef(string? pasta = null)
    {
        Pasta = string.IsNullOrWhiteSpace(pasta) ? Path.Combine(JornalTef.PastaPadrao, "log") : pasta;
    }

    /// <summary>Pasta onde os dias do log ficam — <see cref="JornalTef.PastaPadrao"/>\log.</summary>
    public string Pasta { get; }

    /// <summary>
    /// Acrescenta uma entrada ao log do dia. Nunca lança: o log não pode atrapalhar venda.
    /// </summary>
    public void Registrar(Guid? transacao, string texto)
    {
        try
        {
            var agora = DateTime.Now;
            // Only the first 8 hex digits of the id are written; line breaks are flattened so each
            // entry stays on one line.
            var linha = $"{agora:yyyy-MM-dd HH:mm:ss.fff}" +
                        (transacao.HasValue ? $" [{transacao.Value.ToString("N")[..8]}]" : "") + " " +
                        Mascarar(texto).Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
            // The lock serialises appends within this process only.
            lock (Trava)
            {
                Directory.CreateDirectory(Pasta);
                SysFile.AppendAllText(Path.Combine(Pasta, $"tef-{agora:yyyyMMdd}.log"), linha);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* o log é diagnóstico, não pode atrapalhar venda */ }
    }

    /// <summary>Valores de authorization/token/senha e credenciais Bearer/Basic são apagados do texto.</summary>
    public static string Mascarar(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        try
        {
            return Portador.Replace(Segredo.Replace(texto, m => m.Groups[1].Value + m.Groups[2].Value + "***"),
                                    m => m.Groups[1].Value + " ***");
        }
        catch (RegexMatchTimeoutException) { return "(texto omitido do log)"; }
    }
}
