using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Acha, em <c>pastas.Autorizadas</c>, o arquivo da NF-e que a SEFAZ já autorizou para uma
/// venda, a partir dos campos guardados no pedido (UF, CNPJ do emitente, série e número).
/// A chave do arquivo tem que casar cUF, CNPJ, modelo 55, série, número e tpEmis; havendo
/// mais de um arquivo, o ambiente (tpAmb) do XML e o AAMM da emissão desempatam.
/// </summary>
public static class LocalizadorNfeAutorizada
{
    /// <summary>
    /// Invariant culture keeps the padded codes, the yyMM slice and the date checks free of the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string Sufixo = "-nfe.xml";

    /// <summary>
    /// Only 1 or 2 is captured; any other tpAmb counts as no environment, so that file loses the
    /// environment tiebreak.
    /// </summary>
    private static readonly Regex TpAmbDoXml =
        new(@"<tpAmb>\s*([12])\s*</tpAmb>", RegexOptions.CultureInvariant);

    /// <summary>Todos os arquivos em <c>pastas.Autorizadas</c> cuja chave bate na UF e no CNPJ
    /// do emitente e na série e no número, em ordem de chave. Sem pasta, a lista fica vazia;
    /// UF, CNPJ, série ou número inválidos pedem exceção.</summary>
    public static IReadOnlyList<NfeAutorizadaLocal> Procurar(
        PastasNfe pastas, string uf, string cnpj, int serie, long numNF)
    {
        ArgumentNullException.ThrowIfNull(pastas);
        // Key parts are built before the folder check, so a bad UF, CNPJ, series or number throws
        // even when the folder does not exist.
        var prefixo = Prefixo(uf, cnpj);
        var meio = Meio(serie, numNF);
        var pasta = pastas.Autorizadas;
        if (!Directory.Exists(pasta))
        {
            return [];
        }
        var casados = new List<NfeAutorizadaLocal>();
        try
        {
            // The wildcard match on some platforms can also return longer extensions, so the
            // suffix is checked again below, ignoring case.
            foreach (var caminho in Directory.EnumerateFiles(pasta, "*" + Sufixo))
            {
                var arquivo = Path.GetFileName(caminho);
                if (!arquivo.EndsWith(Sufixo, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The file name without the suffix is the 44-character key; for example
                // "35...1-nfe.xml" gives "35...1".
                var chave = arquivo[..^Sufixo.Length];
                if (Casa(chave, prefixo, meio))
                {
                    casados.Add(new NfeAutorizadaLocal(chave, caminho));
                }
            }
        }
        catch (DirectoryNotFoundException)
        {
            return [];   // a pasta some entre o Exists e o enumerar: trata como sem o arquivo
        }
        // Ordinal ordering gives the same result on every machine, whatever the enumeration order.
        return [.. casados.OrderBy(static a => a.Chave, StringComparer.Ordinal)];
    }

    /// <summary>A chave que a venda deve ter: o único casado, ou, havendo mais de um,
    /// desempatando pelo ambiente do XML e depois pelo AAMM da emissão na chave. Null
    /// quando nada casa ou o desempate não deixa um só.</summary>
    public static NfeAutorizadaLocal? Localizar(
        PastasNfe pastas, string uf, string cnpj, int serie, long numNF,
        int? tpAmb = null, DateTime? dataEmissao = null)
    {
        var casados = Procurar(pastas, uf, cnpj, serie, numNF).ToList();
        if (casados.Count <= 1)
        {
            return casados.FirstOrDefault();   // nenhum ou um só
        }
        // A tiebreak that would leave nothing is skipped, so the candidates are never narrowed to
        // zero.
        if (tpAmb is { } ambiente)
        {
            var doAmbiente = casados.Where(c => AmbienteDoArquivo(c.Caminho) == ambiente).ToList();
            if (doAmbiente.Count > 0)
            {
                casados = doAmbiente;
            }
        }
        if (casados.Count > 1 && dataEmissao is { } emissao)
        {
            // A chave traz o AAMM da emissão.
            var aamm = emissao.ToString("yyMM", Inv);
            // Key positions 2 to 5 hold the issue YYMM; for example, March 2024 gives "2403".
            var doAnoMes = casados.Where(c => c.Chave.Substring(2, 4) == aamm).ToList();
            if (doAnoMes.Count > 0)
            {
                casados = doAnoMes;
            }
        }
        // If several files still remain, null is returned rather than guessing.
        return casados.Count == 1 ? casados[0] : null;
    }

    /// <summary>Se a chave casa cUF, CNPJ, modelo, série, número e tpEmis; sendo toda
    /// numérica, o DV também tem que bater.</summary>
    public static bool ChaveCasa(string chave, string uf, string cnpj, int serie, long numNF) =>
        Casa(chave, Prefixo(uf, cnpj), Meio(serie, numNF));

    private static (string CUf, string Cnpj) Prefixo(string uf, string cnpj)
    {
        int cuf;
        try
        {
            // Any UF that Ufs.CodigoIbge rejects becomes an ArgumentException, so callers see just
            // one kind of failure.
            cuf = Ufs.CodigoIbge(uf ?? "");
        }
        catch (InvalidOperationException e)
        {
            throw new ArgumentException($"UF da loja inválida: '{uf}'.", nameof(uf), e);
        }
        // Letters are kept and upper-cased so alphanumeric CNPJs also match; for example,
        // "12.345/0001-9x" becomes "1234500019X", padded to 14.
        var digitos = new string((cnpj ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (digitos.Length > 14 || digitos.Length == 0)
        {
            throw new ArgumentException("CNPJ da loja inválido para procurar a NF-e.", nameof(cnpj));
        }
        // For example, an IBGE code of 35 gives "35", and a short CNPJ is padded with leading
        // zeros to 14.
        return (cuf.ToString("00", Inv), digitos.PadLeft(14, '0'));
    }

    private static string Meio(int serie, long numNF)
    {
        if (serie is < 0 or > 999)
        {
            throw new ArgumentOutOfRangeException(nameof(serie), serie, "Série da NF-e fora de 0 a 999.");
        }
        if (numNF is < 1 or > 999_999_999)
        {
            throw new ArgumentOutOfRangeException(nameof(numNF), numNF, "Número da NF-e fora de 1 a 999.999.999.");
        }
        // Fifteen characters: model "55", a 3-digit series, a 9-digit number and tpEmis "1". For
        // example, series 1, number 42 gives "550010000000421".
        return "55" + serie.ToString("000", Inv) + numNF.ToString("000000000", Inv) + "1";
    }

    private static bool Casa(string chave, (string CUf, string Cnpj) prefixo, string meio)
    {
        // The key may contain letters, because the CNPJ can be alphanumeric; other characters, or
        // any length other than 44, never match.
        if (chave == null || chave.Length != 44 || !chave.All(char.IsAsciiLetterOrDigit))
        {
            return false;
        }
        // Layout: cUF at 0 to 1, YYMM at 2 to 5, CNPJ at 6 to 19, the middle part at 20 to 34, and
        // cNF plus DV at 35 to 43.
        if (!chave.StartsWith(prefixo.CUf, StringComparison.Ordinal)
            || !chave.Substring(2, 4).All(char.IsAsciiDigit)
            || !string.Equals(chave.Substring(6, 14), prefixo.Cnpj, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(chave.Substring(20, 15), meio, StringComparison.Ordinal)
            || !chave.Substring(35, 9).All(char.IsAsciiDigit))
        {
            return false;
        }
        // Chave toda numérica tem que ter o DV certo.
        return !chave.All(char.IsAsciiDigit)
               || ChaveAcesso.Modulo11(chave[..43]) == chave[43] - '0';
    }

    private static int? AmbienteDoArquivo(string caminho)
    {
        try
        {
            // The whole XML is read just to find tpAmb with a regex; no XML parser is involved.
            var xml = File.ReadAllText(caminho, Encoding.UTF8);
            var match = TpAmbDoXml.Match(xml);
            return match.Success ? match.Groups[1].Value[0] - '0' : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;   // ilegível, sem o desempate do ambiente
        }
    }
}
