using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pdv.Inicializacao;

namespace Pdv.App;

/// <summary>
/// Faz a janela do PDV aparecer na barra de tarefas como a instalacao que a abriu.
///
/// Declara o identificador do processo, e em cada janela aberta o icone, o comando e o
/// titulo do atalho. O identificador liga o atalho, a janela e os processos dessa
/// instalacao. Ao destruir a janela, a associacao e desfeita.
/// </summary>
internal static class BarraDeTarefasPdv
{
    private const uint WM_DESTROY = 2;

    private static bool _instalada;

    /// <summary>
    /// Precisa vir antes do Avalonia criar a janela: o identificador do processo e
    /// escrito antes do toolkit abrir a janela principal.
    /// </summary>
    public static void Instalar()
    {
        // _instalada is set only after an installation entry is found, so a failed lookup lets a
        // later call try again.
        if (_instalada || !OperatingSystem.IsWindows())
            return;

        InstalarNoWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void InstalarNoWindows()
    {
        var entrada = EntradaDaInstalacao.DoPdv(AppContext.BaseDirectory);
        if (entrada == null)
            return;

        _instalada = true;

        // This identifier must match the one passed to ConfigurarJanela, or the window and the
        // process end up in separate taskbar groups.
        if (!BarraDeTarefasWindows.DefinirProcesso("Pdv.FrenteDeCaixa"))
            Trace.TraceWarning("Nao foi possivel associar o processo ao atalho do PDV.");

        // A class handler applies to every window opened afterwards, dialogs included, each
        // getting the same icon and shortcut.
        Window.WindowOpenedEvent.AddClassHandler<Window>(
            (janela, _) => Configurar(janela, entrada), RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Configurar(Window janela, EntradaDaInstalacao entrada)
    {
        // Only a native HWND with a nonzero handle can be tied to the shortcut. Other windows are
        // left untouched.
        if (janela.TryGetPlatformHandle() is not { HandleDescriptor: "HWND" } handle || handle.Handle == 0)
            return;

        var icone = entrada.Icone;
        if (icone != null)
        {
            try
            {
                // An icon that fails to load only logs. The taskbar association below still goes
                // ahead.
                janela.Icon = new WindowIcon(icone);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Trace.TraceWarning("Nao foi possivel ler o icone da instalacao: " + ex.Message);
            }
        }

        // The hook is registered before the association, so a window destroyed right after still
        // has its association cleared.
        Win32Properties.AddWndProcHookCallback(janela, AntesDeDestruir);

        if (!BarraDeTarefasWindows.ConfigurarJanela(
                handle.Handle, "Pdv.FrenteDeCaixa", entrada.Comando,
                "PDV - Frente de Caixa", entrada.RecursoIcone))
            Trace.TraceWarning("Nao foi possivel associar a janela ao atalho do PDV.");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static nint AntesDeDestruir(nint janela, uint mensagem, nint wParam, nint lParam, ref bool tratada)
    {
        // Sem isso o Windows anda procurando o dono de uma janela que ja foi embora.
        if (mensagem == WM_DESTROY)
            BarraDeTarefasWindows.LimparJanela(janela);
        // Returning 0 without setting tratada lets WM_DESTROY and every other message continue to
        // the normal handling.
        return 0;
    }
}
