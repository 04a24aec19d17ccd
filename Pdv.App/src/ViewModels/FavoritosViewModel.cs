using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Resultado da seleção de vários favoritos.
/// </summary>
public sealed record FavoritoSelecionado(long CodPlu, decimal Quantidade);

/// <summary>
/// Produto mostrado no carrinho de seleção de favoritos.
/// </summary>
public sealed class ProdutoFavoritoItem : ObservableObject
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    private decimal _quantidade;

    public ProdutoFavoritoItem(ProdutoParaVenda produto, DateTime agora)
    {
        Produto = produto;
        // Promotion and price are computed once from the given instant and are not refreshed
        // afterwards, so Subtotal keeps using this price.
        EmPromocao = PrecificacaoItem.PromocaoVigente(produto, agora);
        Preco = PrecificacaoItem.PrecoBase(produto, agora);
        Foto = FotosDeProduto.Miniatura(produto.CodPlu);
    }

    /// <summary>Dados originais do produto consultados no cadastro do PDV.</summary>
    public ProdutoParaVenda Produto { get; }

    public long CodPlu => Produto.CodPlu;
    public string Nome => Produto.Descricao.Trim();
    public string Codigo => $"PLU {Produto.CodPlu}";
    /// <summary>
    /// The internal code takes precedence over the EAN, and both are trimmed before the emptiness
    /// check.
    /// </summary>
    public string CodigoSecundario =>
        Produto.CodInterno.Trim().Length > 0 ? $"CÓD. {Produto.CodInterno.Trim()}" :
        Produto.CodEan.Trim().Length > 0 ? $"EAN {Produto.CodEan.Trim()}" :
        "SEM CÓDIGO";
    /// <summary>
    /// A blank or whitespace unit falls back to "UN".
    /// </summary>
    public string Unidade => Produto.Unidade.Trim().Length <= 0 ? "UN" : Produto.Unidade.Trim();
    public string Marca => Produto.DesMarca.Trim();
    public bool TemMarca => Marca.Length > 0;
    public Bitmap? Foto { get; }
    public bool TemFoto => Foto is not null;
    public bool SemFoto => Foto is null;
    public string Iniciais => IniciaisDe(Nome);
    public bool EmPromocao { get; }
    public decimal Preco { get; }
    /// <summary>
    /// With pt-BR grouping, 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    public string PrecoTexto => "R$ " + Preco.ToString("#,##0.00", PtBr);
    /// <summary>
    /// Always shows ValVenda, whether or not a promotion is active.
    /// </summary>
    public string PrecoAnteriorTexto => "R$ " + Produto.ValVenda.ToString("#,##0.00", PtBr);

    public decimal Quantidade
    {
        get => _quantidade;
        private set
        {
            // Rounds to three decimals with banker's rounding and clamps negatives to zero. For
            // example, 1.2345 becomes 1.234, and decrementing from 0 gives -1, which becomes 0.
            var ajustada = Math.Max(0m, decimal.Round(value, 3, MidpointRounding.ToEven));
            // SetProperty returns false when the adjusted value is unchanged, such as decrementing
            // at zero, so no dependent notifications fire.
            if (!SetProperty(ref _quantidade, ajustada))
            {
                return;
            }
            OnPropertyChanged(nameof(Selecionado));
            OnPropertyChanged(nameof(QuantidadeTexto));
            OnPropertyChanged(nameof(QuantidadeSemUnidadeTexto));
            OnPropertyChanged(nameof(Subtotal));
            OnPropertyChanged(nameof(SubtotalTexto));
        }
    }

    public bool Selecionado => Quantidade > 0;
    public string QuantidadeSemUnidadeTexto => Quantidade.ToString("0.###", PtBr);
    public string QuantidadeTexto => Quantidade.ToString("0.###", PtBr) + " " + Unidade;
    /// <summary>
    /// For example, 2.5 units at a price of 4.00 give 10.00.
    /// </summary>
    public decimal Subtotal => Quantidade * Preco;
    public string SubtotalTexto => "R$ " + Subtotal.ToString("#,##0.00", PtBr);

    internal void Incrementar() => Quantidade++;
    internal void Decrementar() => Quantidade--;

    internal void DefinirQuantidade(decimal quantidade) => Quantidade = quantidade;

    /// <summary>
    /// Raises the text notification without changing the value, so a bound view re-reads the
    /// formatted quantity.
    /// </summary>
    internal void RestaurarTextoQuantidade() => OnPropertyChanged(nameof(QuantidadeSemUnidadeTexto));

    internal void Remover() => Quantidade = 0;

    private static string IniciaisDe(string texto)
    {
        // "Café com leite" yields "CC", a single word yields its first letter, and an empty name
        // yields "★".
        var partes = texto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return partes.Length switch
        {
            0 => "★",
            1 => partes[0][..1].ToUpperInvariant(),
            _ => string.Concat(partes[0][0], partes[1][0]).ToUpperInvariant(),
        };
    }
}

/// <summary>Seção exibida na coluna esquerda da seleção de favoritos.</summary>
public sealed class SecaoFavoritaItem : IDisposable
{
    private SecaoFavoritaItem(long codSecao, string descricao, int quantidadeProdutos, Bitmap? foto, bool todas)
    {
        CodSecao = codSecao;
        Descricao = descricao;
        QuantidadeProdutos = quantidadeProdutos;
        Foto = foto;
        EhTodas = todas;
    }

    public long CodSecao { get; }
    public string Descricao { get; }
    public int QuantidadeProdutos { get; }
    public string QuantidadeTexto =>
        QuantidadeProdutos == 1 ? "1 produto" : $"{QuantidadeProdutos} produtos";
    public Bitmap? Foto { get; }
    public bool TemFoto => Foto is not null;
    public bool SemFoto => Foto is null;
    public bool EhTodas { get; }
    public string Iniciais => EhTodas ? "★" : IniciaisDe(Descricao);

    /// <summary>
    /// long.MinValue serves as the section code of the "all" entry, which never has a photo.
    /// </summary>
    public static SecaoFavoritaItem Todas(int quantidade) =>
        new(long.MinValue, "TODOS", quantidade, null, true);

    public static SecaoFavoritaItem DaSecao(SecaoFavorita secao) =>
        new(secao.CodSecao, secao.Descricao, secao.QuantidadeProdutos, Decodificar(secao.Imagem), false);

    /// <summary>
    /// The item owns its decoded bitmap, so disposing it releases the thumbnail.
    /// </summary>
    public void Dispose() => Foto?.Dispose();

    private static Bitmap? Decodificar(byte[]? bytes)
    {
        // A missing or empty image means no photo, and the view shows initials instead.
        if (bytes is null or { Length: 0 })
        {
            return null;
        }
        try
        {
            using var stream = new MemoryStream(bytes, false);
            // Decodes the image scaled to a width of 96 pixels.
            return Bitmap.DecodeToWidth(stream, 96, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    private static string IniciaisDe(string texto)
    {
        var partes = texto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return partes.Length switch
        {
            0 => "★",
            1 => partes[0][..1].ToUpperInvariant(),
            _ => string.Concat(partes[0][0], partes[1][0]).ToUpperInvariant(),
        };
    }
}
