namespace Pdv.Fiscal;

/// <summary>
/// Onde o sistema legado grava o XML de cada nota.
/// </summary>
/// <remarks>
/// <para>
/// As notas ficam em uma árvore por CNPJ, ano e mês:
/// <c>…\xml\&lt;cnpj&gt;\NFCe\&lt;AAAA&gt;\&lt;MM&gt;\NFCe\&lt;chave&gt;-nfe.xml</c>. O evento de
/// cancelamento fica em <c>…\&lt;MM&gt;\Evento\Cancelamento\</c>.
/// </para>
/// <list type="bullet">
///   <item>
///     o ano e o mês são tirados da chave e, quando informada, da data da venda;
///   </item>
///   <item>
///     no cancelamento, o mês seguinte também é consultado;
///   </item>
///   <item>
///     na contingência, a chave (CNPJ, modelo, série, número e tipo de emissão) é
///     conferida com a nota procurada.
///   </item>
/// </list>
/// </remarks>
public sealed class PastasFiscaisDoLegado
{
    public const string RaizPadrao = @"C:\PDV";

    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    public static PastasFiscaisDoLegado Padrao { get; } = new(RaizPadrao);

    public PastasFiscaisDoLegado(string raiz)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(raiz);
        Raiz = raiz;
    }

    public string Raiz { get; }

    public string PastaXml => Path.Combine(Raiz, "xml");
    public string PastaDocs => Path.Combine(Raiz, "Docs");
    public string PastaContingencia => Path.Combine(Raiz, "contingencia");

    /// <summary>
    /// O XML da NFC-e, autorizada ou não.
    /// </summary>
    /// <remarks>
    /// Prefere o arquivo que traz o protocolo (<c>&lt;protNFe</c>); sem ele, devolve o
    /// primeiro XML da nota encontrado.
    /// </remarks>
    public XmlFiscalLocalizado? LocalizarNfe(string chave, DateTime? dtaVenda)
    {
        // A null key becomes empty and fails ChaveValida, so the method returns null instead of
        // throwing.
        chave = (chave ?? "").Trim();
        if (!ChaveValida(chave))
            return null;

        XmlFiscalLocalizado? rejeitada = null;
        // Only the month folders are searched, never the whole tree. Cancellation does not look at
        // the following month here.
        foreach (var pasta in PastasDoMes(chave, dtaVenda, incluirMesSeguinte: false))
        {
            var caminho = Path.Combine(pasta, "NFCe", chave + "-nfe.xml");
            var xml = Ler(caminho);
            // A file with the right name still counts only if its Id attribute carries this exact
            // key.
            if (xml == null || !xml.Contains("Id=\"NFe" + chave + "\"", StringComparison.Ordinal))
                continue;

            var achado = new XmlFiscalLocalizado(caminho, xml, chave, DoLegado: true);
            if (xml.Contains("<protNFe", StringComparison.Ordinal))
                return achado;

            // Keep the first file that has no protocol, but keep searching: a later month folder
            // may hold the authorized copy.
            rejeitada ??= achado;
        }
        return rejeitada;
    }

    /// <summary>
    /// O ProcEvento do cancelamento.
    /// </summary>
    /// <remarks>
    /// Só vale o arquivo com <c>procEventoNFe</c> e com o <c>chNFe</c> desta chave.
    /// </remarks>
    public XmlFiscalLocalizado? LocalizarCancelamento(string chave, DateTime? dtaVenda)
    {
        chave = (chave ?? "").Trim();
        if (!ChaveValida(chave))
            return null;

        foreach (var pasta in PastasDoMes(chave, dtaVenda, incluirMesSeguinte: true))
        {
            var caminho = Path.Combine(pasta, "Evento", "Cancelamento", CanceladorNfce.NomeProcEvento(chave));
            var xml = Ler(caminho);
            if (xml != null && xml.Contains("<procEventoNFe", StringComparison.Ordinal)
                            && xml.Contains("<chNFe>" + chave + "</chNFe>", StringComparison.Ordinal))
                return new XmlFiscalLocalizado(caminho, xml, chave, DoLegado: true);
        }
        return null;
    }

    /// <summary>O XML de uma nota emitida em contingência.</summary>
    /// <remarks>
    /// Procura primeiro na fila Docs (<c>&lt;número&gt;.xml</c>) e depois nos
    /// <c>*-nfe.xml</c> da pasta de contingência, conferindo a chave do nome do arquivo
    /// antes de abri-lo.
    /// </remarks>
    public XmlFiscalLocalizado? LocalizarContingencia(long numNfce, long serie, string cnpj)
    {
        var cnpjDigitos = ChaveAcesso.SoNumeros(cnpj ?? "");
        if (numNfce <= 0 || cnpjDigitos.Length != 14)
            return null;

        var daFila = Conferir(
            Path.Combine(PastaDocs, numNfce.ToString(Inv) + ".xml"),
            numNfce, serie, cnpjDigitos);
        if (daFila != null)
            return daFila;

        if (!Directory.Exists(PastaContingencia))
            return null;

        IEnumerable<string> candidatos;
        try
        {
            // EnumerateFiles is lazy, so IO errors can also surface while iterating. The second
            // try block covers that.
            candidatos = Directory.EnumerateFiles(PastaContingencia, "*-nfe.xml",
                SearchOption.AllDirectories);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        try
        {
            foreach (var caminho in candidatos)
            {
                var nome = Path.GetFileName(caminho);
                // Strips the 8-character "-nfe.xml" suffix, so the name is checked against the key
                // before the file is opened. A name that is too short yields an empty key, which
                // fails ChaveDaNota.
                var chave = nome.Length > 8 ? nome[..^8] : "";
                if (!ChaveDaNota(chave, numNfce, serie, cnpjDigitos))
                    continue;

                var confere = Conferir(caminho, numNfce, serie, cnpjDigitos);
                if (confere != null)
                    return confere;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    /// <summary>
    /// Lê o arquivo e confere a chave do atributo <c>Id</c> do <c>infNFe</c> com a nota
    /// procurada.
    /// </summary>
    private static XmlFiscalLocalizado? Conferir(string caminho, long numNfce, long serie,
        string cnpjDigitos)
    {
        var xml = Ler(caminho);
        if (xml == null)
            return null;

        // The key is read again from the infNFe Id, so a renamed file cannot pass on its file name
        // alone.
        var chaveDoProlog = System.Text.RegularExpressions.Regex.Match(xml,
            "<infNFe[^>]*\\bId=\"NFe(\\d{44})\"");
        if (!chaveDoProlog.Success)
            return null;
        var chave = chaveDoProlog.Groups[1].Value;

        if (!ChaveDaNota(chave, numNfce, serie, cnpjDigitos))
            return null;

        return new XmlFiscalLocalizado(caminho, xml, chave, DoLegado: true);
    }

    /// <summary>
    /// A chave pertence ao CNPJ, ao modelo 65, à série e ao número informados, com
    /// emissão em contingência offline?
    /// </summary>
    internal static bool ChaveDaNota(string chave, long numNfce, long serie,
        string cnpjDigitos) =>
        ChaveValida(chave)
        && chave.Substring(6, 14) == cnpjDigitos
        && chave.Substring(20, 2) == "65"
        && long.Parse(chave.Substring(22, 3), Inv) == serie
        && ChaveAcesso.ExtrairNumero(chave) == numNfce
        && ChaveAcesso.ExtrairTipoEmissao(chave) == CanalEmissao.Offline;

    /// <returns>As pastas de mês da árvore do CNPJ da chave.</returns>
    private IEnumerable<string> PastasDoMes(string chave, DateTime? dtaVenda, bool incluirMesSeguinte)
    {
        var cnpj = chave.Substring(6, 14);
        var meses = new List<(int Ano, int Mes)>();

        // Digits 2–3 are the two-digit year and digits 4–5 the month. For example, "2407" gives
        // (2024, 7). A month outside 1–12 adds nothing.
        if (int.TryParse(chave.AsSpan(2, 2), System.Globalization.NumberStyles.None, Inv, out var ano)
            && int.TryParse(chave.AsSpan(4, 2), System.Globalization.NumberStyles.None, Inv, out var mes)
            && mes is >= 1 and <= 12)
            meses.Add((2000 + ano, mes));

        // The sale date is used only after 2000. It may repeat the key's month; Distinct removes
        // the duplicate.
        if (dtaVenda is { Year: > 2000 } venda)
            meses.Add((venda.Year, venda.Month));

        if (incluirMesSeguinte)
        {
            // ToArray takes a snapshot first, because adding to a list while enumerating it
            // throws. December rolls over: (2024, 12) becomes (2025, 1).
            meses.AddRange(meses.Select(m => m.Mes == 12 ? (m.Ano + 1, 1) : (m.Ano, m.Mes + 1))
                                .ToArray());
        }

        // The order is kept: the key's month, then the sale's month, then the following months.
        foreach (var (anoDoMes, mesDoMes) in meses.Distinct())
            yield return Path.Combine(PastaXml, cnpj, "NFCe",
                anoDoMes.ToString("0000", Inv), mesDoMes.ToString("00", Inv));
    }

    private static bool ChaveValida(string chave) =>
        chave.Length == 44 && chave.All(char.IsAsciiDigit);

    private static string? Ler(string caminho)
    {
        try
        {
            // A missing or unreadable file returns null, so the caller just moves on to the next
            // candidate.
            return File.Exists(caminho) ? File.ReadAllText(caminho) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
