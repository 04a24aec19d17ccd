using Pdv.Sync.Carga;

namespace Pdv.App;

/// <summary>
/// Registro em arquivo dos avisos e das falhas da carga do terminal. O registro é
/// secundário: falhas de E/S ou de permissão são ignoradas e nunca interrompem a carga.
/// </summary>
public static class LogCarga
{
    public static string Caminho
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbemex", "PDV", "logs", "carga.log");
        }
    }

    public static void Gravar(IReadOnlyList<string> avisos, string origem = "")
    {
        // Null or empty lists write nothing, so no empty timestamped lines appear.
        if (avisos == null || avisos.Count == 0) return;
        // An empty origin writes the warning bare, with no "[]" prefix.
        Escrever(avisos.Select(a => origem.Length == 0 ? a : $"[{origem}] {a}"));
    }

    public static void Gravar(string origem, ResultadoCarga resultado)
    {
        Gravar(resultado.Avisos, origem);
        // Warnings are written before the failure line, so the log reads in the order things
        // happened.
        if (!resultado.Ok) Gravar(["FALHA: " + resultado.Mensagem], origem);
    }

    public static void Gravar(string origem, Exception erro)
        => Gravar(["FALHA: " + erro.GetType().Name + " — " + erro.Message], origem);

    private static void Escrever(IEnumerable<string> linhas)
    {
        try
        {
            var caminho = Caminho;
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            // Local time is used, not UTC; every line of one call gets its own timestamp as it is
            // enumerated.
            File.AppendAllLines(caminho, linhas.Select(l => $"{DateTime.Now:dd/MM/yyyy HH:mm:ss}  {l}"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
