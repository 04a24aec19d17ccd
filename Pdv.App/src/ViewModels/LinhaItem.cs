using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pdv.Dados;
using Pdv.Fiscal;
using Pdv.Nucleo;

namespace Pdv.App.ViewModels;

/// <summary>Uma linha do cupom (item lançado), já formatada para apresentação.</summary>
public sealed record LinhaItem(int Numero,
    string CodProduto,
    string CodEan,
    string Descricao, string Tamanho, string Cor, string Marca,
    string Quantidade, string Unidade, string ValorUnitario, string Desconto, string ValorTotal,
    bool Cancelado, bool Par, long CodPlu = 0, string Documento = "",
    bool QuantidadeEditavel = true,
    bool DescontoEditavel = true,
    string MotivoQuantidadeBloqueada = "",
    string MotivoDescontoBloqueado = "")
{
    /// <summary>Produto que veio de um documento — fica identificado e não pode ser mexido.</summary>
    public bool TemDocumento => Documento.Length > 0;

    /// <summary>Por que o campo está travado.</summary>
    public string? DicaQuantidade => !QuantidadeEditavel && MotivoQuantidadeBloqueada.Length > 0
        ? MotivoQuantidadeBloqueada : null;

    /// <summary>
    /// An editable field always gets the generic hint; a locked one shows its reason, or no hint at
    /// all when no reason was given, so the tooltip disappears instead of showing an empty string.
    /// </summary>
    public string? DicaDesconto => DescontoEditavel
        ? "Desconto por unidade deste item, em reais"
        : (MotivoDescontoBloqueado.Length > 0 ? MotivoDescontoBloqueado : null);

    /// <summary>Miniatura do produto, ou <see langword="null"/> enquanto ele não tem foto.</summary>
    public Bitmap? Foto => FotosDeProduto.Miniatura(CodPlu);
    /// <summary>
    /// Foto runs the thumbnail lookup on every read, so TemFoto repeats that lookup; a row with
    /// CodPlu 0 still asks for a thumbnail.
    /// </summary>
    public bool TemFoto => Foto is not null;
}
