/*
 * Builds the window from its markup, gives the client and product fields async suggestion sources,
 * then sets up navigation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class PreVendaWindow : Window
{
    public PreVendaWindow()
    {
        InitializeComponent();
        // Must come after InitializeComponent, which creates these named controls.
        CampoCliente.AsyncPopulator = PopularClientesAsync;
        CampoProduto.AsyncPopulator = PopularProdutosAsync;
        ConfigurarNavegacao();
    }
}
