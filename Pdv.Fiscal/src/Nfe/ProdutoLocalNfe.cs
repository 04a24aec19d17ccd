/*
 * Immutable product data for local lookups. String fields default to empty instead of null, and
 * IdClassTrib is nullable, so a product can exist without that link.
 */
namespace Pdv.Fiscal.Nfe;

public sealed record ProdutoLocalNfe
{
    public long CodPlu { get; init; }
    public string TpoRegistro { get; init; } = "";
    public long CodImposto { get; init; }
    public long? IdClassTrib { get; init; }
    public bool FlgProducaoPropria { get; init; }
    public bool FlgDerivadoCombustivel { get; init; }
    public string CodInterno { get; init; } = "";
    public string CodEan { get; init; } = "";
    public string Unidade { get; init; } = "";
    public string Ncm { get; init; } = "";
    public string Cest { get; init; } = "";
}
