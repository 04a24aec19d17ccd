using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Pdv.App;

/// <summary>
/// Escurece a janela que abriu o diálogo modal enquanto ele está aberto e, ao fechar, devolve o
/// foco a quem o tinha antes (ou ativa o diálogo que ainda estiver aberto por cima).
/// </summary>
public static class DialogoModal
{
    /// <summary>Quantos diálogos foram mostrados por janela.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, System.Runtime.CompilerServices.StrongBox<int>> Contagem = [];

    /// <summary>O foco da janela guardado enquanto outro diálogo ainda está aberto por cima dela.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, Control> FocoPendente = [];

    /// <summary>Veu criado na camada de adornos da janela.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, Border> NaCamada = [];

    public static async Task MostrarAsync(Window dialogo, Window dono)
    {
        // The count is bumped before the dialog is shown, so it also counts dialogs that later
        // fail to open.
        Contar(dono);
        // Focus is captured before ShowDialog moves it into the dialog; afterwards it would no
        // longer belong to the owner.
        Control? foco = Focado(dono);
        Border? veu = Revelar(dono);
        try
        {
            await dialogo.ShowDialog(dono);
        }
        finally
        {
            // These run in finally so the veil is cleared and focus handed back even when
            // ShowDialog throws.
            Esconder(dono, veu);
            // Runs after Esconder, so a veil still on means another dialog stays open over the
            // owner.
            DevolverFoco(dono, foco);
            Fechou?.Invoke(dono);
        }
    }

    /// <summary>
    /// Mesma coisa do outro, mas quem fecha devolve um valor.
    /// </summary>
    public static async Task<T> MostrarAsync<T>(Window dialogo, Window dono)
    {
        Contar(dono);
        Control? foco = Focado(dono);
        Border? veu = Revelar(dono);
        try
        {
            return await dialogo.ShowDialog<T>(dono);
        }
        finally
        {
            Esconder(dono, veu);
            DevolverFoco(dono, foco);
            Fechou?.Invoke(dono);
        }
    }

    /// <summary>
    /// Avisa que um diálogo mostrado por aqui fechou, com a janela dona.
    /// </summary>
    public static event Action<Window>? Fechou;

    /// <summary>
    /// A janela está livre de diálogo por cima e nenhum controle dela tem o foco.
    /// </summary>
    public static bool SemFoco(Window janela)
        => Livre(janela) && Focado(janela) is null;

    /// <summary>
    /// The owner counts as free only while it is visible and has no visible owned window.
    /// </summary>
    public static bool Livre(Window janela)
        => janela.IsVisible && !janela.OwnedWindows.Any(j => j.IsVisible);

    /// <summary>
    /// Quantos diálogos já foram mostrados sobre <paramref name="janela"/>.
    /// </summary>
    public static int ModaisJaAbertos(Window janela)
        => Contagem.TryGetValue(janela, out System.Runtime.CompilerServices.StrongBox<int>? conta) ? conta.Value : 0;

    private static void Contar(Window dono)
        => Contagem.GetValue(dono, _ => new System.Runtime.CompilerServices.StrongBox<int>()).Value++;

    /// <summary>O controle da própria janela que tem o foco, se houver.</summary>
    private static Control? Focado(Window janela)
    {
        // Returns null when nothing is focused, when the window itself holds focus, or when the
        // focused control sits in another top level, such as the dialog.
        if (janela.FocusManager?.GetFocusedElement() is not Control foco ||
            ReferenceEquals(foco, janela) ||
            !ReferenceEquals(TopLevel.GetTopLevel(foco), janela))
        {
            return null;
        }
        return foco;
    }

    private static void DevolverFoco(Window dono, Control? foco)
    {
        // A focus saved by an inner dialog that closed earlier is used only when this call
        // captured none.
        Control? anterior = FocoPendente.TryGetValue(dono, out Control? guardado) ? guardado : null;
        if (anterior is not null)
        {
            FocoPendente.Remove(dono);
            foco ??= anterior;
        }
        // Outro diálogo ainda aberto por cima: o foco fica guardado para a próxima saída.
        if (dono.OwnedWindows.Any(j => j.IsVisible))
        {
            if (foco is not null)
            {
                // With a dialog still open, focus is kept for the last one to close, and the
                // topmost dialog is activated instead.
                FocoPendente.AddOrUpdate(dono, foco);
            }
            DevolverAtivacao(dono);
            return;
        }
        if (foco is null)
        {
            return;
        }
        // Focus is returned only if no control in the owner took it meanwhile and the target is
        // still attached, enabled and visible.
        if (!SemFoco(dono) || !ReferenceEquals(TopLevel.GetTopLevel(foco), dono) ||
            !foco.IsEffectivelyEnabled || !foco.IsEffectivelyVisible)
        {
            return;
        }
        foco.Focus();
    }

