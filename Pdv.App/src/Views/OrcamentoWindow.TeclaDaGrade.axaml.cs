/*
 * Pressing Enter in the item grid focuses a cell of the selected item, or the first item, when
 * editing is allowed and items exist.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class OrcamentoWindow : Window
{
    private void OnGradeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Vm is { PodeEditar: true, TemItens: true })
        {
            // Marking the event handled stops Enter from routing further.
            e.Handled = true;
            FocarCelula(Vm.ItemSelecionado ?? Vm.Itens[0], false);
        }
    }
}
