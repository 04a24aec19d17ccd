/*
 * Holds the screen state for correcting an already issued sale: identification and key text, a
 * notice with an error flag, and an observable list of item rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>Correcao de uma venda ja emitida (NFC-e).</summary>
public partial class CorrecaoNfceViewModel : ViewModelBase
{
    [ObservableProperty] private string _identificacao = "";
    [ObservableProperty] private string _chave = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemAviso))] private string? _aviso = "";
    [ObservableProperty] private bool _avisoEhErro;
    /// <summary>
    /// Null, empty or whitespace-only notice text counts as no notice.
    /// </summary>
    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    /// <summary>
    /// Both methods set the text and the error flag together, so the flag always matches the latest
    /// notice.
    /// </summary>
    public void AvisarErro(string texto) { Aviso = texto; AvisoEhErro = true; }
    public void AvisarSucesso(string texto) { Aviso = texto; AvisoEhErro = false; }

    public ObservableCollection<ItemCorrecaoViewModel> Itens { get; } = new();
}
