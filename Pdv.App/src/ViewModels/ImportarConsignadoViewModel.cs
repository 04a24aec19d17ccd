using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>ViewModel compartilhado pelas duas telas de consignado (PWIN0120.PRG:101-177):
/// o browse do proprio caixa e o hibrido que consulta os consignados de todos no ERP.
/// Estado, filtros e totais ficam aqui; a apresentacao (modal + grade + menu) sai do XAML.</summary>
public partial class ImportarConsignadoViewModel : ViewModelBase
{
    /// <summary>O Aviso(1) do SELE9WIN quando a pesquisa nao acha nada.</summary>
    public const string MsgNenhumRegistro = "Nenhum registro encontrado, conforme criterios de pesquisa";

    /// <summary>Mensagem do modo sem rede: a consulta so olha este caixa.</summary>
    public const string MsgSemRede = "Sem conexão com o ERP: mostrando só os consignados deste caixa.";

    /// <summary>
    /// While busy, or once a search has filled the grid, the filters are locked; the document and
    /// no-customer options build on PodeFiltrar, so they depend on these flags as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SemResultados), nameof(PodeFiltrar), nameof(PodeFiltrarPorDocumento), nameof(PodeMarcarSemCliente))]
    private bool _ocupado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeFiltrar), nameof(PodeFiltrarPorDocumento), nameof(PodeMarcarSemCliente))]
    private bool _consultado;

    [ObservableProperty] private DateTime? _inicio;
    [ObservableProperty] private DateTime? _fim;
    /// <summary>
    /// Choosing a customer locks the no-customer option.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeMarcarSemCliente))]
    private PessoaLinha? _cliente;
    /// <summary>
    /// A valid receipt number takes over the search, locking the document filter and the
    /// no-customer option.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumeroCupom), nameof(PodeFiltrarPorDocumento), nameof(PodeMarcarSemCliente))]
    private string _cupom = "";
    [ObservableProperty] private bool _semCliente;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAviso))]
    private string _aviso = "";
    [ObservableProperty] private string _situacao = "";

    /// <summary>O cupom tratado como numero (e do consignado ou dos de origem, conforme a consulta).
    /// Cupom ilegivel ou nao positivo cai em "sem filtro".</summary>
    public long? NumeroCupom =>
        long.TryParse(Cupom?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : null;

    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);
    public bool SemResultados => !Ocupado && Consignados.Count == 0;
    public bool PodeFiltrar => !Ocupado && !Consultado;
    /// <summary>
    /// Any positive receipt number in Cupom disables these options; an unreadable, zero or negative
    /// entry leaves them available.
    /// </summary>
    public bool PodeFiltrarPorDocumento => PodeFiltrar && !NumeroCupom.HasValue;
    /// <summary>
    /// The no-customer option is offered only when no customer and no receipt number are set.
    /// </summary>
    public bool PodeMarcarSemCliente => PodeFiltrarPorDocumento && Cliente is null;

    /// <summary>O resultado do filtro (coluna unica de cupom) e o mesmo LBB9WIN dos dois lados.</summary>
    public ObservableCollection<LinhaConsignadoImportar> Consignados { get; } = [];

    /// <summary>
    /// Atual drives TotalSelecionado whenever nothing is marked, so moving the cursor has to
    /// refresh the footer total and its text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalSelecionado), nameof(TotalSelecionadoTexto))]
    private LinhaConsignadoImportar? _atual;

    /// <summary>Os consignados marcados — o conjunto que "Importar" passa ao caixa.</summary>
    public System.Collections.Generic.IReadOnlyList<OrcamentoResumo> Marcados =>
        Consignados.Where(l => l.Selecionado).Select(l => l.Consignado).ToArray();

    public bool TemLinhas => Consignados.Count > 0;

    public ImportarConsignadoViewModel()
    {
        // Add, Clear and Remove all refresh the empty-state flags and the selection totals, so
        // Trocar and any other change to the collection keep the footer up to date.
        Consignados.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SemResultados));
            OnPropertyChanged(nameof(TemLinhas));
            AtualizarSelecao();
        };
    }

    // ----- Selecao: total sobre as marcadas, ou sobre a linha atual sem nada marcado -----
    //
    // A regra de negocio nao muda: o "marcar desmarcar" do Browse6 (PWIN0120.PRG:157-170)
    // continua a mesma — clique liga/desliga a barra de espaco, Ctrl+A liga tudo, Ctrl+D desliga,
    // numero alterna; o diretor soma o que voltou marcado.
    // O que passa a valer aqui e o QUE entra no total: antes era sempre a lista inteira do DBF
    // (BCSOMA2, PWIN0120.PRG:240); agora a soma e do marcado, porque essa janela migrada so tem a
    // acao IMPORTAR e "Importar" passa as marcadas ao caixa.
    //
    // Sem NADA marcado, o rodape olha o consignado da linha atual: uma linha marcada e uma decisao
    // consciente, e mostrar "R$ 0,00" sem ela existir parece erro e esconde o VAL_TOTAL do que esta
    // em foco.

    /// <summary>Quantidade sobre a qual o rodape e "Importar" agem.</summary>
    public int QtdSelecionados => Consignados.Count(l => l.Selecionado);

    /// <summary>Total do que entra na conta: o marcado, ou o da linha atual quando nada esta marcado.</summary>
    public decimal TotalSelecionado =>
        QtdSelecionados > 0
            ? Consignados.Where(l => l.Selecionado).Sum(l => l.Consignado.ValTotal)
            : Atual?.Consignado.ValTotal ?? 0m;

    /// <summary>O que o StatusBar5 mostraria no turno (QTD.SELECIONADAS, importarconsignado
    /// .PRG:199-203): a contagem do marcado.</summary>
    public string SelecaoTexto => $"{QtdSelecionados} selecionado(s)";

    /// <summary>DESC_TOTAL: o valor do consignado que entra na conta (PWIN0120.PRG:262-263).</summary>
    public string TotalSelecionadoTexto => "TOTAL SELECIONADO: " + TotalSelecionado.ToString("C2", PtBr);

    /// <summary>Marcacao geral do cabecalho: todas marcadas, todas desmarcadas ou mistura (null).
    /// Atribuir marca ou desmarca tudo; <c>null</c> desmarca.</summary>
    public bool? MarcacaoGeral
    {
        get
        {
            // The Count check matters because All is true on an empty list; without it an empty
            // grid would show the header as fully marked.
            if (Consignados.Count > 0 && Consignados.All(l => l.Selecionado)) return true;
            // An empty grid reports false here, never null.
            if (!Consignados.Any(l => l.Selecionado)) return false;
            return null;
        }
        // Only true marks everything; both false and the mixed state (null) clear all rows, so
        // clicking a header in the mixed state unmarks the whole grid.
        set => MarcarTodos(value.GetValueOrDefault());
    }

    /// <summary>Marca ou desmarca todas as linhas.</summary>
    public void MarcarTodos(bool marcado)
    {
        foreach (var linha in Consignados) linha.Selecionado = marcado;
        // Refreshes once more after the loop; setting a row to the value it already has raises no
        // SelecaoMudou, so the header state is refreshed here even when no row changed.
        AtualizarSelecao();
    }

    /// <summary>PWIN0120.PRG:160-161 — clique, barra de espaco e numero alteram a linha atual,
    /// nunca outra.</summary>
    public void AlternarMarcacaoDaAtual()
    {
        // Only the current row is toggled; its SelecaoMudou event raises AtualizarSelecao, so the
        // totals need no call here.
        if (Atual is not null) Atual.Selecionado = !Atual.Selecionado;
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

    // ----- Comandos da tela -----

    /// <summary>Devolve os encontrados para a grade (PWIN0120.PRG:101-125 → Sele9win).
    /// A primeira linha fica como atual.</summary>
    public bool AplicarResultado(System.Collections.Generic.IReadOnlyList<OrcamentoResumo> lista)
    {
        ArgumentNullException.ThrowIfNull(lista);
        Trocar(lista.Select(c => new LinhaConsignadoImportar(c)).ToList());
        // An empty result leaves Consultado false, so the filter fields stay editable and the
        // search can be run again.
        Consultado = Consignados.Count > 0;    // o que estiver na grade ja e da consulta selecionada
        Situacao = Consultado ? $"{Consignados.Count} consignado(s)" : "";
        return Consultado;
    }

    /// <summary>O "Limpar" do menu da grade (PWIN0120.PRG:50-73, 132-136): volta a tela ao estado
    /// de entrada — grade vazia, campos vazios e o SemCliente desligado.</summary>
    public void LimparPesquisa()
    {
        // Lines that are cleared out also lose their selection handler in Trocar.
        Trocar(Array.Empty<LinhaConsignadoImportar>());
        Consultado = false;
        Cliente = null;
        Cupom = "";
        Inicio = null;
        Fim = null;
        // All filter fields return to empty here; the PodeFiltrar flags follow from Consultado and
        // Cliente through their notifications.
        SemCliente = false;
        Situacao = "";
        Aviso = "";
    }

    /// <summary>O "Ordenar" do menu (PWIN0120.PRG:80-83 → OrdenarConsignadoImportar .PRG:57-63):
    /// reordena a grade pela chave escolhida; o consignado atual segue.</summary>
    public void Ordenar<TChave>(Func<OrcamentoResumo, TChave> chave)
    {
        ArgumentNullException.ThrowIfNull(chave);
        var atual = Atual;
        Trocar(Consignados.OrderBy(l => chave(l.Consignado)).ToList());
        // Trocar has already moved the current row to the first line, so the previously focused
        // line is put back here; only when the grid no longer holds it does focus stay on the
        // first line.
        Atual = atual is not null && Consignados.Contains(atual) ? atual : Consignados.FirstOrDefault();
    }

    /// <summary>Troca o conteudo da grade, religando o aviso de marcacao de cada linha
    /// e voltando a linha atual para a primeira.</summary>
    private void Trocar(System.Collections.Generic.IReadOnlyList<LinhaConsignadoImportar> linhas)
    {
        // Handlers are taken off the outgoing lines first, so a line dropped from the grid no
        // longer refreshes this screen's totals if it is toggled later.
        foreach (var antiga in Consignados) antiga.SelecaoMudou -= AtualizarSelecao;
        Consignados.Clear();
        foreach (var linha in linhas)
        {
            // Removing the handler before adding it keeps each line subscribed exactly once;
            // Ordenar passes back the same line objects, and without this a single toggle would
            // raise AtualizarSelecao once per earlier sort.
            linha.SelecaoMudou -= AtualizarSelecao;   // Trocar pode ser chamado mais de uma vez com a mesma linha
            linha.SelecaoMudou += AtualizarSelecao;
            Consignados.Add(linha);
        }
        Atual = Consignados.FirstOrDefault();
        AtualizarSelecao();
    }

    /// <summary>TRAN(CLI_VAL_TOTAL, '@! R$ 999,999.99') — padrao cliente do projeto.</summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
}

/// <summary>Uma linha do LBB9WIN: um ORCAMENTOS encontrado mais o estado de marcacao
/// (o .DBF tem a coluna MARCA; aqui o mesmo sinalizador e observavel).</summary>
public sealed partial class LinhaOrcamentoImportar : ObservableObject
{
    public LinhaOrcamentoImportar(OrcamentoResumo orcamento)
    {
        ArgumentNullException.ThrowIfNull(orcamento);
        Orcamento = orcamento;
    }

    public OrcamentoResumo Orcamento { get; }

    /// <summary>Replica do MARCA .T./.F. do LBB9WIN: o XAML liga a CheckBox direto
    /// neste booleano.</summary>
    [ObservableProperty] private bool _selecionado;

    /// <summary>Sobe a marcacao desta linha para o diretor (o total da janela, DESC_TOTAL, soma o marcado).</summary>
    public event Action? SelecaoMudou;

    /// <summary>
    /// Raised only when the value actually changes, because the generated setter skips equal
    /// values.
    /// </summary>
    partial void OnSelecionadoChanged(bool value) => SelecaoMudou?.Invoke();
}
