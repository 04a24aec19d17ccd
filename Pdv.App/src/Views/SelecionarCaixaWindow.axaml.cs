/*
 * Asks the SelecionarCaixaViewModel to load when the window opens; Escape runs its cancel command.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class SelecionarCaixaWindow : Avalonia.Controls.Window
{
    public SelecionarCaixaWindow()
    {
        InitializeComponent();
        // Nothing loads if DataContext is not yet that view model when the window opens.
        Opened += async (_, _) => { if (DataContext is SelecionarCaixaViewModel vm) await vm.CarregarAsync(); };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { (DataContext as SelecionarCaixaViewModel)?.CancelarCommand.Execute(null); e.Handled = true; }
        };
    }
}
