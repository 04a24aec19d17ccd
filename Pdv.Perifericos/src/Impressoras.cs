/*
 * Finds printer names and serial port names for the settings screen, returning an empty list
 * instead of throwing, except on OutOfMemoryException. On Windows, printer names are the value
 * names of the current user's Devices registry key. On Linux, they are the first word of each line
 * printed by "lpstat -a". Printer names are sorted case-insensitively under the current culture.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Pdv.Perifericos;

/// <summary>Descoberta das impressoras e portas COM instaladas no computador.</summary>
public static class Impressoras
{
    public static IReadOnlyList<string> Listar()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return ListarNoWindows();
            }

            if (OperatingSystem.IsLinux())
            {
                return ListarNoLinux();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        // Also reached on other systems and after a swallowed exception.
        return [];
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> ListarNoWindows()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Devices");
        if (chave is null)
        {
            return [];
        }

        // Each value name under the key is taken as one printer; blank names are dropped.
        return chave.GetValueNames()
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    [SupportedOSPlatform("linux")]
    private static IReadOnlyList<string> ListarNoLinux()
    {
        var processo = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "lpstat",
                Arguments = "-a",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        if (!processo.Start())
        {
            return [];
        }

        // Stdout is read to the end before waiting, and a process still running after 2000 ms
        // yields an empty list even if output was read.
        var saida = processo.StandardOutput.ReadToEnd();
        if (!processo.WaitForExit(2000))
        {
            return [];
        }

        // A line such as "Caixa accepting requests" gives "Caixa"; names that differ only in case
        // are kept once.
        return saida.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Portas seriais disponíveis para a aba de Configurações.
    /// Windows: contagem fixa COMn (COM1..COM16), sem exigir nada aberto.
    /// Linux: /dev/ttyS* (UART) e /dev/ttyUSB* (conversores USB-serial).
    /// </summary>
    public static IReadOnlyList<string> ListarPortasSeriais()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The same fixed names are returned whether or not those ports exist.
                return Enumerable.Range(1, 16).Select(i => $"COM{i}").ToList();
            }

            if (OperatingSystem.IsLinux() && Directory.Exists("/dev"))
            {
                // Substring match on the full path, so "/dev/ttyS1" and "/dev/ttyUSB0" both pass.
                // The ordinal sort puts "/dev/ttyS10" before "/dev/ttyS2".
                return Directory.GetFiles("/dev")
                    .Where(f => f.Contains("ttyS", StringComparison.Ordinal) || f.Contains("ttyUSB", StringComparison.Ordinal))
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .ToList();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        return [];
    }
}
