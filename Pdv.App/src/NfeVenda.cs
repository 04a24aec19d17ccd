using Pdv.Fiscal.Nfe;

namespace Pdv.App;

/// <summary>
/// Tudo de uma venda que a NF-e precisa, já lido do banco.
/// </summary>
public sealed record DadosTelaNfe(
    ContextoFiscalNfe Contexto,
    VendaNfe Venda,
    EscolhasNfe Escolhas)
{
    public NumeracaoNfe? NumeroReservado { get; init; }

    /// <summary>Nota de homologação não soma no fiscal: a tela precisa avisar.</summary>
    public bool Homologacao => Contexto.Certificado.TpAmb == 2;
}

/// <summary>Resultado de mandar o retrato para a tela de NF-e modelo 1: o rascunho montado e as recusas.</summary>
public sealed record CalculoTelaNfe(NfeRascunho Rascunho, IReadOnlyList<RecusaNfe> Recusas)
{
    /// <summary>
    /// True only for an empty list. A single refusal makes it false.
    /// </summary>
    public bool SemRecusas => Recusas.Count == 0;
}
