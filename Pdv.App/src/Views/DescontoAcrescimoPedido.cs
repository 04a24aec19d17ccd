/*
 * Holds two decimal amounts, ValDesconto and ValAcrescimo, as an immutable record compared by
 * value.
 */
namespace Pdv.App.Views;

public sealed record DescontoAcrescimoPedido(decimal ValDesconto, decimal ValAcrescimo);
