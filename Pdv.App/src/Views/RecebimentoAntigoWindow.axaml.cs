/*
 * Window code-behind whose constructor hooks focus, data-context and keyboard handlers, and fills
 * client-field suggestions asynchronously.
 */
using Avalonia.Controls;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class RecebimentoAntigoWindow : Window
{
    public RecebimentoAntigoWindow()
    {
        // Must run before the handlers below, since it creates CampoCliente.
        InitializeComponent();
        Opened += FocarCampoCliente;
        DataContextChanged += AoTrocarContexto;
        KeyDown += AoTeclar;
        CampoCliente.KeyDown += AoTeclarNoCliente;
        CampoCliente.AsyncPopulator = BuscarClientesAsync;
    }
}
