using Pdv.App.Views;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>Um voucher da caixa amarrado ao pagamento com que ele abate o pedido.</summary>
public sealed record VoucherDaFinalizacao(VoucherAceito Voucher, FormaIncluida Pagamento);

/// <summary>
/// Os vouchers escolhidos para abater os pagamentos do pedido, na ordem em que entraram.
/// </summary>
public sealed class VouchersDaFinalizacao
{
    private readonly List<VoucherDaFinalizacao> _itens = [];

    /// <summary>Os vouchers da finalização, na ordem em que cada um foi escolhido.</summary>
    public IReadOnlyList<VoucherDaFinalizacao> Itens => _itens;

    /// <summary>Há voucher na finalização.</summary>
    public bool TemItens => _itens.Count > 0;

    /// <summary>
    /// Registra um voucher com o pagamento que ele abate. O mesmo voucher não entra duas vezes.
    /// </summary>
    public bool Adicionar(VoucherAceito voucher, FormaIncluida pagamento)
    {
        ArgumentNullException.ThrowIfNull(voucher);
        ArgumentNullException.ThrowIfNull(pagamento);
        // Duplicates are detected by IdTroca, not by reference; a second add of the same voucher
        // returns false and leaves the list unchanged.
        if (_itens.Any(i => i.Voucher.IdTroca == voucher.IdTroca)) return false;
        _itens.Add(new VoucherDaFinalizacao(voucher, pagamento));
        return true;
    }

    /// <summary>Tira da finalização o voucher ligado a esse pagamento (ele saiu da linha <c>Pagamentos</c>).</summary>
    public void Remover(FormaIncluida pagamento) => _itens.RemoveAll(i => ReferenceEquals(i.Pagamento, pagamento));

    /// <summary>Esse pagamento é o que abate um voucher.</summary>
    public bool EhPagamentoDeVoucher(FormaIncluida pagamento) => _itens.Any(i => ReferenceEquals(i.Pagamento, pagamento));

    /// <summary>Esvazia a finalização (uma nova rodada de Finalizar).</summary>
    public void Esvaziar() => _itens.Clear();

    /// <summary>
    /// Os números dos cupons, separados por vírgula, para a observação da linha de recebimento
    /// (<c>OBSRECEBTO</c>). Cupons sem número ficam de fora.
    /// </summary>
    public string NumerosParaObservacao => string.Join(", ",
        _itens.Select(i => i.Voucher.NumCupom.Trim()).Where(n => n.Length > 0));

    /// <summary>
    /// O primeiro número numérico dos cupons, ou 0; é o valor inteiro de <c>OBSRECEBTO.VALORNUMERICO</c>.
    /// </summary>
    public long PrimeiroNumeroNumerico => _itens
        .Select(i => long.TryParse(i.Voucher.NumCupom.Trim(), out long n) ? n : 0L)
        .FirstOrDefault(n => n > 0L);
}
