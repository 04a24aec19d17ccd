using Avalonia.Threading;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Login;
using Pdv.Sync.Api;
using Pdv.Sync.Carga;

namespace Pdv.App;

/// <summary>
/// Resultado do encerramento da sessão: se as cargas pararam e se o envio de
/// pendentes terminou dentro do limite.
/// </summary>
public readonly record struct EncerramentoDaSessao(bool CargasPararam, bool EnvioTerminou);

/// <summary>
/// Rodízios automáticos do caixa: carga de clientes e produtos, envio de
/// pendentes e verificação da agenda de saída da NFC-e. Pedidos imediatos de
/// envio são agrupados numa rodada só, sem rodadas paralelas.
/// </summary>
public sealed class SincronizadorAutomatico
{
    private const int PisoMs = 600_000;
    private static readonly TimeSpan IntervaloNfe = TimeSpan.FromMinutes(5);

    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly int _numCaixa;
    private readonly MainWindow _principal;
    private readonly VendaViewModel _vm;
    private readonly VendaOrquestrador _venda;
    private readonly Func<Task>? _aoTerminarCarga;
    private readonly CircuitoSincronizacao _circuito = new(limiteBloqueiosConsecutivos: 10);
    private readonly PedidoDeRodada _pedido = new();
    private readonly PastasNfe _pastasNfe = PastasNfe.Padrao;
    private readonly CancellationTokenSource _cancelamento = new();

    private DispatcherTimer? _timerCarga;
    private DispatcherTimer? _timerPendentes;
    private DispatcherTimer? _timerNfe;
    private Task _tarefaCarga = Task.CompletedTask;
    private Task _tarefaPendentes = Task.CompletedTask;
    private Task _tarefaLogin = Task.CompletedTask;
    private bool _rodandoCarga;
    private bool _rodandoPendentes;
    private bool _verificandoNfe;
    private bool _encerrado;
    private Task<EncerramentoDaSessao>? _encerramento;
    private IProgress<ProgressoCarga>? _ecoCarga;
    private IProgress<string>? _ecoPendentes;

    /// <summary>
    /// Guarda as dependências; os rodízios só começam em <see cref="IniciarAsync"/>.
    /// </summary>

