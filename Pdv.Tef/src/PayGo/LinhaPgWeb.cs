/*
 * Runs every call into the PGWebLib on one dedicated background thread. Public methods wrap their
 * work in a Pedido, Enfileirar queues it and starts the thread on first use, and Laco takes
 * requests one at a time, runs them through Processar and completes each request's
 * TaskCompletionSource. Initialization (PW_iInit, the idle message and the first idle schedule)
 * happens lazily inside the first transaction or confirmation, and PW_End runs at most once, when
 * an Encerrar request is processed. When the queue is empty, Laco times its wait to the next idle
 * time so PW_iIdleProc also runs on the owner thread.
 */
namespace Pdv.Tef.PayGo;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;

/// <summary>
/// Dono da PGWebLib no processo. Toda chamada à DLL sai de UMA thread própria; a captura é delegada ao
/// <see cref="CapturaPgWeb"/>. <c>PW_End</c> ocorre uma única vez, no <see cref="EncerrarAsync"/> ou na
/// saída do processo (<see cref="AoSairDoProcesso"/>) — nunca entre transações.
/// </summary>
public sealed class LinhaPgWeb : IDisposable
{
    /// <summary>Nome da thread dona da DLL.</summary>
    public const string NomeDaThread = "PGWebLib";

    /// <summary>Mensagem exibida no pinpad ocioso.</summary>
    public const string MensagemOciosa = "IXBEMEX SOFTWARE LTVOTI 1";

    private readonly IPgWebLib _lib;
    private readonly string _diretorio;
    private readonly LogTef _log;
    /// <summary>
    /// Passed unchanged to each CapturaPgWeb created for a transaction.
    /// </summary>
    private readonly TimeSpan _pausa;
    private readonly bool _encerrarNaSaida;
    /// <summary>
    /// The queue is the only channel to the owner thread; CompleteAdding after the Encerrar request
    /// lets the loop finish once the queue is drained.
    /// </summary>
    private readonly BlockingCollection<Pedido> _fila = new();
    /// <summary>
    /// Guards _encerrada, thread creation and every Add together, so no request can be added after
    /// CompleteAdding, where Add would throw.
    /// </summary>
    private readonly object _trava = new();
    private Thread? _thread;
    private volatile bool _encerrada;
    /// <summary>
    /// Read and written only on the owner thread, like _endChamado and _proximoOcioso, so they need
    /// no lock.
    /// </summary>
    private bool _inicializada;
    /// <summary>
    /// Once true it stays true, so GarantirInicializada refuses any new PW_iInit after PW_End.
    /// </summary>
    private bool _endChamado;
    private long _proximoOcioso = -1; // Stopwatch ticks do próximo PW_iIdleProc; -1 = nenhum.

    private static readonly object TravaDoProcesso = new();
    private static LinhaPgWeb? _doProcesso;

    /// <summary>
    /// <paramref name="pausa"/> é a pausa entre consultas da captura; sem ela vale <see cref="CapturaPgWeb.PausaPadrao"/>.
    /// </summary>
    public LinhaPgWeb(IPgWebLib lib, string diretorioTrabalho, LogTef log, TimeSpan? pausa = null, bool encerrarNaSaidaDoProcesso = false)
    {
        _lib = lib ?? throw new ArgumentNullException(nameof(lib));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        if (string.IsNullOrWhiteSpace(diretorioTrabalho))
        {
            throw new ArgumentException("Pasta de trabalho da PGWebLib vazia.", nameof(diretorioTrabalho));
        }

        _diretorio = diretorioTrabalho;
        _pausa = pausa ?? CapturaPgWeb.PausaPadrao;
        _encerrarNaSaida = encerrarNaSaidaDoProcesso;
        if (_encerrarNaSaida)
        {
            // Lets process exit still reach PW_End; Dispose removes this handler.
            AppDomain.CurrentDomain.ProcessExit += AoSairDoProcesso;
        }
    }

    /// <summary>Instância única do processo (a biblioteca é singleton): compartilhada pelo fluxo do PDV.</summary>
    public static LinhaPgWeb DoProcesso(LogTef? log = null)
    {
        lock (TravaDoProcesso)
        {
            // ??= under the static lock creates a single instance; the log argument is used only
            // on the call that creates it and ignored afterwards.
            return _doProcesso ??= new LinhaPgWeb(new PgWebLibNativa(), CaminhoPgWebLib.DiretorioTrabalhoPadrao(), log ?? new LogTef(), encerrarNaSaidaDoProcesso: true);
        }
    }

