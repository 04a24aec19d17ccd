using CommunityToolkit.Mvvm.ComponentModel;

namespace Pdv.App.ViewModels;

/// <summary>
/// Uma linha do faturamento de uma venda consignada. O que se fatura é o que <b>permanece na venda nova</b>
/// (<c>QtdFaturar</c>); o resto do saldo volta para o estoque na mesma baixa (<c>QtdDevolver</c>).
/// </summary>
public sealed partial class LinhaBaixaConsignado : ObservableObject
{
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    public LinhaBaixaConsignado(Nucleo.Venda.ItemOrcamento item)
    {
        // Every derived property reads Item, so a null item is refused here.
        Item = item ?? throw new System.ArgumentNullException(nameof(item));
        // Starting at the full balance makes QtdDevolver zero, so nothing returns to stock unless
        // the operator lowers the quantity.
        QtdFaturar = item.Saldo; // começa com o saldo inteiro
    }

    public Nucleo.Venda.ItemOrcamento Item { get; }

    // Campos do item, já aparados para a exibição.
    public string CodInterno => Item.CodInterno.Trim();
    public string CodEan => Item.CodEan.Trim();
    public string Descricao => Item.Descricao.Trim();
    public string Marca => Item.Marca.Trim();
    /// <summary>A linha de detalhe sob a descrição: a marca, quando há, e o saldo em aberto.</summary>
    public string Detalhe => Marca.Length > 0 ? $"{Marca} · SALDO {SaldoTexto}" : $"SALDO {SaldoTexto}";

    // Status calculado pelo repositório, já contando o que volta nesta baixa.
    public string StatusCondicional => Nucleo.Venda.OrcamentoRepositorio.StatusDoItem(Item.Qtd, QtdDevolvida);
    /// <summary>
    /// Only the two return labels from the repository are mapped. Any other status shows as open.
    /// </summary>
    public string StatusTexto => StatusCondicional switch
    {
        "Devolvido Parcial" => "DEV. PARCIAL",
        "Devolvido Total" => "DEV. TOTAL",
        _ => "EM ABERTO",
    };
    /// <summary>
    /// This depends on the exact status text the repository returns.
    /// </summary>
    public bool DevolvidoParcial => StatusCondicional == "Devolvido Parcial";
    /// <summary>
    /// This compares the total returned, including this return, directly against the item quantity.
    /// It does not rely on the repository status text.
    /// </summary>
    public bool DevolvidoTotal => QtdDevolvida == Item.Qtd;

    /// <summary>Quantos desta linha ficam na venda nova (começa com o saldo).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QtdDevolver), nameof(TotalFaturar),
        nameof(QtdFaturarTexto), nameof(QtdDevolverTexto), nameof(TotalFaturarTexto),
        nameof(QtdDevolvida), nameof(QtdDevolvidaTexto), nameof(StatusCondicional), nameof(StatusTexto), nameof(DevolvidoParcial), nameof(DevolvidoTotal))]
    private decimal _qtdFaturar;

    /// <summary>O que volta para o estoque nesta baixa: o saldo menos o que fica na venda nova.</summary>
    public decimal QtdDevolver => Item.Saldo - QtdFaturar;

    /// <summary>Devolução total desta linha, já somando o que volta nesta baixa.</summary>
    public decimal QtdDevolvida => Item.QtdDevolvida + QtdDevolver;

    /// <summary>Valor do que fica na venda nova: quantidade vezes o unitário líquido, menos o rateio do
    /// desconto e mais o rateio do acréscimo sobre o saldo, arredondados em 2 casas. Sem saldo, zero.</summary>
    public decimal TotalFaturar => Item.Saldo <= 0m
        ? 0m
        : Nucleo.Venda.RoundAbnt.Arredondar(
            QtdFaturar * Item.ValUnitarioLiquido
            - Nucleo.Venda.RoundAbnt.Arredondar(Item.ValDescontoVenda * QtdFaturar / Item.Saldo, 2)
            + Nucleo.Venda.RoundAbnt.Arredondar(Item.ValAcrescimoVenda * QtdFaturar / Item.Saldo, 2),
            2);

    // Textos de exibição, na cultura pt-BR.
    public string QtdFaturarTexto => QtdFaturar.ToString("#,##0.###", PtBr);
    /// <summary>
    /// This can be negative if QtdFaturar is ever set above the balance. The view model resets such
    /// values to the balance.
    /// </summary>
    public string QtdDevolverTexto => QtdDevolver.ToString("#,##0.###", PtBr);
    public string SaldoTexto => Item.Saldo.ToString("#,##0.###", PtBr);
    public string QuantidadeTexto => Item.Qtd.ToString("#,##0.###", PtBr);
    public string QtdDevolvidaTexto => QtdDevolvida.ToString("#,##0.###", PtBr);
    public string DescontoTexto => Item.ValDescontoItem.ToString("#,##0.00", PtBr);
    public string UnitarioTexto => Item.ValUnitarioBruto.ToString("#,##0.00", PtBr);
    /// <summary>
    /// Example with balance 4, 3 kept, net unit 10, sale discount 5 and no surcharge: 30 -
    /// round(5*3/4 = 3.75) = 26,25. When the whole balance is kept, the share equals the full
    /// discount.
    /// </summary>
    public string TotalFaturarTexto => TotalFaturar.ToString("#,##0.00", PtBr);
    /// <summary>
    /// The view model sets this from the row position, true on odd indexes, for alternating row
    /// shading.
    /// </summary>
    [ObservableProperty] private bool _par;

    /// <summary>Renotifica os textos editáveis, para a célula voltar a mostrar o valor atual
    /// quando a quantidade é recusada.</summary>
    internal void RestaurarTextos()
    {
        // If a refused value leaves QtdFaturar equal to its current value, the generated setter
        // raises nothing. The cell would then keep the typed text unless these properties are
        // renotified here.
        OnPropertyChanged(nameof(QtdFaturarTexto));
        OnPropertyChanged(nameof(QtdDevolverTexto));
        OnPropertyChanged(nameof(QtdDevolvidaTexto));
        OnPropertyChanged(nameof(TotalFaturarTexto));
    }
}
