/*
 * Loads the XAML layout, then supplies a new view model only if no data context was already
 * assigned.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class OrdemServicoView : UserControl
{
    public OrdemServicoView()
    {
        InitializeComponent();
        this.DataContext ??= OrdemServicoViewModel.New();
    }
}
