namespace Pdv.Fiscal.Nfe;

/// <summary>Snapshot da numeração fiscal NF-e alocada.</summary>
public sealed record NumeracaoNfe(long NumNF, int Serie, long CodCertificado);
