using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;
using Pdv.Fiscal.Nfe;

namespace Pdv.App;

/// <summary>
/// Tudo o que a emissão manual de NF-e pelo frente de caixa precisa para
/// rodar, repassado ao <see cref="FluxoEmissaoNfe"/>.
/// <para>
/// São <see cref="Func{T}"/>, não valores: as chamadas de rede levam o
/// <see cref="System.Threading.CancellationToken"/> da operação, o que
/// impede um campo de guardar o resultado de antemão.
/// </para>
/// </summary>
internal sealed class DependenciasEmissaoNfe
{
    /// <summary>
    /// These three numbers identify who issues the invoice and are fixed for the whole emission.
    /// </summary>
    public required int CodEmpresa { get; init; }
    public required int CodLoja { get; init; }
    public required int NumCaixa { get; init; }

    /// <summary>O contexto fiscal da emissão.</summary>
    public required Func<ContextoFiscalNfe> Contexto { get; init; }

    /// <summary>
    /// Recomputes the on-screen taxes for a given value and the operator's choices; it is called
    /// again whenever those choices change, so it should have no side effects.
    /// </summary>
    public required Func<long, EscolhasNfe, CalculoTelaNfe> Calcular { get; init; }

    public required Func<string, int, CancellationToken, Task<bool>> SefazOperando { get; init; }

    /// <summary>A validação pré-envio.</summary>
    public required Func<NfeRascunho, NumeracaoNfe, int, string, RecusaNfe> PreValidar { get; init; }

    /// <summary>
    /// Takes the order plus two callbacks, each awaited with the operation's token, and yields the
    /// final invoice result; the flow only ever passes through what this delegate returns.
    /// </summary>
    public required Func<
        PedidoEmissaoNfe, Func<TentativaNfe, CancellationToken, Task>,
        Func<TentativaNfe, CancellationToken, Task>, CancellationToken, Task<NfeResultado>> Emitir { get; init; }

    public required Func<CancellationToken, Task<ResultadoApiNfe<NumeracaoNfe>>> Reservar { get; init; }
    public required Func<CancellationToken, Task<long>> ProximoCupom { get; init; }
    public required Func<CancellationToken, Task<long>> ReservarCupom { get; init; }
    public required Func<VendaParaGravar, long, EscolhasNfe, CancellationToken, Task<JornalVendaFiscal>> CriarJornal { get; init; }
    public required PastasNfe Pastas { get; init; }

    /// <summary>Grava a venda.</summary>
    public required Func<VendaParaGravar, string, CancellationToken, Task<VendaGravada>> Gravar { get; init; }

    public required Func<string, string, decimal, long, CancellationToken, Task> Auditar { get; init; }

    /// <summary>
    /// É a retomada de um pedido já iniciado.
    /// </summary>
    public bool Retomada { get; init; }

    /// <summary>
    /// O relógio da emissão. Injetável para o teste; por padrão é o
    /// próprio relógio do PC.
    /// </summary>
    public Func<DateTimeOffset> Agora { get; init; } = () => DateTimeOffset.Now;

    /// <summary>
    /// Computed once from the build's version label when the bundle is created; the value goes into
    /// the invoice as the issuing software's version, so tests or callers may override it.
    /// </summary>
    public string VerProc { get; init; } = FluxoEmissaoNfe.VerProcDoPdv(VersaoDoPdv.Rotulo);
}
