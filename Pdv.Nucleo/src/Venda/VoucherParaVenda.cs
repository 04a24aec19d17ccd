namespace Pdv.Nucleo.Venda;

/// <summary>
/// Voucher de troca (FidelidadeTroca) a ser consumido como pagamento da venda.
/// </summary>
public sealed record VoucherParaVenda(
    long IdTroca,
    string NumCupom,
    decimal ValCupom,
    long NumCaixaOrigem);
