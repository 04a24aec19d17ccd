using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Visão amigável de um produto para exibição em lista. Mantém o produto original via
/// <see cref="Produto"/>.
/// </summary>
public sealed record ProdutoAmigavel(
    ProdutoParaVenda Produto,
    bool MostrarTipo = false)
{
    /// <summary>Texto exibido na lista: a descrição do produto.</summary>
    public string Nome => Produto.Descricao;

    /// <summary>
    /// Miniatura do produto, ou <c>null</c> quando o produto não tem foto.
    /// </summary>
    public Avalonia.Media.Imaging.Bitmap? Foto => FotosDeProduto.Miniatura(Produto.CodPlu);

    /// <summary>Indica se há foto para o produto.</summary>
    public bool TemFoto => Foto is not null;

    /// <summary>
    /// Chips sobre o produto, montados a partir dos códigos, unidade, marca, estoque e preços
    /// deste item; o tipo entra apenas quando <c>MostrarTipo</c> está ligado.
    /// </summary>
    public IReadOnlyList<ChipInfo> Chips =>
        ChipsDeCliente.MontarProduto(
            Produto.CodInterno, Produto.CodEan, Produto.Unidade,
            Produto.DesMarca, Produto.QtdEstoqueAtual,
            Produto.ValVenda, Produto.ValVendaDois, Produto.ValVendaPromocao,
            MostrarTipo ? Tipo : "");

    /// <summary>
    /// Tipo do produto conforme o <c>TpoRegistro</c>: <c>"S"</c> é serviço, qualquer outro
    /// valor é produto.
    /// </summary>
    public string Tipo =>
        string.Equals((Produto.TpoRegistro ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase)
            ? "SERVIÇO"
            : "PRODUTO";

    public override string ToString() => Produto.Descricao;
}
