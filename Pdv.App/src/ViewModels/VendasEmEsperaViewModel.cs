using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>Uma linha de venda em espera, pronta para exibir na lista.</summary>
/// <param name="espera">Resumo da venda em espera.</param>
/// <param name="par">Se a linha é par (zebra da lista).</param>
public sealed class LinhaVendaEspera(VendaEsperaResumo espera, bool par)
{
    /// <summary>
    /// Formats with pt-BR explicitly, so numbers and dates read the same whatever culture the
    /// machine runs under.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Resumo da venda em espera.</summary>
    public VendaEsperaResumo Espera { get; } = espera ?? throw new ArgumentNullException(nameof(espera));

    /// <summary>Se a linha é par (zebra da lista).</summary>
    public bool Par { get; } = par;

    /// <summary>Código da venda em espera.</summary>
    public string NumeroTexto => Espera.CodVenda.ToString(PtBr);

    /// <summary>Data e hora em que a venda entrou em espera.</summary>
    public string DataTexto => Espera.DtaCadastro.ToString("dd/MM/yyyy HH:mm", PtBr);

    /// <summary>Quantidade de itens lançados na venda.</summary>
    public string ItensTexto => Espera.QtdItens.ToString(PtBr);

    /// <summary>Total da venda.</summary>
    public string TotalTexto => Espera.ValTotal.ToString("#,##0.00", PtBr);

    /// <summary>Há quanto tempo a venda está em espera.</summary>
    public string IdadeTexto
    {
        get
        {
            // Compares calendar dates, not elapsed hours: a sale held at 23:50 shows "ontem" ten
            // minutes later. A future date gives zero or less and shows "hoje".
            int dias = (DateTime.Today - Espera.DtaCadastro.Date).Days;
            return dias <= 0 ? "hoje" : dias == 1 ? "ontem" : $"há {dias} dias";
        }
    }
}

/// <summary>
/// Um item da venda em espera: produto, quantidade, preço unitário, desconto
/// e subtotal, prontos para exibir na grade.
/// </summary>
/// <param name="item">Item da venda em espera.</param>
/// <param name="par">Se a linha é par (zebra da lista).</param>
public sealed class LinhaItemEspera(ItemVendaEspera item, bool par)
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Item da venda em espera.</summary>
    public ItemVendaEspera Item { get; } = item ?? throw new ArgumentNullException(nameof(item));

    /// <summary>Linha é par (zebra da lista).</summary>
    public bool Par { get; } = par;

    /// <summary>Código interno do produto; cai no PLU quando está em branco.</summary>
    public string CodInterno =>
        Item.CodInterno.Trim().Length > 0 ? Item.CodInterno.Trim() : Item.CodPlu.ToString(PtBr);

    /// <summary>Código de barras do produto.</summary>
    public string CodEan => Item.CodEan.Trim();

    /// <summary>Descrição do produto.</summary>
    public string Descricao => Item.Descricao.Trim();

    /// <summary>Quantidade vendida, com até três casas.</summary>
    public string QtdTexto => Item.Qtd.ToString("#,##0.###", PtBr);

    /// <summary>Preço unitário do produto.</summary>
    public string UnitarioTexto => Item.ValUnitario.ToString("#,##0.00", PtBr);

    /// <summary>Desconto aplicado no item.</summary>
    public string DescontoTexto => Item.ValDescontoItem.ToString("#,##0.00", PtBr);

    /// <summary>Subtotal do item.</summary>
    public string SubtotalTexto => Item.Subtotal.ToString("#,##0.00", PtBr);

    /// <summary>Produto sem cadastro.</summary>
    public bool SemCadastro => !Item.TemCadastro;
}

/// <summary>
/// Conteúdo da janela "Vendas em espera": as esperas do caixa em linhas já prontas
/// para a lista, e os itens da venda selecionada.
/// </summary>
public sealed partial class VendasEmEsperaViewModel : ViewModelBase
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Situação exibida quando não há venda em espera.</summary>
    public const string MsgVazia = "Não há venda em espera neste caixa.";

    /// <summary>Esperas atualmente na lista.</summary>
    public ObservableCollection<LinhaVendaEspera> Linhas { get; } = [];

    /// <summary>Itens da venda em espera selecionada.</summary>
    public ObservableCollection<LinhaItemEspera> Itens { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemSelecao))]
    private LinhaVendaEspera? _atual;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemResultados))]
    private bool _temLinhas;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemResultados))]
    private bool _ocupado;

    [ObservableProperty] private string _situacao = "";

    /// <summary>Aplica o resultado da consulta à lista.</summary>
    /// <param name="esperas">Vendas em espera; vazia mostra "Não há venda em espera neste caixa.".</param>
    public void Aplicar(IReadOnlyList<VendaEsperaResumo> esperas)
    {
        ArgumentNullException.ThrowIfNull(esperas);
        Linhas.Clear();
        int i = 0;
        foreach (VendaEsperaResumo e in esperas)
        {
            // Pre-increment makes the first row odd: rows 1, 3, 5 get Par false and rows 2, 4 get
            // Par true.
            Linhas.Add(new LinhaVendaEspera(e, ++i % 2 == 0));
        }

        // Set before TemLinhas and Ocupado change so SemResultados can be true right after the
        // first query that returns nothing.
        Consultou = true;
        // Consultou is a plain property without notification, so SemResultados has to be raised
        // here by hand.
        OnPropertyChanged(nameof(SemResultados));

        TemLinhas = Linhas.Count > 0;
        // Selects the first sale so the item grid always has a sale to show; null when the list is
        // empty.
        Atual = Linhas.Count > 0 ? Linhas[0] : null;
        if (!TemLinhas)
        {
            // With no sales nothing is selected to load items, so the grid of the previous query
            // is cleared here.
            Itens.Clear();
        }

        // Total of R$ 1234.5 across 3 sales shows "3 venda(s) em espera · total R$ 1.234,50".
        Situacao = TemLinhas
            ? $"{Linhas.Count} venda(s) em espera · total R$ {esperas.Sum(e => e.ValTotal).ToString("#,##0.00", PtBr)}"
            : MsgVazia;
    }

    /// <summary>Aplica os itens da venda em espera selecionada.</summary>
    /// <param name="itens">Itens a exibir; lista vazia limpa a grade.</param>
    public void AplicarItens(IReadOnlyList<ItemVendaEspera> itens)
    {
        ArgumentNullException.ThrowIfNull(itens);
        Itens.Clear();
        int i = 0;
        foreach (ItemVendaEspera it in itens)
        {
            // Same zebra rule as the sales list: the first item is odd.
            Itens.Add(new LinhaItemEspera(it, ++i % 2 == 0));
        }
    }

    /// <summary>Se já houve uma consulta; distingue "ainda não consultei" de "consultei e não há vendas".</summary>
    public bool Consultou { get; private set; }

    /// <summary>Mostra o estado vazio ("Não há venda em espera neste caixa."), depois de uma consulta sem resultados.</summary>
    public bool SemResultados => Consultou && !Ocupado && !TemLinhas;

    /// <summary>Há venda selecionada.</summary>
    public bool TemSelecao => Atual is not null;
}
