using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Estado da tela de importação de pré-vendas:
/// - A pesquisa: período de emissão, cliente, vendedor e número do pedido.
/// - O resultado: o grid de <see cref="OrcamentoResumo"/>.
/// - A marcação: quais linhas o caixa selecionou, e o que isso soma na tela.
/// </summary>
public partial class ImportarPreVendaViewModel : ViewModelBase
{
    /// <summary>Aviso quando a pesquisa não acha nada: "Nenhum registro encontrado, conforme criterios de pesquisa".</summary>
    public const string MsgNenhumRegistro =
        "Nenhum registro encontrado, conforme criterios de pesquisa";

    /// <summary>Aviso sem internet: "Computador sem acesso a Internet, não será possível importar".</summary>
    public const string MsgSemInternet = "Computador sem acesso a Internet, não será possível importar";

    /// <summary>
    /// Raised for the four derived flags because each reads Ocupado; without it, bound controls
    /// would keep their old enabled state while a search runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemResultados), nameof(PodeFiltrar), nameof(PodeFiltrarPorDocumento), nameof(PodeMarcarSemCliente))]
    public partial bool Ocupado { get; set; }

    /// <summary>Verdadeiro enquanto há um resultado de pesquisa na tela.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeFiltrar), nameof(PodeFiltrarPorDocumento), nameof(PodeMarcarSemCliente))]
    public partial bool Consultado { get; set; }

    /// <summary>Início do período de emissão. null = sem início.</summary>
    [ObservableProperty] public partial DateTime? Inicio { get; set; }

    /// <summary>Fim do período de emissão. null = sem fim.</summary>
    [ObservableProperty] public partial DateTime? Fim { get; set; }

    /// <summary>Cliente para filtrar a pré-venda. null (combo em branco) = sem cliente.</summary>
    [NotifyPropertyChangedFor(nameof(PodeMarcarSemCliente)), ObservableProperty] public partial PessoaLinha? Cliente { get; set; }

    /// <summary>Vendedor para filtrar as pré-vendas. null (combo em branco) = sem vendedor.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeMarcarSemCliente))] public partial VendedorLinha? Vendedor { get; set; }

    /// <summary>
    /// Número do pedido como digitado, PARA EXIBIR. O valor convertido está em <see cref="NumeroPedido"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumeroPedido), nameof(PodeFiltrarPorDocumento), nameof(PodeMarcarSemCliente))]
    public partial string Pedido { get; set; } = "";

