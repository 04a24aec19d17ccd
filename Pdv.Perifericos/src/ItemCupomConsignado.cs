namespace Pdv.Perifericos;

/// <summary>
/// Item do cupom consignado
/// </summary>
public sealed record ItemCupomConsignado(
    string? CodInterno,
    string? Descricao,
    string? Marca,
    decimal Saldo,
    string? Unidade,
    decimal ValUnitarioBruto,
    decimal DescontoItem,
    decimal DescontoVenda,
    decimal AcrescimoVenda,
    decimal Total
);
