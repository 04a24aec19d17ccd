/*
 * Shows a searchable customer list. Each edit of the search box restarts a 350 ms timer, and its
 * tick calls RecarregarAsync, which passes the box text to the Buscador delegate and replaces the
 * view model's rows and count. Reloading needs both a ListaClientesViewModel as DataContext and
 * Buscador set. New and edit requests are raised as PediuNovo and PediuEditar for the owner to
 * handle.
 */
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ListaClientesWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Restarted by each change of the search box, so the search runs once the typing pauses.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _debounce;
    private ListaClientesViewModel? Vm => DataContext as ListaClientesViewModel;
    public System.Func<string, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ClienteGradeItem>>>? Buscador { get; set; }
    public event System.Func<System.Threading.Tasks.Task>? PediuNovo;
    public event System.Func<ClienteGradeItem, System.Threading.Tasks.Task>? PediuEditar;

    public ListaClientesWindow()
    {
        InitializeComponent();
        _debounce = new Avalonia.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(350) };
        // Stopping first makes each pause cause one reload instead of one every 350 ms.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await RecarregarAsync(); };
        // Restarting resets the countdown, so typing "ana" quickly yields one search after the
        // last key.
        CampoBusca.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };
    }

    public async System.Threading.Tasks.Task RecarregarAsync()
    {
        if (Vm == null || Buscador == null) { return; }
        // Ocupado is cleared in finally, even when the search throws.
        Vm.Ocupado = true;
        try
        {
            // A null text searches with an empty string.
            System.Collections.Generic.IReadOnlyList<ClienteGradeItem> dados = await Buscador(CampoBusca.Text ?? "");
            Vm.Linhas.Clear();
            foreach (ClienteGradeItem linha in dados) { Vm.Linhas.Add(linha); }
            // One match gives "1 cliente"; zero or several give the plural, e.g. "0 clientes".
            Vm.TotalTexto = dados.Count == 1 ? "1 cliente" : $"{dados.Count} clientes";
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException) { Vm.Aviso = "Falha na busca: " + ex.Message; }
        finally { Vm.Ocupado = false; }
    }

    /// <summary>
    /// With no subscriber, a completed task is awaited and nothing happens.
    /// </summary>
    private async void AoNovo(object? r, Avalonia.Interactivity.RoutedEventArgs e)
    { await (PediuNovo?.Invoke() ?? System.Threading.Tasks.Task.CompletedTask); }
    private async void AoEditar(object? r, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The row item is read from the clicked button's DataContext; anything else is ignored.
        var b = r as Avalonia.Controls.Button; var item = b?.DataContext as ClienteGradeItem;
        if (item != null) { await (PediuEditar?.Invoke(item) ?? System.Threading.Tasks.Task.CompletedTask); }
    }
    private async void AoDuploClique(object? r, Avalonia.Input.TappedEventArgs e)
    {
        // Uses the grid's selection, so a tap with no selected row does nothing.
        if (Grade.SelectedItem is ClienteGradeItem item) { await (PediuEditar?.Invoke(item) ?? System.Threading.Tasks.Task.CompletedTask); }
    }
    private void AoVoltar(object? r, Avalonia.Interactivity.RoutedEventArgs e) { Close(); }
}
