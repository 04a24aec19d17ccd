using System.Globalization;
using System.Linq;
using Pdv.Tef.PayGo;

namespace Pdv.Tef.SiTef;

/// <summary>
/// Conferência do caminho absoluto da CliSiTef antes de o PDV carregar a DLL com ele.
/// Esta validação nega a carga cedo e com motivo legível.
/// </summary>
public static class CaminhoCliSiTef
{
    /// <summary>O nome da DLL 64-bit da CliSiTef.</summary>
    public const string NomeArquivo = "CliSiTef64I.dll";

    /// <summary>O arquivo de configuração da CliSiTef.</summary>
    public const string NomeIni = "CliSiTef.ini";

    public const string NomeOverlay = "CliSiTef.homologacao.ini";

    public const string NomeGatilho = "clisitef-canal.txt";

    public const string NomeManifesto = "clisitef-pacote.txt";

    public const string NomeDiario = "clisitef-troca.txt";

    public const string PastaCliSiTefPadrao = @"C:\CliSiTef";

    public const string ChameOSuporte = "Chame o suporte para reinstalar a CliSiTef.";

    public const string AbraPeloAtalho = "Feche o PDV e abra de novo pelo atalho, com internet, para baixá-la; se continuar, chame o suporte.";

    /// <summary>As DLLs que têm de estar ao lado da CliSiTef.</summary>
    public static readonly IReadOnlyList<string> Dependencias = ["libcurl64.dll", "libemv64.dll", "QREncode64.dll"];

    /// <summary>A menor versão da CliSiTef aceita para vender.</summary>
    public static readonly Version VersaoMinima = new(7, 0, 117, 112);

    /// <summary>Caminho padrão da DLL, na pasta de trabalho padrão.</summary>
    public static string Padrao()
        => Path.Combine(DiretorioTrabalhoPadrao(), NomeArquivo);

    /// <summary>
    /// O motivo para não carregar a CliSiTef deste caminho, ou <c>null</c> se pode carregar.
    /// </summary>
    public static string? Conferir(string caminho)
    {
        // Sem a pasta, o Windows procuraria o nome solto no diretório de trabalho e no PATH.
        if (string.IsNullOrWhiteSpace(caminho) || !Path.IsPathFullyQualified(caminho))
            return $"O caminho da CliSiTef precisa ser absoluto ({caminho}): pelo nome solto o Windows pode carregar outra DLL.";

        var pasta = Path.GetDirectoryName(caminho)!;
        // A leftover swap journal blocks loading before any other check, even when the DLL itself
        // is present.
        if (File.Exists(Path.Combine(pasta, NomeDiario))) return $"A atualização da CliSiTef ficou pela metade em {pasta}. Feche o PDV e abra de novo pelo atalho para concluí-la; se continuar, chame o suporte.";

        // Com os sinais de uma troca ainda não concluída, o aviso pede para abrir de novo pelo atalho.
        var trocaPrometida = File.Exists(Path.Combine(pasta, NomeGatilho))
                             && !File.Exists(Path.Combine(pasta, NomeOverlay))
                             && (File.Exists(Path.Combine(pasta, NomeManifesto))
                                 || !Dependencias.Prepend(NomeArquivo).Any(d => File.Exists(Path.Combine(pasta, d))));

        // When the install signals an unfinished swap, the message sends the operator back to the
        // shortcut instead of to support.
        if (!File.Exists(caminho)) return $"A CliSiTef x64 ({NomeArquivo}) não foi encontrada em {caminho}. " +
                                          (trocaPrometida ? AbraPeloAtalho : "Ela só existe nas lojas que usam SiTef: chame o suporte.");

        // Checks the PE machine field so a wrong-architecture file yields a readable reason
        // instead of a load failure inside P/Invoke.
        var p = MotivoDaMaquina(caminho, NomeArquivo); // confere a arquitetura do arquivo antes de mandar o P/Invoke carregar
        if (p is not null) return p;

        // Each companion DLL must exist and be x64 too; the first failure found is the one
        // reported.
        foreach (var dll in Dependencias)
        {
            var arq = Path.Combine(pasta, dll);
            if (!File.Exists(arq)) return $"Falta a {dll} ao lado da CliSiTef, em {pasta}. " +
                                          (trocaPrometida ? AbraPeloAtalho : ChameOSuporte);
            p = MotivoDaMaquina(arq, dll);
            if (p is not null) return p;
        }
        return null;
    }

