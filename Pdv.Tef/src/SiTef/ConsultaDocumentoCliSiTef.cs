namespace Pdv.Tef.SiTef;

/// <summary>O veredito da checagem PELO número do documento.</summary>
public sealed record ConsultaDocumentoCliSiTef(
    IReadOnlyList<PendenciaCliSiTef> Pendencias,
    string Falha = null)
{
    /// <summary>A consulta chegou ao fim? Sem falha operacional.</summary>
    public bool Ok => Falha is null;

    /// <summary>O documento ficou aberto neste pagamento?</summary>
    public bool Pendente(string numeroPagamento)
    {
        // A null number is rejected instead of quietly matching pendencies that have no number.
        ArgumentNullException.ThrowIfNull(numeroPagamento);
        // The match is ordinal, with case and every character counting.
        return Pendencias.Any(p => string.Equals(p.NumeroPagamento, numeroPagamento, StringComparison.Ordinal));
    }
}
