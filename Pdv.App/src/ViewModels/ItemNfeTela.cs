using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pdv.App.ViewModels;

/// <summary>Uma linha de item de entrada por NF-e, com o CFOP digitado e o CFOP confirmado.</summary>
public sealed partial class ItemNfeTela : ObservableObject
{
    public ItemNfeTela(int numItem, string cfopDigitado)
    {
        NumItem = numItem;
        // A null typed code becomes empty, and both fields start equal, so a new item never shows
        // a pending edit.
        Cfop = cfopDigitado ?? "";
        CfopConfirmado = cfopDigitado ?? "";
    }

    public int NumItem { get; }
    /// <summary>
    /// Invariant culture keeps the item number free of culture-specific digit grouping.
    /// </summary>
    public string NumItemTexto => NumItem.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty] private string descricao = "";
    [ObservableProperty] private string linhaCodigos = "";
    [ObservableProperty] private string linhaValores = "";
    [ObservableProperty] private string qtdTexto = "";
    [ObservableProperty] private string unitarioTexto = "";
    [ObservableProperty] private string descontoTexto = "";
    [ObservableProperty] private string totalTexto = "";

    /// <summary>
    /// Every keystroke in the code re-raises TemEdicaoPendente, so the pending flag tracks typing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEdicaoPendente))]
    private string cfop = "";

    [ObservableProperty] private string cfopRegra = "";
    [ObservableProperty] private bool cfopRecusado;
    [ObservableProperty] private bool recusado;
    [ObservableProperty] private bool avisado;
    [ObservableProperty] private bool par;

    /// <summary>CFOP confirmado. Só muda quando o operador confirma.</summary>
    public string CfopConfirmado { get; private set; }

    /// <summary>Indica que o CFOP digitado ainda não foi confirmado.</summary>
    public bool TemEdicaoPendente => (Cfop ?? "") != CfopConfirmado;

    internal void Confirmar(string cfop)
    {
        // Set before Cfop, so the notification raised by changing Cfop already compares against
        // the new confirmed value.
        CfopConfirmado = cfop;
        if (Cfop != cfop) Cfop = cfop;
        // Raised explicitly because CfopConfirmado has no notification of its own and Cfop raises
        // nothing when it already matches.
        OnPropertyChanged(nameof(TemEdicaoPendente));
    }
}
