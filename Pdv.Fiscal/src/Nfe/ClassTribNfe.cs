/*
 * Immutable positional record holding an id, two code strings and six doubles.
 */
namespace Pdv.Fiscal.Nfe;

public sealed record ClassTribNfe(
    long Id,
    string NumClassTrib,
    string NumCst,
    double AliqIbsEstadual,
    double AliqIbsMunicipal,
    double AliqCbs,
    double AliqIs,
    double PercReducaoAliquota);
