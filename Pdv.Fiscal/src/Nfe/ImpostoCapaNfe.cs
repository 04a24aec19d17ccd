namespace Pdv.Fiscal.Nfe;

/// <summary>Dados de imposto da capa da nota fiscal por loja.</summary>
public sealed record ImpostoCapaNfe
{
    public long Id { get; init; }
    /// <summary>
    /// Empty when unset, so text can be appended without a null check.
    /// </summary>
    public string DesInfCpl { get; init; } = "";
}
