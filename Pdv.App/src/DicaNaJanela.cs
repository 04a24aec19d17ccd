using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Pdv.App;

/// <summary>
/// Faz a dica de um controle que mora numa janela abrir na camada de sobreposição da própria
/// janela, em vez de num popup à parte.
/// </summary>
public static class DicaNaJanela
{
    /// <summary>
    /// Direct and Bubble are both registered, so the handler sees the event on the owner control
    /// and on its ancestors.
    /// </summary>
    public static void Instalar()
        => ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>(
            AoAbrirDica, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

    private static void AoAbrirDica(Control dono, Avalonia.Interactivity.CancelRoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(dono) is Window)
        {
            // SetCurrentValue leaves any style or local binding of the property in place.
            dono.SetCurrentValue(ToolTip.ShouldUseOverlayLayerProperty, true);
        }
    }
}
