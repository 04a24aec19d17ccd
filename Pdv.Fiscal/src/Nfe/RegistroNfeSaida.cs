using System.Text.Json.Serialization;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Registro de uma NF-e de saida: identificacao, XML autorizado e os dados planificados de
/// capa, destinatario, transporte, entrega, itens e pagamentos.
/// </summary>
public sealed record RegistroNfeSaida
{
    /// <summary>Identificador da venda.</summary>
    [JsonPropertyName("idVenda")]
    public long IdVenda { get; init; }

    /// <summary>Chave de 44 digitos.</summary>
    [JsonPropertyName("chave")]
    public string Chave { get; init; } = "";

    /// <summary>Numero da NF.</summary>
    [JsonPropertyName("numNF")]
    public long NumNF { get; init; }

    /// <summary>Serie da NF.</summary>
    [JsonPropertyName("numSerie")]
    public long NumSerie { get; init; }

    /// <summary>Protocolo de autorizacao.</summary>
    [JsonPropertyName("protocolo")]
    public string Protocolo { get; init; } = "";

    /// <summary>Data e hora de emissao.</summary>
    [JsonPropertyName("dhEmi")]
    public string DhEmi { get; init; } = "";

    /// <summary>Data e hora de saida/entrada.</summary>
    [JsonPropertyName("dhSaiEnt")]
    public string DhSaiEnt { get; init; }

    /// <summary>XML da NF-e autorizada.</summary>
    [JsonPropertyName("xml")]
    public string Xml { get; init; } = "";

    /// <summary>
    /// Capa, Destinatario and Transporte start as empty objects, so a fresh record serializes them
    /// as objects, never as null.
    /// </summary>
    [JsonPropertyName("capa")]
    public CapaRegistroNfe Capa { get; init; } = new();

    [JsonPropertyName("destinatario")]
    public DestinatarioRegistroNfe Destinatario { get; init; } = new();

    [JsonPropertyName("transporte")]
    public TransporteRegistroNfe Transporte { get; init; } = new();

    /// <summary>
    /// Entrega has no default and stays null when the sale has no separate delivery address.
    /// </summary>
    [JsonPropertyName("entrega")]
    public EntregaRegistroNfe Entrega { get; init; }

    /// <summary>
    /// Itens and Pagamentos default to empty lists, so readers can iterate without a null check.
    /// </summary>
    [JsonPropertyName("itens")]
    public IReadOnlyList<ItemRegistroNfe> Itens { get; set; } = [];

    [JsonPropertyName("pagamentos")]
    public IReadOnlyList<PagamentoRegistroNfe> Pagamentos { get; set; } = [];
}
