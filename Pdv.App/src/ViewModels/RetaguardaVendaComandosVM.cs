using System.Globalization;
using System.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Item real selecionado pelo operador para troca, devolução, cancelamento ou desconto.
/// A imagem é carregada de forma preguiçosa para não impedir a abertura da janela.
/// </summary>
public sealed partial class ItemTrocaTela : ObservableObject
{
    private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
    private readonly Lazy<Bitmap?> _foto;

    public ItemTrocaTela(
        ItemVenda item,
        decimal quantidadeMaxima,
        string origem,
        Func<long, Bitmap?>? buscarFoto = null,
        bool quantidadeLimitada = true,
        string? codEanExibicao = null)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
        if (quantidadeMaxima <= 0) throw new ArgumentOutOfRangeException(nameof(quantidadeMaxima));

        QuantidadeMaxima = quantidadeMaxima;
        // The row opens with the whole available quantity marked; the operator lowers it from
        // there.
        Quantidade = quantidadeMaxima;
        QuantidadeLimitada = quantidadeLimitada;
        // An explicitly supplied display code wins over the one stored on the sale item.
        CodEan = string.IsNullOrWhiteSpace(codEanExibicao) ? item.CodEan.Trim() : codEanExibicao.Trim();
        Origem = string.IsNullOrWhiteSpace(origem) ? "Seleção manual" : origem.Trim();
        // Net unit price is the line total over the sold quantity, so discounts already applied to
        // the line carry into every unit. Example: 3 units totalling 27.00 give 9.00 each. A zero
        // quantity would divide by zero, so the list price is used instead.
        ValorUnitarioLiquido = item.Qtd > 0m ? item.ValTotalItem / item.Qtd : item.ValVenda;
        // The photo is fetched only on first read of Foto, so building many rows never touches the
        // image source. ExecutionAndPublication makes concurrent first reads run the lookup once.
        _foto = new Lazy<Bitmap?>(
            () => (buscarFoto ?? FotosDeProduto.Miniatura)(item.CodPlu),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Identificador estável de UMA linha de troca. Zerar e voltar a informar a mesma
    /// unidade do mesmo código no mesmo DAV precisa continuar liberando essa linha.
    /// Dois produtos equivalentes do carrinho original permanecem duas linhas distintas.
    /// </summary>
    public Guid Chave { get; } = Guid.NewGuid();

    public ItemVenda Item { get; }
    public long CodPlu => Item.CodPlu;
    public string CodInterno => Item.CodInterno.Trim();
    public string CodEan { get; }
    public string Descricao => Item.Descricao.Trim();
    public string Unidade => string.IsNullOrWhiteSpace(Item.Unidade) ? "UN" : Item.Unidade.Trim();
    public string Marca => Item.DesMarca.Trim();
    public string Origem { get; }
    public decimal QuantidadeMaxima { get; }

    /// <summary>
    /// Quando falso, a quantidade pode ser incrementada além da quantidade máxima
    /// (produtos de peso/granel).
    /// </summary>
    public bool QuantidadeLimitada { get; }
    public bool ExibeQuantidadeMaxima => QuantidadeLimitada;
    public decimal ValorUnitarioLiquido { get; }
    public Bitmap? Foto => _foto.Value;
    public bool TemFoto => Foto is not null;
    public bool SemFoto => !TemFoto;
    public string Iniciais => IniciaisDe(Descricao);

    /// <summary>Quantidade efetivamente marcada para tratamento.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(QuantidadeTexto),
        nameof(QuantidadeComUnidadeTexto),
        nameof(Total),
        nameof(TotalTexto),
        nameof(PodeIncrementar),
        nameof(PodeDecrementar))]
    public partial decimal Quantidade { get; internal set; }

    /// <summary>Alternância visual das linhas.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Fundo))]
    public partial bool Par { get; internal set; }

    /// <summary>
    /// With no limit the row can grow past QuantidadeMaxima; the maximum only caps limited rows.
    /// </summary>
    public bool PodeIncrementar => !QuantidadeLimitada || Quantidade < QuantidadeMaxima;
    public bool PodeDecrementar => Quantidade > 0m;
    /// <summary>
    /// The total is rounded to two places after multiplying, never per unit. Example: 1.5 kg at
    /// 3.333 gives 4.9995, shown as 5.00 or 4.99 depending on RoundAbnt.
    /// </summary>
    public decimal Total => RoundAbnt.Arredondar(Quantidade * ValorUnitarioLiquido, 2);
    public string QuantidadeTexto => Quantidade.ToString("0.###", PtBr);
    public string QuantidadeMaximaTexto => $"{QuantidadeMaxima.ToString("0.###", PtBr)} {Unidade}";
    public string QuantidadeComUnidadeTexto => $"{QuantidadeTexto} {Unidade}";
    public string UnitarioTexto => Moeda(ValorUnitarioLiquido);
    public string TotalTexto => Moeda(Total);
    public Avalonia.Media.IBrush Fundo => Par ? Avalonia.Media.Brushes.WhiteSmoke : Avalonia.Media.Brushes.White;

    /// <summary>
    /// Re-raises the text change without altering Quantidade, so a binding that edited the text can
    /// show the stored value again.
    /// </summary>
    internal void RestaurarQuantidadeTexto() => OnPropertyChanged(nameof(QuantidadeTexto));

    private static string Moeda(decimal valor) => $"R$ {valor.ToString("#,##0.00", PtBr)}";

    private static string IniciaisDe(string texto)
    {
        var partes = texto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or blank description falls back to a fixed symbol so the placeholder is never
        // empty.
        if (partes.Length == 0) return "↩";
        return partes.Length == 1
            ? partes[0][0].ToString().ToUpperInvariant()
            : string.Concat(partes[0][0], partes[1][0]).ToUpperInvariant();
    }
}

/// <summary>
/// Entrada tipada de produto no modo TROCA: produto, quantidade, valor unitário e total.
/// </summary>
public sealed record EntradaProdutoTroca(ProdutoAmigavel Produto, decimal Quantidade, decimal ValorUnitario, decimal Total);
