/*
 * Pairs a sale with its service lines; TemServico is true whenever that list is non-empty.
 */
using System.Collections.Generic;

namespace Pdv.Fiscal.Nfe;

public sealed record VendaNfeMontada(VendaNfe Venda, IReadOnlyList<ServicoVendaNfe> Servicos)
{
    public bool TemServico => Servicos.Count > 0;
}
