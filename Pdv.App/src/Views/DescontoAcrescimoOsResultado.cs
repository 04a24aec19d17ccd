/*
 * Bundles a RateioOs and a DescontoAcrescimoPedido into one immutable record compared by value.
 */
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public sealed record DescontoAcrescimoOsResultado(RateioOs Rateio, DescontoAcrescimoPedido Pedido);
