/*
 * Runs card and PIX charges through a provider's HTTP payment API. CobrarAsync maps the charge
 * type, creates the payment with a POST, and stores the returned id on the transaction and in the
 * journal. It then polls that payment with GET until Situacao maps it to approved or denied, the
 * operator's cancel goes through, or the time limit returns an indeterminate result. Confirm,
 * undo, refund and the later status query all use that stored id. Every request goes through
 * EnviarAsync, which applies the subclass's token via Autenticar, and each public method turns
 * HTTP, timeout and JSON exceptions into a result.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Pdv.Tef;

/// <summary>
/// O TEF na nuvem: o PDV cria o pagamento por JSON sobre HTTP no endereço do provedor, a maquininha do
/// provedor cobra, e o PDV consulta o pagamento até aprovado ou recusado. O id do pagamento fica em
/// <see cref="TransacaoTef.PaymentId"/>; confirmar, desfazer, estornar e consultar vão por ele.
/// </summary>
public abstract class ProvedorNuvemTef : ITefProvider
{
    public const string FraseSemToken = "O token do TEF deste caixa não está configurado no ERP.";
    public const string FraseSemAdm = "Este TEF não tem operações administrativas no PDV.";
    /// <summary>
    /// Returned as Indeterminada when polling reaches the limit; by then the payment id is already
    /// journaled, so ConsultarAsync can still settle it.
    /// </summary>
    public const string FraseSemResposta = "O TEF não respondeu a tempo: a transação ficou registrada e será conferida de novo.";
    public const string FraseCancelada = "Operação TEF cancelada pelo operador.";

    /// <summary>
    /// Shared client used when none is injected; its 30 s timeout surfaces from SendAsync as
    /// TaskCanceledException, which every caller catches as a communication failure.
    /// </summary>
    private static readonly HttpClient Padrao = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly ConfiguracaoTef _config;
    private readonly LogTef _log;
    private readonly string _base;
    private readonly HttpClient _http;
    private readonly TimeSpan _pausa;
    private readonly TimeSpan _limite;

    /// <summary>
    /// pausa and limite default to 2 seconds between polls and 3 minutes of waiting, so with the
    /// defaults a charge makes about 90 status queries at most. Trailing slashes are cut from the
    /// address so routes join with a single '/'.
    /// </summary>
    protected ProvedorNuvemTef(ConfiguracaoTef config, LogTef log, string endereco, HttpClient? http, TimeSpan? pausa, TimeSpan? limite)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _base = (endereco ?? throw new ArgumentNullException(nameof(endereco))).TrimEnd('/');
        _http = http ?? Padrao;
        _pausa = pausa ?? TimeSpan.FromSeconds(2);
        _limite = limite ?? TimeSpan.FromMinutes(3);
    }

    public abstract ProvedorTef Provedor { get; }

    /// <summary>A maquininha do provedor imprime o próprio comprovante.</summary>
    public bool ImprimeComprovanteNoPdv => false;

    /// <summary>O token da loja, da configuração do caixa.</summary>
    protected abstract string Token(ConfiguracaoTef config);

    /// <summary>Onde o token vai no pedido: por padrão, <c>Authorization: Bearer</c>.</summary>
    protected virtual void Autenticar(HttpRequestMessage pedido, string token) =>
        pedido.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

    /// <summary>
    /// Unsupported charge types and a blank token are denied before anything is shown or sent.
    /// Otherwise the result comes from the poll loop: approved fills the transaction through
    /// RegistrarAprovadaAsync, denied carries the provider's message, and the deadline gives
    /// Indeterminada.
    /// </summary>
    public async Task<ResultadoCobrancaTef> CobrarAsync(TransacaoTef transacao, JornalTef jornal, ITelaTef tela, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(tela);
        // Only these four types have a provider name; any other type yields null and is denied
        // just below without contacting the provider.
        var tipo = transacao.Tipo switch
        {
            TipoCobrancaTef.Credito => "credito",
            TipoCobrancaTef.Debito => "debito",
            TipoCobrancaTef.Pix => "pix",
            TipoCobrancaTef.Voucher => "voucher",
            _ => null,
        };
        if (tipo is null) return new ResultadoCobrancaTef(SituacaoTef.Negada, "Esta forma de pagamento não passa pelo TEF.");
        // A whitespace-only token counts as missing; EnviarAsync trims it again on every request.
        if (Token(_config).Trim().Length == 0) return new ResultadoCobrancaTef(SituacaoTef.Negada, FraseSemToken);

        var nome = Provedor.Nome();
        // Clears a cancel request left over from an earlier operation, so the loop reacts only to
        // a cancel made during this charge.
        tela.ZerarCancelamento();
        // Opened before the try whose finally closes it; a failure to open the screen is swallowed
        // and the charge proceeds.
        await AbrirAguardoSemFalharAsync(tela, $"Transação {nome} em andamento: siga as instruções da maquininha.");
        try
        {
            PagamentoNuvem? pagamento;
            try
            {
                // Parcelas is at least 1, so a request of 0 or less sends 1. The transaction Guid
                // in "N" form (32 hex digits, no hyphens) is the reference, and it is also stored
                // as IdPedido once the payment exists.
                pagamento = await EnviarAsync(HttpMethod.Post, "pagamentos", new PedidoNuvem(
                    transacao.Valor, tipo, Math.Max(transacao.ParcelasSolicitadas, 1), transacao.Id.ToString("N"), transacao.NumCaixa), ct);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                _log.Registrar(transacao.Id, $"{nome} criacao do pagamento falhou: {e.Message}");
                return new ResultadoCobrancaTef(SituacaoTef.Negada, $"Não foi possível falar com o {nome}: {e.Message}");
            }

            // A reply with no usable id leaves nothing to poll, so the charge is denied without a
            // journal entry.
            if (string.IsNullOrWhiteSpace(pagamento?.Id))
                return new ResultadoCobrancaTef(SituacaoTef.Negada, $"O {nome} não criou o pagamento.");
            transacao.PaymentId = pagamento.Id.Trim();
            transacao.IdPedido = transacao.Id.ToString("N");
            _log.Registrar(transacao.Id, $"{nome} pagamento {transacao.PaymentId} criado: {tipo} valor {transacao.Valor:0.00}");
            // Gravado antes da espera: uma queda aqui deixa o pagamento para a consulta da recuperação.
            try { await jornal.GravarAsync(transacao, ct); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { _log.Registrar(transacao.Id, $"{nome} journal do pagamento criado falhou: {e.Message}"); }

            // The deadline starts after creation, so limite bounds only the polling, not the POST.
            var fim = DateTime.UtcNow + _limite;
            while (true)
            {
                // The operator's cancel is sent as the provider's "cancelar" action. Only a
                // successful request ends the charge as denied. On failure the flag is cleared and
                // polling continues, so the payment can still be approved, and the operator may
                // ask again.
                if (tela.CancelamentoPedido)
                {
                    var cancelado = await OperarAsync(transacao, "cancelar", ct);
                    _log.Registrar(transacao.Id, $"{nome} cancelamento pedido pelo operador: {(cancelado.Ok ? "cancelado" : cancelado.Mensagem)}");
                    if (cancelado.Ok) return new ResultadoCobrancaTef(SituacaoTef.Negada, FraseCancelada);
                    tela.ZerarCancelamento();
                }

                // A failed query is logged and treated as pending, because Situacao(null) is
                // Indeterminada; a network failure costs one pause instead of ending the charge.
                try { pagamento = await EnviarAsync(HttpMethod.Get, "pagamentos/" + Uri.EscapeDataString(transacao.PaymentId), null, ct); }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
                {
                    _log.Registrar(transacao.Id, $"{nome} consulta falhou: {e.Message}");
                    pagamento = null;
                }

                var situacao = Situacao(pagamento);
                if (situacao == SituacaoTef.Aprovada)
                    return await RegistrarAprovadaAsync(transacao, jornal, pagamento!, ct);
                if (situacao == SituacaoTef.Negada)
                {
                    // pagamento is non-null here, since Situacao gives Negada only for a payment
                    // whose status matched.
                    var mensagem = (pagamento!.Mensagem ?? "").Trim();
                    _log.Registrar(transacao.Id, $"{nome} pagamento {transacao.PaymentId} {pagamento.Situacao}: {mensagem}");
                    return new ResultadoCobrancaTef(SituacaoTef.Negada, mensagem.Length > 0 ? mensagem : "Transação TEF negada.");
                }

                // Checked after the query, so even with a limite of zero one status query happens.
                if (DateTime.UtcNow >= fim)
                {
                    _log.Registrar(transacao.Id, $"{nome} pagamento {transacao.PaymentId} sem desfecho no limite da espera");
                    return new ResultadoCobrancaTef(SituacaoTef.Indeterminada, FraseSemResposta);
                }

                // The delay observes ct, and nothing in the loop catches its
                // TaskCanceledException, so cancellation leaves CobrarAsync as an exception after
                // the finally closes the screen.
                await Task.Delay(_pausa, ct);
            }
        }
        finally
        {
            // Errors while closing are ignored so they cannot replace the charge result or an
            // exception already in flight.
            try { await tela.FecharAguardoAsync(); }
            catch (Exception e) when (e is not OutOfMemoryException) { }
        }
    }

    /// <summary>
    /// A zero or negative valor falls back to the requested value: requested 50.00 with valor 0
    /// records 50.00. The single receipt text fills both copies. A failed journal write is only
    /// logged, so an approved charge is still reported approved.
    /// </summary>
    private async Task<ResultadoCobrancaTef> RegistrarAprovadaAsync(TransacaoTef transacao, JornalTef jornal, PagamentoNuvem pagamento, CancellationToken ct)
    {
        transacao.ValorAprovado = pagamento.Valor > 0 ? pagamento.Valor : transacao.Valor;
        transacao.ParcelasAprovadas = pagamento.Parcelas;
        transacao.Nsu = (pagamento.Nsu ?? "").Trim();
        transacao.CodigoAutorizacao = (pagamento.Autorizacao ?? "").Trim();
        transacao.Bandeira = (pagamento.Bandeira ?? "").Trim();
        transacao.Rede = Provedor.Nome();
        transacao.Mensagem = (pagamento.Mensagem ?? "").Trim();
        transacao.ViaCliente = pagamento.Comprovante ?? "";
        transacao.ViaEstabelecimento = pagamento.Comprovante ?? "";
        transacao.Estado = EstadoTransacaoTef.Aprovada;
        try { await jornal.GravarAsync(transacao, ct); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { _log.Registrar(transacao.Id, $"{Provedor.Nome()} journal da aprovada falhou: {e.Message}"); }
        _log.Registrar(transacao.Id, $"{Provedor.Nome()} APROVADA {transacao.PaymentId} valor {transacao.ValorAprovado:0.00} nsu '{transacao.Nsu}' aut '{transacao.CodigoAutorizacao}'");
        return new ResultadoCobrancaTef(SituacaoTef.Aprovada, transacao.Mensagem);
    }

    /// <summary>
    /// Confirm, undo and refund are each a POST to the payment's action route; undo uses the same
    /// "cancelar" action as the operator's cancel during polling.
    /// </summary>
    public Task<ResultadoOperacaoTef> ConfirmarAsync(TransacaoTef transacao, CancellationToken ct) => OperarAsync(transacao, "confirmar", ct);

    public Task<ResultadoOperacaoTef> DesfazerAsync(TransacaoTef transacao, ITelaTef tela, CancellationToken ct) => OperarAsync(transacao, "cancelar", ct);

    public Task<ResultadoOperacaoTef> EstornarPorIdAsync(TransacaoTef transacao, ITelaTef tela, CancellationToken ct) => OperarAsync(transacao, "estornar", ct);

    /// <summary>
    /// A missing payment id means creation never finished, so it counts as denied. A failed query
    /// returns Indeterminada rather than denied.
    /// </summary>
    public async Task<SituacaoTef> ConsultarAsync(TransacaoTef transacao, JornalTef jornal, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        if (transacao.PaymentId.Trim().Length == 0)
            return SituacaoTef.Negada; // sem o id, o pagamento nem chegou a ser criado
        try
        {
            var pagamento = await EnviarAsync(HttpMethod.Get, "pagamentos/" + Uri.EscapeDataString(transacao.PaymentId.Trim()), null, ct);
            var situacao = Situacao(pagamento);
            _log.Registrar(transacao.Id, $"{Provedor.Nome()} consulta {transacao.PaymentId}: {pagamento?.Situacao} -> {situacao}");
            return situacao;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _log.Registrar(transacao.Id, $"{Provedor.Nome()} consulta falhou: {e.Message}");
            return SituacaoTef.Indeterminada;
        }
    }

    public Task<ResultadoOperacaoTef> AdministrativoAsync(ITelaTef tela, CancellationToken ct) =>
        Task.FromResult(new ResultadoOperacaoTef(false, FraseSemAdm));

    /// <summary>aprovado/confirmado: aprovada; recusado/cancelado/estornado: negada; o resto segue pendente.</summary>
    private static SituacaoTef Situacao(PagamentoNuvem? pagamento) => (pagamento?.Situacao ?? "").Trim().ToLowerInvariant() switch
    {
        "aprovado" or "confirmado" => SituacaoTef.Aprovada,
        "recusado" or "cancelado" or "estornado" => SituacaoTef.Negada,
        _ => SituacaoTef.Indeterminada,
    };

    /// <summary>
    /// Any success status counts as done, whatever situacao the reply carries; the reply is only
    /// logged. Communication, timeout and JSON failures become a failed result, and other
    /// exceptions propagate.
    /// </summary>
    private async Task<ResultadoOperacaoTef> OperarAsync(TransacaoTef transacao, string acao, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        var id = transacao.PaymentId.Trim();
        if (id.Length == 0) return new ResultadoOperacaoTef(false, "A transação TEF não tem o id do pagamento.");
        try
        {
            var pagamento = await EnviarAsync(HttpMethod.Post, $"pagamentos/{Uri.EscapeDataString(id)}/{acao}", null, ct);
            _log.Registrar(transacao.Id, $"{Provedor.Nome()} {acao} {id} -> {pagamento?.Situacao}");
            return ResultadoOperacaoTef.Sucesso;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _log.Registrar(transacao.Id, $"{Provedor.Nome()} {acao} {id} falhou: {e.Message}");
            return new ResultadoOperacaoTef(false, $"O {Provedor.Nome()} não fez o pedido ({acao}): {e.Message}");
        }
    }

    /// <summary>
    /// An error reply still has its body read as PagamentoNuvem to take its mensagem. A 401 with
    /// mensagem "x" becomes HttpRequestException "x (HTTP 401)", and with no message the reason
    /// phrase is used. A non-JSON error body makes that read throw JsonException instead, which
    /// callers catch the same way.
    /// </summary>
    private async Task<PagamentoNuvem?> EnviarAsync(HttpMethod metodo, string rota, PedidoNuvem? corpo, CancellationToken ct)
    {
        using var pedido = new HttpRequestMessage(metodo, $"{_base}/{rota}");
        Autenticar(pedido, Token(_config).Trim());
        if (corpo is not null) pedido.Content = JsonContent.Create(corpo);
        using var resposta = await _http.SendAsync(pedido, ct);
        if (!resposta.IsSuccessStatusCode)
        {
            var erro = await resposta.Content.ReadFromJsonAsync<PagamentoNuvem>(ct).ConfigureAwait(false);
            throw new HttpRequestException(((erro?.Mensagem ?? "").Trim() is { Length: > 0 } texto ? texto : resposta.ReasonPhrase) +
                                           $" (HTTP {((int)resposta.StatusCode).ToString(CultureInfo.InvariantCulture)})");
        }

        return await resposta.Content.ReadFromJsonAsync<PagamentoNuvem>(ct);
    }

    private static async Task AbrirAguardoSemFalharAsync(ITelaTef tela, string texto)
    {
        try { await tela.AbrirAguardoAsync(texto, true); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>
    /// The JSON names come from these attributes, so renaming the properties does not change the
    /// request body.
    /// </summary>
    private sealed record PedidoNuvem(
        [property: JsonPropertyName("valor")] decimal Valor,
        [property: JsonPropertyName("tipo")] string Tipo,
        [property: JsonPropertyName("parcelas")] int Parcelas,
        [property: JsonPropertyName("referencia")] string Referencia,
        [property: JsonPropertyName("caixa")] int Caixa);

    /// <summary>
    /// Shape for both success and error bodies; absent fields stay null or zero, which
    /// RegistrarAprovadaAsync and Situacao treat as empty.
    /// </summary>
    private sealed record PagamentoNuvem(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("situacao")] string? Situacao,
        [property: JsonPropertyName("valor")] decimal Valor,
        [property: JsonPropertyName("parcelas")] int Parcelas,
        [property: JsonPropertyName("nsu")] string? Nsu,
        [property: JsonPropertyName("autorizacao")] string? Autorizacao,
        [property: JsonPropertyName("bandeira")] string? Bandeira,
        [property: JsonPropertyName("comprovante")] string? Comprovante,
        [property: JsonPropertyName("mensagem")] string? Mensagem);
}
