/*
 * Immutable records that pair an NF-e billing entry with its list of duplicates.
 */
namespace Pdv.Fiscal.Nfe;

public sealed record CobrancaNfe(string NFat,
    double VOrig, double VDesc, double VLiq,
    IReadOnlyList<DuplicataNfe> Duplicatas);

public sealed record DuplicataNfe(string NDup, DateOnly DVenc, double VDup);
