/*
 * Code-behind for a window that loads and shows an overview from its view model. On first open it
 * applies the narrow-width class and runs a refresh, and the refresh handler runs the same path.
 * Each refresh shows either the content or the error panel, depending on the view model's error.
 * Escape and the back handler close the window, and closing disposes the view model.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class VisaoGeralWindow : Avalonia.Controls.Window
{
    // Abaixo desta largura a janela recebe a classe `estreita`.
    public const double LarguraEstreita = 1200;

    public VisaoGeralWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        AddHandler(Avalonia.Controls.Window.KeyDownEvent, AoTeclar,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(SizeChangedEvent, (_, e) => AtualizarResponsividade(e.NewSize.Width));
        Closed += (_, _) => Vm?.Dispose();
    }

    private Pdv.App.ViewModels.VisaoGeralViewModel? Vm =>
        DataContext as Pdv.App.ViewModels.VisaoGeralViewModel;

    private async void AoAbrir(object? remetente, System.EventArgs e)
    {
        // The flag limits the initial sizing and load to the first Opened event.
        if (_aberta) return;
        _aberta = true;
        AtualizarResponsividade(Bounds.Width);
        await AtualizarAsync();
    }

    private bool _aberta;

    /// <summary>
    /// A width of 0 never counts as narrow; 800 sets the class and 1200 clears it.
    /// </summary>
    private void AtualizarResponsividade(double largura)
        => Classes.Set("estreita", largura > 0 && largura < LarguraEstreita);

    // Esc fecha a janela; o túnel captura a tecla antes dos controles internos.
    private void AoTeclar(object? remetente, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }

    private async void AoAtualizar(object? remetente, Avalonia.Interactivity.RoutedEventArgs e)
        => await AtualizarAsync();

    private void AoVoltar(object? remetente, Avalonia.Interactivity.RoutedEventArgs e)
        => Close();

    private async System.Threading.Tasks.Task AtualizarAsync()
    {
        if (Vm is null) return;
        // Both panels stay hidden while loading, so stale content or an old error is not shown.
        Conteudo.IsVisible = false;
        PainelErro.IsVisible = false;
        await Vm.AtualizarAsync();
        if (Vm.Erro is not null)
            PainelErro.IsVisible = true;
        else
            Conteudo.IsVisible = true;
    }
}
