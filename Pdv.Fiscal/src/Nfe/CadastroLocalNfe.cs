/*
 * Bundles locally held emitter, product and tax-class data keyed by long ids.
 */
using System.Collections.Generic;

namespace Pdv.Fiscal.Nfe;

public sealed record CadastroLocalNfe(
    EmitenteLocalNfe Emitente,
    IReadOnlyDictionary<long, ProdutoLocalNfe> Produtos,
    IReadOnlyDictionary<long, ClassTribNfe> ClassesTributarias)
{
    /// <summary>
    /// Empty by default, so an instance built without this map still has a usable, empty lookup.
    /// </summary>
    public IReadOnlyDictionary<long, string> CnpjOperadoraPorForma { get; init; } =
        new Dictionary<long, string>();

    public IReadOnlyDictionary<long, string> CnpjOperadoraPorTaxa { get; init; } =
        new Dictionary<long, string>();
}
