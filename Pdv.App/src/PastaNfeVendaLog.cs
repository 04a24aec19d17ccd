/*
 * Immutable records for the NF-e journal of one sale: its coupon number and choices, the reserved
 * invoice numbers with series and certificate, and each issue attempt with its fiscal items and
 * result.
 */
namespace Pdv.App;

internal sealed record EstadoNfeJournal(
    long NumCupom,
    Pdv.Fiscal.Nfe.EscolhasNfe Escolhas,
    IReadOnlyList<ReservaNfeJournal> Reservas,
    IReadOnlyList<TentativaNfeJournal> Tentativas);

internal sealed record ReservaNfeJournal(
    long NumNF,
    int Serie,
    long CodCertificado,
    DateTimeOffset ReservadaEm)
{
    public string? Descarte { get; init; }
}

internal sealed record TentativaNfeJournal(
    Pdv.Fiscal.Nfe.TentativaNfe Tentativa,
    Pdv.Fiscal.Nfe.RegistroNfeSaida RegistroSemProtocolo,
    IReadOnlyList<Pdv.Nucleo.Venda.ItemFiscalNfeVenda> ItensFiscais,
    Pdv.Fiscal.Nfe.NfeResultado Resultado);
