/*
 * Holds the customer identified for the sale and derives display values from its loyalty discount
 * percentage, plus a notice text whose error flag is set by the two notice methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

/// <summary>
/// Dialogo para identificar o cliente fidelidade da venda.
/// </summary>
public partial class ClienteFidelidadeViewModel : ViewModelBase
{
    /// <summary>
    /// Each change to Cliente raises notifications for the listed derived properties, so bindings
    /// on them refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemCliente))]
    [NotifyPropertyChangedFor(nameof(NomeCliente))]
    [NotifyPropertyChangedFor(nameof(PercentualTexto))]
    [NotifyPropertyChangedFor(nameof(TemPercentual))]
    [NotifyPropertyChangedFor(nameof(MostraAvisoSemDesconto))]
    private Pdv.Dados.Repositorios.ClienteFinanceiro? cliente;

    public bool TemCliente => Cliente is not null;
    public string NomeCliente => Cliente?.Nome ?? "";

    /// <summary>Percentual de desconto de fidelidade cadastrado para esse cliente.</summary>
    public decimal Percentual => Cliente?.PercDescontoFidelidade ?? 0m;
    public bool TemPercentual => Percentual > 0m;
    /// <summary>
    /// Shown when a customer is set but its percentage is zero or below; for example, 0 shows it
    /// and 5 does not.
    /// </summary>
    public bool MostraAvisoSemDesconto => TemCliente && Percentual <= 0m;
    public string PercentualTexto => ClienteFidelidadeDoCupom.Percentual(Percentual);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAviso))]
    private string aviso = "";

    [ObservableProperty]
    private bool avisoEhErro;

    /// <summary>
    /// Whitespace-only text counts as no notice.
    /// </summary>
    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    /// <summary>
    /// Text and flag are set together so the notice's styling matches the message.
    /// </summary>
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
