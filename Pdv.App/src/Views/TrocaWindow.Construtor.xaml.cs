/*
 * Builds the window from its XAML, then gives two input boxes their asynchronous suggestion
 * sources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Pdv.App.ViewModels;

namespace Pdv.App.Views
{
    public partial class TrocaWindow : Window
    {
        public TrocaWindow()
        {
            InitializeComponent();
            // Must come after InitializeComponent, which loads and binds these named controls.
            CampoProdutoEntrada.AsyncPopulator = BuscarProdutos;
            CampoCliente.AsyncPopulator = BuscarClientes;
        }
    }
}
