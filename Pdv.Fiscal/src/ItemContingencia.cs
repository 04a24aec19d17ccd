/*
 * Carries one sale item's product data, and every property must be set when the object is created.
 */
namespace Pdv.Fiscal;

/// <summary>
/// Um item da venda emitida em contingência.
/// </summary>
public sealed class ItemContingencia
{
    public required int NItem { get; init; }
    public required string CProd { get; init; }
    /// <summary>
    /// From here on, fields stay writable after creation, while NItem and CProd do not.
    /// </summary>
    public required string CEan { get; set; }
    public required string XProd { get; set; }
    public required string Ncm { get; set; }
    public required string Cest { get; set; }
    public required string Cfop { get; set; }
    public required string UCom { get; set; }
}
