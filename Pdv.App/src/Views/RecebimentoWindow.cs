/*
 * Code-behind for a window that forwards button, selection and key events to the
 * RecebimentoViewModel in DataContext, doing nothing when there is none. Picking a customer in the
 * autocomplete field stores it on the view model and starts PedirBuscaTitulosAsync. The field's
 * matches come from the Buscador delegate, with stale or redundant searches abandoned. Escape
 * closes the window, and function keys run the same actions as the buttons while the view model is
 * not Ocupado.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;
public partial class RecebimentoWindow : Window
{
/// <summary>
/// Null when DataContext is missing or of another type.
/// </summary>
RecebimentoViewModel? Vm => DataContext as RecebimentoViewModel;

/// <summary>
/// When left unset, BuscarClientesAsync returns an empty list.
/// </summary>
public Func<string, System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<object>>>? Buscador { get; set; }

async void AoEscolherCliente(object? r, SelectionChangedEventArgs e)
{
if (Vm is null)
return;
if (CampoCliente.SelectedItem is not ClienteAmigavel amigavel)
return;
// Both values are set before the await, so the search starts with the selection already stored.
Vm.Cliente = amigavel.Cliente;
Vm.CodCliente = amigavel.Cliente.CodInterno.ToString();
await Vm.PedirBuscaTitulosAsync();
}

async void AoBuscarTitulos(object? r, Avalonia.Interactivity.RoutedEventArgs e)
=> await (Vm?.PedirBuscaTitulosAsync() ?? System.Threading.Tasks.Task.CompletedTask);

void AoMarcarTodos(object? r, Avalonia.Interactivity.RoutedEventArgs e) => Vm?.MarcarTodos(true);

void AoDesmarcarTodos(object? r, Avalonia.Interactivity.RoutedEventArgs e) => Vm?.MarcarTodos(false);

async void AoQuitar(object? r, Avalonia.Interactivity.RoutedEventArgs e)
=> await (Vm?.PedirQuitacaoAsync() ?? System.Threading.Tasks.Task.CompletedTask);

async void AoExtrato(object? r, Avalonia.Interactivity.RoutedEventArgs e)
=> await (Vm?.PedirExtratoAsync() ?? System.Threading.Tasks.Task.CompletedTask);

async void AoExtratoWhatsApp(object? r, Avalonia.Interactivity.RoutedEventArgs e)
=> await (Vm?.PedirExtratoWhatsAppAsync() ?? System.Threading.Tasks.Task.CompletedTask);

void AoVoltar(object? r, Avalonia.Interactivity.RoutedEventArgs e)
=> Close();

/// <summary>
/// Campo vazio: abre a lista de clientes; campo com texto: limpa o campo.
/// </summary>
void AoListarTodos(object? r, Avalonia.Interactivity.RoutedEventArgs e)
{
if (string.IsNullOrEmpty(CampoCliente.Text))
CampoCliente.IsDropDownOpen = true;
else
CampoCliente.Text = "";
}

void AoAbrir(object? a, System.EventArgs b)
=> CampoCliente.Focus();

async System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<object>> BuscarClientesAsync(string? texto, System.Threading.CancellationToken ct)
{
if (Buscador is null)
return System.Array.Empty<object>();
var nomeEscolhido = (CampoCliente.SelectedItem as ClienteAmigavel)?.Nome;
// A search echoing the current selection is abandoned by cancellation rather than answered with an
// empty list.
if (EscolhaNoCombo.EcoDaEscolha(texto, nomeEscolhido, CampoCliente.IsDropDownOpen))
throw new System.Threading.Tasks.TaskCanceledException();
var resultado = await Buscador(texto ?? "");
// Text or selection may have changed during the await; a result judged late is discarded the same
// way.
if (EscolhaNoCombo.BuscaChegouDepois(texto, CampoCliente.Text, CampoCliente.SelectedItem))
throw new System.Threading.Tasks.TaskCanceledException();
return resultado;
}

async void AoTeclar(object? a, KeyEventArgs e)
{
switch (e.Key)
{
case Key.Escape:
Close();
break;
// A null Vm makes the comparison false, just as Ocupado being true does, so the key falls to
// default.
case Key.F3 when Vm?.Ocupado == false:
await Vm.PedirQuitacaoAsync();
break;
case Key.F2 when Vm?.Ocupado == false:
await Vm.PedirExtratoAsync();
break;
case Key.F5 when Vm?.Ocupado == false:
await Vm.PedirExtratoAsync();
break;
case Key.F6 when Vm?.Ocupado == false:
await Vm.PedirExtratoWhatsAppAsync();
break;
default:
return;
}
// Reached only for matched keys; default returns first, so other keys stay unhandled.
e.Handled = true;
}
}
