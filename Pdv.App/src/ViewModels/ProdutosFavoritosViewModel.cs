/*
 * Holds the state of the favorite-products picker. Carregar rebuilds the full item list and the
 * section list from a CatalogoFavoritos. AplicarFiltro rebuilds the visible list whenever the
 * section or the search text changes. Incrementar, Decrementar, Remover and DefinirQuantidade
 * change item quantities and record PLU codes in _ordemSelecao in the order the items entered the
 * selection. AtualizarResumo then mirrors that order into Selecionados and raises notifications
 * for the computed summary properties. CriarSelecao turns the order into FavoritoSelecionado
 * records, and LimparCatalogo, called on load and dispose, disposes the sections.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

public partial class ProdutosFavoritosViewModel : ViewModelBase, IDisposable
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Every loaded item. Filtering, summaries and CriarSelecao resolve PLU codes against this
    /// list, not against the visible collection.
    /// </summary>
    private readonly List<ProdutoFavoritoItem> _todos = [];
    /// <summary>
    /// PLU codes in the order they first got a positive quantity. This list sets the order of
    /// Selecionados and of the list returned by CriarSelecao.
    /// </summary>
    private readonly List<long> _ordemSelecao = [];

    public ObservableCollection<SecaoFavoritaItem> Secoes { get; } = [];

    public ObservableCollection<ProdutoFavoritoItem> ProdutosVisiveis { get; } = [];

    public ObservableCollection<ProdutoFavoritoItem> Selecionados { get; } = [];

    [ObservableProperty]
    public partial SecaoFavoritaItem? SecaoSelecionada { get; set; }

    [ObservableProperty]
    public partial string Filtro { get; set; } = "";

    [ObservableProperty]
    public partial string TituloResultados { get; set; } = "PRODUTOS FAVORITOS";

    [ObservableProperty]
    public partial string ResultadosTexto { get; set; } = "";

    /// <summary>
    /// These computed properties raise no notifications themselves. NotificarEstadoDaLista and
    /// AtualizarResumo raise them by name, so a new computed property must be added to one of those
    /// lists.
    /// </summary>
    public bool CatalogoVazio => _todos.Count == 0;

    public bool TemCatalogo => !CatalogoVazio;

    public bool TemResultados => ProdutosVisiveis.Count > 0;

    public bool SemResultados => TemCatalogo && !TemResultados;

    public bool TemSelecionados => Selecionados.Count > 0;

    public bool SemSelecionados => !TemSelecionados;

    public decimal QuantidadeSelecionada => Selecionados.Sum(p => p.Quantidade);

    public decimal TotalEstimado => Selecionados.Sum(p => p.Subtotal);

    /// <summary>
    /// Under pt-BR, 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    public string TotalEstimadoTexto => "R$ " + TotalEstimado.ToString("#,##0.00", PtBr);

    public string ItensSelecionadosTexto =>
        Selecionados.Count == 1
            ? "1 item selecionado"
            : $"{Selecionados.Count} itens selecionados";

    public string ResumoSelecaoTexto
    {
        get
        {
            int produtos = Selecionados.Count;
            // Shows up to three decimals with no trailing zeros, so 2.5 becomes "2,5" and 3
            // becomes "3".
            string quantidade = QuantidadeSelecionada.ToString("0.###", PtBr);
            return produtos == 1 ? $"1 produto · {quantidade} unidade(s)" : $"{produtos} produtos · {quantidade} unidade(s)";
        }
    }

    public string BotaoConfirmarTexto =>
        Selecionados.Count == 0
            ? "SELECIONE OS PRODUTOS"
            : Selecionados.Count == 1
                ? "INCLUIR 1 PRODUTO (F2)"
                : $"INCLUIR {Selecionados.Count} PRODUTOS (F2)";

    /// <summary>
    /// agora defaults to the current local time and is passed to every item's constructor. Any
    /// previous catalogue and selection are discarded first.
    /// </summary>
    public void Carregar(CatalogoFavoritos catalogo, DateTime? agora = null)
    {
        LimparCatalogo();
        DateTime instante = agora ?? DateTime.Now;
        _todos.AddRange(catalogo.Produtos.Select(p => new ProdutoFavoritoItem(p, instante)));
        // The all-products section is added only when the catalogue has products.
        if (_todos.Count > 0)
        {
            Secoes.Add(SecaoFavoritaItem.Todas(_todos.Count));
        }
        foreach (SecaoFavorita secao in catalogo.Secoes)
        {
            Secoes.Add(SecaoFavoritaItem.DaSecao(secao));
        }
        // Prefers the first real section and falls back to the all-products entry only when there
        // is none; with no sections at all it is null. The explicit AplicarFiltro call below
        // refreshes the list even when this assignment does not change the value and so fires no
        // change handler.
        SecaoSelecionada = Secoes.FirstOrDefault(s => !s.EhTodas) ?? Secoes.FirstOrDefault();
        AplicarFiltro();
        NotificarEstadoDaLista();
        AtualizarResumo();
    }

    public void Incrementar(ProdutoFavoritoItem produto)
    {
        // Read before Incrementar changes the item, so a product that was already selected is not
        // added to the order a second time.
        bool entrou = !produto.Selecionado;
        produto.Incrementar();
        if (entrou)
        {
            _ordemSelecao.Add(produto.CodPlu);
        }
        AtualizarResumo();
    }

    public void Decrementar(ProdutoFavoritoItem produto)
    {
        // Unselected items are ignored, so the order list is not touched for them.
        if (!produto.Selecionado)
        {
            return;
        }
        produto.Decrementar();
        if (!produto.Selecionado)
        {
            _ordemSelecao.Remove(produto.CodPlu);
        }
        AtualizarResumo();
    }

    public void Remover(ProdutoFavoritoItem produto)
    {
        produto.Remover();
        _ordemSelecao.Remove(produto.CodPlu);
        AtualizarResumo();
    }

    public bool DefinirQuantidade(ProdutoFavoritoItem produto, string? texto)
    {
        // A dot is treated as the decimal comma, and casas counts the digits after the last comma.
        // For example "2.125" becomes "2,125", so casas is 3 and it is accepted, while "0,1234"
        // gives casas 4 and is rejected.
        string normalizado = (texto ?? "").Trim().Replace('.', ',');
        int separador = normalizado.LastIndexOf(',');
        int casas = separador < 0 ? 0 : normalizado.Length - separador - 1;
        if (!decimal.TryParse(normalizado, NumberStyles.Number, PtBr, out decimal quantidade)
            || quantidade < 0
            || quantidade > 999999.999m
            || casas > 3)
        {
            // On rejection, the item's quantity text is restored and neither the selection nor the
            // summary changes.
            produto.RestaurarTextoQuantidade();
            return false;
        }
        // Only a move from unselected to a positive quantity adds the code, and the Contains check
        // prevents duplicates. A quantity that leaves the item unselected, such as 0, removes the
        // code.
        bool entrou = !produto.Selecionado && quantidade > 0;
        produto.DefinirQuantidade(quantidade);
        if (entrou && !_ordemSelecao.Contains(produto.CodPlu))
        {
            _ordemSelecao.Add(produto.CodPlu);
        }
        else if (!produto.Selecionado)
        {
            _ordemSelecao.Remove(produto.CodPlu);
        }
        AtualizarResumo();
        return true;
    }

    public void LimparSelecao()
    {
        foreach (ProdutoFavoritoItem produto in Selecionados.ToList())
        {
            produto.Remover();
        }
        _ordemSelecao.Clear();
        AtualizarResumo();
    }

    /// <summary>
    /// Follows the selection order and skips codes not found in _todos or with zero quantity.
    /// </summary>
    public IReadOnlyList<FavoritoSelecionado> CriarSelecao() =>
        _ordemSelecao
            .Select(cod => _todos.FirstOrDefault(p => p.CodPlu == cod))
            .Where(p => p is not null && p.Quantidade > 0)
            .Select(p => new FavoritoSelecionado(p!.CodPlu, p.Quantidade))
            .ToList();

    partial void OnSecaoSelecionadaChanged(SecaoFavoritaItem? value)
    {
        AplicarFiltro();
    }

    partial void OnFiltroChanged(string value)
    {
        AplicarFiltro();
    }

    private void AplicarFiltro()
    {
        ProdutosVisiveis.Clear();
        IEnumerable<ProdutoFavoritoItem> filtrados = _todos;
        // A non-empty search ignores the selected section and searches the whole catalogue.
        string filtro = Normalizar(Filtro);
        if (filtro.Length == 0)
        {
            SecaoFavoritaItem? secao = SecaoSelecionada;
            if (secao is not null && !secao.EhTodas)
            {
                filtrados = filtrados.Where(p => p.Produto.CodSecao == secao.CodSecao);
            }
        }
        if (filtro.Length > 0)
        {
            // Matches against name, PLU, internal code, EAN, brand and section joined with spaces,
            // all normalized, so the search "cafe" finds "Café".
            filtrados = filtrados.Where(p => Normalizar(string.Join(
                ' ',
                p.Nome,
                p.CodPlu,
                p.Produto.CodInterno,
                p.Produto.CodEan,
                p.Produto.DesMarca,
                p.Produto.DesSecao)).Contains(filtro, StringComparison.Ordinal));
        }

        foreach (ProdutoFavoritoItem produto in filtrados)
        {
            ProdutosVisiveis.Add(produto);
        }
        TituloResultados = filtro.Length > 0 ? "RESULTADOS DA BUSCA" : SecaoSelecionada?.Descricao ?? "PRODUTOS FAVORITOS";
        ResultadosTexto = ProdutosVisiveis.Count == 1 ? "1 produto" : $"{ProdutosVisiveis.Count} produtos";
        NotificarEstadoDaLista();
    }

    private void AtualizarResumo()
    {
        // Resolves the order list to items that are still selected, skipping codes whose item has
        // been deselected.
        List<ProdutoFavoritoItem> ordenados = _ordemSelecao
            .Select(cod => _todos.FirstOrDefault(p => p.CodPlu == cod && p.Selecionado))
            .Where(p => p is not null)
            .Cast<ProdutoFavoritoItem>()
            .ToList();

        // Walks backwards so that removals do not shift the indices still to be checked.
        for (int i = Selecionados.Count - 1; i >= 0; i--)
        {
            if (!ordenados.Contains(Selecionados[i]))
            {
                Selecionados.RemoveAt(i);
            }
        }
        // Inserts missing items and moves misplaced ones in place; after this loop Selecionados
        // matches ordenados item for item.
        for (int i = 0; i < ordenados.Count; i++)
        {
            ProdutoFavoritoItem produto = ordenados[i];
            int atual = Selecionados.IndexOf(produto);
            if (atual < 0)
            {
                Selecionados.Insert(i, produto);
            }
            else if (atual != i)
            {
                Selecionados.Move(atual, i);
            }
        }
        OnPropertyChanged(nameof(TemSelecionados));
        OnPropertyChanged(nameof(SemSelecionados));
        OnPropertyChanged(nameof(QuantidadeSelecionada));
        OnPropertyChanged(nameof(TotalEstimado));
        OnPropertyChanged(nameof(TotalEstimadoTexto));
        OnPropertyChanged(nameof(ItensSelecionadosTexto));
        OnPropertyChanged(nameof(ResumoSelecaoTexto));
        OnPropertyChanged(nameof(BotaoConfirmarTexto));
    }

    private void NotificarEstadoDaLista()
    {
        OnPropertyChanged(nameof(CatalogoVazio));
        OnPropertyChanged(nameof(TemCatalogo));
        OnPropertyChanged(nameof(TemResultados));
        OnPropertyChanged(nameof(SemResultados));
    }

    /// <summary>
    /// Trims the text, decomposes it to FormD, drops the non-spacing marks, upper-cases it with
    /// invariant rules and recomposes it, so " Ação " becomes "ACAO". Null or blank input gives "".
    /// </summary>
    private static string Normalizar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return "";
        }
        string decomposto = texto.Trim().Normalize(NormalizationForm.FormD);
        StringBuilder resultado = new(decomposto.Length);
        foreach (char c in decomposto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                resultado.Append(char.ToUpperInvariant(c));
            }
        }
        return resultado.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Sections are disposed before the collections are cleared; Carregar and Dispose both use
    /// this.
    /// </summary>
    private void LimparCatalogo()
    {
        foreach (SecaoFavoritaItem secao in Secoes)
        {
            secao.Dispose();
        }
        Secoes.Clear();
        ProdutosVisiveis.Clear();
        Selecionados.Clear();
        _todos.Clear();
        _ordemSelecao.Clear();
    }

    public void Dispose()
    {
        LimparCatalogo();
    }
}
