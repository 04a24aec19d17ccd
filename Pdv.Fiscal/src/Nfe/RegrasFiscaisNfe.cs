/*
 * Bundles four read-only rule lists; each starts empty, so an unset list can be iterated without a
 * null check.
 */
namespace Pdv.Fiscal.Nfe;

/// <summary>Regras de cálculo fiscal.</summary>
public sealed record RegrasFiscaisNfe
{
    public IReadOnlyList<ImpostoCapaNfe> Impostos { get; init; } = [];
    public IReadOnlyList<ImpostoItemNfe> ImpostoItens { get; init; } = [];
    public IReadOnlyList<CondicaoImpostoNfe> Condicoes { get; init; } = [];
    public IReadOnlyList<IcmsUfNfe> IcmsUf { get; init; } = [];
}
