/*
 * Wires the view model's close request to closing this window, and copies the rendered column
 * widths of a grid onto the header grid so the columns line up.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Pdv.App.ViewModels;
using Pdv.Nucleo;

namespace Pdv.App.Views;

public partial class ImportarConsignadoWindow : Window
{
    public ImportarConsignadoWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is ImportarConsignadoViewModel vm)
        {
            // Set only when the new DataContext is this view model; any other context leaves the
            // close request unwired.
            vm.OnRequestClose = () => Close();
        }
    }

    private void AoCarregarColunas(object? sender, RoutedEventArgs e)
    {
        // Widths are copied index by index, so grids whose column counts differ are skipped.
        if (sender is not Grid grid || grid.ColumnDefinitions.Count != CabecalhoColunasGrid.ColumnDefinitions.Count) return;
        for (var i = 0; i < CabecalhoColunasGrid.ColumnDefinitions.Count; i++)
        {
            // An unmeasured column (ActualWidth 0) passes on its declared width instead of a fixed
            // zero.
            CabecalhoColunasGrid.ColumnDefinitions[i].Width = grid.ColumnDefinitions[i].ActualWidth > 0
                ? new GridLength(grid.ColumnDefinitions[i].ActualWidth)
                : grid.ColumnDefinitions[i].Width;
        }
    }
}
