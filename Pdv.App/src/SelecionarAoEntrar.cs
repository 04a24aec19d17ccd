using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace Pdv.App;

/// <summary>
/// Ao entrar num campo de texto, o conteúdo fica todo selecionado, pronto para ser substituído.
/// </summary>
public static class SelecionarAoEntrar
{
    // Por janela, o TextBox que tinha o foco quando a janela o perdeu para fora dela. Ao voltar à
    // janela, esse campo recebe o foco de novo sem que o conteúdo seja selecionado outra vez.
    private static readonly ConditionalWeakTable<TopLevel, System.WeakReference<TextBox>> SaiuComAJanela = new();

    // O campo apertado por um clique quando ainda não tinha o foco. No soltar, se o foco ficou
    // nele e nada foi marcado, seleciona-se tudo.
    private static System.WeakReference<TextBox>? _cliqueSemFoco;

    /// <summary>Instala os manipuladores uma única vez.</summary>
    public static void Instalar()
    {
        // Class handlers are global, so a second call would register each handler twice.
        if (_instalado)
        {
            return;
        }
        _instalado = true;

        Avalonia.Input.InputElement.GotFocusEvent.AddClassHandler<TextBox>(
            AoGanharFoco, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        Avalonia.Input.InputElement.LostFocusEvent.AddClassHandler<TextBox>(
            AoPerderFoco, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        Avalonia.Input.InputElement.PointerPressedEvent.AddClassHandler<TextBox>(
            AoApertar, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        Avalonia.Input.InputElement.PointerReleasedEvent.AddClassHandler<TextBox>(
            AoSoltar, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
    }
    private static bool _instalado;

    /// <summary>
    /// Multiline, wrapping, read-only or empty fields are never selected whole.
    /// </summary>
    internal static bool Seleciona(TextBox campo)
        => !campo.AcceptsReturn
            && campo.TextWrapping == Avalonia.Media.TextWrapping.NoWrap
            && !campo.IsReadOnly
            && !string.IsNullOrEmpty(campo.Text);

    static void AoGanharFoco(TextBox campo, FocusChangedEventArgs e)
    {
        // With Bubble routing, a nested TextBox's focus event also reaches its ancestors; only the
        // field's own event counts.
        if (e.Source != campo)
        {
            return;
        }
        // Pointer focus is skipped here because the press would then place the caret and undo the
        // selection; clicks are handled on release in AoSoltar instead.
        if (VoltouComAJanela(campo, e) || e.NavigationMethod == NavigationMethod.Pointer || !Seleciona(campo))
        {
            return;
        }
        campo.SelectAll();
    }

    static bool VoltouComAJanela(TextBox campo, FocusChangedEventArgs e)
    {
        var janela = TopLevel.GetTopLevel(campo);
        if (janela is null || !SaiuComAJanela.TryGetValue(janela, out var guardado))
        {
            return false;
        }
        // The record is dropped on any focus gain, so it can suppress selection at most once and a
        // stale entry never blocks later entries.
        SaiuComAJanela.Remove(janela);
        // Só é um regresso se o foco veio de fora da janela e o campo guardado é este.
        return ForaDaJanela(e.OldFocusedElement, janela) && guardado.TryGetTarget(out var alvo) && alvo == campo;
    }

    static void AoPerderFoco(TextBox campo, FocusChangedEventArgs e)
    {
        if (e.Source != campo || TopLevel.GetTopLevel(campo) is not { } janela)
        {
            return;
        }
        // Só a janela a perder o foco de vez. Trocando de campo o destino é outro TextBox, e aí
        // quem cuida é esse outro, que entrou por GotFocus.
        var deJanela = e.NewFocusedElement is { } destino
            ? ForaDaJanela(destino, janela)
            : janela is WindowBase porFechar && !porFechar.IsActive;
        if (deJanela)
        {
            SaiuComAJanela.AddOrUpdate(janela, new System.WeakReference<TextBox>(campo));
        }
    }

    // Fora da janela é um elemento de outra janela, sem árvore visual, ou dentro de um popup.
    static bool ForaDaJanela(Avalonia.Input.IInputElement? elemento, TopLevel janela)
        => elemento is not Visual visual || TopLevel.GetTopLevel(visual) != janela
            || visual.FindAncestorOfType<OverlayPopupHost>(includeSelf: true) is not null;

    static void AoApertar(TextBox campo, Avalonia.Input.PointerPressedEventArgs e)
        => _cliqueSemFoco = campo.IsFocused || NumBotaoDoCampo(campo, e.Source) ? null
            : new System.WeakReference<TextBox>(campo);

    static bool NumBotaoDoCampo(TextBox campo, object? origem)
    {
        // The walk stops at the field itself, so only buttons inside the field's own template
        // count.
        for (var vertice = origem as Avalonia.Visual; vertice is not null && vertice != campo;
            vertice = vertice.GetVisualParent())
        {
            if (vertice is Button)
            {
                return true;
            }
        }
        return false;
    }

    static void AoSoltar(TextBox campo, Avalonia.Input.PointerReleasedEventArgs _)
    {
        if (_cliqueSemFoco is null || !_cliqueSemFoco.TryGetTarget(out var alvo) || alvo != campo)
        {
            return;
        }
        _cliqueSemFoco = null;
        // If the same click dragged out a range, that selection is kept rather than replaced.
        if (!campo.IsFocused || !Seleciona(campo) || campo.SelectionStart != campo.SelectionEnd)
        {
            return; // sem foco, ou o mesmo clique já marcou um intervalo
        }
        campo.SelectAll();
    }
}
