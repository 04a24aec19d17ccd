namespace Pdv.Tef;

/// <summary>
/// Contrato que cada TEF implementa. O caixa só conhece este contrato — permite
/// trocar de TEF sem tocar na tela.
/// </summary>
public interface ITefProvider
{
    /// <summary>
    /// Identifies which provider this is, so callers can tell implementations apart without knowing
    /// the concrete type.
    /// </summary>
    ProvedorTef Provedor { get; }

    /// <summary>
    /// Se o cupom é impresso pelo próprio TEF ou se cabe ao PDV imprimir o que o
    /// retorno devolver.
    /// </summary>
    bool ImprimeComprovanteNoPdv { get; }

    /// <summary>
    /// Cobra. Recebe o jornal para registrar a operação antes de tentar.
    /// </summary>
    Task<ResultadoCobrancaTef> CobrarAsync(TransacaoTef transacao, JornalTef jornal, ITelaTef tela, CancellationToken ct);

    /// <summary>
    /// Confirma depois da venda gravada no PDV. Falha aqui faz o chamador desfazer.
    /// </summary>
    Task<ResultadoOperacaoTef> ConfirmarAsync(TransacaoTef transacao, CancellationToken ct);

    /// <summary>
    /// Undoes a charge that was never confirmed. The screen is passed because the undo may need to
    /// prompt the operator or show a wait window.
    /// </summary>
    Task<ResultadoOperacaoTef> DesfazerAsync(TransacaoTef transacao, ITelaTef tela, CancellationToken ct);

    /// <summary>
    /// Reverses the transaction by its identifier rather than by the pending text the host
    /// returned, and may prompt through the screen.
    /// </summary>
    Task<ResultadoOperacaoTef> EstornarPorIdAsync(TransacaoTef transacao, ITelaTef tela, CancellationToken ct);

    /// <summary>
    /// Asks the provider for the current state of a transaction. The journal is passed so the
    /// answer can be checked against what was recorded before the attempt.
    /// </summary>
    Task<SituacaoTef> ConsultarAsync(TransacaoTef transacao, JornalTef jornal, CancellationToken ct);

    /// <summary>
    /// Runs the provider's own administrative functions with no transaction attached. It differs
    /// from the overload further down only in its parameters and return type.
    /// </summary>
    Task<ResultadoOperacaoTef> AdministrativoAsync(ITelaTef tela, CancellationToken ct);

    /// <summary>
    /// Cancela pelo PDV uma venda já CONFIRMADA. O TEF que não oferece isso recusa.
    /// </summary>
    Task<ResultadoOperacaoTef> CancelarConfirmadaAsync(
        TransacaoTef transacao, JornalTef jornal, ITelaTef tela, CancellationToken ct) =>
        Task.FromResult(new ResultadoOperacaoTef(
            false, "Este TEF não cancela pelo PDV uma transação já confirmada."));

    /// <summary>
    /// Resolve a venda que ficou pendente no host. <paramref name="pendencia"/> diz o
    /// que se confirma ou desfaz; <paramref name="transacao"/> é a nossa, se for
    /// conhecida. O TEF sem pendência no host recusa.
    /// </summary>
    public Task<ResultadoOperacaoTef> ResolverPendenciaDoHostAsync(
        PendenciaHostTef pendencia, bool confirmar, Guid? transacao, CancellationToken ct) =>
        Task.FromResult(new ResultadoOperacaoTef(
            false, "Este TEF não tem pendência no host."));

    /// <summary>
    /// Operação administrativa ligada a uma transação. O TEF que não a oferece
    /// devolve a cobrança como negada.
    /// </summary>
    public Task<ResultadoCobrancaTef> AdministrativoAsync(
        TransacaoTef transacao, JornalTef jornal, ITelaTef tela, CancellationToken ct) =>
        Task.FromResult(new ResultadoCobrancaTef(
            SituacaoTef.Negada, "Este TEF não tem operações administrativas no PDV."));
}
