namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Escolhas do operador para a emissão da NF.
/// </summary>
public sealed record EscolhasNfe(
    long CodNatureza,
    bool RetiradaNaLoja,
    DateTimeOffset? DhSaiEnt,
    DestinatarioNfe? Destinatario,
    IReadOnlyDictionary<int, string>? CfopPorItem,
    TransporteNfe? Transporte,
    string? ObservacaoOperador)
{
    /// <summary>Endereço de entrega, quando este difere do destinatário; opcional.</summary>
    public LocalEntregaNfe? LocalEntrega { get; init; }
}
