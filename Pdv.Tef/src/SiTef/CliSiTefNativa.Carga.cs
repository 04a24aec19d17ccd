/*
 * Loads the CliSiTef native library once per process and resolves its exports into a shared table,
 * which the calls in the other partial files reach through Dll. Conferir runs the checks in order:
 * platform, architecture, path, minimum version and then, unless simulated builds are accepted,
 * the descriptions of the DLL and each dependency. Carregar repeats those checks under Trava,
 * loads the dependencies, then the DLL, then resolves the exports. All of this state is static and
 * shared by every instance, so Carregar must succeed before any call that goes through Dll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Pdv.Tef.SiTef;

public sealed partial class CliSiTefNativa : ICliSiTef
{
    /// <summary>
    /// Serializes Carregar so that the handle, the loaded path, the dependency set and the exports
    /// are written by one thread at a time.
    /// </summary>
    private static readonly object Trava = new();

    /// <summary>Handle de <c>CliSiTef.dll</c> deste processo (carregado uma unica vez, nunca liberado).</summary>
    private static IntPtr _handle;

    /// <summary>
    /// Cache de todos os exports (imutavel apos criado). Volatile e lido fora de <see cref="Trava"/> porque
    /// <see cref="Dll"/> roda em toda chamada; a tabela e resolvida por <see cref="Carregar"/> sob a trava.
    /// </summary>
    private static volatile Exports _exports;

    /// <summary>Caminho da DLL que esta carregada no processo.</summary>
    private static string _caminhoCarregado = "";

    /// <summary>Dependencias ja carregadas por caminho completo neste processo.</summary>
    private static readonly HashSet<string> _dependenciasCarregadas = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="caminho">DLL a carregar; vazio usa o caminho padrao da CliSiTef.</param>
    public CliSiTefNativa(string caminho = null)
    {
        // A null, empty or whitespace argument falls back to the default location given by
        // CaminhoCliSiTef.Padrao.
        Caminho = string.IsNullOrWhiteSpace(caminho) ? CaminhoCliSiTef.Padrao() : caminho;
    }

    public string Caminho { get; }

    /// <summary>Motivo pelo qual a CliSiTef nao pode ser usada; <c>null</c> quando passa.</summary>
    public string Conferir(bool aceitaSimulada)
    {
        // Each check returns its message as soon as it fails, so the later checks run only in an
        // x64 Windows process with a path that passed CaminhoCliSiTef.Conferir.
        if (!OperatingSystem.IsWindows())
        {
            return "O TEF SiTef (CliSiTef) só funciona no Windows.";
        }

        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            return "O PDV não está rodando em 64 bits (x64): a CliSiTef distribuída é x64.";
        }

        var decisao = CaminhoCliSiTef.Conferir(Caminho);

        if (decisao != null)
        {
            return decisao;
        }

        // Version and description come from the file's version resource, and an unreadable file
        // yields nulls that VersaoSuficiente and MotivoSimulada then judge.
        var (versao, descricao) = LerVersao(Caminho);

        if (!CaminhoCliSiTef.VersaoSuficiente(versao))
        {
            return $"A CliSiTef em {Caminho} tem versão {versao}, inferior à mínima {CaminhoCliSiTef.VersaoMinima}. Chame o suporte para reinstalar a CliSiTef.";
        }

        // When simulated builds are accepted, the description checks on the DLL and on its
        // dependencies are skipped.
        if (aceitaSimulada)
        {
            return null;
        }

        decisao = CaminhoCliSiTef.MotivoSimulada(descricao, versao);

        if (decisao != null)
        {
            return decisao;
        }

        var pasta = Path.GetDirectoryName(Caminho);

        // Dependencies are read from the DLL's own folder, and any refusal is prefixed with the
        // dependency's file name.
        foreach (var nome in CaminhoCliSiTef.Dependencias)
        {
            var (vDependencia, descricaoDependencia) = LerVersao(Path.Combine(pasta, nome));
            decisao = CaminhoCliSiTef.MotivoSimulada(descricaoDependencia, vDependencia);

            if (decisao != null)
            {
                return $"{nome}: {decisao}";
            }
        }

        return null;
    }

    public void Carregar(bool aceitaSimulada)
    {
        lock (Trava)
        {
            // A process holds only one CliSiTef, so asking for a different path once a handle
            // exists throws; the comparison ignores case.
            if (_handle != IntPtr.Zero && !string.Equals(_caminhoCarregado, Caminho, StringComparison.OrdinalIgnoreCase))
            {
                throw new CliSiTefIndisponivelException("A CliSiTef já está carregada de " + _caminhoCarregado + ".");
            }

            // A resolved table means an earlier call succeeded, so the checks are not repeated.
            if (_exports != null)
            {
                return;
            }

            if (Conferir(aceitaSimulada) is { } decisao)
            {
                throw new CliSiTefIndisponivelException(decisao);
            }

            // The handle can already be set with no table if an earlier export resolution failed,
            // and then only the resolution is retried.
            if (_handle == IntPtr.Zero)
            {
                CarregarDependencias();
            }

            try
            {
                if (_handle == IntPtr.Zero)
                {
                    _handle = NativeLibrary.Load(Caminho);
                    _caminhoCarregado = Caminho;
                }

                // The table is assigned after the handle is set, so readers through Dll see either
                // null or a complete table.
                _exports = Exports.Resolver(_handle);
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            {
                throw new CliSiTefIndisponivelException("Não foi possível carregar a CliSiTef de " + Caminho + ": " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Carrega as dependencias pelo caminho completo, da pasta da CliSiTef, antes da propria CliSiTef.
    /// </summary>
    private void CarregarDependencias()
    {
        var pasta = Path.GetDirectoryName(Caminho);

        foreach (var nome in CaminhoCliSiTef.Dependencias)
        {
            // The set is keyed by file name ignoring case, and names loaded on an earlier failed
            // attempt are skipped on a retry.
            if (_dependenciasCarregadas.Contains(nome))
            {
                continue;
            }

            var caminho = Path.Combine(pasta, nome);

            try
            {
                NativeLibrary.Load(caminho);
                // A name is recorded only after a successful load, so a failed one is tried again
                // on the next call.
                _dependenciasCarregadas.Add(nome);
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
            {
                var dica = nome.Equals("libemv64.dll", StringComparison.OrdinalIgnoreCase)
                    ? " Ela precisa do Microsoft Visual C++ 2008 SP1 Redistributable x64 instalado."
                    : "";
                throw new CliSiTefIndisponivelException(
                    $"Não foi possível carregar a {nome} de {caminho}: {ex.Message}{dica} Chame o suporte para reinstalar a CliSiTef.",
                    ex);
            }
        }
    }

    private static (string Versao, string Descricao) LerVersao(string caminho)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(caminho);
            return (info.FileVersion, info.FileDescription);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (null, null); // Arquivo ilegivel: versao e descricao ficam vazias
        }
    }

    /// <summary>
    /// The getter reads the volatile field without the lock and throws until Carregar has stored a
    /// table.
    /// </summary>
    private static Exports Dll =>
        _exports ?? throw new CliSiTefIndisponivelException("A CliSiTef ainda não foi carregada neste processo.");

    /// <summary>
    /// Converts text to the zero-terminated ANSI bytes that every export receives.
    /// </summary>
    private static byte[] Z(string texto) => TextoTef.ParaAnsiZ(texto);
}
