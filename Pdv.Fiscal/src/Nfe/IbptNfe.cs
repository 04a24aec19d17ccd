namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Tabela IBPT do dia. Cada linha carrega a alíquota IBPT do NCM
/// referenciado, na UF do destinatário.
/// </summary>
public sealed record IbptNfe
{
    /// <summary>UF da Tabela IBPT vigente. Usada no infCpl (Lei 12.741).</summary>
    public string Uf { get; init; } = "";
    /// <summary>
    /// Linhas defaults to an empty array, so a table built without lines enumerates as empty
    /// instead of throwing on null.
    /// </summary>
    public IReadOnlyList<LinhaIbptNfe> Linhas { get; init; } = Array.Empty<LinhaIbptNfe>();
}

/// <summary>Uma linha da Tabela IBPT.</summary>
public sealed record LinhaIbptNfe
{
    public long Id { get; init; }
    /// <summary>
    /// Ncm defaults to an empty string, so lookups by code can meet that value on lines built
    /// without one.
    /// </summary>
    public string Ncm { get; init; } = "";
    /// <summary>Alíquota nacional (%).</summary>
    public double ValorNacional { get; init; }
    /// <summary>Alíquota estadual (%).</summary>
    public double ValorEstadual { get; init; }
    /// <summary>Alíquota municipal (%).</summary>
    public double ValorMunicipal { get; init; }
}
