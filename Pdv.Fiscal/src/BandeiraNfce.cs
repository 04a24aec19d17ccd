namespace Pdv.Fiscal;

using System.Globalization;
using System.Text;

/// <summary>
/// Resolve a <c>cBandeira</c> (tCard, leiaute 4.00 da NFC-e) a partir do nome da
/// bandeira informado pelo TEF.
/// </summary>
/// <remarks>
/// <para>
/// Tabela do MOC da NFC-e (tag <c>tBand</c>).
/// </para>
/// <para>
/// Casa pelo nome, tolerando acento, caixa e pontuacao ("MASTERCARD", "mastercard",
/// "MASTER CARD" e "MasterCard" viram todos "02"). Nome vazio ou desconhecido volta
/// <c>""</c>.
/// </para>
/// </remarks>
public static class BandeiraNfce
{
    /// <summary>
    /// Codigo da bandeira (tabela <c>tBand</c> do MOC da NFC-e), ou
    /// <c>""</c> quando o nome nao e reconhecido ou vem vazio.
    /// </summary>
    /// <param name="bandeira">
    /// Nome da bandeira vindo do TEF (ex.: "VISA", "MASTERCARD",
    /// "MASTER CARD"). Aceita acento, caixa e espaco/traco/ponto/barra no meio.
    /// </param>
    public static string Codigo(string bandeira)
    {
        // Null or blank input normalizes to "", so Codigo returns "" instead of throwing.
        string n = Normalizar(bandeira);
        if (n.Length == 0)
        {
            return "";
        }
        // Ordem casa a tabela tBand
        if (n.Contains("VISA", StringComparison.Ordinal)) { return "01"; }
        // The first match wins, so a name containing both VISA and MASTER gives "01". MAESTRO maps
        // to the same "02" as MASTER.
        if (n.Contains("MASTER", StringComparison.Ordinal) || n.Contains("MAESTRO", StringComparison.Ordinal)) { return "02"; }
        if (n.Contains("AMEX", StringComparison.Ordinal) || n.Contains("AMERICAN", StringComparison.Ordinal)) { return "03"; }
        if (n.Contains("SOROCRED", StringComparison.Ordinal)) { return "04"; }
        if (n.Contains("DINERS", StringComparison.Ordinal)) { return "05"; }
        // ELO and AURA match only at the start of the normalized name, not anywhere inside it.
        if (n.StartsWith("ELO", StringComparison.Ordinal)) { return "06"; }
        if (n.Contains("HIPERCARD", StringComparison.Ordinal)) { return "07"; }
        if (n.StartsWith("AURA", StringComparison.Ordinal)) { return "08"; }
        if (n.Contains("CABAL", StringComparison.Ordinal)) { return "09"; }
        return "";
    }

    /// Caixa alta, so A-Z0-9 (acento removido via decomposicao NFD), para
    /// casar mesmo com "MASTER CARD", "Master Card" ou espaco sobrando no meio.
    private static string Normalizar(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return "";
        }
        // Example: " Américan-Express " becomes "AMERICANEXPRESS", which gives "03".
        string s = texto.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        StringBuilder sb = new(s.Length);
        foreach (char c in s)
        {
            // Mantem so A-Z0-9; descarta acento (combinacoes) e pontuacao do TEF.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            // Non-ASCII letters that survive decomposition are also dropped.
            if (char.IsAsciiLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