    /// <summary>Pasta de trabalho em uso.</summary>
    public string DiretorioTrabalho => _diretorio;

    /// <summary>true depois do encerramento: nenhum pedido pode ser aceito.</summary>
    public bool Encerrada => _encerrada;

    /// <summary>Id da thread dona da DLL. Null antes do primeiro pedido.</summary>
    public int? IdDaThread => _thread?.ManagedThreadId;

    /// <summary>
    /// Transação PayGo de ponta a ponta, na thread dona da DLL, devolvendo
    /// quando a PGWebLib conclui.
    /// </summary>
    public Task<ResultadoPgWeb> ExecutarTransacaoAsync(byte operacao, IReadOnlyList<ParametroPgWeb> parametros, ITelaTef tela, Guid? transacao = null)
    {
        ArgumentNullException.ThrowIfNull(parametros);
        ArgumentNullException.ThrowIfNull(tela);
        // The parameters are copied to an array, so later changes to the caller's list do not
        // reach the queued request.
        return Enfileirar(new Pedido
        {
            Tipo = TipoPedido.Transacao,
            Operacao = operacao,
            Parametros = parametros.ToArray(),
            Tela = tela,
            Transacao = transacao,
        });
    }

    /// <summary>PW_iConfirmation, na thread dona da DLL. Com <paramref name="ct"/> cancelável, a espera pode ser abandonada; o pedido continua na thread.</summary>
    public Task<ResultadoPgWeb> ConfirmarAsync(uint status, ChavesConfirmacaoPgWeb chaves, Guid? transacao = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(chaves);
        var esperaUnica = Enfileirar(new Pedido { Tipo = TipoPedido.Confirmacao, Status = status, Chaves = chaves, Transacao = transacao });
        // With a token that cannot be canceled, the queued request's own task is returned
        // directly.
        return ct.CanBeCanceled ? ComTetoAsync(esperaUnica, ct, transacao) : esperaUnica;
    }

    /// <summary>
    /// Races the real response against a signal set by the token. If the token fires first, the
    /// caller gets failure -2490 while the request keeps running on the owner thread, and its
    /// eventual result is simply never read.
    /// </summary>
    private async Task<ResultadoPgWeb> ComTetoAsync(Task<ResultadoPgWeb> resposta, CancellationToken ct, Guid? transacao)
    {
        var desistiu = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Disposing the registration after the race keeps a later cancellation from touching a
        // finished wait.
        using (ct.Register(() => desistiu.TrySetResult()))
        {
            if (await Task.WhenAny(resposta, desistiu.Task).ConfigureAwait(false) == resposta)
            {
                // The task is already complete here; awaiting it only unwraps the result.
                return await resposta.ConfigureAwait(false);
            }
        }

        _log.Registrar(transacao, "PGWeb: a espera da resposta foi abandonada (tempo de quem chamou); o pedido continua na thread da DLL");
        return ResultadoPgWeb.Falha(-2490, TextoNaoRespondeu, false);
    }

    /// <summary>Texto fixo da espera abandonada.</summary>
    public const string TextoNaoRespondeu = "O PayGo não respondeu no tempo desta conferência. A operação pode ter terminado na maquininha: a transação continua registrada e será conferida de novo.";

    /// <summary>Texto fixo do pedido recusado pela linha encerrada.</summary>
    public const string TextoEncerrada = "A PGWebLib já foi encerrada neste processo. Feche e abra o PDV para usar o TEF.";

    /// <summary>Encerra uma vez (PW_End na thread dona), depois dos pedidos já enfileirados.</summary>
    public Task EncerrarAsync()
    {
        // Idempotent under the lock: only the first call marks the line closed, and later calls
        // return a completed task even if the first PW_End is still running.
        lock (_trava)
        {
            if (_encerrada)
            {
                return Task.CompletedTask;
            }

            _encerrada = true;
            if (_thread == null)
            {
                // No thread means the DLL was never called, so there is nothing to end; completing
                // the queue is enough.
                _fila.CompleteAdding();
                return Task.CompletedTask;
            }

            // Queued behind any pending requests, so those run first, and the returned task
            // completes after PW_End.
            var pedido = new Pedido { Tipo = TipoPedido.Encerrar };
            _fila.Add(pedido);
            _fila.CompleteAdding();
            return pedido.Resposta.Task;
        }
    }

