/*
 * Maps a company code to a per-company marker file in either the machine-wide or the per-user
 * application data folder, falling back to the temp folder when that path is blank. Ler returns
 * the file's first two lines as a FonteMarcadores. Gravar creates the folder, clears Hidden and
 * System on Windows, writes both lines and hides the file again. IO and access errors become an
 * empty read or false, never an exception.
 */
namespace Pdv.Nucleo.Licenca;

/// <summary>
/// O arquivo de marcadores desta empresa. Leitura e gravação falham em
/// silêncio: na leitura, arquivo ausente ou inacessível volta "não existe";
/// na gravação, volta false.
/// </summary>
public sealed class ArquivoMarcadores
{
    private readonly string _caminho;

    /// <summary>
    /// Private so that instances come only from EscopoMaquina or EscopoUsuario, which build the
    /// path.
    /// </summary>
    private ArquivoMarcadores(string caminho) => _caminho = caminho;

    public static ArquivoMarcadores EscopoMaquina(int codEmpresa)
        => Criar(Environment.SpecialFolder.CommonApplicationData, codEmpresa);

    public static ArquivoMarcadores EscopoUsuario(int codEmpresa)
        => Criar(Environment.SpecialFolder.ApplicationData, codEmpresa);

    private static ArquivoMarcadores Criar(Environment.SpecialFolder pasta, int codEmpresa)
    {
        var raiz = Environment.GetFolderPath(pasta);

        if (string.IsNullOrWhiteSpace(raiz))
            raiz = Path.GetTempPath();

        // For example, company 12 gives <root>/Ixbemex/PDV/lic12.dat.
        var caminho = Path.Combine(Path.Combine(raiz, "Ixbemex", "PDV"), $"lic{codEmpresa}.dat");
        return new ArquivoMarcadores(caminho);
    }

    public string Caminho => _caminho;

    public FonteMarcadores Ler()
    {
        try
        {
            if (!File.Exists(_caminho))
                return new FonteMarcadores(null, null);

            // With one line, the second field comes back null. Lines past the second are ignored.
            var linhas = File.ReadAllLines(_caminho);

            return new FonteMarcadores(
                linhas.Length > 0 ? linhas[0] : null,
                linhas.Length > 1 ? linhas[1] : null);
        }
        catch (IOException)
        {
            return new FonteMarcadores(null, null);
        }
        catch (UnauthorizedAccessException)
        {
            return new FonteMarcadores(null, null);
        }
    }

    public bool Gravar(string? ultimaValidacaoCifrada, string? marcaDaguaCifrada)
    {
        try
        {
            var dir = Path.GetDirectoryName(_caminho);

            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // This must run before the write. Otherwise a hidden file on Windows makes the write
            // throw UnauthorizedAccessException, and Gravar returns false.
            LiberarParaRegravar();
            // A null argument is written as an empty line, which the reader treats as absent.
            File.WriteAllLines(_caminho, [ultimaValidacaoCifrada!, marcaDaguaCifrada!]);
            // Only Hidden is set again, not System. A failure here still leaves Gravar returning
            // true.
            OcultarNoWindows();
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tira hidden+system antes de regravar: hidden no windows faz CreateFile
    /// com GENERIC_WRITE falhar com ACCESS_DENIED.
    /// </summary>
    private void LiberarParaRegravar()
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            if (!File.Exists(_caminho))
                return;

            var atributos = File.GetAttributes(_caminho);
            var ruim = FileAttributes.Hidden | FileAttributes.System;

            if ((atributos & ruim) != 0)
                File.SetAttributes(_caminho, atributos & ~ruim);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void OcultarNoWindows()
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var atributos = File.GetAttributes(_caminho);
            File.SetAttributes(_caminho, atributos | FileAttributes.Hidden);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