    private static void DevolverAtivacao(Window dono)
    {
        // Posted at Background priority so activation happens after the closing dialog has
        // finished, not during its close.
        Dispatcher.UIThread.Post(() =>
        {
            Window? topo = dono.OwnedWindows.LastOrDefault(j => j.IsVisible);
            // Walks owned windows down to the deepest visible one, so nested dialogs activate the
            // innermost.
            while (topo?.OwnedWindows.LastOrDefault(j => j.IsVisible) is { } filha)
            {
                topo = filha;
            }
            topo?.Activate();
        }, DispatcherPriority.Background);
    }

    private static void Esconder(Window dono, Border? veu)
    {
        // Só desliga com nenhum outro diálogo aberto por cima da janela.
        if (veu is not null)
        {
            if (!dono.OwnedWindows.Any(j => j.IsVisible))
            {
                // Opacity goes to zero, not removed, so the same veil is reused and the 140 ms
                // fade plays.
                veu.Opacity = 0;
            }
        }
    }

    private static Border? Revelar(Window janela)
    {
        // Reuses the window's existing veil, so stacked dialogs never create a second one.
        Border? veu = Encontrar(janela) ?? Criar(janela);
        if (veu is not null)
        {
            veu.Opacity = 1;
        }
        return veu;
    }

    private static Border? Criar(Window janela)
    {
        // Com camada de adornos, o veu vai nela; senão, num Panel em volta do Content.
        ContentPresenter? presenter = janela.Presenter;
        // Without an adorner layer the content is wrapped in a Panel; if Content is not a Control,
        // no veil is made and null is returned.
        if (presenter is not null && AdornerLayer.GetAdornerLayer(presenter) is not null)
        {
            Border veu = NovoVeu();
            AdornerLayer.SetAdorner(presenter, veu);
            NaCamada.AddOrUpdate(janela, veu);
            return veu;
        }
        return CriarNoConteudo(janela);
    }

    private static Border NovoVeu()
    {
        // Hit testing and focus are off so the veil never takes clicks or keyboard input from the
        // owner.
        var veu = new Border
        {
            Name = NomeDoVeu,
            Background = Cor,
            Opacity = 0,
            IsHitTestVisible = false,
            Focusable = false,
            ZIndex = int.MaxValue,
            Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(140) }],
        };
        return veu;
    }

    private static Border? CriarNoConteudo(Window janela)
    {
        if (janela.Content is not Control conteudo)
        {
            return null;
        }
        var veu = NovoVeu();
        // Content is cleared before the control is added to the Panel, since a control can have
        // only one parent.
        janela.Content = null;
        var pilha = new Panel();
        pilha.Children.Add(conteudo);
        pilha.Children.Add(veu);
        janela.Content = pilha;
        return veu;
    }

    internal static Border? VeuDe(Window janela) => Encontrar(janela);

    /// <summary>
    /// An adorner veil is trusted only while it is still in an adorner layer of this same window;
    /// otherwise the Panel fallback is searched by name.
    /// </summary>
    private static Border? Encontrar(Window janela)
        => NaCamada.TryGetValue(janela, out Border? escondido) &&
           escondido.GetVisualParent() is AdornerLayer
           &&
           ReferenceEquals(TopLevel.GetTopLevel(escondido), janela)
            ? escondido
            : janela.Content is Panel pilha
              ? pilha.Children.OfType<Border>().FirstOrDefault(b => b.Name == NomeDoVeu)
              : null;

    private const string NomeDoVeu = "VeuModal";

    /// <summary>Preto semitransparente: a janela continua legível atrás do veu.</summary>
    private static readonly IBrush Cor = new ImmutableSolidColorBrush(Color.FromArgb(0xA8, 0, 0, 0));
}
