using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pdv.App.ViewModels;

/// <summary>A lista de clientes: as linhas da busca, o total, o aviso de falha e o estado ocupado.</summary>
public partial class ListaClientesViewModel : ViewModelBase
{
    public ObservableCollection<ClienteGradeItem> Linhas { get; } = new();

    [ObservableProperty] private string totalTexto = "";
    [ObservableProperty] private string aviso = "";
    [ObservableProperty] private bool ocupado;
}