    /// <summary>Descarta o evento de processo e espera a thread por curto prazo.</summary>
    public void Dispose()
    {
        // Dispose unsubscribes from process exit first, then waits up to 5 s; if the wait times
        // out, Dispose just returns.
        if (_encerrarNaSaida)
        {
            AppDomain.CurrentDomain.ProcessExit -= AoSairDoProcesso;
        }

        try
        {
            // Errors from the wait are swallowed, so Dispose never throws from here.
            EncerrarAsync().Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// Capped at 3 s so process exit is not held up by a thread stuck inside the DLL; the timeout
    /// is only logged.
    /// </summary>
    private void AoSairDoProcesso(object? remetente, EventArgs e)
    {
        try
        {
            if (!EncerrarAsync().Wait(TimeSpan.FromSeconds(3)))
            {
                _log.Registrar(null, "PGWeb PW_End nao terminou em 3 s na saida do processo (thread presa na DLL?)");
            }
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// A closed line answers with a completed -2487 failure instead of throwing.
    /// </summary>
    private Task<ResultadoPgWeb> Enfileirar(Pedido pedido)
    {
        lock (_trava)
        {
            if (_encerrada)
            {
                return Task.FromResult(ResultadoPgWeb.Falha(-2487, TextoEncerrada, false));
            }

            if (_thread == null)
            {
                // Background thread, so it does not keep the process alive on its own.
                _thread = new Thread(Laco) { Name = NomeDaThread, IsBackground = true };
                if (OperatingSystem.IsWindows())
                {
                    // SetApartmentState is only called on Windows.
                    _thread.SetApartmentState(ApartmentState.STA);
                }

                _thread.Start();
            }

            _fila.Add(pedido);
            return pedido.Resposta.Task;
        }
    }

    /// <summary>
    /// Runs until an Encerrar request is processed or the queue is completed and empty.
    /// </summary>
    private void Laco()
    {
        while (true)
        {
            Pedido pedido;
            try
            {
                // The timeout comes from EsperaAteOcioso: -1 waits with no limit and 0 means the
                // idle call is due. A false result means either a timeout or a completed, empty
                // queue.
                if (!_fila.TryTake(out pedido!, EsperaAteOcioso()))
                {
                    // Tells the two apart: a completed queue ends the thread, and otherwise the
                    // wait timed out for idle processing.
                    if (_fila.IsCompleted)
                    {
                        return;
                    }

                    ExecutarOcioso();
                    continue;
                }
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from the queue also ends the loop.
                return;
            }

            var resultado = Processar(pedido);
            // The result is set even if the caller stopped waiting in ComTetoAsync.
            pedido.Resposta.TrySetResult(resultado);
            // Nothing can follow Encerrar, because CompleteAdding was called under the same lock
            // as its Add.
            if (pedido.Tipo == TipoPedido.Encerrar)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Every exception except OutOfMemoryException becomes failure -2591, so the loop and the
    /// waiting task never fault.
    /// </summary>
    private ResultadoPgWeb Processar(Pedido pedido)
    {
        try
        {
            switch (pedido.Tipo)
            {
                case TipoPedido.Transacao:
                    {
                        // Lazy initialization on each request; its error text becomes a -2487
                        // failure and nothing reaches the DLL.
                        var erroDeInicio = GarantirInicializada(pedido.Transacao);
                        if (erroDeInicio != null)
                        {
                            return ResultadoPgWeb.Falha(-2487, erroDeInicio, false);
                        }

                        var captura = new CapturaPgWeb(_lib, pedido.Tela, _log, pedido.Transacao, _pausa);
                        var pgto = captura.Transacao(pedido.Operacao, pedido.Parametros);
                        // Reschedules idle processing from field 32516 of the result; an empty or
                        // invalid value leaves the previous schedule in place.
                        AgendarOcioso(pgto.Info(32516));
                        return pgto;
                    }
                case TipoPedido.Confirmacao:
                    {
                        var erroDeInicio = GarantirInicializada(pedido.Transacao);
                        if (erroDeInicio != null)
                        {
                            return ResultadoPgWeb.Falha(-2487, erroDeInicio, false);
                        }

                        var chaves = pedido.Chaves!;
                        var retorno = _lib.Confirmation(pedido.Status, chaves.ReqNum, chaves.LocRef, chaves.ExtRef, chaves.VirtMerch, chaves.AuthSyst);
                        _log.Registrar(pedido.Transacao, "PGWeb PW_iConfirmation(" + pedido.Status + ", REQNUM " + chaves.ReqNum + ", LOCREF " + chaves.LocRef + ", EXTREF " + chaves.ExtRef
                            + ", VIRTMERCH " + chaves.VirtMerch + ", AUTHSYST " + chaves.AuthSyst + ") -> " + ConstantesPgWeb.NomeRetorno(retorno));
                        if (retorno == 0)
                        {
                            return new ResultadoPgWeb { Retorno = retorno };
                        }
                        // Three return codes get fixed messages; any other code uses the text read
                        // from info 66.
                        var mensagemPt = retorno switch
                        {
                            -2482 => "A transação informada para confirmação não existe ou já foi confirmada anteriormente.",
                            -2487 => "A PGWebLib não foi inicializada.",
                            -2498 => "É necessário efetuar uma transação de Instalação do PayGo (TEF ADM).",
                            _ => CapturaPgWeb.TextoDeTela(CapturaPgWeb.LerInfo(_lib, 66)),
                        };
                        // An empty message falls back to a generic text naming the return code.
                        return ResultadoPgWeb.Falha(retorno, mensagemPt.Length > 0 ? mensagemPt : "Falha na confirmação TEF (retorno " + ConstantesPgWeb.NomeRetorno(retorno) + ").", false);
                    }
                default:
                    // Encerrar: PW_End only if init succeeded and End has not run yet. Clearing
                    // _inicializada also stops idle processing, and the result is always 0.
                    if (_inicializada && !_endChamado)
                    {
                        _endChamado = true;
                        _lib.End();
                        _log.Registrar(null, "PGWeb PW_End");
                    }

                    _inicializada = false;
                    return new ResultadoPgWeb { Retorno = 0 };
            }
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            _log.Registrar(pedido.Transacao, "PGWeb excecao no pedido " + pedido.Tipo + ": " + erro.GetType().Name + ": " + erro.Message);
            return ResultadoPgWeb.Falha(-2591, "Erro na PGWebLib: " + erro.Message, false);
        }
    }

    /// <summary>
    /// Returns null when the library is ready, or the error text otherwise. The ended check comes
    /// first, so nothing can reinitialize after PW_End.
    /// </summary>
    private string? GarantirInicializada(Guid? transacao)
    {
        if (_endChamado)
        {
            return TextoEncerrada;
        }

        if (_inicializada)
        {
            return null;
        }

        // a PGWebLib não aceita caractere fora do Cp1252
        if (!TextoTef.CabeEmAnsi(_diretorio))
        {
            return "A pasta de trabalho do PayGo (" + _diretorio + ") tem caracteres que a PGWebLib não aceita.";
        }

        try
        {
            // A folder that already exists is not an error here.
            Directory.CreateDirectory(_diretorio);
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return "Não foi possível criar a pasta de trabalho do PayGo (" + _diretorio + "): " + erro.Message;
        }

        short retorno;
        try
        {
            // The native library is first loaded here, so load errors become returned text.
            // _inicializada stays false, so the next request tries again.
            retorno = _lib.Init(_diretorio);
        }
        catch (PgWebLibIndisponivelException indisponivel)
        {
            _log.Registrar(transacao, "PGWeb PGWebLib indisponivel: " + indisponivel.Message);
            return indisponivel.Message;
        }
        catch (Exception erro) when (erro is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            _log.Registrar(transacao, "PGWeb falha ao carregar: " + erro.GetType().Name + ": " + erro.Message);
            return "Não foi possível carregar a PGWebLib: " + erro.Message;
        }

        _log.Registrar(transacao, "PGWeb PW_iInit(" + _diretorio + ") -> " + ConstantesPgWeb.NomeRetorno(retorno));
        // Both 0 and -2494 count as success.
        if (retorno != 0 && retorno != -2494)
        {
            var mensagemPt = retorno == -2485
                ? "Falha de gravação no diretório " + _diretorio + "."
                : CapturaPgWeb.TextoDeTela(CapturaPgWeb.LerInfo(_lib, 66));
            return mensagemPt.Length > 0 ? mensagemPt : "Falha ao inicializar a PGWebLib (retorno " + ConstantesPgWeb.NomeRetorno(retorno) + ").";
        }

        // Set before the idle-message call, so a failure there does not undo initialization.
        _inicializada = true;
        try   // falha na mensagem ociosa não impede o uso da biblioteca
        {
            var retornoMensagem = _lib.PPSetIdleImage(MensagemOciosa, "");
            _log.Registrar(transacao, "PGWeb PW_iPPSetIdleImage -> " + ConstantesPgWeb.NomeRetorno(retornoMensagem));
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            _log.Registrar(transacao, "PGWeb PW_iPPSetIdleImage falhou: " + erro.Message);
        }

        // agenda o próximo PW_iIdleProc pela hora informada no campo 32516
        AgendarOcioso(CapturaPgWeb.LerInfo(_lib, 32516));
        return null;
    }

    /// <summary>Teto da espera até o próximo PW_iIdleProc.</summary>
    public static readonly TimeSpan OciosoMaximo = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Espera até o próximo PW_iIdleProc a partir da hora AAMMDDHHmmss. Texto vazio/inválido → null. Já vencida →
    /// zero. Acima do teto → o máximo.
    /// </summary>
    public static TimeSpan? CalcularEsperaOcioso(string? aammddhhmmss, DateTime agora)
    {
        // Two-digit fields become year, month, day, hour, minute and second, with the century
        // taken from agora. With agora at 14:00:00, the same day at 14:01:30 gives 90 s, at
        // 15:00:00 gives the 5-minute cap, and at 13:59:00 gives zero.
        var texto = (aammddhhmmss ?? "").Trim();
        // Only the first 12 characters are checked and used; anything after them is ignored.
        if (texto.Length < 12 || !texto.Take(12).All(char.IsAsciiDigit))
        {
            return null;
        }

        DateTime instante;
        try
        {
            // An impossible field such as month 13 or hour 25 throws here, and the result is null.
            instante = new DateTime(agora.Year / 100 * 100 + DoisDigitos(texto, 0), DoisDigitos(texto, 2), DoisDigitos(texto, 4), DoisDigitos(texto, 6), DoisDigitos(texto, 8), DoisDigitos(texto, 10));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }

        var espera = instante - agora;
        if (espera <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return espera < OciosoMaximo ? espera : OciosoMaximo;
    }

    private static int DoisDigitos(string texto, int inicio)
    {
        // The text was already checked to be ASCII digits, so this parse cannot fail.
        return int.Parse(texto.AsSpan(inicio, 2), NumberStyles.None, CultureInfo.InvariantCulture);
    }

    private void AgendarOcioso(string aammddhhmmss)
    {
        // Uses local time, the same clock CalcularEsperaOcioso compares the library's time
        // against.
        var espera = CalcularEsperaOcioso(aammddhhmmss, DateTime.Now);
        if (espera == null)
        {
            return;
        }

        // Converts the wait to a Stopwatch deadline, which clock changes cannot move; at
        // 10,000,000 ticks per second, 90 s adds 900,000,000 ticks.
        _proximoOcioso = Stopwatch.GetTimestamp() + (long)(espera.Value.TotalSeconds * Stopwatch.Frequency);
    }

    /// <summary>
    /// -1 (no limit) when nothing is scheduled, the library is not initialized or End ran; 0 when
    /// the deadline has passed; otherwise milliseconds capped at int.MaxValue. Example: 15,000,000
    /// ticks left at 10,000,000 per second gives 15,000,000 * 1000 / 10,000,000 = 1500 ms.
    /// </summary>
    private int EsperaAteOcioso()
    {
        if (_proximoOcioso < 0 || !_inicializada || _endChamado)
        {
            return -1;
        }

        var restante = _proximoOcioso - Stopwatch.GetTimestamp();
        if (restante <= 0)
        {
            return 0;
        }

        var milissegundos = restante * 1000 / Stopwatch.Frequency;
        return milissegundos > int.MaxValue ? int.MaxValue : (int)milissegundos;
    }

    private void ExecutarOcioso()
    {
        // Cleared first, so each schedule runs once; the next one comes only from a later
        // transaction or initialization.
        _proximoOcioso = -1;
        if (!_inicializada || _endChamado)
        {
            return;
        }

        try   // processamento ocioso fora de transação
        {
            // Errors are only logged, so the loop survives a failed idle call.
            var retorno = _lib.IdleProc();
            _log.Registrar(null, "PGWeb PW_iIdleProc -> " + ConstantesPgWeb.NomeRetorno(retorno));
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            _log.Registrar(null, "PGWeb PW_iIdleProc falhou: " + erro.Message);
        }
    }

    private enum TipoPedido
    {
        Transacao,
        Confirmacao,
        Encerrar,
    }

    /// <summary>
    /// One type for all three kinds; fields a kind does not use keep their defaults. Resposta
    /// completes with asynchronous continuations, so callers' code never runs on the DLL thread.
    /// </summary>
    private sealed class Pedido
    {
        public TipoPedido Tipo { get; init; }

        public byte Operacao { get; init; }

        public IReadOnlyList<ParametroPgWeb> Parametros { get; init; } = Array.Empty<ParametroPgWeb>();

        public ITelaTef? Tela { get; init; }

        public uint Status { get; init; }

        public ChavesConfirmacaoPgWeb? Chaves { get; init; }

        public Guid? Transacao { get; init; }

        public TaskCompletionSource<ResultadoPgWeb> Resposta { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
