using System;
using System.Collections.Generic;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// O que a aplicação pede ao emissor para rascunhar uma NF-e: os dados da venda, já com
/// impostos por item.
/// </summary>
public sealed record NfeRascunho(
    string NatOp,
    long CodNaturezaOperacao,
    int IdDest,
    int IndFinal,
    string IndIeDest,
    bool RetiradaNaLoja,
    string UfEfetiva,
    DateTimeOffset? DhSaiEnt,
    EmitenteNfe Emitente,
    DestinatarioNfe Destinatario,
    string? AutXmlDocumento,
    IReadOnlyList<ItemNfeCalculado> Itens,
    TotaisNfe Totais,
    TransporteNfe Transporte,
    IReadOnlyList<PagamentoNfe> Pagamentos,
    double VTroco,
    CobrancaNfe Cobranca,
    string InfAdFisco,
    string InfCpl,
    IReadOnlyList<RecusaNfe> Recusas)
{
    /// <summary>
    /// Defaults to empty rather than null, though the type still allows null.
    /// </summary>
    public string? ObsVenda { get; init; } = "";

    public IReadOnlyList<AvisoNfe> Avisos { get; init; } = Array.Empty<AvisoNfe>();

    public LocalEntregaNfe? LocalEntrega { get; init; }

    /// <summary>
    /// Defaults to 1 unless the caller sets another presence indicator.
    /// </summary>
    public int IndPres { get; init; } = 1;
}

/// <summary>Recusa da nota, em formato da aplicação.</summary>
public sealed record RecusaNfe(
    string Codigo,
    string Mensagem,
    int? NItem = null,
    string? Campo = null);

/// <summary>Aviso da nota: não impede a emissão; mesmo formato da recusa.</summary>
public sealed record AvisoNfe(
    string Codigo,
    string Mensagem,
    int? NItem = null,
    string? Campo = null);
