/*
 * Serializes all use of the native SiTef client onto one background thread. Enfileirar starts that
 * thread lazily and returns a Task completed from it. Before each request, Preparar loads the
 * library once, writing the ini with an optional homologation overlay. It calls Configura again
 * whenever the configuration differs from the last accepted one. ExecutarAsync wraps caller code
 * with that preparation and routes failures to semDll. ComTetoAsync lets a caller stop waiting
 * when its token fires while the queued call keeps running. After Dispose, new requests get the
 * closed result.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Pdv.Tef.SiTef;

/// <summary>
/// Dona da CliSiTef no processo, como a <see cref="PayGo.LinhaPgWeb"/> da PGWebLib: toda chamada à DLL sai
/// de UMA thread própria. Antes do primeiro pedido grava o <c>CliSiTef.ini</c>, carrega a DLL e, a cada
/// configuração nova, chama o <c>Configura</c>.
/// </summary>
public sealed class LinhaCliSiTef : IDisposable
{
    public const string NomeDaThread = "CliSiTef";

    public const string TextoEncerrada = "A CliSiTef já foi encerrada neste processo. Feche e abra o PDV para usar o TEF.";

    public const string TextoNaoRespondeu = "O SiTef não respondeu no tempo desta conferência. A operação pode ter terminado no pinpad: a transação continua registrada e será conferida de novo.";

    private readonly ICliSiTef _lib;
    private readonly LogTef _log;
    /// <summary>
    /// _carregada and _configurada are read and written only inside queued work on the library
    /// thread; _trava guards just the queue and thread creation.
    /// </summary>
    private readonly BlockingCollection<Action> _fila = new();
    private readonly object _trava = new();
    private Thread? _thread;
    private bool _carregada;
    private ConfiguracaoCliSiTef? _configurada;

    private static readonly object TravaDoProcesso = new();
    /// <summary>
    /// DoProcesso creates the instance on its first call; a log passed on later calls is ignored
    /// because the existing instance is returned.
    /// </summary>
    private static LinhaCliSiTef? _doProcesso;

    public LinhaCliSiTef(ICliSiTef lib, string diretorioTrabalho, LogTef log)
    {
        _lib = lib ?? throw new ArgumentNullException(nameof(lib));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        if (string.IsNullOrWhiteSpace(diretorioTrabalho))
            throw new ArgumentException("Pasta de trabalho da CliSiTef vazia.", nameof(diretorioTrabalho));
        DiretorioTrabalho = diretorioTrabalho;
    }

    /// <summary>Instância única do processo (a biblioteca é singleton).</summary>
    public static LinhaCliSiTef DoProcesso(LogTef? log = null)
    {
        lock (TravaDoProcesso)
        {
            return _doProcesso ??= new LinhaCliSiTef(new CliSiTefNativa(), CaminhoCliSiTef.DiretorioTrabalhoPadrao(), log ?? new LogTef());
        }
    }

    public string DiretorioTrabalho { get; }

    /// <summary>O <c>CliSiTef.ini</c> em uso leva o overlay de homologação.</summary>
    public bool EmHomologacao { get; private set; }

    /// <summary>
    /// Roda <paramref name="comLib"/> na thread dona com a DLL carregada e configurada; sem ela, devolve
    /// <paramref name="semDll"/> com a falha.
    /// </summary>
    public Task<T> ExecutarAsync<T>(ConfiguracaoCliSiTef configuracao, Func<ICliSiTef, T> comLib, Func<ResultadoCliSiTef, T> semDll, Guid? transacao = null)
    {
        ArgumentNullException.ThrowIfNull(comLib);
        ArgumentNullException.ThrowIfNull(semDll);
        // Preparation runs inside the queued work, on the library thread. A preparation failure,
        // or an exception from comLib other than OutOfMemoryException, is logged and handed to
        // semDll. After Dispose, semDll gets the Encerrada failure and nothing is queued.
        return Enfileirar(() =>
        {
            var falha = Preparar(configuracao, transacao);
            if (falha is not null)
                return semDll(falha);
            try
            {
                return comLib(_lib);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                _log.Registrar(transacao, $"CliSiTef excecao: {e.GetType().Name}: {e.Message}");
                return semDll(ResultadoCliSiTef.Falhou(FalhaCliSiTef.Excecao, "Erro na CliSiTef: " + e.Message));
            }
        }, () => semDll(ResultadoCliSiTef.Falhou(FalhaCliSiTef.Encerrada, TextoEncerrada)));
    }

    /// <summary>ObtemQuantidadeTransacoesPendentes do documento.</summary>
    public Task<ResultadoCliSiTef> ContarPendentesAsync(ConfiguracaoCliSiTef configuracao, string dataFiscal, string cupomFiscal, Guid? transacao, CancellationToken ct = default)
    {
        // ct never reaches the library call; it only bounds how long this caller waits, through
        // ComTetoAsync.
        var contagem = ExecutarAsync(configuracao, lib =>
        {
            var retorno = lib.ObtemQuantidadeTransacoesPendentes(dataFiscal, cupomFiscal);
            _log.Registrar(transacao, $"CliSiTef ObtemQuantidadeTransacoesPendentes({dataFiscal}, {cupomFiscal}) -> {retorno}");
            return ResultadoCliSiTef.DaDll(retorno);
        }, falha => falha, transacao);
        return ComTetoAsync(contagem, ct, transacao);
    }

    /// <summary>
    /// FinalizaFuncaoSiTefInterativo. Com o registro e o jornal, grava no registro a marca
    /// <see cref="SiTefProvider.ChaveFinalizada"/> da decisão que chegou na DLL.
    /// </summary>
    public async Task<ResultadoCliSiTef> FinalizarAsync(ConfiguracaoCliSiTef configuracao, FinalizacaoCliSiTef finalizacao, TransacaoTef? registro, JornalTef? jornal, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(finalizacao);
        // The decision becomes 1 to confirm or 0 to undo; the same digit is stored as the mark.
        var confirma = (short)(finalizacao.Confirma ? 1 : 0);
        var resultado = await ComTetoAsync(ExecutarAsync(configuracao, lib =>
        {
            lib.Finaliza(confirma, finalizacao.CupomFiscal, finalizacao.DataFiscal, finalizacao.HoraFiscal, finalizacao.ParamAdic);
            _log.Registrar(registro?.Id, $"CliSiTef Finaliza({confirma}, {finalizacao.CupomFiscal}, {finalizacao.DataFiscal}, {finalizacao.HoraFiscal}, '{finalizacao.ParamAdic}')");
            // Finaliza returns nothing to check, so the result is 0 whenever the call itself
            // returns.
            return ResultadoCliSiTef.DaDll(0);
        }, falha => falha, registro?.Id), ct, registro?.Id).ConfigureAwait(false);
        // The mark is written only when the result reports ChegouNaDll and a record was given; a
        // closed queue, failed preparation or abandoned wait leaves the record unmarked.
        if (resultado.ChegouNaDll && registro is not null)
        {
            var marca = confirma.ToString(CultureInfo.InvariantCulture);
            // The journal write uses CancellationToken.None, so the caller's token cannot
            // interrupt it. Without a journal, the mark goes into a new copy of DadosProvedor that
            // replaces the dictionary and lives only in memory.
            var gravada = jornal is not null && await jornal.MarcarAsync(registro, SiTefProvider.ChaveFinalizada, marca, CancellationToken.None).ConfigureAwait(false);
            if (jornal is null)
                registro.DadosProvedor = new Dictionary<string, string>(registro.DadosProvedor) { [SiTefProvider.ChaveFinalizada] = marca };
            _log.Registrar(registro.Id, $"CliSiTef {SiTefProvider.ChaveFinalizada}={marca} " + (gravada ? "gravada no journal" : "so' em memoria"));
        }

        return resultado;
    }

    /// <summary>DescarregaMensagens, só com a DLL já carregada.</summary>
    public Task<ResultadoCliSiTef> DescarregarMensagensAsync(CancellationToken ct = default) =>
        ComTetoAsync(Enfileirar(() => _carregada
            ? ResultadoCliSiTef.DaDll(_lib.DescarregaMensagens())
            : ResultadoCliSiTef.Falhou(FalhaCliSiTef.Indisponivel, "A CliSiTef ainda não foi carregada neste processo."),
            () => ResultadoCliSiTef.Falhou(FalhaCliSiTef.Encerrada, TextoEncerrada)), ct, null);

    /// <summary>Esquece a configuração aplicada: o próximo pedido chama o <c>Configura</c> de novo.</summary>
    public Task DesmarcarConfiguracaoAsync(Guid? transacao = null) =>
        Enfileirar(() =>
        {
            // Queued like any request, so it takes effect after the work already waiting and
            // before anything queued later.
            _configurada = null;
            _log.Registrar(transacao, "CliSiTef configuracao desmarcada: o proximo pedido chama o Configura");
            return true;
        }, () => false);

    /// <summary>
    /// Only closes the queue; the thread finishes the work already queued and then leaves its loop.
    /// Nothing here unloads the library. A second call does nothing because of the
    /// IsAddingCompleted check.
    /// </summary>
    public void Dispose()
    {
        lock (_trava)
        {
            if (!_fila.IsAddingCompleted)
                _fila.CompleteAdding();
        }
    }

    /// <summary>
    /// Returns null when the library is loaded and configured, otherwise the failure to report. If
    /// the folder, ini or load fails, _carregada stays false and the next request retries loading
    /// from the start.
    /// </summary>
    private ResultadoCliSiTef? Preparar(ConfiguracaoCliSiTef configuracao, Guid? transacao)
    {
        ArgumentNullException.ThrowIfNull(configuracao);
        if (!_carregada)
        {
            if (CaminhoCliSiTef.PrepararPastaCliSiTef(DiretorioTrabalho) is { } semPasta)
                return ResultadoCliSiTef.Falhou(FalhaCliSiTef.Configuracao, semPasta);
            var overlay = Path.Combine(DiretorioTrabalho, CaminhoCliSiTef.NomeOverlay);
            try
            {
                // The overlay file is optional; EmHomologacao follows whether Montar applied it,
                // and Carregar receives that flag.
                var ini = IniCliSiTef.Montar(configuracao.PortaPinPad, File.Exists(overlay) ? File.ReadAllText(overlay) : null);
                foreach (var aviso in ini.Avisos)
                    _log.Registrar(transacao, "CliSiTef ini: " + aviso);
                IniCliSiTef.Gravar(DiretorioTrabalho, ini.Conteudo);
                EmHomologacao = ini.AplicouOverlay;
                _lib.Carregar(EmHomologacao);
            }
            catch (Exception e) when (e is CliSiTefIndisponivelException or IOException or UnauthorizedAccessException)
            {
                _log.Registrar(transacao, "CliSiTef indisponivel: " + e.Message);
                return ResultadoCliSiTef.Falhou(FalhaCliSiTef.Indisponivel, e.Message);
            }

            _carregada = true;
            _log.Registrar(transacao, $"CliSiTef carregada de {_lib.Caminho}{(EmHomologacao ? " (homologacao)" : "")}");
        }

        // When a Configura is refused, _configurada keeps its previous value, so the next request
        // with the refused configuration calls Configura again.
        if (_configurada is not null && _configurada.MesmaTupla(configuracao))
            return null;
        var retorno = _lib.Configura(configuracao.IpSiTef, configuracao.IdLoja, configuracao.IdTerminal, configuracao.ParametrosAdicionais);
        // The additional parameters reach the log only through MascararToken.
        _log.Registrar(transacao, $"CliSiTef Configura({configuracao}, '{ParametrosCliSiTef.MascararToken(configuracao.ParametrosAdicionais)}') -> {retorno}");
        if (retorno != 0)
        {
            var tls = ParametrosCliSiTef.DiagnosticoTls(configuracao.ParametrosAdicionais);
            return ResultadoCliSiTef.Falhou(FalhaCliSiTef.Configuracao,
                $"A CliSiTef recusou a configuração (retorno {retorno.ToString(CultureInfo.InvariantCulture)})." + (tls is null ? "" : $" Confira o TLS: {tls}."), retorno);
        }

        _configurada = configuracao;
        // The pinpad message is written only after a successful Configura, only when
        // VerificaPresencaPinPad returns 1, and not at all for a blank message.
        if (configuracao.MensagemPinPad.Trim().Length > 0 && _lib.VerificaPresencaPinPad() == 1)
            _lib.EscreveMensagemPermanentePinPad(configuracao.MensagemPinPad.Trim());
        return null;
    }

    /// <summary>
    /// A token that cannot be canceled means waiting for the reply unconditionally. Otherwise, if
    /// the token fires first, the caller gets NaoRespondeu while the request keeps running on the
    /// library thread and its result is discarded. The registration is disposed when the using
    /// block ends.
    /// </summary>
    private async Task<ResultadoCliSiTef> ComTetoAsync(Task<ResultadoCliSiTef> resposta, CancellationToken ct, Guid? transacao)
    {
        if (!ct.CanBeCanceled)
            return await resposta.ConfigureAwait(false);
        var desistiu = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using (ct.Register(() => desistiu.TrySetResult()))
        {
            if (await Task.WhenAny(resposta, desistiu.Task).ConfigureAwait(false) == resposta)
                return await resposta.ConfigureAwait(false);
        }

        _log.Registrar(transacao, "CliSiTef: a espera da resposta foi abandonada (tempo de quem chamou); o pedido continua na thread da DLL");
        return ResultadoCliSiTef.Falhou(FalhaCliSiTef.NaoRespondeu, TextoNaoRespondeu);
    }

    /// <summary>
    /// The closed check and Add happen under _trava, the lock Dispose takes, so nothing is added
    /// after CompleteAdding. The thread starts on the first request and is a background thread, so
    /// it does not keep the process alive. Exceptions from the work fault the returned task instead
    /// of ending the thread.
    /// </summary>
    private Task<T> Enfileirar<T>(Func<T> pedido, Func<T> encerrada)
    {
        var resposta = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_trava)
        {
            if (_fila.IsAddingCompleted)
                return Task.FromResult(encerrada());
            if (_thread is null)
            {
                _thread = new Thread(Laco) { Name = NomeDaThread, IsBackground = true };
                _thread.Start();
            }

            _fila.Add(() =>
            {
                try { resposta.TrySetResult(pedido()); }
                catch (Exception e) { resposta.TrySetException(e); }
            });
        }

        return resposta.Task;
    }

    /// <summary>
    /// Runs the requests one at a time, in order of arrival, until the queue is completed and
    /// emptied.
    /// </summary>
    private void Laco()
    {
        foreach (var pedido in _fila.GetConsumingEnumerable())
            pedido();
    }
}
