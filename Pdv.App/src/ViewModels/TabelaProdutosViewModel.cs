/*
 * Backs a paged product lookup modal. Each page load goes through the injected search delegate,
 * and only the newest load may write results to the screen. A separate selection, keyed by PLU,
 * survives page changes and new filters. The edit methods act on the instance already chosen for a
 * PLU, or on the row passed in, and then raise change notices for every derived total.
 * CriarSelecao turns the selection into ProdutoTabelaSelecionado values in the order items were
 * first picked. Changing Filtro cancels the running load and clears the page, and Dispose cancels
 * it and blocks further loads.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// ViewModel headless do modal "Tabela de produtos".
///
/// Pesquisa com paginação (50 itens por página por padrão) e modo multilinha para vender vários
/// produtos de uma vez.
///
/// O chamador fornece a busca e, quando houver seleção, recebe os itens escolhidos via CriarSelecao.
/// </summary>
public partial class TabelaProdutosViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Receives the trimmed filter, the page and the page size, plus a token that is cancelled when
    /// a newer load starts or on Dispose.
    /// </summary>
    private readonly Func<ConsultaTabelaProduto, CancellationToken, Task<PaginaProdutos>> _buscar;
    /// <summary>
    /// Passed to every ProdutoTabelaItem built from a result page; defaults to
    /// FotosDeProduto.Miniatura.
    /// </summary>
    private readonly Func<long, Bitmap?> _buscarFoto;
    private readonly bool _bloquearPrecoAbaixoDoMinimo;
    /// <summary>
    /// Fixed at construction, so item creation and the minimum-price check all use the same
    /// instant.
    /// </summary>
    private readonly DateTime _agora;

    /// <summary>
    /// Token source of the load in flight, or null when none; a finishing load clears it only if it
    /// still holds its own source.
    /// </summary>
    private CancellationTokenSource? _buscaAtual;
    /// <summary>
    /// Bumped on every load start, filter change and Dispose; a load compares its own number
    /// against it to know whether it may still touch UI state.
    /// </summary>
    private long _versaoBusca;
    private bool _descartado;
    private int _tamanhoPagina;

    /// <summary>Itens visíveis na página atual — não usar como lista final da venda.</summary>
    public ObservableCollection<ProdutoTabelaItem> Produtos { get; } = new();

    /// <summary>Seleção multilinha preservada em ordem, inclusive entre páginas e nova pesquisa.</summary>
    public ObservableCollection<ProdutoTabelaItem> Selecionados { get; } = new();

    /// <summary>
    /// The same instance is reused when its PLU shows up on a later page, so edited quantity and
    /// price carry over between pages and searches.
    /// </summary>
    private readonly Dictionary<long, ProdutoTabelaItem> _selecionadosPorPlu = new();
    /// <summary>
    /// PLU order of first selection, which CriarSelecao follows; insertion checks for duplicates.
    /// </summary>
    private readonly List<long> _ordemSelecao = new();

    public TabelaProdutosViewModel(
        Func<ConsultaTabelaProduto, CancellationToken, Task<PaginaProdutos>> buscar,
        bool bloquearPrecoAbaixoDoMinimo = false,
        DateTime? agora = null,
        int tamanhoPagina = 50,
        bool exibirCusto = false,
        Func<long, Bitmap?>? buscarFoto = null,
        // Caixa fechado: o modal lista os produtos, mas não permite confirmar a seleção.
        bool somenteConsulta = false)
    {
        SomenteConsulta = somenteConsulta;
        _buscar = buscar ?? throw new ArgumentNullException(nameof(buscar));
        // Must be positive because TotalPaginas divides by it.
        if (tamanhoPagina <= 0) throw new ArgumentOutOfRangeException(nameof(tamanhoPagina));

        _bloquearPrecoAbaixoDoMinimo = bloquearPrecoAbaixoDoMinimo;
        _buscarFoto = buscarFoto ?? FotosDeProduto.Miniatura;
        _agora = agora ?? DateTime.Now;
        _tamanhoPagina = tamanhoPagina;
        ExibirCusto = exibirCusto;
    }

    // ── Estado de UI ──────────────────────────────────────────────────────

    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Termo digitado. Alterar o filtro invalida imediatamente a página anterior.
    /// </summary>
    [ObservableProperty]
    public partial string Filtro { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPaginas))]
    [NotifyPropertyChangedFor(nameof(PodeVoltar))]
    [NotifyPropertyChangedFor(nameof(PodeAvancar))]
    [NotifyPropertyChangedFor(nameof(PaginacaoTexto))]
    [NotifyPropertyChangedFor(nameof(ResultadosTexto))]
    public partial int TotalResultados { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeVoltar))]
    [NotifyPropertyChangedFor(nameof(PodeAvancar))]
    [NotifyPropertyChangedFor(nameof(PaginacaoTexto))]
    public partial int PaginaAtual { get; private set; } = 1;

    [ObservableProperty]
    public partial bool Ocupado { get; private set; }

    [ObservableProperty]
    public partial bool Carregado { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemErro))]
    [NotifyPropertyChangedFor(nameof(SemResultados))]
    public partial string Erro { get; private set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemErroEdicao))]
    public partial string ErroEdicao { get; private set; } = "";

    /// <summary>
    /// Written by hand because the setter must also re-raise the paging values derived from it.
    /// </summary>
    public int TamanhoPagina
    {
        get => _tamanhoPagina;
        private set
        {
            // SetProperty returns false when the value is unchanged, which skips redundant
            // notices.
            if (!SetProperty(ref _tamanhoPagina, value)) return;
            OnPropertyChanged(nameof(TotalPaginas));
            OnPropertyChanged(nameof(PodeAvancar));
            OnPropertyChanged(nameof(PaginacaoTexto));
        }
    }

    public bool ExibirCusto { get; }

    /// <summary>
    /// Decimal division avoids truncation: 101 results at 50 per page gives 2.02, rounded up to 3.
    /// Zero results gives 0 pages, so PaginacaoTexto shows "Nenhuma página".
    /// </summary>
    public int TotalPaginas => TotalResultados == 0
        ? 0
        : (int)Math.Ceiling((decimal)TotalResultados / TamanhoPagina);

    /// <summary>
    /// Both are false while busy, so AnteriorAsync and ProximaAsync do nothing during a load.
    /// </summary>
    public bool PodeVoltar => !Ocupado && PaginaAtual > 1;
    public bool PodeAvancar => !Ocupado && PaginaAtual < TotalPaginas;
    public bool TemResultados => Produtos.Count > 0;
    /// <summary>
    /// True only after a load has finished with an empty page and no error, so "no results" never
    /// shows before the first search.
    /// </summary>
    public bool SemResultados => Carregado && !Ocupado && !TemErro && !TemResultados;
    public bool TemErro => Erro.Length > 0;
    public bool TemErroEdicao => ErroEdicao.Length > 0;
    public string ResultadosTexto => TotalResultados == 1 ? "1 produto" : $"{TotalResultados} produtos";
    public string PaginacaoTexto => TotalPaginas == 0 ? "Nenhuma página" : $"Página {PaginaAtual} de {TotalPaginas}";

    /// <summary>True em caixa fechado: o modal só consulta.</summary>
    public bool SomenteConsulta { get; }
    public bool TemSelecionados => Selecionados.Count > 0;
    public bool PodeConfirmar => TemSelecionados && !SomenteConsulta;
    public bool SemSelecionados => !TemSelecionados;

    public bool TemKitSelecionado => Selecionados.Any(p => p.EhKit);
    public decimal QuantidadeSelecionada => Selecionados.Sum(p => p.Quantidade);
    /// <summary>
    /// Kits are left out of the sum, and the total is rounded to 2 places via RoundAbnt.
    /// </summary>
    public decimal TotalSelecionado => RoundAbnt.Arredondar(Selecionados.Where(p => !p.EhKit).Sum(p => p.Subtotal), 2);
    /// <summary>
    /// With a kit chosen, "+ KIT" is appended when the other items sum above zero; otherwise the
    /// text is "A CALCULAR".
    /// </summary>
    public string TotalSelecionadoTexto => TemKitSelecionado
        ? (TotalSelecionado > 0m ? "R$ " + TotalSelecionado.ToString("#,##0.00", PtBr) + " + KIT" : "A CALCULAR")
        : "R$ " + TotalSelecionado.ToString("#,##0.00", PtBr);
    public string ItensSelecionadosTexto => Selecionados.Count == 1 ? "1 item selecionado" : $"{Selecionados.Count} itens selecionados";

    public string BotaoConfirmarTexto => SomenteConsulta ? "CAIXA FECHADO — SÓ CONSULTA"
        : Selecionados.Count switch
        {
            0 => "SELECIONE OS PRODUTOS",
            1 => "USAR PRODUTO NOS CAMPOS (F2)",
            _ => $"INCLUIR {Selecionados.Count} PRODUTOS (F2)"
        };

    public string ResumoSelecaoTexto
    {
        get
        {
            // Prints at most three decimals and drops trailing zeros, for example 2.500 becomes
            // "2,5".
            var quantidade = QuantidadeSelecionada.ToString("0.###", PtBr);
            return Selecionados.Count == 1 ? "1 produto · " + quantidade + " unidade(s)" : $"{Selecionados.Count} produtos · {quantidade} unidade(s)";
        }
    }

    /// <summary>Pesquisa a partir da primeira página.</summary>
    public Task PesquisarAsync(CancellationToken ct = default) => CarregarPaginaAsync(1, ct);

    /// <summary>Volta uma página sem alterar o termo já pesquisado.</summary>
    public Task AnteriorAsync(CancellationToken ct = default) => PodeVoltar ? CarregarPaginaAsync(PaginaAtual - 1, ct) : Task.CompletedTask;

    /// <summary>Avança uma página sem alterar o termo já pesquisado.</summary>
    public Task ProximaAsync(CancellationToken ct = default) => PodeAvancar ? CarregarPaginaAsync(PaginaAtual + 1, ct) : Task.CompletedTask;

    /// <summary>Carrega a página pedida. Apenas a última consulta iniciada pode alterar a exibição.</summary>
    public async Task CarregarPaginaAsync(int pagina, CancellationToken ct = default)
    {
        // Any load requested after Dispose throws.
        ObjectDisposedException.ThrowIf(_descartado, this);
        if (pagina <= 0) throw new ArgumentOutOfRangeException(nameof(pagina));

        // Linked so that either the caller's token or a newer load can cancel this request.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Swaps in the new source and cancels the previous load. CancelarSeguro tolerates a source
        // its own finally has already disposed.
        CancelarSeguro(Interlocked.Exchange(ref _buscaAtual, cts));
        var versao = Interlocked.Increment(ref _versaoBusca);
        // Filter and page size are captured now; later edits do not affect this request.
        var consulta = new ConsultaTabelaProduto(Filtro.Trim(), pagina, TamanhoPagina);
        Ocupado = true;
        Erro = "";

        try
        {
            var resultado = await _buscar(consulta, cts.Token);
            // A result that arrives after a newer load, a filter change or Dispose is discarded.
            if (!EhBuscaAtual(versao, cts)) return;

            AplicarPagina(resultado, pagina);
            Carregado = true;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested || !EhBuscaAtual(versao, cts))
        {
            // O filtro/página mudou ou o modal foi fechado: esta consulta deixou de existir.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the current load reports failure. It clears the page, keeps the requested page
            // number and shows the message. An OperationCanceledException not caused by this
            // load's source lands here as well.
            if (!EhBuscaAtual(versao, cts)) return;
            Produtos.Clear();
            TotalResultados = 0;
            PaginaAtual = pagina;
            Carregado = true;
            Erro = "Falha ao consultar os produtos: " + ex.Message;
            NotificarEstadoDosResultados();
        }
        finally
        {
            // Only the current load clears Ocupado, so a superseded load finishing cannot hide the
            // busy state of a newer one.
            if (EhBuscaAtual(versao, cts)) Ocupado = false;
            // Clears the field only if it still points at this load's source.
            Interlocked.CompareExchange(ref _buscaAtual, null, cts);
            cts.Dispose();
        }
    }

    /// <summary>Toque na linha: seleciona ou incrementa sem digitação obrigatória.</summary>
    public void Incrementar(ProdutoTabelaItem produto)
    {
        // If the PLU is already chosen, the chosen instance is edited even when the row passed in
        // is a different instance.
        var item = ObterEscolhidoOu(produto);
        // The first tap adds the item with quantity 1; later taps add 1 each, so 3 becomes 4.
        if (!item.Selecionado) AdicionarASelecao(item, 1m);
        else item.DefinirQuantidade(item.Quantidade + 1m);
        ErroEdicao = "";
        AtualizarResumo();
    }

    /// <summary>Decrementa; remover a última unidade tira o item da seleção.</summary>
    public void Decrementar(ProdutoTabelaItem produto)
    {
        var item = ObterEscolhidoOu(produto);
        if (!item.Selecionado) return;
        var novaQuantidade = item.Quantidade - 1m;
        // Reaching zero or less removes the item, so 0.5 minus 1 removes it instead of storing
        // -0.5.
        if (novaQuantidade <= 0m) { Remover(item); return; }

        item.DefinirQuantidade(novaQuantidade);
        ErroEdicao = "";
        AtualizarResumo();
    }

    /// <summary>Aceita vírgula brasileira ou ponto como separador decimal.</summary>
    public bool DefinirQuantidade(ProdutoTabelaItem produto, string texto)
    {
        // Dots become commas before parsing with pt-BR, so "1.5" and "1,5" both mean 1.5.
        var textoNormalizado = (texto ?? "").Trim().Replace('.', ',');
        var separador = textoNormalizado.LastIndexOf(',');
        // Counts the characters after the last comma: "2,125" gives 3 and is accepted, while
        // "2,1250" gives 4 and is rejected.
        var casasDecimais = separador < 0 ? 0 : textoNormalizado.Length - separador - 1;
        if (!decimal.TryParse(textoNormalizado, System.Globalization.NumberStyles.Number, PtBr, out var quantidade)
            || quantidade < 0m || quantidade > 99_999_999m || casasDecimais > 3)
        {
            // On rejection the item's text is restored and nothing in the selection changes.
            produto.RestaurarQuantidadeTexto();
            ErroEdicao = "Quantidade inválida. Informe um valor positivo com até 3 casas decimais.";
            return false;
        }

        var item = ObterEscolhidoOu(produto);
        // Zero is valid and removes the item rather than keeping it with no quantity.
        if (quantidade == 0m) { Remover(item); return true; }
        // Kits take whole quantities only, so 2,5 is rejected while 2 or 2,0 pass.
        if (item.EhKit && decimal.Truncate(quantidade) != quantidade)
        {
            produto.RestaurarQuantidadeTexto();
            ErroEdicao = "KIT aceita somente quantidade inteira.";
            return false;
        }

        if (!item.Selecionado) AdicionarASelecao(item, quantidade);
        else item.DefinirQuantidade(quantidade);
        ErroEdicao = "";
        AtualizarResumo();
        return true;
    }

    public bool DefinirPreco(ProdutoTabelaItem produto, string texto)
    {
        var item = ObterEscolhidoOu(produto);
        if (!item.PodeEditarPreco)
        {
            produto.RestaurarPrecoTexto();
            ErroEdicao = "O preço do KIT é definido pelos componentes e não pode ser alterado.";
            return false;
        }

        var textoNormalizado = (texto ?? "").Trim();
        // Strips a leading "R$" in any letter case, so "R$ 10,50" parses as 10.50.
        if (textoNormalizado.StartsWith("R$", StringComparison.OrdinalIgnoreCase)) textoNormalizado = textoNormalizado[2..].Trim();
        if (!decimal.TryParse(textoNormalizado, System.Globalization.NumberStyles.Number, PtBr, out var preco) || preco <= 0m)
        {
            produto.RestaurarPrecoTexto();
            ErroEdicao = "Preço inválido. Informe um valor maior que zero no formato 0,00.";
            return false;
        }

        // Rounded before the minimum check, so the check sees the same value that will be stored.
        preco = RoundAbnt.Arredondar(preco, 2);
        if (_bloquearPrecoAbaixoDoMinimo)
        {
            // Runs only when the flag is set. A refusal keeps the old price and shows the message
            // returned by the check.
            var checagem = RegistroDeItem.PrecoNaoAbaixoDoMinimo(preco, item.Produto, _agora);
            if (checagem.Veredicto == VeredictoRegistro.Recusado)
            {
                produto.RestaurarPrecoTexto();
                ErroEdicao = checagem.Mensagem;
                return false;
            }
        }

        item.DefinirPreco(preco);
        ErroEdicao = "";
        AtualizarResumo();
        return true;
    }

    public void Remover(ProdutoTabelaItem produto)
    {
        var item = ObterEscolhidoOu(produto);
        // The quantity is zeroed first, because the same instance may still be shown as a row on
        // the current page after it leaves the maps.
        item.DefinirQuantidade(0m);
        _selecionadosPorPlu.Remove(item.CodPlu);
        _ordemSelecao.Remove(item.CodPlu);
        Selecionados.Remove(item);
        ErroEdicao = "";
        AtualizarResumo();
    }

    public void LimparSelecao()
    {
        // Iterates over a copy while zeroing each item, then empties all three structures
        // together.
        foreach (var item in Selecionados.ToList()) item.DefinirQuantidade(0m);
        _selecionadosPorPlu.Clear();
        _ordemSelecao.Clear();
        Selecionados.Clear();
        ErroEdicao = "";
        AtualizarResumo();
    }

    /// <summary>Entrega ao chamador somente snapshots imutáveis da seleção.</summary>
    public IReadOnlyList<ProdutoTabelaSelecionado> CriarSelecao()
        => _ordemSelecao
            .Select(codPlu => _selecionadosPorPlu.GetValueOrDefault(codPlu))
            .Where(p => p is not null && p.Quantidade > 0m)
            .Select(p => new ProdutoTabelaSelecionado(p!.CodPlu, p.Quantidade, p.PrecoFoiAlterado ? p.Preco : null))
            .ToList();

    /// <summary>
    /// Rows whose PLU is already chosen are shown with the chosen instance, so they display the
    /// selected quantity and price.
    /// </summary>
    private void AplicarPagina(PaginaProdutos resultado, int paginaPedida)
    {
        Produtos.Clear();
        var indice = 0;
        foreach (var produto in resultado.Itens)
        {
            var item = _selecionadosPorPlu.TryGetValue(produto.CodPlu, out var selecionado)
                ? selecionado
                : new ProdutoTabelaItem(produto, _agora, _buscarFoto);
            // The counter starts at 1, so the first row gets false and the second gets true,
            // alternating from there.
            item.DefinirPar(++indice % 2 == 0);
            Produtos.Add(item);
        }

        // A negative total becomes 0. The response's page size and page number replace the local
        // ones only when positive.
        TotalResultados = Math.Max(0, resultado.Total);
        if (resultado.TamanhoPagina > 0) TamanhoPagina = resultado.TamanhoPagina;
        PaginaAtual = resultado.Pagina > 0 ? resultado.Pagina : paginaPedida;
        Erro = "";
        NotificarEstadoDosResultados();
    }

    private ProdutoTabelaItem ObterEscolhidoOu(ProdutoTabelaItem produto)
        => _selecionadosPorPlu.GetValueOrDefault(produto.CodPlu) ?? produto;

    /// <summary>
    /// The insert is guarded against duplicates in the order list and the observable collection, so
    /// re-adding a PLU keeps its first position.
    /// </summary>
    private void AdicionarASelecao(ProdutoTabelaItem produto, decimal quantidade)
    {
        produto.DefinirQuantidade(quantidade);
        _selecionadosPorPlu[produto.CodPlu] = produto;
        if (!_ordemSelecao.Contains(produto.CodPlu)) _ordemSelecao.Add(produto.CodPlu);
        if (!Selecionados.Contains(produto)) Selecionados.Add(produto);
    }

    private void AtualizarResumo()
    {
        OnPropertyChanged(nameof(TemSelecionados));
        OnPropertyChanged(nameof(PodeConfirmar));
        OnPropertyChanged(nameof(SemSelecionados));
        OnPropertyChanged(nameof(TemKitSelecionado));
        OnPropertyChanged(nameof(QuantidadeSelecionada));
        OnPropertyChanged(nameof(TotalSelecionado));
        OnPropertyChanged(nameof(TotalSelecionadoTexto));
        OnPropertyChanged(nameof(ItensSelecionadosTexto));
        OnPropertyChanged(nameof(BotaoConfirmarTexto));
        OnPropertyChanged(nameof(ResumoSelecaoTexto));
    }

    private void NotificarEstadoDosResultados()
    {
        OnPropertyChanged(nameof(TemResultados));
        OnPropertyChanged(nameof(SemResultados));
        OnPropertyChanged(nameof(TotalPaginas));
        OnPropertyChanged(nameof(PodeVoltar));
        OnPropertyChanged(nameof(PodeAvancar));
        OnPropertyChanged(nameof(ResultadosTexto));
        OnPropertyChanged(nameof(PaginacaoTexto));
    }

    /// <summary>
    /// A load is current only if the view model is not disposed, no newer version was started, and
    /// its source is still the one recorded.
    /// </summary>
    private bool EhBuscaAtual(long versao, CancellationTokenSource cts)
        => !_descartado && versao == Volatile.Read(ref _versaoBusca) && ReferenceEquals(Volatile.Read(ref _buscaAtual), cts);

    /// <summary>
    /// The field is left in place; the running load fails the version check and its own finally
    /// clears the field.
    /// </summary>
    private void InvalidarBuscaAtual()
    {
        Interlocked.Increment(ref _versaoBusca);
        CancelarSeguro(Volatile.Read(ref _buscaAtual));
        Ocupado = false;
    }

    private static void CancelarSeguro(CancellationTokenSource? cts)
    {
        // Cancelling a source that was already disposed throws ObjectDisposedException, which is
        // ignored here.
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_descartado) return;
        _descartado = true;
        Interlocked.Increment(ref _versaoBusca);
        CancelarSeguro(Interlocked.Exchange(ref _buscaAtual, null));
        Ocupado = false;
    }

    /// <summary>
    /// Clears the page without starting a search; the caller must call PesquisarAsync for the new
    /// term.
    /// </summary>
    partial void OnFiltroChanged(string value)
    {
        InvalidarBuscaAtual();
        Produtos.Clear();
        TotalResultados = 0;
        PaginaAtual = 1;
        Carregado = false;
        Erro = "";
        NotificarEstadoDosResultados();
    }

    /// <summary>
    /// The navigation flags and the empty state depend on Ocupado, so their notices are raised
    /// again here.
    /// </summary>
    partial void OnOcupadoChanged(bool value)
    {
        OnPropertyChanged(nameof(PodeVoltar));
        OnPropertyChanged(nameof(PodeAvancar));
        OnPropertyChanged(nameof(SemResultados));
    }
}