    /// <summary>
    /// Returns null only for machine 0x8664 (x64); 0x014c gets its own 32-bit message, any other
    /// value is shown in hex.
    /// </summary>
    private static string? MotivoDaMaquina(string arquivo, string nome)
    {
        var maquina = CaminhoPgWebLib.LerMaquina(arquivo);
        if (maquina is null) return $"O arquivo {arquivo} não é uma {nome} válida. Chame o suporte para reinstalar a CliSiTef.";
        if (maquina == 0x014c) return $"A {nome} em {arquivo} é de 32 bits (x86); o PDV precisa da versão x64. Chame o suporte para reinstalar a CliSiTef.";
        if (maquina != 0x8664) return $"A {nome} em {arquivo} não é x64 (máquina 0x{maquina.Value.ToString("X4", CultureInfo.InvariantCulture)}). Chame o suporte para reinstalar a CliSiTef.";
        return null;
    }

    /// <summary>
    /// A versão do texto que acompanha a DLL, comparável campo a campo. <c>null</c> em texto
    /// vazio, ausente ou em formato que não é o de versão.
    /// </summary>
    public static Version? LerVersao(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var trecho = texto.Trim();
        var espaco = trecho.IndexOf(' ');
        if (espaco > 0) trecho = trecho[..espaco];

        var pedacos = trecho.Split('.');
        // At least two dotted fields are required; a single number is not taken as a version.
        if (pedacos.Length < 2) return null;

        var campos = new int[4];
        for (var i = 0; i < 4 && i < pedacos.Length; i++)
        {
            // Only leading digits of each field count, so "243S" reads as 243; a field with no
            // leading digit makes the whole text invalid.
            var digitos = new string(pedacos[i].TakeWhile(char.IsAsciiDigit).ToArray());
            if (digitos.Length == 0 || !int.TryParse(digitos, NumberStyles.None, CultureInfo.InvariantCulture, out campos[i])) return null;
        }
        return new Version(campos[0], campos[1], campos[2], campos[3]);
    }

    /// <summary>
    /// Suficiente para ser usada numa venda. Texto que não decodifica como versão passa como
    /// suficiente.
    /// </summary>
    public static bool VersaoSuficiente(string? versaoDoArquivo)
    {
        var versao = LerVersao(versaoDoArquivo);
        return versao is null || versao >= VersaoMinima;
    }

    /// <summary>
    /// O motivo para não usar esta cópia por ser a de homologação, ou <c>null</c> se der para usar.
    /// </summary>
    public static string? MotivoSimulada(string? descricao, string? versao)
    {
        // Either a description containing "Simulad" in any case or a version whose last non-blank
        // character is S marks the test build.
        var identificada = (descricao ?? "").Contains("Simulad", StringComparison.OrdinalIgnoreCase)
            || (versao ?? "").TrimEnd() is [.., var ultima] && char.ToUpperInvariant(ultima) == 'S'; // "…243S"

        return identificada
            ? $"A CliSiTef instalada é a de homologação ({(descricao ?? "").Trim()}, versão {(versao ?? "").Trim()}) e não pode ser usada para vender. Chame o suporte para reinstalar a CliSiTef."
            : null;
    }

    /// <summary>A pasta onde a CliSiTef trabalha, dentro da raiz da instalação.</summary>
    public static string DiretorioTrabalho(string raiz) => Path.Combine(raiz, "TEF", "SiTef");

    /// <summary>
    /// The default working folder is TEF\SiTef under the install root derived from the app's base
    /// directory.
    /// </summary>
    public static string DiretorioTrabalhoPadrao() => DiretorioTrabalho(CaminhoPgWebLib.RaizDaInstalacao(AppContext.BaseDirectory));

    /// <summary>
    /// Cria a pasta se falta e garante gravação nela, criando e apagando um arquivo vazio ali mesmo.
    /// Devolve o motivo legível para uma falha, ou <c>null</c>.
    /// </summary>
    public static string? PrepararPastaCliSiTef(string pasta)
    {
        try
        {
            // Creating the folder first lets the write probe also cover a folder that did not
            // exist yet.
            Directory.CreateDirectory(pasta);
            // A random name keeps the probe from colliding with an existing file or with another
            // PDV instance.
            var teste = Path.Combine(pasta, $".pdv-gravacao-{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(teste, []);
            File.Delete(teste);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // Only I/O, permission, unsupported-path and bad-argument errors become a message;
            // other exceptions still propagate.
            return $"O usuário do PDV não tem permissão de gravação em {pasta}, a pasta de trabalho da CliSiTef. Peça ao suporte para liberar a pasta (Modificar para o grupo Usuários) ou para rodar o instalador do PDV como administrador. Detalhe: {e.Message}";
        }
    }

}
