using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ProdutosFavoritosWindow : Window
{
    private async void OnAdicionarClick(object? sender, RoutedEventArgs e)
    {
        // Opens no dialog unless items are selected.
        if (Vm is not { TemSelecionados: true } vm) return;
        await ItensSelecionadosFavoritosWindow.MostrarAsync(this, vm);
        // Posted, not called directly, so focus moves only after the dialog's own closing work.
        Dispatcher.UIThread.Post(() => CampoBusca.Focus());
    }
}
