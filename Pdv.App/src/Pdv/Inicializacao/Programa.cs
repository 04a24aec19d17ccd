/*
 * Derives the PDV installation's fixed paths from its root folder and links the process and its
 * windows to a shell identity on Windows. EntradaDaInstalacao builds the updater path, its quoted
 * command line, the optional icon and the icon resource string from the root. DoPdv reaches that
 * root only from a versoes/<version> folder. BarraDeTarefasWindows sets the process's explicit
 * AppUserModelID and, per window, opens the shell property store with COM. It writes four keys or
 * clears them, always closing in a finally. Every entry point returns false instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pdv.Inicializacao;

/// <summary>Identidade da frente de caixa como membro da instalação.</summary>
internal sealed class EntradaDaInstalacao
{
    public const string IdAplicativo = "Pdv.FrenteDeCaixa";
    public const string Nome = "PDV - Frente de Caixa";
    public const string NomeAtualizador = "Pdv.Atualizador.exe";
    public const string NomeIcone = "pdv-icone.ico";
    public const string VariavelDeInicializacao = "PDV_INICIADO_PELO_ATUALIZADOR";
    /// <summary>
    /// A prefix ending in '=', so the value is appended directly in the same argument.
    /// </summary>
    public const string ArgumentoAguardarProcesso = "--pdv-aguardar-processo=";

    /// <summary>
    /// The root is made absolute once, so every derived path is absolute even when a relative
    /// folder is passed.
    /// </summary>
    public EntradaDaInstalacao(string raiz) => Raiz = Path.GetFullPath(raiz);

    public string Raiz { get; }
    public string Atualizador => Path.Combine(Raiz, NomeAtualizador);
    /// <summary>
    /// Quoting keeps the command intact when the root contains spaces.
    /// </summary>
    public string Comando => "\"" + Atualizador + "\"";
    public string? Icone
    {
        get
        {
            // The file is checked on every read, so the result follows the disk; it is null while
            // the icon is absent.
            var arquivo = Path.Combine(Raiz, NomeIcone);
            return File.Exists(arquivo) ? arquivo : null;
        }
    }

    /// <summary>
    /// Without the icon file this becomes "&lt;root&gt;\Pdv.Atualizador.exe,0", the updater
    /// executable's first icon.
    /// </summary>
    public string RecursoIcone => (Icone ?? Atualizador) + ",0";

    /// <summary>Aceita somente a pasta versoes/&lt;versão&gt; de uma instalação PDV.</summary>
    public static EntradaDaInstalacao? DoPdv(string pastaDoPdv)
    {
        // For "C:\PDV\versoes\1.2.3" the root is "C:\PDV". A folder named "atual", or one whose
        // parent is not "versoes", returns null.
        var pasta = new DirectoryInfo(pastaDoPdv);
        if (!Version.TryParse(pasta.Name, out _) ||
            pasta.Parent is not { } versoes ||
            !versoes.Name.Equals("versoes", StringComparison.OrdinalIgnoreCase) ||
            versoes.Parent is not { } raiz)
            return null;
        return new EntradaDaInstalacao(raiz.FullName);
    }
}

/// <summary>Registra o elo oficial entre o PDV e sua entrada do Windows.</summary>
[SupportedOSPlatform("windows")]
internal static partial class BarraDeTarefasWindows
{
    private static readonly Guid IdIPropertyStore = new("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");
    private static readonly Guid IdPropriedades = new("9f4c2855-9f79-4b39-a8d0-e1d42de1d5f3");
    /// <summary>
    /// When COM is already initialized in another mode, the store is still opened but the thread is
    /// not marked as initialized here.
    /// </summary>
    private const int ComJaInicializadoDeOutraForma = unchecked((int)0x80010106);
    private const ushort TextoUnicode = 31;

    [DllImport("shell32.dll", PreserveSig = true)]
    private static extern int SHGetPropertyStoreForWindow(
        nint janela,
        in Guid iid,
        out nint propriedades);

    [DllImport("ole32.dll", PreserveSig = true)]
    private static extern int CoInitializeEx(nint reservado, uint inicializacao);

    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SetCurrentProcessExplicitAppUserModelID(string id);

    internal static bool DefinirProcesso(string id)
    {
        // Fails on non-Windows, on an invalid id, on a negative HRESULT or on any exception.
        if (!OperatingSystem.IsWindows() || !IdValido(id)) return false;
        try { return SetCurrentProcessExplicitAppUserModelID(id) >= 0; }
        catch (Exception) { return false; }
    }

    internal static bool ConfigurarJanela(nint janela, string id, string comando, string nome, string recursoIcone)
    {
        if (!OperatingSystem.IsWindows() || janela == 0 || !IdValido(id) || !TextoValido(comando) ||
            !TextoValido(nome) || !TextoValido(recursoIcone)) return false;
        nint propriedades = 0;
        bool inicializouCom = false;
        try
        {
            if (!AbrirPropriedades(janela, out propriedades, out inicializouCom)) return false;
            // The && chain stops at the first failed write; key 5, receiving the id, is written
            // last.
            var gravou = Gravar(propriedades, 2u, comando) && Gravar(propriedades, 3u, recursoIcone) &&
                Gravar(propriedades, 4u, nome) && Gravar(propriedades, 5u, id);
            // After a partial write every key is cleared, so the window is not left
            // half-configured.
            if (!gravou) LimparPropriedades(propriedades);
            return gravou;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // Runs even when AbrirPropriedades fails, with whatever pointer and flag it set,
            // including a zero pointer.
            FecharPropriedades(propriedades, inicializouCom);
        }
    }

    internal static bool LimparJanela(nint janela)
    {
        if (!OperatingSystem.IsWindows() || janela == 0) return false;
        nint propriedades = 0;
        bool inicializouCom = false;
        try
        {
            return AbrirPropriedades(janela, out propriedades, out inicializouCom) && LimparPropriedades(propriedades);
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            FecharPropriedades(propriedades, inicializouCom);
        }
    }

    private static bool TextoValido(string texto) => !string.IsNullOrWhiteSpace(texto) && !texto.Contains('\0');

    /// <summary>
    /// "Pdv.FrenteDeCaixa" passes (17 characters, no whitespace); any id with a space or longer
    /// than 128 characters is rejected.
    /// </summary>
    private static bool IdValido(string id) =>
        TextoValido(id) && id.Length <= 128 && id.All(caractere => !char.IsWhiteSpace(caractere));

    private static bool AbrirPropriedades(nint janela, out nint propriedades, out bool inicializouCom)
    {
        propriedades = 0;
        var resultado = CoInitializeEx(0, 2);
        // Any success code counts as this call's own initialization; it is passed on to
        // FecharPropriedades.
        inicializouCom = resultado >= 0;
        if (resultado < 0 && resultado != ComJaInicializadoDeOutraForma) return false;

        resultado = SHGetPropertyStoreForWindow(janela, IdIPropertyStore, out propriedades);
        // Success also requires a non-zero store pointer.
        return resultado >= 0 && propriedades != 0;
    }

    private static bool LimparPropriedades(nint propriedades)
    {
        var gravou = true;
        // &= keeps clearing the remaining keys after one fails. Key 5 is cleared first, the
        // reverse of its place in the write order.
        foreach (var chave in (ReadOnlySpan<uint>)[5u, 2u, 3u, 4u])
            gravou &= Gravar(propriedades, chave, null);
        return gravou;
    }

    private struct ContadorPonteiro
    {
        public uint Quantidade;
        public nint Dados;
    }

    /// <summary>
    /// Explicit offsets put Tipo at 0 and overlay Ponteiro and TamanhoDaUniao at 8. TamanhoDaUniao
    /// sizes the union to a count plus a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PropVariant
    {
        [FieldOffset(0)] public ushort Tipo;
        [FieldOffset(8)] public nint Ponteiro;
        [FieldOffset(8)] public ContadorPonteiro TamanhoDaUniao;
    }

    private struct PropertyKey
    {
        public Guid Formato;
        public uint Numero;
    }
}
