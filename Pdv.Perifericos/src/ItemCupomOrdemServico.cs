namespace Pdv.Perifericos;

/// <summary>
/// Receipt line for a product or service. Discounts and surcharge default to zero, so callers that
/// omit the apportionment still build valid lines.
/// </summary>
public sealed record ItemCupomOrdemServico(string CodInterno, string CodEan, string Descricao, string Problema, string Solucao, decimal Qtd, decimal ValUnitario, decimal Total, string? Responsavel, decimal DescontoItem = 0, decimal DescontoRateio = 0, decimal AcrescimoRateio = 0, decimal? ValUnitarioLiquido = null, bool Servico = false)
{
    /// <summary>
    /// Preço unitário exibido na folha: o unitário líquido já rateado por item
    /// quando disponível, caindo no unitário bruto para chamadores legados que não informam o rateio.
    /// </summary>
    public decimal UnitarioDaFolha => ValUnitarioLiquido ?? ValUnitario;
}
