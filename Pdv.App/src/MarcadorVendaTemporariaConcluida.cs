/*
 * Creates, checks and deletes one marker file per terminal, with the company, store and register
 * codes in its name, in a folder under local application data unless another is given. Registrar
 * writes the current UTC time to a temporary file, forces it to disk and then renames it over the
 * final name. A reader using Existe therefore sees either no marker or a complete one. Existe and
 * Remover look only at whether the file is there, never at what it holds.
 */
using System.Text;

namespace Pdv.App;

/// <summary>
/// Marcador por terminal (empresa, loja, caixa) de que a última venda temporária
/// foi concluída; gravado no disco de forma atômica.
/// </summary>
public sealed class MarcadorVendaTemporariaConcluida
{
    private readonly string _pasta;

    public MarcadorVendaTemporariaConcluida(string? pasta = null)
    {
        _pasta = pasta
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ixbemex", "PDV", "estado");
    }

    public void Registrar(int codEmpresa, int codLoja, int numCaixa)
    {
        Directory.CreateDirectory(_pasta);
        string caminho = Caminho(codEmpresa, codLoja, numCaixa);
        string? temporario = caminho + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew with a GUID-based name throws instead of overwriting if the name already
            // exists. WriteThrough plus the explicit flush keeps the data on disk before the
            // rename.
            using (var fs = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, bufferSize: 4096, FileOptions.WriteThrough))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                bufferSize: 1024, leaveOpen: true))
            {
                sw.Write(DateTimeOffset.UtcNow.ToString("O"));
                sw.Flush();
                fs.Flush(flushToDisk: true);
            }
            File.Move(temporario, caminho, overwrite: true);
            // Clearing the path after the move stops the catch block from deleting the file that
            // now sits under the final name.
            temporario = null;
        }
        catch
        {
            if (temporario != null)
            {
                try { File.Delete(temporario); } catch (Exception e) when (e is not OutOfMemoryException) { /* best-effort */ }
            }
            // Cleanup errors are swallowed so that the original failure is the one rethrown.
            throw;
        }
    }

    public bool Existe(int codEmpresa, int codLoja, int numCaixa)
        => File.Exists(Caminho(codEmpresa, codLoja, numCaixa));

    public void Remover(int codEmpresa, int codLoja, int numCaixa)
    {
        string caminho = Caminho(codEmpresa, codLoja, numCaixa);
        if (File.Exists(caminho))
            File.Delete(caminho);
    }

    /// <summary>
    /// For example, codes 1, 2 and 3 give "venda-temp-concluida-1-2-3.marcador".
    /// </summary>
    private string Caminho(int codEmpresa, int codLoja, int numCaixa)
        => Path.Combine(_pasta, $"venda-temp-concluida-{codEmpresa}-{codLoja}-{numCaixa}.marcador");
}
