using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Fiscal;

namespace Pdv.App.ViewModels;

/// <summary>Revisão das NFC-e em contingência: as notas pendentes, uma por linha.</summary>
public partial class ContingenciaViewModel : ViewModelBase
{
    /// <summary>As notas pendentes, uma linha cada.</summary>
    public ObservableCollection<ContingenciaGradeItem> Linhas { get; } = new();

    /// <summary>A tela esconde a tabela e mostra o aviso quando não há nada a revisar.</summary>
    public bool ListaVazia => Linhas.Count == 0;

    [ObservableProperty] private string totalTexto = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAviso))]
    private string aviso = "";

    [ObservableProperty] private bool avisoEhErro;
    [ObservableProperty] private bool ocupado;

    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    public ContingenciaViewModel()
    {
        // ListaVazia is computed, so without this hook adding to or clearing Linhas would never
        // update the empty-list warning on screen.
        Linhas.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ListaVazia));
    }

    public void AvisarErro(string texto)
    {
        Aviso = texto;
        AvisoEhErro = true;
    }

    public void AvisarSucesso(string texto)
    {
        Aviso = texto;
        AvisoEhErro = false;
    }
}
