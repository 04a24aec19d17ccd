using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>Janela "Importar orçamento": filtros, resultado e o total da seleção.</summary>
public partial class ImportarOrcamentoViewModel : ViewModelBase
{
    public const string MsgNenhumRegistro = "Nenhum registro encontrado, conforme criterios de pesquisa";
    public const string MsgSemInternet = "Computador sem acesso a Internet, não será possível importar";

    private static readonly CultureInfo PtBr = new("pt-BR");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemResultados))][NotifyPropertyChangedFor(nameof(PodeFiltrar))]
    private bool _ocupado;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(PodeFiltrar))]
    private bool _consultado;

    [ObservableProperty]
    private DateTime? _inicio;

    [ObservableProperty]
    private DateTime? _fim;

    [ObservableProperty]
    private PessoaLinha? _cliente;

    [ObservableProperty]
    private VendedorLinha? _vendedor;

    /// <summary>Os vendedores cadastrados, para o combo de filtro.</summary>
    public IReadOnlyList<VendedorLinha> Vendedores { get; init; } = [];

    /// <summary>O resultado da pesquisa, na ordem em que chegou.</summary>
    public ObservableCollection<LinhaOrcamentoImportar> Orcamentos { get; } = [];

    /// <summary>A linha do orçamento atualmente aberto. É uma escolha distinta da marcação.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalSelecionado))][NotifyPropertyChangedFor(nameof(TotalSelecionadoTexto))]
    private LinhaOrcamentoImportar? _atual;

    public ImportarOrcamentoViewModel()
    {
        // Every add, remove or clear recomputes the empty-list flags and all selection totals, so
        // callers never raise them by hand.
        Orcamentos.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SemResultados));
            OnPropertyChanged(nameof(TemLinhas));
            AtualizarSelecao();
        };
    }

    // ---- Estado da tela -----------------------------------------------------

    /// <summary>A lista está vazia, fora de uma consulta em andamento?</summary>
    public bool SemResultados => !Ocupado && Orcamentos.Count == 0;

    /// <summary>Dá para rodar o filtro de novo? Some enquanto o resultado está aí, até "Limpar".</summary>
    public bool PodeFiltrar => !Ocupado && !Consultado;

    /// <summary>Tem algo na lista?</summary>
    public bool TemLinhas => Orcamentos.Count > 0;

    // ---- Marcação e totais --------------------------------------------------

    /// <summary>
    /// Os orçamentos marcados para importar, em ordem. <b>Não inclui</b> o aberto: a marcação e o aberto são escolhas distintas.
    /// </summary>
    public IReadOnlyList<OrcamentoResumo> Marcados =>
        Orcamentos.Where(l => l.Selecionado).Select(l => l.Orcamento).ToArray();

    public int QtdSelecionados => Orcamentos.Count(l => l.Selecionado);

    /// <summary>Total dos marcados; sem marcação, o do orçamento aberto.</summary>
    public decimal TotalSelecionado => QtdSelecionados > 0
        ? Orcamentos.Where(l => l.Selecionado).Sum(l => l.Orcamento.ValTotal)
        : Atual?.Orcamento.ValTotal ?? 0m;

    public string SelecaoTexto => $"{QtdSelecionados} selecionado(s)";

    public string TotalSelecionadoTexto => "TOTAL SELECIONADO: " + TotalSelecionado.ToString("C2", PtBr);

    // ---- Marcação ("selecionar todos") ---------------------------------------

    /// <summary>O estado do checkbox do cabeçalho: marcado quando todos estão, indeterminado (null) na mistura.</summary>
    public bool? MarcacaoGeral
    {
        // The Count guard matters because All on an empty list is true. Without it, an empty list
        // would show the header box as ticked.
        get => Orcamentos.Count > 0 && Orcamentos.All(l => l.Selecionado) ? true
             : Orcamentos.Any(l => l.Selecionado) ? null : false;
        // Clicking the header box while it is indeterminate arrives as null, and null unticks
        // every row.
        set => MarcarTodos(value == true);
    }

    /// <summary>Marca ou desmarca a lista toda.</summary>
    public void MarcarTodos(bool marcado)
    {
        foreach (var linha in Orcamentos)
            linha.Selecionado = marcado;

        // This is raised once more at the end, so the header and totals also refresh when the list
        // is empty and no row changes.
        AtualizarSelecao();
    }

    /// <summary>Inverte a marcação do aberto — o duplo clique na linha.</summary>
    public void AlternarMarcacaoDaAtual()
    {
        // This does nothing when no row is open, which is the case whenever the list is empty.
        if (Atual is null)
            return;

        Atual.Selecionado = !Atual.Selecionado;
    }

    private void AtualizarSelecao()
    {
        OnPropertyChanged(nameof(Marcados));
        OnPropertyChanged(nameof(QtdSelecionados));
        OnPropertyChanged(nameof(SelecaoTexto));
        OnPropertyChanged(nameof(TotalSelecionado));
        OnPropertyChanged(nameof(TotalSelecionadoTexto));
        OnPropertyChanged(nameof(MarcacaoGeral));
    }

    // ---- Pesquisa e ordenação ------------------------------------------------

    /// <summary>O cabeçalho do resultado: "3 orçamento(s)", ou vazio.</summary>
    [ObservableProperty]
    private string _situacao = "";

    /// <summary>Aplica o resultado de uma consulta.</summary>
    public bool AplicarResultado(IReadOnlyList<OrcamentoResumo> lista)
    {
        // A null list is rejected before anything is cleared, so the current result survives a bad
        // call.
        ArgumentNullException.ThrowIfNull(lista);

        Trocar(lista.Select(o => new LinhaOrcamentoImportar(o)).ToList());
        // An empty result leaves Consultado false, so the filter button stays available and the
        // method returns false.
        Consultado = Orcamentos.Count > 0;
        Situacao = Consultado
            ? $"{Orcamentos.Count} orçamento(s)"
            : "";
        return Consultado;
    }

    /// <summary>"Limpar": os filtros e a lista voltam ao abrir da tela.</summary>
    public void LimparPesquisa()
    {
        Trocar(Array.Empty<LinhaOrcamentoImportar>());
        Consultado = false;
        Cliente = null;
        Vendedor = null;
        Inicio = null;
        Fim = null;
        Situacao = "";
    }

    /// <summary>"Ordenar por": troca a ordem da lista — o orçamento aberto e a marcação não saem do lugar.</summary>
    public void Ordenar<TChave>(Func<OrcamentoResumo, TChave> chave)
    {
        ArgumentNullException.ThrowIfNull(chave);

        // Trocar resets Atual to the first row, so the open row is kept here and put back
        // afterwards.
        var selecionado = Atual;
        // ToList must run before Trocar. Trocar clears Orcamentos, and a lazy query would then
        // sort an already emptied list. OrderBy is stable, so ties keep their current order.
        Trocar(Orcamentos.OrderBy(l => chave.Invoke(l.Orcamento)).ToList());
        // The same row instances are reused, so their ticks survive the sort untouched.
        Atual = selecionado is not null && Orcamentos.Contains(selecionado) ? selecionado : Orcamentos.FirstOrDefault();
    }

    /// <summary>"Ordenar por" do cabeçalho, pela chave da coluna.</summary>
    public void Ordenar(string chave)
    {
        switch (chave)
        {
            case "data": Ordenar(o => o.DataOrcamento); break;
            case "cupom": Ordenar(o => o.NumOrcamento); break;
            case "cpf": Ordenar(o => o.CpfCliente); break;
            case "cliente": Ordenar(o => o.NomeCliente); break;
            case "total": Ordenar(o => o.ValTotal); break;
            case "obs": Ordenar(o => o.Observacao); break;
            case "obsInterna": Ordenar(o => o.ObservacaoInterna); break;
            case "validade": Ordenar(o => o.ValidadeProposta); break;
        }
    }

    /// <summary>O Enter na grade confirma quando há marcados ou um orçamento aberto.</summary>
    public bool PodeConfirmar() => !Ocupado && (QtdSelecionados > 0 || Atual is not null);

    private void Trocar(IReadOnlyList<LinhaOrcamentoImportar> linhas)
    {
        // Rows that leave the list are detached, so a stale row can no longer refresh this screen.
        foreach (var antiga in Orcamentos)
            antiga.SelecaoMudou -= AtualizarSelecao;

        Orcamentos.Clear();
        foreach (var linha in linhas)
        {
            // Removing before adding prevents a double subscription when a row is re-added, as in
            // Ordenar. A double subscription would fire the refresh twice per tick.
            linha.SelecaoMudou -= AtualizarSelecao;
            linha.SelecaoMudou += AtualizarSelecao;
            Orcamentos.Add(linha);
        }

        // Atual becomes null when the list is empty.
        Atual = Orcamentos.FirstOrDefault();
        AtualizarSelecao();
    }
}
