using Avalonia.Input;
using Avalonia.Controls;

namespace Pdv.App.Teclado;

/// <summary>
/// Detecta a tecla travada: aquela que o operador não soltou e que o
/// auto-repeat continua mandando.
/// </summary>
/// <remarks>
/// A regra não depende de janela nenhuma, e por isso é testável.
/// </remarks>
public static class TeclasPresas
{
    /// <summary>
    /// Quanto tempo a tecla fica no ar até ser tida como repetição.
    /// </summary>
    internal static readonly TimeSpan Expiracao = TimeSpan.FromSeconds(1.5);

    /// <summary>O estado, compartilhado com todas as janelas: a tecla é <b>um</b> teclado, não um por janela.</summary>
    private static readonly RastreadorTeclasPresas Rastreador = new();
    /// <summary>
    /// The tracker is shared by every window, so all access to it goes through this lock.
    /// </summary>
    private static readonly object Trava = new();

    /// <summary>
    /// Os eventos de tecla já decididos, para não chamar o rastreador de novo
    /// para o <i>mesmo</i> evento.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeyEventArgs, object> Vistos =
        new();
    /// <summary>
    /// Repetido and Valeu are only compared by reference; they serve as the two possible verdicts
    /// stored per event.
    /// </summary>
    private static readonly object Repetido = new();
    private static readonly object Valeu = new();

    private static bool _instalado;

    /// <summary>Liga a escuta em todas as janelas. Idempotente.</summary>
    public static void Instalar()
    {
        if (_instalado) return;
        // The flag is neither locked nor volatile, so this relies on Instalar being called from a
        // single thread.
        _instalado = true;

        // Escuta no túnel de toda janela, antes de quem vai tomar a decisão.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            AoApertar, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.KeyUpEvent.AddClassHandler<TopLevel>(
            AoSoltar, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// <c>true</c> quando este evento é o de uma tecla <b>apertada e nunca
    /// solta pelo usuário</b>, e por isso não pode fechar coisa nenhuma.
    /// </summary>
    /// <param name="e">O próprio argumento do evento.</param>
    public static bool EhRepeticao(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // An event that never passed through AoApertar has no verdict and counts as a fresh press.
        return Vistos.TryGetValue(e, out var o) && o == Repetido;
    }

    /// <summary>
    /// Versão sem evento, com a tecla e o instante, usada também nos testes.
    /// </summary>
    internal static bool EhRepeticao(Key tecla, DateTime agora)
    {
        lock (Trava) return Rastreador.Apertou(tecla, agora);
    }

    internal static void Soltou(Key tecla)
    {
        lock (Trava) Rastreador.Soltou(tecla);
    }

    internal static void Esquecer()
    {
        lock (Trava) Rastreador.Esquecer();
    }

    private static void AoApertar(TopLevel janela, KeyEventArgs e)
    {
        // With handledEventsToo the handler runs for every window the event tunnels through; the
        // verdict is recorded once, on the first.
        if (e.Route != Avalonia.Interactivity.RoutingStrategies.Tunnel) return;
        if (Vistos.TryGetValue(e, out _)) return; // já decidido
        // The tracker is asked once per event; asking again for the same event would count it as a
        // second press and call it a repetition.
        Vistos.AddOrUpdate(e, EhRepeticao(e.Key, DateTime.UtcNow) ? Repetido : Valeu);
    }

    private static void AoSoltar(TopLevel janela, KeyEventArgs e)
    {
        // Releases are not filtered by route or by Vistos, so the key is cleared even when an
        // earlier handler marked the event handled.
        Soltou(e.Key);
    }
}