    /// <summary>
    /// O número do pedido convertido. Texto que não é um inteiro positivo dá null.
    /// </summary>
    public long? NumeroPedido => long.TryParse(Pedido?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0
        ? n
        : null;

    /// <summary>Sem consulta em curso e sem nenhuma linha na lista.</summary>
    public bool SemResultados => !Ocupado && PreVendas.Count == 0;

    /// <summary>
    /// Com consulta em curso ou um resultado a revisar, não se filtra de novo. Depois de Limpar a consulta volta a
    /// valer normalmente.
    /// </summary>
    public bool PodeFiltrar => !Ocupado && !Consultado;

    /// <summary>Os demais filtros só valem quando não há número de pedido informado.</summary>
    public bool PodeFiltrarPorDocumento => PodeFiltrar && NumeroPedido is null;

    /// <summary>"Sem cliente" só pode ser marcado sem cliente e sem vendedor escolhidos.</summary>
    public bool PodeMarcarSemCliente => PodeFiltrarPorDocumento && Cliente is null && Vendedor is null;

    /// <summary>Há linhas na lista.</summary>
    public bool TemLinhas => PreVendas.Count > 0;

    /// <summary>
    /// Only offered while PodeMarcarSemCliente holds; LimparPesquisa resets it to false with the
    /// other filters.
    /// </summary>
    [ObservableProperty]
    public partial bool SemCliente { get; set; }

    /// <summary>Linha corrente do grid.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalSelecionado), nameof(TotalSelecionadoTexto))]
    public partial LinhaPreVendaImportar? Atual { get; set; }

    /// <summary>Texto de situação da pesquisa.</summary>
    [ObservableProperty] public partial string Situacao { get; set; } = "";

    /// <summary>
    /// Set once at construction through init; the view model never changes this list afterwards.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<VendedorLinha> Vendedores { get; init; } = [];


    /// <summary>
    /// Every change to this collection refreshes the counts and totals, so lines should be swapped
    /// through Trocar rather than edited directly.
    /// </summary>
    public ObservableCollection<LinhaPreVendaImportar> PreVendas { get; } = [];

    /// <summary>
    /// The collection does not report changes to an item's Selecionado, so this handler only covers
    /// adds, removes and clears; marking a row is picked up through SelecaoMudou instead.
    /// </summary>
    public ImportarPreVendaViewModel() => PreVendas.CollectionChanged += (_, _) =>
    {
        OnPropertyChanged(nameof(SemResultados));
        OnPropertyChanged(nameof(TemLinhas));
        AtualizarSelecao();
    };

    /// <summary>
    /// Quem o caixa marcou.
    /// </summary>
    public IReadOnlyList<OrcamentoResumo> Marcados =>
        [.. PreVendas.Where(l => l.Selecionado).Select(l => l.PreVenda)];

    /// <summary>Quantas linhas estão marcadas.</summary>
    public int QtdSelecionados => PreVendas.Count(l => l.Selecionado);

    /// <summary>
    /// O total das linhas marcadas; sem nenhuma marcada, o valor da linha corrente.
    /// </summary>
    public decimal TotalSelecionado => QtdSelecionados > 0
        ? PreVendas.Where(l => l.Selecionado).Sum(l => l.PreVenda.ValTotal)
        : Atual?.PreVenda.ValTotal ?? 0m;

    /// <summary>&quot;N selecionado(s)&quot;.</summary>
    public string SelecaoTexto => $"{QtdSelecionados} selecionado(s)";

    /// <summary>
    /// "TOTAL SELECIONADO: R$&#160;x.xxx,xx", formatado pt-BR.
    /// </summary>
    public string TotalSelecionadoTexto => "TOTAL SELECIONADO: " + TotalSelecionado.ToString("C2", PtBr);

    /// <summary>Estado do cabeçalho: marcados, desmarcados ou um no meio.</summary>
    public bool? MarcacaoGeral
    {
        // An empty list counts as unmarked, not all marked, because the Count check runs before
        // All, which is true on an empty sequence.
        get => PreVendas.Count > 0 && PreVendas.All(l => l.Selecionado) ? true
             : PreVendas.Any(l => l.Selecionado) ? null
             : false;
        // The indeterminate value null from the header checkbox unmarks everything, since only
        // true marks.
        set => MarcarTodos(value == true);
    }

    /// <summary>Marca ou desmarca tudo, como o seletor do grid.</summary>
    public void MarcarTodos(bool marcado)
    {
        // Each row raises SelecaoMudou as it changes, so the totals are recalculated once per row
        // here and then once more below.
        foreach (var linha in PreVendas) linha.Selecionado = marcado;
        AtualizarSelecao();
    }

    /// <summary>Marca ou desmarca a linha corrente.</summary>
    public void AlternarMarcacaoDaAtual()
    {
        if (Atual is null) return;
        // The totals update through the row's SelecaoMudou handler, not here.
        Atual.Selecionado = !Atual.Selecionado;
    }

    /// <summary>
    /// Every property computed from the marks is listed here; a new one needs adding, or the screen
    /// will show a stale value.
    /// </summary>
    private void AtualizarSelecao()
    {
        OnPropertyChanged(nameof(Marcados));
        OnPropertyChanged(nameof(QtdSelecionados));
        OnPropertyChanged(nameof(SelecaoTexto));
        OnPropertyChanged(nameof(TotalSelecionado));
        OnPropertyChanged(nameof(TotalSelecionadoTexto));
        OnPropertyChanged(nameof(MarcacaoGeral));
    }

    /// <summary>
    /// Substitui o resultado. Devolve falso quando não veio nada.
    /// </summary>
    public bool AplicarResultado(IReadOnlyList<OrcamentoResumo> lista)
    {
        ArgumentNullException.ThrowIfNull(lista);
        // Lines are built before the swap, so a failed conversion leaves the old result on screen.
        Trocar(lista.Select(p => new LinhaPreVendaImportar(p)).ToList());
        // An empty result leaves Consultado false so the filters stay editable for another
        // attempt; the caller shows MsgNenhumRegistro when this returns false.
        Consultado = PreVendas.Count > 0;
        Situacao = Consultado ? $"{PreVendas.Count} pré-venda(s)" : "";
        return Consultado;
    }

    /// <summary>
    /// Limpa o resultado e todos os filtros.
    /// </summary>
    public void LimparPesquisa()
    {
        // Done first so the grid is emptied before the filter properties notify.
        Trocar([]);
        Consultado = false;
        Cliente = null;
        Vendedor = null;
        Pedido = "";
        Inicio = null;
        Fim = null;
        SemCliente = false;
        Situacao = "";
    }

    /// <summary>
    /// Reordena o que está na tela. A linha corrente segue com o usuário quando ainda está na lista.
    /// </summary>
    public void Ordenar<TChave>(Func<OrcamentoResumo, TChave> chave)
    {
        ArgumentNullException.ThrowIfNull(chave);
        var atual = Atual;
        // OrderBy is a stable sort, so rows with equal keys keep their order; the same row objects
        // are reused, so their marks survive.
        Trocar([.. PreVendas.OrderBy(l => chave(l.PreVenda))]);
        // Trocar has already moved Atual to the first row, so the saved row is put back; with an
        // empty list this yields null.
        Atual = atual is not null && PreVendas.Contains(atual) ? atual : PreVendas.FirstOrDefault();
    }

    private void Trocar(IReadOnlyList<LinhaPreVendaImportar> linhas)
    {
        // Handlers are detached from the old rows so a removed row can no longer change the
        // totals.
        foreach (var antiga in PreVendas) antiga.SelecaoMudou -= AtualizarSelecao;
        PreVendas.Clear();
        foreach (var linha in linhas)
        {
            linha.SelecaoMudou -= AtualizarSelecao; // evita assinar o mesmo evento duas vezes
            linha.SelecaoMudou += AtualizarSelecao;
            PreVendas.Add(linha);
        }
        // The first row becomes current, which matters because with nothing marked
        // TotalSelecionado shows that row's value.
        Atual = PreVendas.FirstOrDefault();
        AtualizarSelecao();
    }

    /// <summary>
    /// Fixed culture so the total always prints as R$ with a comma for decimals, whatever the
    /// machine's settings.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
}
