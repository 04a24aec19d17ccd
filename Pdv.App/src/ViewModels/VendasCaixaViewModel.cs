/*
 * Drives a paged, filterable list of cashier sales and a detail pane for the selected sale, using
 * injected async delegates to query a page, load one sale's detail, read the last register opening
 * and list NF-e outbox pendings. Filter setters cancel the running search and clear the page.
 * CarregarPaginaAsync then turns the filter texts into a query, fills in the last-opening period
 * once, and maps each row into an item tagged with its most severe pending. Searches and detail
 * loads each keep their own linked CancellationTokenSource and version counter. A result is
 * applied only while both still match and the object is not disposed, so a late response cannot
 * overwrite newer state.
 */
using System.Collections.ObjectModel;
using Pdv.Nucleo.Venda;
using Pdv.Fiscal.Nfe;

namespace Pdv.App.ViewModels;

public sealed class VendasCaixaViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Fixed pt-BR culture, so date parsing and money and date formatting do not depend on the
    /// machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// The second pattern accepts a day and month typed without leading zeros.
    /// </summary>
    private static readonly string[] FormatosData = ["dd/MM/yyyy", "d/M/yyyy"];

    private readonly Func<ConsultaVendasCaixa, CancellationToken, Task<PaginaVendasCaixa>> _consultar;
    private readonly Func<long, CancellationToken, Task<DetalheVendaCaixa?>> _detalhar;
    /// <summary>
    /// Optional. When null, no default period is fetched and the dates stay on today.
    /// </summary>
    private readonly Func<CancellationToken, Task<DateTime?>>? _obterUltimaAbertura;
    /// <summary>
    /// Optional. When null, no NF-e pendings are read and every row gets none.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<PendenciaOutboxNfe>>>? _pendenciasNfe;
    /// <summary>
    /// Date part of the clock, taken once at construction. It is the end of the default period and
    /// the initial value of both date texts.
    /// </summary>
    private readonly DateTime _hoje;
    private readonly int _tamanhoPagina;

    /// <summary>
    /// Source of the running search. It is swapped atomically, so starting a search cancels the one
    /// it replaces.
    /// </summary>
    private CancellationTokenSource? _pesquisaAtual;
    private CancellationTokenSource? _detalheAtual;
    /// <summary>
    /// Latest detail load. SelecionarAsync and CarregarDetalheAsync return it so callers can await
    /// a load started by the VendaSelecionada setter.
    /// </summary>
    private Task _carregamentoDetalheSelecionado = Task.CompletedTask;
    /// <summary>
    /// Bumped on every start, invalidation and disposal. A completion whose captured value differs
    /// is treated as stale.
    /// </summary>
    private long _versaoPesquisa;
    private long _versaoDetalhe;
    private bool _pesquisaEmAndamento;
    private bool _detalheEmAndamento;
    private bool _acaoEmAndamento;
    /// <summary>
    /// True while the last-opening default still has to be fetched. It is cleared once a current
    /// search gets an answer, or when the user edits either date.
    /// </summary>
    private bool _periodoPadraoPendente;
    /// <summary>
    /// Set while AplicarUltimaAberturaPadraoAsync writes the date texts, so those setters skip the
    /// invalidation that would cancel the search doing the writing.
    /// </summary>
    private bool _alterandoPeriodoPadrao;
    private bool _descartado;
    /// <summary>
    /// Full timestamp of the last opening. The query can then start at the opening hour rather than
    /// midnight while the initial date text still shows that day.
    /// </summary>
    private DateTime? _inicioPadraoComHora;

    private string _busca = "";
    private string _dataInicialTexto;
    private string _dataFinalTexto;
    private SituacaoVendaCaixa _situacaoSelecionada;
    private EnvioVendaCaixa _envioSelecionado;
    private TipoVendaCaixa _tipoSelecionado;
    private VendaCaixaItemViewModel? _vendaSelecionada;
    private DetalheVendaCaixa? _detalheSelecionado;
    private bool _carregado;
    private string _erro = "";
    private int _paginaAtual = 1;
    private int _totalResultados;
    private decimal _totalAtivas;
    private int _qtdPendentes;
    private int _qtdNfeSemRegistro;
    private bool _nfeSemRegistroErro;
    private DateTime? _ultimaAbertura;

    public VendasCaixaViewModel(
        Func<ConsultaVendasCaixa, CancellationToken, Task<PaginaVendasCaixa>> consultar,
        Func<long, CancellationToken, Task<DetalheVendaCaixa?>> detalhar,
        Func<CancellationToken, Task<DateTime?>>? obterUltimaAbertura = null,
        DateTime? agora = null,
        int tamanhoPagina = 50,
        Func<CancellationToken, Task<IReadOnlyList<PendenciaOutboxNfe>>>? pendenciasNfe = null)
    {
        _consultar = consultar ?? throw new ArgumentNullException(nameof(consultar));
        _detalhar = detalhar ?? throw new ArgumentNullException(nameof(detalhar));
        // Must be positive because TotalPaginas divides by it.
        if (tamanhoPagina <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tamanhoPagina));
        }

        _obterUltimaAbertura = obterUltimaAbertura;
        _pendenciasNfe = pendenciasNfe;
        // A default period is pending only when there is a delegate that can supply it.
        _periodoPadraoPendente = obterUltimaAbertura is not null;
        _hoje = (agora ?? DateTime.Now).Date;
        _tamanhoPagina = tamanhoPagina;
        // Without the last-opening delegate, the first search covers only today.
        _dataInicialTexto = _hoje.ToString("dd/MM/yyyy", PtBr);
        _dataFinalTexto = _hoje.ToString("dd/MM/yyyy", PtBr);

        Situacoes = Enum.GetValues<SituacaoVendaCaixa>();
        Envios = Enum.GetValues<EnvioVendaCaixa>();
        Tipos = Enum.GetValues<TipoVendaCaixa>();
        // The first value of each enum is the initial filter choice.
        _situacaoSelecionada = Situacoes.FirstOrDefault();
        _envioSelecionado = Envios.FirstOrDefault();
        _tipoSelecionado = Tipos.FirstOrDefault();
    }

    public IReadOnlyList<SituacaoVendaCaixa> Situacoes { get; }
    public IReadOnlyList<EnvioVendaCaixa> Envios { get; }
    public IReadOnlyList<TipoVendaCaixa> Tipos { get; }
    public ObservableCollection<VendaCaixaItemViewModel> Vendas { get; } = [];

    public string Busca
    {
        get => _busca;
        set
        {
            // Null from a binding becomes empty, so Trim and text comparisons never see null.
            value ??= "";
            if (!SetProperty(ref _busca, value))
            {
                return;
            }

            // Only a real change discards the current page and cancels the search.
            InvalidarPorMudancaDeFiltro();
        }
    }

    public string DataInicialTexto
    {
        get => _dataInicialTexto;
        set
        {
            value ??= "";
            if (!SetProperty(ref _dataInicialTexto, value))
            {
                return;
            }
            // A programmatic write of the default period keeps _inicioPadraoComHora and leaves the
            // running search alone.
            if (_alterandoPeriodoPadrao)
            {
                return;
            }
            // A user edit drops the opening hour and the pending default. The typed date then
            // starts at midnight and is never replaced by the opening.
            _inicioPadraoComHora = null;
            _periodoPadraoPendente = false;
            InvalidarPorMudancaDeFiltro();
        }
    }

    public string DataFinalTexto
    {
        get => _dataFinalTexto;
        set
        {
            value ??= "";
            if (!SetProperty(ref _dataFinalTexto, value))
            {
                return;
            }
            if (_alterandoPeriodoPadrao)
            {
                return;
            }
            // The opening hour is kept here because it depends only on the initial date text.
            _periodoPadraoPendente = false;
            InvalidarPorMudancaDeFiltro();
        }
    }

    public SituacaoVendaCaixa SituacaoSelecionada
    {
        get => _situacaoSelecionada;
        set
        {
            if (!SetProperty(ref _situacaoSelecionada, value))
            {
                return;
            }

            InvalidarPorMudancaDeFiltro();
        }
    }

    public EnvioVendaCaixa EnvioSelecionado
    {
        get => _envioSelecionado;
        set
        {
            if (!SetProperty(ref _envioSelecionado, value))
            {
                return;
            }

            InvalidarPorMudancaDeFiltro();
        }
    }

    public TipoVendaCaixa TipoSelecionado
    {
        get => _tipoSelecionado;
        set
        {
            if (!SetProperty(ref _tipoSelecionado, value))
            {
                return;
            }

            InvalidarPorMudancaDeFiltro();
        }
    }

    public VendaCaixaItemViewModel? VendaSelecionada
    {
        get => _vendaSelecionada;
        set
        {
            if (!SetProperty(ref _vendaSelecionada, value))
            {
                return;
            }

            // The old item's detail load is made stale and cleared first, so its late answer
            // cannot land on the new selection.
            InvalidarDetalheAtual();
            DetalheSelecionado = null;
            NotificarAcoes();
            // Started without a token. The stored task is the only way for callers to await it.
            _carregamentoDetalheSelecionado = value is null
                ? Task.CompletedTask
                : IniciarCarregamentoDetalhe(value, CancellationToken.None);
        }
    }

    public DetalheVendaCaixa? DetalheSelecionado
    {
        get => _detalheSelecionado;
        private set
        {
            if (!SetProperty(ref _detalheSelecionado, value))
            {
                return;
            }

            OnPropertyChanged(nameof(TemDetalhe));
        }
    }

    public bool Carregado
    {
        get => _carregado;
        private set
        {
            if (!SetProperty(ref _carregado, value))
            {
                return;
            }

            // SemResultados depends on Carregado.
            OnPropertyChanged(nameof(SemResultados));
        }
    }

    public string Erro
    {
        get => _erro;
        private set
        {
            if (!SetProperty(ref _erro, value))
            {
                return;
            }

            OnPropertyChanged(nameof(TemErro));
            // SemResultados stays false while an error is shown.
            OnPropertyChanged(nameof(SemResultados));
        }
    }

    public int PaginaAtual
    {
        get => _paginaAtual;
        private set
        {
            if (!SetProperty(ref _paginaAtual, value))
            {
                return;
            }

            NotificarPaginacao();
        }
    }

    public int TotalResultados
    {
        get => _totalResultados;
        private set
        {
            if (!SetProperty(ref _totalResultados, value))
            {
                return;
            }

            OnPropertyChanged(nameof(TotalPaginas));
            OnPropertyChanged(nameof(ResultadosTexto));
            NotificarPaginacao();
        }
    }

    public decimal TotalAtivas
    {
        get => _totalAtivas;
        private set
        {
            if (!SetProperty(ref _totalAtivas, value))
            {
                return;
            }

            OnPropertyChanged(nameof(TotalTexto));
        }
    }

    public int QtdPendentes
    {
        get => _qtdPendentes;
        private set
        {
            if (!SetProperty(ref _qtdPendentes, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PendentesTexto));
            OnPropertyChanged(nameof(PodeReenviar));
        }
    }

    public DateTime? UltimaAbertura
    {
        get => _ultimaAbertura;
        private set
        {
            if (!SetProperty(ref _ultimaAbertura, value))
            {
                return;
            }

            OnPropertyChanged(nameof(UltimaAberturaTexto));
        }
    }

    public int QtdNfeSemRegistro
    {
        get => _qtdNfeSemRegistro;
        private set
        {
            if (!SetProperty(ref _qtdNfeSemRegistro, value))
            {
                return;
            }

            OnPropertyChanged(nameof(TemNfeSemRegistro));
            OnPropertyChanged(nameof(NfeSemRegistroTexto));
        }
    }

    public bool NfeSemRegistroErro
    {
        get => _nfeSemRegistroErro;
        private set
        {
            if (!SetProperty(ref _nfeSemRegistroErro, value))
            {
                return;
            }

            OnPropertyChanged(nameof(NfeSemRegistroPendente));
        }
    }

    /// <summary>
    /// Inverse of NfeSemRegistroErro and notified from its setter.
    /// </summary>
    public bool NfeSemRegistroPendente => !_nfeSemRegistroErro;

    public bool TemNfeSemRegistro => QtdNfeSemRegistro > 0;

    public string NfeSemRegistroTexto => QtdNfeSemRegistro.ToString(PtBr) + " NF-e";

    /// <summary>
    /// Each flag changes through its Definir method or Dispose, which raise the dependent
    /// notifications.
    /// </summary>
    public bool Ocupado => _pesquisaEmAndamento || _detalheEmAndamento || _acaoEmAndamento;
    public bool TemErro => Erro.Length > 0;
    public bool TemResultados => Vendas.Count > 0;
    /// <summary>
    /// True only after a finished load with no error and an empty list, so "no results" never shows
    /// before the first search or while loading.
    /// </summary>
    public bool SemResultados => Carregado && !Ocupado && !TemErro && !TemResultados;
    public bool TemDetalhe => DetalheSelecionado is not null;
    public int TamanhoPagina => _tamanhoPagina;
    /// <summary>
    /// Rounds up. For example, 101 results with a page size of 50 gives 2.02, which becomes 3
    /// pages. Zero results gives 0 pages.
    /// </summary>
    public int TotalPaginas => TotalResultados == 0
        ? 0
        : (int)Math.Ceiling(TotalResultados / (decimal)TamanhoPagina);
    public bool PodeVoltar => !Ocupado && PaginaAtual > 1;
    public bool PodeAvancar => !Ocupado && PaginaAtual < TotalPaginas;
    public bool PodeVisualizar => !Ocupado && VendaSelecionada is not null;
    /// <summary>
    /// Ignores detail loading, so the action menu can open while the detail is still being fetched.
    /// </summary>
    public bool PodeAbrirAcoes => !_pesquisaEmAndamento && !_acaoEmAndamento;
    public bool PodeReimprimir => !Ocupado && VendaSelecionada is not null;
    /// <summary>
    /// Whether the sale may be cancelled is decided by the item itself.
    /// </summary>
    public bool PodeCancelar => !Ocupado && (VendaSelecionada?.PodeCancelar ?? false);
    public bool PodeDuplicar => !Ocupado && VendaSelecionada is not null;
    public bool PodeCompartilhar => !Ocupado && VendaSelecionada is { Nfe: false };
    public bool PodeValeTroca => !Ocupado && VendaSelecionada is { Cancelada: false };
    public bool PodeReenviar => !Ocupado;

    /// <summary>
    /// Only exactly 1 uses the singular, so zero reads "0 vendas".
    /// </summary>
    public string ResultadosTexto => TotalResultados == 1
        ? "1 venda"
        : $"{TotalResultados} vendas";

    /// <summary>
    /// pt-BR separators: 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    public string TotalTexto => "R$ " + TotalAtivas.ToString("#,##0.00", PtBr);

    public string PendentesTexto => QtdPendentes == 1
        ? "1 venda"
        : $"{QtdPendentes} vendas";

    public string PaginacaoTexto => TotalPaginas == 0
        ? "Nenhuma página"
        : $"Página {PaginaAtual} de {TotalPaginas}";

    public string UltimaAberturaTexto => UltimaAbertura.HasValue
        ? "Abertura em " + UltimaAbertura.Value.ToString("dd/MM/yyyy HH:mm", PtBr)
        : "Abertura não localizada";

    /// <summary>
    /// Initialisation is simply a search for page 1.
    /// </summary>
    public Task InicializarAsync(CancellationToken ct = default)
        => PesquisarAsync(ct);

    public Task PesquisarAsync(CancellationToken ct = default)
        => CarregarPaginaAsync(1, ct);

    /// <summary>
    /// Does nothing while busy or on the first page. ProximaAsync likewise stops at TotalPaginas.
    /// </summary>
    public Task AnteriorAsync(CancellationToken ct = default)
        => PodeVoltar ? CarregarPaginaAsync(PaginaAtual - 1, ct) : Task.CompletedTask;

    public Task ProximaAsync(CancellationToken ct = default)
        => PodeAvancar ? CarregarPaginaAsync(PaginaAtual + 1, ct) : Task.CompletedTask;

    /// <summary>
    /// Loads one page. It replaces any running search, fills the default period if pending, builds
    /// the query from the filters, runs it, reads pendings and applies the page. After every await
    /// it checks that it is still the current search. A superseded run exits without touching
    /// state.
    /// </summary>
    public async Task CarregarPaginaAsync(int pagina, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_descartado, this);
        if (pagina <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pagina));
        }

        // Linked, so both the caller's token and a later search or invalidation can cancel this
        // run.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The previous source is cancelled after the swap. Its run then finds itself no longer
        // current and exits.
        CancelarSeguro(Interlocked.Exchange(ref _pesquisaAtual, cts));
        var versao = Interlocked.Increment(ref _versaoPesquisa);
        // Clearing the selection also makes any detail load stale.
        VendaSelecionada = null;
        DefinirPesquisaEmAndamento(true);
        Erro = "";
        try
        {
            // Runs before the query is built, so the first query already uses the opening period.
            await AplicarUltimaAberturaPadraoAsync(versao, cts);
            if (!EhPesquisaAtual(versao, cts))
            {
                return;
            }

            // Bad or reversed dates clear the page and show the message without querying.
            if (!TentarCriarConsulta(pagina, out var consulta, out var erro))
            {
                LimparResultados(pagina);
                Erro = erro;
                Carregado = true;
                return;
            }

            var resultado = await _consultar(consulta, cts.Token);
            if (!EhPesquisaAtual(versao, cts))
            {
                return;
            }

            // Read only after the query. Failures other than cancellation come back as an empty
            // list, so pendings never fail the search.
            var pendencias = await LerPendenciasNfeAsync(cts.Token);
            if (!EhPesquisaAtual(versao, cts))
            {
                return;
            }

            AplicarPagina(resultado, pagina, pendencias);
            Carregado = true;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested || !EhPesquisaAtual(versao, cts))
        {
            // Nova busca, nova alteração de filtro ou descarte cancelaram esta consulta obsoleta.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure from a superseded search is ignored.
            if (!EhPesquisaAtual(versao, cts))
            {
                return;
            }

            LimparResultados(pagina);
            Carregado = true;
            Erro = "Falha ao consultar as vendas: " + ex.Message;
        }
        finally
        {
            // Only the current search clears the busy flag. For a superseded one, the newer search
            // or InvalidarPesquisaAtual owns it.
            if (EhPesquisaAtual(versao, cts))
            {
                DefinirPesquisaEmAndamento(false);
            }

            // Clears the field only if it still holds this source, so a newer search's source is
            // not lost. A concurrent cancel of the disposed source is absorbed by CancelarSeguro.
            Interlocked.CompareExchange(ref _pesquisaAtual, null, cts);
            cts.Dispose();
        }
    }

    /// <summary>
    /// A different item goes through the setter, which starts a fresh load. Picking the same item
    /// again retries only when it has no detail and nothing is loading.
    /// </summary>
    public Task SelecionarAsync(VendaCaixaItemViewModel? venda, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_descartado, this);
        if (!ReferenceEquals(VendaSelecionada, venda))
        {
            VendaSelecionada = venda;
        }
        else if (venda is not null && DetalheSelecionado is null && !_detalheEmAndamento)
        {
            _carregamentoDetalheSelecionado = IniciarCarregamentoDetalhe(venda, ct);
        }

        // With a cancellable token, only the wait is abandoned. A load started by the setter
        // itself keeps running.
        return ct.CanBeCanceled
            ? _carregamentoDetalheSelecionado.WaitAsync(ct)
            : _carregamentoDetalheSelecionado;
    }

    public Task CarregarDetalheAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_descartado, this);
        if (VendaSelecionada is null)
        {
            return Task.CompletedTask;
        }
        // A non-cancellable caller joins the running load. Otherwise a new load starts with ct,
        // which cancels the running one.
        if (_detalheEmAndamento && !ct.CanBeCanceled)
        {
            return _carregamentoDetalheSelecionado;
        }

        _carregamentoDetalheSelecionado = IniciarCarregamentoDetalhe(VendaSelecionada, ct);
        return _carregamentoDetalheSelecionado;
    }

    private Task IniciarCarregamentoDetalhe(VendaCaixaItemViewModel venda, CancellationToken ct)
        => CarregarDetalheInternoAsync(venda, ct);

    /// <summary>
    /// Mirrors CarregarPaginaAsync for one sale's detail. A result is also dropped if the selected
    /// item changed meanwhile.
    /// </summary>
    private async Task CarregarDetalheInternoAsync(
        VendaCaixaItemViewModel venda,
        CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancelarSeguro(Interlocked.Exchange(ref _detalheAtual, cts));
        var versao = Interlocked.Increment(ref _versaoDetalhe);
        DetalheSelecionado = null;
        DefinirDetalheEmAndamento(true);
        // Erro is shared with the search, so a detail error replaces any search message.
        Erro = "";

        try
        {
            var detalhe = await _detalhar(venda.Venda.CodVenda, cts.Token);
            if (!EhDetalheAtual(versao, cts, venda))
            {
                return;
            }

            DetalheSelecionado = detalhe;
            // A null detail is reported as not found rather than left blank.
            if (detalhe is null)
            {
                Erro = "Não foi possível localizar os detalhes da venda selecionada.";
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested || !EhDetalheAtual(versao, cts, venda))
        {
            // O item mudou antes do detalhe retornar.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!EhDetalheAtual(versao, cts, venda))
            {
                return;
            }

            Erro = "Falha ao carregar os detalhes da venda: " + ex.Message;
        }
        finally
        {
            if (EhDetalheAtual(versao, cts, venda))
            {
                DefinirDetalheEmAndamento(false);
            }

            Interlocked.CompareExchange(ref _detalheAtual, null, cts);
            cts.Dispose();
        }
    }

    /// <summary>
    /// Fetches the last opening once for the default period. For example, an opening yesterday at
    /// 08:30 makes the initial text yesterday and the final text today, and the query starts at
    /// 08:30.
    /// </summary>
    private async Task AplicarUltimaAberturaPadraoAsync(
        long versao,
        CancellationTokenSource cts)
    {
        if (!_periodoPadraoPendente || _obterUltimaAbertura is null)
        {
            return;
        }

        var abertura = await _obterUltimaAbertura(cts.Token);
        if (!EhPesquisaAtual(versao, cts))
        {
            return;
        }

        // Cleared only after a current answer, so a superseded search leaves the next search to
        // try again.
        _periodoPadraoPendente = false;
        UltimaAbertura = abertura;
        // No opening: UltimaAberturaTexto reports it as not found and both dates stay on today.
        if (!abertura.HasValue)
        {
            return;
        }

        _inicioPadraoComHora = abertura;
        _alterandoPeriodoPadrao = true;
        try
        {
            DataInicialTexto = abertura.Value.ToString("dd/MM/yyyy", PtBr);
            DataFinalTexto = _hoje.ToString("dd/MM/yyyy", PtBr);
        }
        finally
        {
            _alterandoPeriodoPadrao = false;
        }
    }

    /// <summary>
    /// Parses both date texts and builds the query for the requested page. Returns false with a
    /// user message when a date is invalid or the range is reversed.
    /// </summary>
    private bool TentarCriarConsulta(int pagina, out ConsultaVendasCaixa consulta, out string erro)
    {
        consulta = null!;
        erro = "";
        if (!TentarLerData(DataInicialTexto, out var inicio))
        {
            erro = "Data inicial inválida. Informe uma data no formato dd/mm/aaaa.";
            return false;
        }
        if (!TentarLerData(DataFinalTexto, out var fim))
        {
            erro = "Data final inválida. Informe uma data no formato dd/mm/aaaa.";
            return false;
        }

        // The opening hour applies only while the initial text still equals the opening's date.
        // Once that text differs, the start is midnight.
        if (_inicioPadraoComHora is { } inicioPadrao &&
            DataInicialTexto == inicioPadrao.ToString("dd/MM/yyyy", PtBr))
        {
            inicio = inicioPadrao;
        }
        else
        {
            inicio = inicio.Date;
        }

        var fimVisivel = fim.Date;
        // Makes the end inclusive, up to the last tick of the final day.
        fim = fimVisivel.AddDays(1).AddTicks(-1);
        // Only a start day after the end day fails, because the end is always the end of its day.
        if (inicio > fim)
        {
            erro = "A data inicial não pode ser posterior à data final.";
            return false;
        }

        consulta = new ConsultaVendasCaixa(
            inicio,
            fim,
            Busca.Trim(),
            SituacaoSelecionada,
            EnvioSelecionado,
            TipoSelecionado,
            pagina,
            TamanhoPagina);
        return true;
    }

    private void AplicarPagina(
        PaginaVendasCaixa pagina,
        int paginaPedida,
        IReadOnlyList<PendenciaOutboxNfe> pendenciasNfe)
    {
        // Built once per page so each row is matched with a dictionary lookup.
        var pendenciasPorNumero = PendenciasPorNumero(pendenciasNfe);

        Vendas.Clear();
        var indice = 0;
        foreach (var venda in pagina.Itens)
        {
            var item = new VendaCaixaItemViewModel(venda, PendenciaDaVenda(venda, pendenciasPorNumero));
            // The index is 1-based, so the first row gets false and the rows alternate from there.
            item.DefinirPar(++indice % 2 == 0);
            Vendas.Add(item);
        }

        PaginaAtual = paginaPedida;
        // Negative counts from the source are clamped to zero.
        TotalResultados = Math.Max(0, pagina.TotalResultados);
        TotalAtivas = pagina.TotalAtivas;
        QtdPendentes = Math.Max(0, pagina.QtdPendentes);
        // An earlier opening is kept when the page brings none.
        UltimaAbertura = pagina.UltimaAbertura ?? UltimaAbertura;
        // Counts every pending not marked AInutilizar, including informational ones and ones
        // without a number, which the per-row map skips.
        var abertas = pendenciasNfe
            .Where(p => !p.AInutilizar)
            .ToList();
        QtdNfeSemRegistro = abertas.Count;
        NfeSemRegistroErro = abertas.Any(p => p.Erro);
        Erro = "";
        NotificarResultados();
    }

    /// <summary>
    /// Leaves UltimaAbertura as it is, and leaves Carregado and Erro to the caller.
    /// </summary>
    private void LimparResultados(int pagina)
    {
        Vendas.Clear();
        PaginaAtual = pagina;
        TotalResultados = 0;
        TotalAtivas = 0;
        QtdPendentes = 0;
        QtdNfeSemRegistro = 0;
        NfeSemRegistroErro = false;
        NotificarResultados();
    }

    private async Task<IReadOnlyList<PendenciaOutboxNfe>> LerPendenciasNfeAsync(CancellationToken ct)
    {
        if (_pendenciasNfe is null)
        {
            return [];
        }

        try
        {
            var pendencias = await _pendenciasNfe(ct);
            return pendencias ?? [];
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation of this search propagates so CarregarPaginaAsync treats it as a stale
            // run.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return [];
        }
    }

    /// <summary>
    /// Indexes pendings by series and number, keeping the most severe per key by Gravidade. Items
    /// marked AInutilizar, informational items and numbers of zero or less are skipped. On equal
    /// severity the first one seen stays, because the comparison is strict.
    /// </summary>
    private static Dictionary<(int Serie, long Numero), PendenciaOutboxNfe> PendenciasPorNumero(
        IReadOnlyList<PendenciaOutboxNfe> pendencias)
    {
        var resultado = new Dictionary<(int Serie, long Numero), PendenciaOutboxNfe>();
        foreach (var pendencia in pendencias)
        {
            if (pendencia.AInutilizar || pendencia.Nivel == NivelRegistroNfe.Informativo ||
                pendencia.NumNF <= 0)
            {
                continue;
            }

            var chave = (pendencia.Serie, pendencia.NumNF);
            if (!resultado.TryGetValue(chave, out var atual) ||
                OutboxRegistroNfe.Gravidade(pendencia.Nivel) >
                OutboxRegistroNfe.Gravidade(atual.Nivel))
            {
                resultado[chave] = pendencia;
            }
        }
        return resultado;
    }

    private static PendenciaOutboxNfe? PendenciaDaVenda(
        VendaCaixaResumo venda,
        Dictionary<(int Serie, long Numero), PendenciaOutboxNfe> porNumero)
    {
        // Only NF-e sales with a positive number are matched.
        return venda.Tipo == TipoVendaCaixa.Nfe &&
               venda.NumNfe > 0 &&
               porNumero.TryGetValue((venda.SerieNfe, venda.NumNfe), out var pendencia)
            ? pendencia
            : null;
    }

    /// <summary>
    /// The search is invalidated first so nothing it returns is applied. The selection is then
    /// cleared, the page is reset to 1, and Carregado is set false so "no results" stays hidden
    /// until the next search.
    /// </summary>
    private void InvalidarPorMudancaDeFiltro()
    {
        InvalidarPesquisaAtual();
        VendaSelecionada = null;
        LimparResultados(1);
        Carregado = false;
        Erro = "";
    }

    private void InvalidarPesquisaAtual()
    {
        // The version is bumped before cancelling, so the run counts as stale however its await
        // ends. The field stays in place for that run's finally to clear.
        Interlocked.Increment(ref _versaoPesquisa);
        CancelarSeguro(Volatile.Read(in _pesquisaAtual));
        // Busy is cleared here because the stale run will not clear it.
        DefinirPesquisaEmAndamento(false);
    }

    private void InvalidarDetalheAtual()
    {
        Interlocked.Increment(ref _versaoDetalhe);
        CancelarSeguro(Volatile.Read(in _detalheAtual));
        DefinirDetalheEmAndamento(false);
    }

    private void DefinirPesquisaEmAndamento(bool valor)
    {
        if (_pesquisaEmAndamento == valor)
        {
            return;
        }

        _pesquisaEmAndamento = valor;
        NotificarOcupado();
    }

    private void DefinirDetalheEmAndamento(bool valor)
    {
        if (_detalheEmAndamento == valor)
        {
            return;
        }

        _detalheEmAndamento = valor;
        NotificarOcupado();
    }

    /// <summary>
    /// Set from outside for actions on the selected sale. It blocks paging, searching and the Pode
    /// flags like the other busy states.
    /// </summary>
    internal void DefinirAcaoEmAndamento(bool valor)
    {
        if (_acaoEmAndamento == valor)
        {
            return;
        }

        _acaoEmAndamento = valor;
        NotificarOcupado();
    }

    private void NotificarOcupado()
    {
        OnPropertyChanged(nameof(Ocupado));
        OnPropertyChanged(nameof(SemResultados));
        NotificarPaginacao();
        NotificarAcoes();
    }

    private void NotificarAcoes()
    {
        OnPropertyChanged(nameof(PodeAbrirAcoes));
        OnPropertyChanged(nameof(PodeVisualizar));
        OnPropertyChanged(nameof(PodeReimprimir));
        OnPropertyChanged(nameof(PodeCancelar));
        OnPropertyChanged(nameof(PodeDuplicar));
        OnPropertyChanged(nameof(PodeCompartilhar));
        OnPropertyChanged(nameof(PodeValeTroca));
        OnPropertyChanged(nameof(PodeReenviar));
    }

    private void NotificarPaginacao()
    {
        OnPropertyChanged(nameof(PodeVoltar));
        OnPropertyChanged(nameof(PodeAvancar));
        OnPropertyChanged(nameof(PaginacaoTexto));
    }

    private void NotificarResultados()
    {
        OnPropertyChanged(nameof(TemResultados));
        OnPropertyChanged(nameof(SemResultados));
        OnPropertyChanged(nameof(ResultadosTexto));
        OnPropertyChanged(nameof(TotalPaginas));
        NotificarPaginacao();
    }

    /// <summary>
    /// Current means not disposed, same version and same source. The version alone also catches an
    /// invalidation that kept the source.
    /// </summary>
    private bool EhPesquisaAtual(long versao, CancellationTokenSource cts)
        => !_descartado &&
           versao == Volatile.Read(in _versaoPesquisa) &&
           ReferenceEquals(Volatile.Read(in _pesquisaAtual), cts);

    /// <summary>
    /// Also requires the item to still be the selected one.
    /// </summary>
    private bool EhDetalheAtual(long versao, CancellationTokenSource cts, VendaCaixaItemViewModel venda)
        => !_descartado &&
           versao == Volatile.Read(in _versaoDetalhe) &&
           ReferenceEquals(Volatile.Read(in _detalheAtual), cts) &&
           ReferenceEquals(VendaSelecionada, venda);

    /// <summary>
    /// Only the listed patterns after trimming are accepted. Impossible days or any other layout
    /// return false.
    /// </summary>
    private static bool TentarLerData(string texto, out DateTime data)
        => DateTime.TryParseExact(
            texto.Trim(),
            FormatosData,
            PtBr,
            System.Globalization.DateTimeStyles.None,
            out data);

    /// <summary>
    /// Cancelling a source whose run has already disposed it throws, and that is absorbed here.
    /// </summary>
    private static void CancelarSeguro(CancellationTokenSource? cts)
    {
        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A pesquisa pode terminar e descartar a fonte de cancelamento ao mesmo tempo.
        }
    }

    /// <summary>
    /// Runs only once. Bumping both versions makes every pending completion stale, and each run's
    /// finally disposes its own source. Public loading methods then throw ObjectDisposedException.
    /// The flags are reset directly and Ocupado and the action flags are notified.
    /// </summary>
    public void Dispose()
    {
        if (_descartado)
        {
            return;
        }

        _descartado = true;
        Interlocked.Increment(ref _versaoPesquisa);
        Interlocked.Increment(ref _versaoDetalhe);
        CancelarSeguro(Interlocked.Exchange(ref _pesquisaAtual, null));
        CancelarSeguro(Interlocked.Exchange(ref _detalheAtual, null));
        _pesquisaEmAndamento = false;
        _detalheEmAndamento = false;
        _acaoEmAndamento = false;
        OnPropertyChanged(nameof(Ocupado));
        NotificarAcoes();
    }
}
