using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Pdv.App.Views;

/// <summary>
/// Escolha ao fechar venda: <b>vale troca</b> (com itens) ou <b>cupom presente</b> (sem
/// itens). Teclas F2/F3, toque nos cartões, Esc ou voltar para cancelar.
/// </summary>
public partial class CupomPresenteWindow : Window
{
    public CupomPresenteWindow()
    {
        InitializeComponent();
        Opened += AoAparecer;
        KeyDown += AoTeclar;
    }

    /// <summary>
    /// Returns null when the cashier cancels (Esc or the back button), so callers must treat null
    /// as "no choice" and not as a default option.
    /// </summary>
    public static async Task<EscolhaCupomPresente?> EscolherAsync(Window dono)
        => await Pdv.App.DialogoModal.MostrarAsync<EscolhaCupomPresente?>(new CupomPresenteWindow(), dono);

    private void AoComItens(object? r, RoutedEventArgs e) => Close(EscolhaCupomPresente.ComItens);
    private void AoSemItens(object? r, RoutedEventArgs e) => Close(EscolhaCupomPresente.SemItens);
    /// <summary>
    /// Null is the cancel result, the same value Esc produces.
    /// </summary>
    private void AoVoltar(object? r, RoutedEventArgs e) => Close(null);

    /// <summary>Foca a janela ao abrir, para que o atalho de teclado funcione logo de cara.</summary>
    private void AoAparecer(object? s, EventArgs e)
    {
        // Roda depois que a janela abriu, para que o foco e o teclado caiam nela de fato.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Activate();
            // Focusable is set before Focus, because focus is refused by a non-focusable element
            // and the F2/F3/Esc shortcuts would then not reach the window.
            Focusable = true;
            Focus();
        });
    }

    /// <summary>Atalhos por tecla (F2 = com itens, F3 = sem itens, Esc = voltar).</summary>
    private void AoTeclar(object? s, KeyEventArgs e)
    {
        // Other keys are left unhandled, so they keep their normal behaviour.
        switch (e.Key)
        {
            case Key.F2:
                Close(EscolhaCupomPresente.ComItens);
                // Marking the key handled keeps it from also reaching other handlers as the window
                // closes.
                e.Handled = true;
                break;
            case Key.F3:
                Close(EscolhaCupomPresente.SemItens);
                e.Handled = true;
                break;
            case Key.Escape:
                Close(null);
                e.Handled = true;
                break;
        }
    }
}
