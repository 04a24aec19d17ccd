using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo;

namespace Pdv.App.ViewModels;

/// <summary>Saldo do cliente: liberado e em haver. Quem imprime é a janela; aqui só se
/// mostra o saldo e se pede a impressão.</summary>
public partial class ConsultaSaldoViewModel : ViewModelBase
{
    /// <summary>
    /// Pinned to pt-BR so amounts format the same whatever the machine culture is; 1234.5 shows as
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemPessoa), nameof(NomePessoa))]
    private PessoaLinha? pessoa;

    /// <summary>
    /// Starts as the formatted zero, so the screen never shows an empty balance before MostrarSaldo
    /// runs.
    /// </summary>
    [ObservableProperty] private string saldoLiberadoTexto = (0m).ToString("N2", PtBr);
    [ObservableProperty] private string haverTexto = (0m).ToString("N2", PtBr);

    /// <summary>
    /// Nothing here ever sets this back to false, so once a balance has been shown, printing stays
    /// enabled even if Pessoa changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeImprimir))]
    private bool temSaldoCarregado;

    public bool TemPessoa => Pessoa is not null;
    public string NomePessoa => Pessoa?.Nome ?? "";

    /// <summary>Havendo saldo carregado, o botão de imprimir fica clicável.</summary>
    public bool PodeImprimir => TemSaldoCarregado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAviso))]
    private string aviso = "";

    [ObservableProperty] private bool avisoEhErro;
    [ObservableProperty] private bool ocupado;

    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    /// <summary>Mostra o saldo de uma pessoa, já formatado.</summary>
    public void MostrarSaldo(decimal liberado, decimal haver)
    {
        // Both balances always use the same N2 format, so they line up on screen: two decimals,
        // with dot grouping and comma decimals.
        SaldoLiberadoTexto = liberado.ToString("N2", PtBr);
        HaverTexto = haver.ToString("N2", PtBr);
        TemSaldoCarregado = true;
    }

    /// <summary>Mostra um aviso de erro.</summary>
    public void AvisarErro(string texto)
    {
        Aviso = texto;
        AvisoEhErro = true;
    }

    /// <summary>
    /// Setting Aviso to text fires TemAviso; AvisoEhErro only picks the styling, so a blank text
    /// hides the message whatever its kind.
    /// </summary>
    public void AvisarSucesso(string texto)
    {
        Aviso = texto;
        AvisoEhErro = false;
    }

    /// <summary>A tela pede a impressão do saldo; a janela que ligou, envia.</summary>
    public event Func<Task>? ImpressaoPedida;

    /// <summary>
    /// With no window subscribed this returns a completed task, so the await is a no-op instead of
    /// a null dereference. With several handlers only the last handler's task is returned.
    /// </summary>
    public Task PedirImpressaoAsync() => ImpressaoPedida?.Invoke() ?? Task.CompletedTask;
}
