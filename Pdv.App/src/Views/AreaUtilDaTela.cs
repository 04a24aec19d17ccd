using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Pdv.App.Views;

/// <summary>Medida da area util da tela principal, em dimensoes logicas do Avalonia.</summary>
internal static class AreaUtilDaTela
{
    /// <summary>Area util do monitor principal, descontando margem de respiro.</summary>
    public static (double Largura, double Altura) Medir()
    {
        const double PadraoLargura = 860, PadraoAltura = 940, Margem = 60;
        try
        {
            var janela = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var telas = janela?.Screens;
            var fisica = telas?.Primary?.WorkingArea;
            // Falls back when there is no main window, no primary screen, or a working area with
            // zero or negative width or height.
            if (fisica is not { Width: > 0 } or { Height: <= 0 })
                return (PadraoLargura, PadraoAltura);

            // WorkingArea vem em pixels reais. Normaliza pela escala, senao telas HiDPI
            // viram janela dimensionada em pixel como se fosse ponto do Avalonia.
            var escala = telas?.Primary?.Scaling ?? 1;
            if (escala <= 0) escala = 1;

            // For example, 1920x1040 physical pixels at scale 1.5 gives 1280x693.3 logical units,
            // which becomes 1220x633.3 after the margin.
            return (fisica.Value.Width / escala - Margem, fisica.Value.Height / escala - Margem);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            // Any failure while querying the screen returns the fixed default size rather than
            // propagating.
            return (PadraoLargura, PadraoAltura);
        }
    }
}
