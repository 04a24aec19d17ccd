using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>Linha editável da lista de consignados do núcleo para importar.</summary>
public sealed partial class LinhaConsignadoImportar(OrcamentoResumo consignado) : ObservableObject
{
    /// <summary>Consignado lido do núcleo.</summary>
    public OrcamentoResumo Consignado { get; } = consignado ?? throw new ArgumentNullException(nameof(consignado));
    /// <summary>Marcado entra na lista de importação.</summary>
    [ObservableProperty] private bool _selecionado;
    /// <summary>Avisa quem assina para reatualizar o contador derivado das linhas.</summary>
    public event Action? SelecaoMudou;

    /// <summary>
    /// This runs only when the value actually changes, in either direction, so the counter is never
    /// bumped twice for the same state.
    /// </summary>
    partial void OnSelecionadoChanged(bool value)
        => SelecaoMudou?.Invoke();
}
