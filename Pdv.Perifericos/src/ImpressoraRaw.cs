/*
 * Sends a byte buffer unchanged to a named printer and returns a readable failure message, or null
 * when the spooler or lp accepted it. Enviar checks the name, then picks a path by operating
 * system. On Windows, winspool takes the buffer as one RAW document with a single page. On Linux,
 * the bytes are written to a temporary file that lp prints. Any exception except
 * OutOfMemoryException is turned into a message, so callers such as Gaveta.Abrir only need to
 * check the returned string.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pdv.Perifericos;

/// <summary>
/// Impressora no nível mais baixo que a plataforma dá: bytes em RAW. Sem driver de
/// texto, sem PostScript, sem filtro — o que está no buffer sai literal na fita, e os
/// códigos que a impressora entende nunca viram lixo. Windows: winspool. Linux: CUPS.
/// Ambos aceitam "RAW" como formato de documento.
/// </summary>
public static class ImpressoraRaw
{
    /// <summary>Envia para a impressora. Retorna a falha ou null se o spooler aceitou.</summary>
    public static string? Enviar(string? impressora, byte[] dados, string documento)
    {
        // Checked before the operating-system branch, so a missing configuration gives the same
        // message on every platform and nothing is sent.
        if (string.IsNullOrWhiteSpace(impressora))
        {
            return "Nenhuma impressora configurada. Configure em Configurações (clique no caixa).";
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                return EnviarNoWindows(impressora, dados, documento);
            }

            if (OperatingSystem.IsLinux())
            {
                return EnviarNoLinux(impressora, dados);
            }

            // Reached on any system that is neither Windows nor Linux; no bytes leave the program.
            return "Sistema sem suporte a impressão direta.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return $"Falha ao enviar à impressora: {ex.Message}";
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? EnviarNoWindows(string impressora, byte[] dados, string documento)
    {
        // On failure the handle was never opened, so the function returns here, outside the
        // finally that calls ClosePrinter.
        if (!OpenPrinter(impressora, out var handle, IntPtr.Zero))
        {
            return $"Impressora '{impressora}' não encontrada.";
        }

        try
        {
            var doc = new DOC_INFO_1 { pDocName = documento, pDatatype = "RAW" };
            // Level 1 matches the DOC_INFO_1 struct, and the "RAW" datatype makes the spooler pass
            // the bytes through without driver rendering. A return of zero means no document was
            // opened, so EndDocPrinter is not called on this path.
            if (StartDocPrinter(handle, 1, ref doc) == 0)
            {
                return "O spooler recusou o envio.";
            }

            var gravou = false;
            try
            {
                // The return values of StartPagePrinter and EndPagePrinter are not checked;
                // null here requires WritePrinter to have accepted every byte.
                StartPagePrinter(handle);
                // WritePrinter takes a pointer, so the array is copied to unmanaged memory, which
                // the finally frees even if the write throws.
                var buffer = Marshal.AllocHGlobal(dados.Length);
                try
                {
                    Marshal.Copy(dados, 0, buffer, dados.Length);
                    // Success needs both a true return and a full count: if a 5-byte drawer
                    // command reports 3 bytes written, gravou stays false and the message below is
                    // returned. No second write is attempted.
                    gravou = WritePrinter(handle, buffer, dados.Length, out var escritos) && escritos == dados.Length;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }

                EndPagePrinter(handle);
            }
            finally
            {
                // In a finally so the spooler job is closed even when the copy or write throws;
                // the exception then reaches the catch in Enviar.
                EndDocPrinter(handle);
            }

            return gravou ? null : "A impressora não recebeu todos os dados.";
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// With raw false the "-o raw" option is left out, so CUPS may run its own filters on the data.
    /// </summary>
    [SupportedOSPlatform("linux")]
    internal static string? EnviarNoLinux(string impressora, byte[] dados, bool raw = true)
    {
        // lp lê de arquivo: basta gravar o arquivo e chamar com -o raw.
        var caminho = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(caminho, dados);
            var inicio = new ProcessStartInfo
            {
                FileName = "lp",
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each item as a separate argument, so a printer name with spaces
            // reaches lp whole.
            inicio.ArgumentList.Add("-d");
            inicio.ArgumentList.Add(impressora);
            if (raw)
            {
                inicio.ArgumentList.Add("-o");
                inicio.ArgumentList.Add("raw");
            }
            inicio.ArgumentList.Add(caminho);
            var processo = Process.Start(inicio);
            if (processo == null)
            {
                return "Não foi possível chamar o CUPS (lp).";
            }
            // Waits at most 3000 ms. A timeout returns a message without stopping lp. Exit code 0
            // means the job was queued; any other code is reported together with lp's error
            // output.
            if (!processo.WaitForExit(3000))
            {
                return "O CUPS não respondeu.";
            }
            return processo.ExitCode == 0 ? null : $"lp devolveu {processo.ExitCode}: {processo.StandardError.ReadToEnd()}";
        }
        finally
        {
            // Only IOException from the delete is ignored, so a leftover temporary file does not
            // replace the print result.
            try
            {
                File.Delete(caminho);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Field order and Unicode string marshalling follow the native DOC_INFO_1 layout. pOutputFile
    /// stays null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, ref DOC_INFO_1 docInfo);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern int EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern int StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern int EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);
}
