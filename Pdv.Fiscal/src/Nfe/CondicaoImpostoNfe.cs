namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Condição de imposto de NF-e (<c>condicao_imposto_nfe</c>). Representa um
/// critério de seleção (ex.: "Destinatário é contribuinte") associado a um
/// item de imposto.
/// </summary>
public sealed record CondicaoImpostoNfe
{
    public long   Id                { get; init; }
    /// <summary>
    /// Identifies the tax item this condition belongs to, which lets one item hold several
    /// conditions.
    /// </summary>
    public long   ImpostoItem       { get; init; }
    public string DescricaoCondicao { get; init; } = "";
    public string Conteudo          { get; init; } = "";
}
