using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>Janela do checklist de carga da unidade.</summary>
public partial class CargaWindow : Window
{
    public CargaWindow()
    {
        InitializeComponent();
        // Posted to the dispatcher so activation and focus run after the open finishes.
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            Activate();
            Focar();
        });
        KeyDown += AoTeclar;
        Closing += AoFechar;
        Closed += AoFechado;
        DataContextChanged += (_, _) => Assinar(Vm);
    }

    /// <summary>
    /// Recomputed from DataContext on each access, so it is null whenever the context is not a
    /// CargaViewModel and every caller must tolerate null.
    /// </summary>
    private CargaViewModel? Vm => DataContext as CargaViewModel;
    private CargaViewModel? _assinado;

    /// <summary>
    /// Drops the handler from the previous view model before attaching the new one, so only one
    /// view model raises AoMudarVm at a time.
    /// </summary>
    private void Assinar(CargaViewModel? vm)
    {
        if (_assinado != null) _assinado.PropertyChanged -= AoMudarVm;
        _assinado = vm;
        if (_assinado != null) _assinado.PropertyChanged += AoMudarVm;
    }

    /// <summary>A cada transição (status/fim), refoca; com Voltar visível leva o foco a ele (ESC/ENTER).</summary>
    private void AoMudarVm(object? remetente, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CargaViewModel.Situacao))
            Dispatcher.UIThread.Post(Focar);
    }

    /// <summary>Foca a ação: "Voltar" quando há o que fazer ao fim, senão a própria janela.</summary>
    private void Focar()
    {
        if (!IsVisible) return;
        if ((Vm?.Finalizada ?? false) && BotaoVoltar.IsEffectivelyVisible)
        {
            BotaoVoltar.Focus();
            return;
        }
        // The window must be focusable to receive focus and, with it, the ESC key.
        Focusable = true;
        Focus();
    }

    /// <summary>ESC fecha a janela quando o ciclo terminou.</summary>
    private void AoTeclar(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // ESC is always consumed, even while running, so it does nothing until the load has ended.
        e.Handled = true;
        if (Vm?.Finalizada ?? false) Close();
    }

    /// <summary>Não fecha enquanto a carga executa.</summary>
    private void AoFechar(object? sender, WindowClosingEventArgs e)
    {
        if (Vm?.Executando ?? false) e.Cancel = true;
    }

    /// <summary>
    /// Detaches from the view model so a longer-lived view model does not keep this closed window
    /// alive.
    /// </summary>
    private void AoFechado(object? sender, System.EventArgs e) => Assinar(null);

    private void AoCancelar(object? remetente, Avalonia.Interactivity.RoutedEventArgs e) => Vm?.PedirCancelamento();
    private void AoVoltar(object? remetente, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Vm?.Finalizada ?? false) Close();
    }
}
