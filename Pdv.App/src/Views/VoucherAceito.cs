namespace Pdv.App.Views;

/// <summary>
/// Voucher de devolução já pesquisado, pronto para virar um crédito no caixa atual.
/// </summary>
public sealed record VoucherAceito(long IdTroca, string NumCupom, decimal ValCupom, long NumCaixaOrigem);
