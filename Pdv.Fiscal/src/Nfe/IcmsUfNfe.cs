namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Snapshot das alíquotas da UF do destinatário — leitura pura, sem derivações.
/// </summary>
public sealed record IcmsUfNfe
{
    public long Id { get; init; }
    public long ImpostoItem { get; init; }
    /// <summary>
    /// Uf defaults to an empty string rather than null, so code reading it never meets null even
    /// when no state was set.
    /// </summary>
    public string Uf { get; init; } = "";
    /// <summary>Alíquota interna da UF destino.</summary>
    public double AliqInterna { get; init; }
    /// <summary>Alíquota interestadual entre esta UF e a origem.</summary>
    public double AliqInterestadual { get; init; }
    /// <summary>Alíquota de ICMS-ST da UF.</summary>
    public double AliqSt { get; init; }
    /// <summary>MVA ajustado.</summary>
    public double Mva { get; init; }
    /// <summary>
    /// These four values carry no unit here. The record only stores them as read and derives
    /// nothing, so any scaling happens where they are used.
    /// </summary>
    public double PercReducao { get; init; }
    public double PercReducaoSt { get; init; }
    public double StMva { get; init; }
    public double VrPauta { get; init; }
    /// <summary>FCP (%).</summary>
    public double AliqFcp { get; init; }
    /// <summary>FCP-ST (%).</summary>
    public double AliqFcpSt { get; init; }
}
