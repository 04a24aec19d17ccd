using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// Secao de pagamentos de uma venda.
public sealed partial class PagamentoSecaoViewModel : ViewModelBase
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public PagamentosVenda Pagamentos { get; } = new();

    public ObservableCollection<FormaAmigavel> FormasDisponiveis { get; } = new();

    public ObservableCollection<FormaGradeItem> Formas { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostraVencimento))]
    [NotifyPropertyChangedFor(nameof(MostraParcelas))]
    private FormaAmigavel? formaSelecionada;

    /// <summary>
    /// Due date is hidden for TpoForma 0, 3 and 8 and for no selection. MostraParcelas mirrors
    /// this, so both fields always appear together.
    /// </summary>
    public bool MostraVencimento =>
        FormaSelecionada is { } forma && forma.Forma.TpoForma is not (0 or 3 or 8);

    public bool MostraParcelas => MostraVencimento;

    [ObservableProperty] private string legenda = "(OPCIONAL)";

    [ObservableProperty] private string valRecebidoTexto = "0,00";

    [ObservableProperty] private string vencimentoTexto = "";

    [ObservableProperty] private string qtdParcelasTexto = "1";

    [ObservableProperty] private bool arredondarParcelas;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemFormas))]
    private string totalPagoTexto = "R$ 0,00";

    [ObservableProperty] private string trocoTexto = "R$ 0,00";

    public bool TemFormas => Formas.Count > 0;

    [ObservableProperty] private bool habilitado = true;

    [ObservableProperty] private bool incluindo;

    /// Recalcula o que falta e monta a grade com as formas ja incluidas.
    /// <param name="preservarValorDigitado">Quando true, nao sobrescreve
    /// o campo Val.Recebido (usa o que o usuario ja digitou). Usado ao
    /// incluir uma nova forma: o usuario digitou o valor dessa forma e
    /// nao queremos pisar nele.</param>
    public void Refrescar(decimal subtotal, bool preservarValorDigitado = false)
    {
        // The grid is rebuilt from Pagamentos on every call, so Pagamentos is the only source of
        // truth for included payments.
        Formas.Clear();
        foreach (FormaIncluida forma in Pagamentos.Formas)
            Formas.Add(new FormaGradeItem(forma));

        TotalPagoTexto = Moeda(Pagamentos.TotalRecebido);
        TrocoTexto = Moeda(Pagamentos.TrocoPara(subtotal));

        if (!preservarValorDigitado)
        {
            decimal restante = Pagamentos.RestantePara(subtotal);
            // Prefills the amount still owed in pt-BR format, e.g. 1234.5 becomes "1.234,50". Zero
            // or negative remaining shows "0,00" instead of a negative value.
            ValRecebidoTexto = restante > 0m ? restante.ToString("#,##0.00", PtBr) : "0,00";
        }

        // Formas is a plain collection, so TemFormas only re-evaluates when raised by hand. The
        // TotalPagoTexto notification can miss it when the formatted total comes out unchanged,
        // for example clearing the grid while the total stays R$ 0,00.
        OnPropertyChanged(nameof(TemFormas));
    }

    private static string Moeda(decimal valor) => "R$ " + valor.ToString("#,##0.00", PtBr);
}