    public SincronizadorAutomatico(
        FabricaConexao fabrica,
        ClienteApi api,
        UsuarioLocal usuario,
        int numCaixa,
        MainWindow principal,
        VendaViewModel vm,
        VendaOrquestrador venda,
        Func<Task>? aoTerminarCarga = null)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
        _principal = principal;
        _vm = vm;
        _venda = venda;
        _aoTerminarCarga = aoTerminarCarga;
    }

    public async Task IniciarAsync()
    {
        if (_encerrado) return;

        _ecoCarga = new Progress<ProgressoCarga>(p =>
        {
            // The system-data phase does not write to the activity line.
            if (p.Fase != FaseEtapa.DadosSistema)
                _vm.Atividade = p.Total > 0
                    ? $"Aguarde, sincronizando {p.Etapa.ToLowerInvariant()}… {p.Registros} de {p.Total}"
                    : $"Aguarde, sincronizando {p.Etapa.ToLowerInvariant()}…";
        });
        _ecoPendentes = new Progress<string>(s => _vm.Atividade = s);

        // Os intervalos vêm da configuração da máquina; a baixa de cargas no
        // login vem dos parâmetros gerais da loja.
        int timerPendentesMs = 0, timerCargaMs = 0;
        bool baixaNoLogin = false;
        try
        {
            var cfg = await new ConfigMaquinaRepositorio(_fabrica).LerAsync();
            timerPendentesMs = cfg.TimerSync;
            timerCargaMs = cfg.TimerSyncProduto;
            await using var conexao = await _fabrica.AbrirAsync();
            var flag = await conexao.ExecuteScalarAsync<bool?>(new(
                """
                select coalesce(flg_baixar_carga_login, false)
                from tb_pdv_parametros_gerais
                where cod_empresa = @e and cod_loja = @l
                limit 1
                """, new { e = _usuario.CodEmpresa, l = _usuario.CodLoja }));
            // A missing row gives null, which counts as no download at login.
            baixaNoLogin = flag ?? false;
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Configuração ausente não deve bloquear o caixa.
        }

        // Shutdown may have begun while the configuration was being read; without this return,
        // timers would start after EncerrarAsync had already cleared them.
        if (_encerrado) return;

        if (timerCargaMs > 0)
        {
            _timerCarga = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(timerCargaMs, PisoMs))
            };
            _timerCarga.Tick += AoTickCarga;
            _timerCarga.Start();
        }

        if (timerPendentesMs > 0)
        {
            _timerPendentes = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(timerPendentesMs, PisoMs))
            };
            _timerPendentes.Tick += AoTickPendentes;
            _timerPendentes.Start();
        }

        // O rodízio da NFC-e sempre liga, mesmo sem os outros dois.
        _timerNfe = new DispatcherTimer { Interval = IntervaloNfe };
        _timerNfe.Tick += AoTickNfe;
        _timerNfe.Start();

        if (baixaNoLogin)
            _tarefaLogin = ExecutarCargaDeLoginAsync();

        // Se o programa caiu no meio de uma emissão, a nota que ficou na agenda
        // de saída sai já agora, sem esperar o primeiro tique.
        try
        {
            // The outbox is read on a worker thread so the file access does not block the UI
            // during start-up.
            if (await Task.Run(HaNfeAguardandoRegistro))
                PedirRodadaAgora();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Falha de leitura da agenda não deve desativar os outros
            // rodízios nem mostrar erro no meio do caixa.
        }
    }

    /// <summary>
    /// Para os rodízios sem mandar pedido novo para o servidor.
    /// </summary>
    public void Parar()
    {
        _timerCarga?.Stop();
        _timerPendentes?.Stop();
        _timerNfe?.Stop();
    }

    /// <summary>
    /// Guarda um pedido de envio feito durante uma operação da tela. Dois pedidos
    /// iguais viram uma rodada só. Se chegar outro enquanto a rodada roda, outra
    /// volta é marcada para depois, em vez de ficarem duas rodagens paralelas.
    /// </summary>
    public void PedirRodadaAgora()
    {
        // Requests may come from any thread; they are posted to the UI thread so that _pedido and
        // _tarefaPendentes are only touched there and need no lock.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(PedirRodadaAgora);
            return;
        }

        if (_encerrado || !_pedido.Pedir()) return;

        // If a tick or an earlier round is still sending, the request stays pending in _pedido and
        // TickPendentesAsync picks it up at its end, so two sends never overlap.
        if (_tarefaPendentes.IsCompleted)
            _tarefaPendentes = RodadaPedidaAsync();
    }

    // O próximo tique não começa enquanto o anterior ainda roda; se a rede
    // estiver lenta, não acumula tique.
    private async void AoTickCarga(object? remetente, EventArgs e)
    {
        // Because the tick handler is async void, an exception escaping the await would reach the
        // dispatcher; TickCargaAsync catches everything except OutOfMemoryException.
        if (_encerrado || !_tarefaCarga.IsCompleted) return;
        _tarefaCarga = TickCargaAsync();
        await _tarefaCarga;
    }

    private async void AoTickPendentes(object? remetente, EventArgs e)
    {
        if (_encerrado || !_tarefaPendentes.IsCompleted) return;
        _tarefaPendentes = TickPendentesAsync();
        await _tarefaPendentes;
    }

    private async void AoTickNfe(object? remetente, EventArgs e)
    {
        // The check is skipped while pendentes are being sent, since that send may already be
        // clearing the outbox.
        if (_encerrado || _verificandoNfe || !_tarefaPendentes.IsCompleted) return;
        _verificandoNfe = true;
        try
        {
            // O aviso de NFC-e é atualizado mesmo sem nada para enviar.
            await _venda.AtualizarAvisoNfeAsync();

            bool haNfe = await Task.Run(HaNfeAguardandoRegistro);
            if (!haNfe) return;

            // Sem permissão para sincronizar, a agenda fica para o próximo tique.
            if (!await PodeSincronizarAsync()) return;

            PedirRodadaAgora();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // O aviso fiscal não deve derrubar o rodízio do caixa. A próxima
            // leitura confere a agenda de novo.
        }
        finally
        {
            _verificandoNfe = false;
        }
    }

    /// <summary>
    /// Encerra os rodízios uma vez só e espera as tarefas em andamento até o
    /// limite; o resultado diz o que terminou a tempo.
    /// </summary>
    public Task<EncerramentoDaSessao> EncerrarAsync(TimeSpan limite, string origem) =>
        _encerramento ??= EncerrarUmaVezAsync(limite, origem);

    public bool EnvioEmAndamento => !_tarefaPendentes.IsCompleted;

    private async Task<EncerramentoDaSessao> EncerrarUmaVezAsync(TimeSpan limite, string origem)
    {
        // The flag is set before the timers are stopped so that a tick already queued on the
        // dispatcher sees it and returns without starting new work.
        _encerrado = true;
        // Closing the request queue first stops PedirRodadaAgora and the loop in RodadaPedidaAsync
        // from scheduling another round while the session is shutting down.
        _pedido.Encerrar();

        if (_timerCarga is not null)
        {
            _timerCarga.Stop();
            _timerCarga.Tick -= AoTickCarga;
            _timerCarga = null;
        }

        if (_timerPendentes is not null)
        {
            _timerPendentes.Stop();
            _timerPendentes.Tick -= AoTickPendentes;
            _timerPendentes = null;
        }

        if (_timerNfe is not null)
        {
            _timerNfe.Stop();
            _timerNfe.Tick -= AoTickNfe;
            _timerNfe = null;
        }

        _cancelamento.Cancel();

        var relogio = System.Diagnostics.Stopwatch.StartNew();
        var cargas = Task.WhenAll(_tarefaCarga, _tarefaLogin);
        // The cargas and the pendentes share one time budget: the Stopwatch measures what the
        // first wait used, so the second wait only gets the remainder. With a limit of 10 s and
        // cargas stopping after 7 s, pendentes get at most 3 s.
        var primeiraCacada = await Task.WhenAny(cargas, Task.Delay(limite));
        bool cargasTerminaram = primeiraCacada == cargas;

        var restante = limite - relogio.Elapsed;
        // O envio de pendentes só espera pelo tempo que sobrou do limite.
        bool enviosTerminaram = _tarefaPendentes.IsCompleted ||
            (restante > TimeSpan.Zero &&
             await Task.WhenAny(_tarefaPendentes, Task.Delay(restante)) == _tarefaPendentes);

        if (!cargasTerminaram)
            LogCarga.Gravar([$"Caixa {_numCaixa}: a carga automática não parou em {limite.TotalSeconds:0} s."], origem);

        if (!enviosTerminaram)
            LogCarga.Gravar([$"Caixa {_numCaixa}: o envio de pendentes continuou rodando " +
                $"depois do encerramento da sessão em {limite.TotalSeconds:0} s."], origem);

        // The token source is disposed only when nothing is still running; a task that outlived
        // the limit may still read _cancelamento.Token or call Task.Delay with it.
        if (cargasTerminaram && enviosTerminaram)
            _cancelamento.Dispose();

        return new EncerramentoDaSessao(cargasTerminaram, enviosTerminaram);
    }

    /// <summary>
    /// Decide se um tique ou uma rodada imediata pode falar com o servidor
    /// agora.
    /// </summary>
    private async Task<bool> PodeSincronizarAsync()
    {
        // The circuit uses the time, whether the sale has items and whether the main window is
        // active; any reason other than Nenhum blocks this turn.
        var motivo = _circuito.Avaliar(DateTime.Now, _vm.TemItensNaVenda, _principal.IsActive);
        if (motivo != MotivoBloqueio.Nenhum) return false;

        // Sem token de sessão não há o que enviar.
        if (string.IsNullOrWhiteSpace(_api.Token)) return false;

        // A sonda decide; o circuito registra o sucesso ou a falha de
        // comunicação.
        if (await _api.SondarAsync(DateTime.Now))
        {
            _circuito.RegistrarSucesso();
            return true;
        }

        _circuito.RegistrarFalhaDeComunicacao(DateTime.Now);
        return false;
    }

    // ---- Cargas (Cliente → Produto) ----

    private async Task TickCargaAsync()
    {
        // This guards against re-entry from any other caller; AoTickCarga already skips while
        // _tarefaCarga is running.
        if (_rodandoCarga) return;
        _rodandoCarga = true;
        try
        {
            if (!await PodeSincronizarAsync()) return;

            // Sessão encerrada antes de começar: a carga não inicia.
            _cancelamento.Token.ThrowIfCancellationRequested();
            var carga = new ServicoCarga(_api, _fabrica, _numCaixa, _usuario.CodEmpresa, _usuario.CodLoja);
            var cli = await carga.CargaClienteAsync(true, _ecoCarga, _cancelamento.Token);
            LogCarga.Gravar("Timer/Clientes", cli);
            var prod = await carga.CargaProdutoAsync(true, _ecoCarga, _cancelamento.Token);
            LogCarga.Gravar("Timer/Produtos", prod);
            // Se o catálogo trouxe imagem nova, descarta as fotos em cache
            // para os próximos cliques baixarem do servidor.
            if (prod.ImagensNovas > 0) FotosDeProduto.Limpar();
            _cancelamento.Token.ThrowIfCancellationRequested();
            // Avisa quem criou o sincronizador que a carga terminou.
            if (_aoTerminarCarga is not null) await _aoTerminarCarga();
        }
        catch (OperationCanceledException) when (_cancelamento.IsCancellationRequested)
        {
            // Parada pelo encerramento da sessão, não falha de carga.
            LogCarga.Gravar(["Carga interrompida pelo encerramento da sessão."], "Timer");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // A falha fica registrada no log de cargas; o ciclo tenta de novo
            // no próximo tick sem interromper o caixa.
            LogCarga.Gravar("Timer", erro);
        }
        finally
        {
            _vm.Atividade = "";
            _rodandoCarga = false;
        }
    }

    // ---- Envio de pendentes ----

    /// <summary>
    /// Um envio de pendentes por vez. Se chegou um pedido imediato durante o
    /// tique, a rodada pedida roda logo em seguida.
    /// </summary>
    private async Task TickPendentesAsync()
    {
        if (_rodandoPendentes) return;
        _rodandoPendentes = true;
        try
        {
            if (await PodeSincronizarAsync())
            {
                var servico = new ServicoEnvioPendentes(_api, _fabrica,
                    _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id);
                await servico.EnviarAsync(_ecoPendentes);

                // Depois do envio, atualiza os avisos de contingência e de
                // NFC-e.
                if (!_encerrado)
                {
                    await _venda.AtualizarAvisoContingenciaAsync();
                    await _venda.AtualizarAvisoNfeAsync();
                }
            }
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Falha no envio não interrompe o caixa; o próximo tique tenta de
            // novo.
        }
        finally
        {
            _vm.Atividade = "";
            _rodandoPendentes = false;
        }

        // Pedido imediato que chegou durante o tique roda depois dele, sem
        // sobreposição.
        if (_pedido.Pendente) await RodadaPedidaAsync();
    }

    /// <summary>
    /// Baixa configuração, clientes e produtos logo que o operador entra, sem
    /// segurar a abertura da tela.
    /// </summary>
    private async Task ExecutarCargaDeLoginAsync()
    {
        try
        {
            // The login download probes the server itself instead of using PodeSincronizarAsync,
            // so it is not held back by the circuit, items in the sale or an inactive window.
            if (string.IsNullOrWhiteSpace(_api.Token)) return;
            if (!await _api.SondarAsync(DateTime.Now))
            {
                _circuito.RegistrarFalhaDeComunicacao(DateTime.Now);
                return;
            }
            _circuito.RegistrarSucesso();

            _cancelamento.Token.ThrowIfCancellationRequested();
            var carga = new ServicoCarga(_api, _fabrica, _numCaixa, _usuario.CodEmpresa, _usuario.CodLoja);
            var cfg = await carga.CargaConfiguracaoAsync(
                new CredenciaisCarga(_usuario.CodEmpresa, _usuario.Email, _usuario.SenhaMd5),
                _ecoCarga,
                _cancelamento.Token);
            LogCarga.Gravar("Login/Configuração", cfg);
            _cancelamento.Token.ThrowIfCancellationRequested();
            // Com a configuração nova, recarrega a venda e aplica a marca da
            // loja antes das cargas de clientes e produtos.
            await _venda.RecarregarConfiguracaoAsync();
            // The branding reads the newly downloaded configuration, so it must come after
            // CargaConfiguracaoAsync.
            AplicarMarcaDaLoja();
            var cli = await carga.CargaClienteAsync(true, _ecoCarga, _cancelamento.Token);
            LogCarga.Gravar("Login/Clientes", cli);
            var prod = await carga.CargaProdutoAsync(true, _ecoCarga, _cancelamento.Token);
            LogCarga.Gravar("Login/Produtos", prod);
            if (prod.ImagensNovas > 0) FotosDeProduto.Limpar();
            _cancelamento.Token.ThrowIfCancellationRequested();
            if (_aoTerminarCarga is not null) await _aoTerminarCarga();
        }
        catch (OperationCanceledException) when (_cancelamento.IsCancellationRequested)
        {
            LogCarga.Gravar(["Carga interrompida pelo encerramento da sessão."], "Login");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            LogCarga.Gravar("Login", erro);
        }
        finally
        {
            _vm.Atividade = "";
        }
    }

    private void AplicarMarcaDaLoja()
    {
        Marca.CarregadorDeMarca? marcas;
        try
        {
            marcas = new Marca.CarregadorDeMarca(_fabrica);
            // Applying runs later on the UI thread and checks _encerrado again, since the session
            // may end between posting and running.
            Dispatcher.UIThread.Post(() =>
            {
                if (_encerrado) return;
                try
                {
                    marcas.AplicarDaEmpresa(_usuario.CodEmpresa, _usuario.CodLoja);
                }
                catch (Exception erro) when (erro is not OutOfMemoryException)
                {
                    LogCarga.Gravar(["Não foi possível aplicar a marca da loja: " + erro.Message], "Marca");
                }
            });
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            LogCarga.Gravar(["Não foi possível aplicar a marca da loja: " + erro.Message], "Marca");
        }
    }

    private async Task RodadaPedidaAsync()
    {
        try
        {
            // Atende os pedidos acumulados; enquanto a trava do servidor
            // estiver ocupada, espera e tenta de novo.
            await _pedido.AtenderAsync(PodeAtenderPedidoAsync, RodarPedidaAsync, EsperarTravaAsync);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Falha ao montar a rodada não deve interromper o caixa.
        }
        finally
        {
            // Limpar no fim evita ficar preso com "Aguarde" depois que o envio
            // termina.
            _vm.Atividade = "";
        }
    }

    /// <summary>
    /// Unlike PodeSincronizarAsync, a requested round does not consult the circuit, so it can be
    /// sent during a sale or while the window is inactive.
    /// </summary>
    private async Task<bool> PodeAtenderPedidoAsync()
    {
        if (_encerrado || string.IsNullOrWhiteSpace(_api.Token)) return false;

        if (await _api.SondarAsync(DateTime.Now))
        {
            _circuito.RegistrarSucesso();
            return true;
        }

        // Falha na sonda conta para o circuito.
        _circuito.RegistrarFalhaDeComunicacao(DateTime.Now);
        return false;
    }

    private async Task<bool> RodarPedidaAsync()
    {
        ResumoPendentes resumo;
        try
        {
            var servico = new ServicoEnvioPendentes(_api, _fabrica,
                _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id);
            resumo = await servico.EnviarAsync(_ecoPendentes);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Erros pontuais ficam registrados na linha de quem falhou.
            return false;
        }
        finally
        {
            _vm.Atividade = "";
        }

        if (!_encerrado)
        {
            try
            {
                await _venda.AtualizarAvisoContingenciaAsync();
                await _venda.AtualizarAvisoNfeAsync();
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                // Falha ao atualizar os avisos não muda o resultado do envio.
            }
        }
        // True means the server lock was busy, so AtenderAsync waits through EsperarTravaAsync and
        // tries again; a failed send returns false and is not retried here.
        return resumo.TravaOcupada;
    }

    private Task EsperarTravaAsync(TimeSpan espera) =>
        _encerrado ? Task.CompletedTask : Task.Delay(espera, _cancelamento.Token);

    private bool HaNfeAguardandoRegistro()
    {
        // ExistePendente is checked first so the listing is only read when something is queued.
        return OutboxRegistroNfe.ExistePendente(_pastasNfe) &&
            OutboxRegistroNfe.Listar(_pastasNfe, _usuario.CodEmpresa, _usuario.CodLoja).Any();
    }
}
