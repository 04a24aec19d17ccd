/*
 * Declares the immutable records used by ConciliacaoNfeNoBoot and a holder of its dependencies:
 * store identifiers, NF-e folders, persistence, auditing, a clock and SEFAZ access, each given as
 * a replaceable delegate.
 */
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

/// <summary>
/// CodFiscal is optional and defaults to 0 when omitted.
/// </summary>
internal sealed record AuditoriaNfeNoBoot(
    int CodUsuario, string Tipo, string Obs, decimal Valor, long NumCupom,
    int CodFiscal = 0);

internal sealed record NfeParaRetomar(
    string Arquivo, string Aviso, long NumNF, int Serie, bool ComReserva,
    decimal Total, string Cliente, string Motivo);

internal sealed record AlertaNfeNoBoot(string Titulo, string Texto);

internal sealed record ResultadoConciliacaoNfe(
    JornalVendaFiscal.ResultadoRecuperacao Recuperacao,
    IReadOnlyList<NfeParaRetomar> ParaRetomar,
    IReadOnlyList<AlertaNfeNoBoot> Alertas);

internal sealed class DependenciasConciliacaoNfe
{
    public required int CodEmpresa { get; init; }
    public required int CodLoja { get; init; }
    public required int NumCaixa { get; init; }
    public required PastasNfe Pastas { get; init; }
    public required Func<int, VendaParaGravar, CancellationToken, Task> Gravar { get; init; }
    /// <summary>
    /// Defaults to the local system clock; assigning another delegate fixes the time seen by the
    /// code.
    /// </summary>
    public Func<DateTimeOffset> Agora { get; init; } = () => DateTimeOffset.Now;

    public required Func<AuditoriaNfeNoBoot, CancellationToken, Task> Auditar { get; init; }
    /// <summary>
    /// Unlike the required members, this and Agora have defaults, so an object initializer may omit
    /// them.
    /// </summary>
    public Func<TentativaNfe, string, DesfechoNfe?> ConferirNfeProc { get; init; }
        = ConciliacaoNfeNoBoot.DesfechoDoNfeProc;

    public required Func<CancellationToken, Task<SefazDaConciliacaoNfe>> AbrirSefaz { get; init; }
}
