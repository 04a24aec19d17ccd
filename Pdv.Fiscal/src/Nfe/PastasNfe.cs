using System.Globalization;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Estrutura de disco onde o XML de NF-e fica registrado.
/// </summary>
public sealed class PastasNfe
{
    /// <summary>
    /// Invariant culture keeps file names free of locale digits or separators, so the same serie
    /// and number always map to the same file.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Pasta de trabalho do PDV, na area do usuario.</summary>
    public static PastasNfe Padrao
    {
        get
        {
            // The folder sits under the per-user local application data, so each Windows user of
            // the terminal gets a separate tree.
            var pdv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbemexPdv");
            return new PastasNfe(Path.Combine(pdv, "fiscal", "nfe"));
        }
    }

    /// <summary>
    /// The root is kept as given; no folder is created here, so callers must create directories
    /// before writing.
    /// </summary>
    public PastasNfe(string raiz)
    {
        Raiz = raiz;
    }

    /// <summary>Raiz da arvore de XMLs de NF-e.</summary>
    public string Raiz { get; }

    /// <summary>XML ainda nao autorizado.</summary>
    public string Enviadas => Path.Combine(Raiz, "enviadas");

    /// <summary>NF-e autorizada.</summary>
    public string Autorizadas => Path.Combine(Raiz, "autorizadas");

    /// <summary>NF-e denegada.</summary>
    public string Denegadas => Path.Combine(Raiz, "denegadas");

    /// <summary>NF-e rejeitada pela SEFAZ.</summary>
    public string Rejeitadas => Path.Combine(Raiz, "rejeitadas");

    /// <summary>JSONs de registros ainda pendentes.</summary>
    public string RegistroPendente => Path.Combine(Raiz, "registro-pendente");

    /// <summary>JSONs das inutilizacoes ainda pendentes.</summary>
    public string AInutilizar => Path.Combine(Raiz, "a-inutilizar");

    /// <summary>
    /// Caminho da NF-e autorizada, nomeado pela chave de 44 digitos com o sufixo '-nfe'.
    /// </summary>
    public string CaminhoAutorizada(string chave) => Path.Combine(Autorizadas, chave + "-nfe.xml");

    /// <summary>XML da NF-e ainda nao autorizada.</summary>
    public string CaminhoEnviada(string chave) => Path.Combine(Enviadas, chave + "-nfe.xml");

    /// <summary>XML da NF-e denegada.</summary>
    public string CaminhoDenegada(string chave) => Path.Combine(Denegadas, chave + "-nfe.xml");

    /// <summary>JSON do registro pendente.</summary>
    public string CaminhoRegistroPendente(string chave) => Path.Combine(RegistroPendente, chave + ".json");

    /// <summary>
    /// JSON da inutilizacao pendente. Sem chave de 44 digitos para nome, serie e numero da NF
    /// inutilizada vao por extenso.
    /// </summary>
    public string CaminhoAInutilizar(int serie, long numNF) =>
        Path.Combine(AInutilizar, NomeAInutilizar(serie, numNF));

    /// <summary>Nome do arquivo de inutilizacao pendente: serie e numero da NF.</summary>
    public static string NomeAInutilizar(int serie, long numNF) =>
        $"{serie.ToString("000", Inv)}-{numNF.ToString("000000000", Inv)}.json";
}
