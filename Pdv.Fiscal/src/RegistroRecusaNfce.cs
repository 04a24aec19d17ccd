namespace Pdv.Fiscal;

/// <summary>
/// Registro das notas não autorizadas e das situações indeterminadas: uma linha por
/// caso em <see cref="NomeLog"/> e, quando houver, o XML da nota ao lado.
/// </summary>
public static class RegistroRecusaNfce
{
    public const string NomeLog = "rejeicoes.log";

    /// <summary>
    /// Pasta padrão do registro, em %LOCALAPPDATA%.
    /// </summary>
    public static string PastaRejeitadas => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxbemexPdv", "fiscal", "rejeitadas");

    /// <summary>
    /// Registra a nota não autorizada (e fora de contingência) com o <c>cStat</c>, o
    /// número, a série, a chave e o XML.
    /// </summary>
    public static void Registrar(ResultadoEmissao resultado, int numCaixa,
        string? pasta = null)
    {
        // Authorized notes and notes sent to contingency are not logged here.
        if (resultado.Autorizada || resultado.Contingencia)
            return;

        // Erro takes precedence. The cStat prefix appears only when it is nonzero.
        var motivo = !string.IsNullOrEmpty(resultado.Erro) ? resultado.Erro : (resultado.CStat != 0
            ? $"{resultado.CStat} - {resultado.Motivo}"
            : resultado.Motivo);
        Escrever(pasta ?? PastaRejeitadas, numCaixa, resultado.Chave,
            resultado.NNf, resultado.Serie,
            "NAO AUTORIZADA: " + motivo, resultado.Xml);
    }

    /// <summary>
    /// Registra uma situação fiscal indeterminada, com a chave, o número e a série
    /// que ela traz.
    /// </summary>
    public static void Registrar(SituacaoFiscalIndeterminadaException situacao,
        int numCaixa, string? pasta = null)
    {
        // An indeterminate situation has no XML, so only the log line is written.
        Escrever(pasta ?? PastaRejeitadas, numCaixa, situacao.Chave,
            situacao.Numero, situacao.Serie,
            "INDETERMINADA: " + situacao.Message, "");
    }

    /// <summary>Grava o XML, se houver, e acrescenta uma linha ao log.</summary>
    internal static void Escrever(string pasta, int numCaixa, string chave,
        long nNf, int serie, string texto, string xml)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            var arquivoXml = "";
            // The XML file is named after the key, so it is saved only when the key has 44
            // characters.
            if (xml.Length > 0 && chave.Length == 44)
            {
                try
                {
                    EmissorNfce.SalvarXmlDuravel(pasta, chave, xml);
                    // The path goes into the log only after the save succeeded.
                    arquivoXml = Path.Combine(pasta, chave + "-nfe.xml");
                }
                catch (PersistenciaXmlFiscalException)
                {
                    // A linha do log é gravada mesmo sem o XML.
                }
            }
            var partes = new List<string> { $"caixa {numCaixa}" };
            if (nNf > 0)
                partes.Add($"série {serie} nNF {nNf}");
            if (chave.Length > 0)
                partes.Add("chave " + chave);
            // Flattening keeps each case on a single log line.
            partes.Add(UmaLinha(texto));
            if (arquivoXml.Length > 0)
                partes.Add("XML: " + arquivoXml);

            // Local time. The file is appended to and never rotated here.
            File.AppendAllText(Path.Combine(pasta, NomeLog),
                $"{DateTime.Now:dd/MM/yyyy HH:mm:ss}  {string.Join("  |  ", partes)}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Se a pasta não pôde nem ser aberta, não derrubar o PDV inteiro por causa do registro.
        }
    }

    /// <summary>
    /// Junta as linhas do texto em uma só, sem as linhas vazias e sem os espaços das
    /// pontas de cada uma.
    /// </summary>
    private static string UmaLinha(string texto) =>
        string.Join(" ", texto.Split(new[] { '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
}
