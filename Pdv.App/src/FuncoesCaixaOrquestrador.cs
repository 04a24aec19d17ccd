/*
 * Connects the cash-register functions window to the till's daily work: opening the till, adding
 * cash, removing cash, closing the shift, reprinting a closing, and running data loads with a
 * progress modal. Named operations from the window go through a one-slot semaphore, so at most one
 * runs at a time. The offer to close a till left open on another day uses the same semaphore.
 * Every money movement is first written locally through CaixaRepositorio and then sent to the ERP;
 * a failed send only changes the message shown. The till's open or closed state and the last-load
 * dates are copied into the sale view model after each change.
 */
using System.Net.NetworkInformation;
using Avalonia.Controls;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Caixa;
using Pdv.Nucleo.Login;
using Pdv.Perifericos;
using Pdv.Sync.Api;
using Pdv.Sync.Carga;

namespace Pdv.App;

/// <summary>
/// Liga a tela de Funções de Caixa à abertura, à sangria, ao suprimento e ao
/// fechamento do turno.
/// </summary>
public sealed class FuncoesCaixaOrquestrador
{
    /// <summary>
    /// Dependencies and the till identity (company and store from the user, plus the till number)
    /// are fixed at construction and reused by every repository this class builds.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly int _numCaixa;
    private readonly VendaViewModel _venda;
    /// <summary>
    /// Re-entry guard for AbrirAsync. It is true from the moment the window is requested until its
    /// modal closes.
    /// </summary>
    private bool _janelaAberta;
    /// <summary>
    /// Captured on each AbrirAsync and read by ExecutarOperacaoAsync to block till operations while
    /// a sale receipt is in progress. It keeps its last value until the next AbrirAsync.
    /// </summary>
    private bool _cupomEmAndamento;

    /// <summary>
    /// These labels name the extra checklist steps of the scale load. The same strings are passed
    /// as the step name in ProgressoCarga, so AtualizarEtapa finds the matching row.
    /// </summary>
    private const string RotuloBalanca1 = "Arquivo balança 1";
    private const string RotuloBalanca2 = "Arquivo balança 2";
    private const string IconeFechamento = "M6,10V7a6,6 0 0,1 12,0v3 M4,10H20V21H4Z";

    /// <summary>
    /// Passed to PendenciasTefDoCaixa.MotivoParaRecusarAsync as the refusal text for closing while
    /// a TEF transaction has no outcome.
    /// </summary>
    public const string TransacaoTefPendenteNoFechamento =
        "Existe transação TEF sem desfecho neste caixa: o fechamento não bateria com o que o TEF tem. Resolva-a, ou descarte o registro com o fiscal de caixa, antes de fechar o caixa:";

    /// <summary>
    /// Holds only the first print failure of the current ImprimirFechamentoAsync call. It is reset
    /// to null at the start of each call.
    /// </summary>
    private string? _falhaNaImpressao;
    /// <summary>
    /// One slot shared by ExecutarOperacaoExclusivaAsync and OferecerFechamentoDeOutroDiaAsync.
    /// Both use WaitAsync(0), so a request made while the slot is taken returns at once instead of
    /// queuing.
    /// </summary>
    private readonly SemaphoreSlim _operacaoExclusiva = new(1, 1);

    public FuncoesCaixaOrquestrador(FabricaConexao fabrica, ClienteApi api,
                                    UsuarioLocal usuario, int numCaixa, VendaViewModel venda)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _numCaixa = numCaixa;
        _venda = venda;
    }

    /// <summary>
    /// Each access builds a new repository scoped to company, store, till number and the current
    /// user id, so no repository state is carried between calls.
    /// </summary>
    private CaixaRepositorio Caixa =>
        new(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, _usuario.Id);

    /// <summary>
    /// Pede o fiscal de caixa quando a loja o exige para a função (fechamento,
    /// sangria ou abertura da gaveta).
    /// </summary>
    private async Task<bool> FiscalAutorizaAsync(Window dona, Pdv.Nucleo.Venda.FuncaoFiscal funcao)
    {
        // Reads the store's fiscal-supervisor flags, picks the one for the requested function, and
        // shows the supervisor dialog only when that flag is set.
        FlagsFiscal flags;
        await using (var conexao = await _fabrica.AbrirAsync())
        {
            const string sql = """
                select coalesce(flg_exige_fiscal_fechamento, false)   as ExigeFechamento,
                       coalesce(flg_exige_fiscal_sangria, false)      as ExigeSangria,
                       coalesce(flg_exige_fiscal_abrir_gaveta, false) as ExigeGaveta,
                       coalesce(flg_exige_cartao_fiscal, false)       as PorCartao
                from tb_pdv_parametros_gerais
                where cod_empresa = @e and cod_loja = @l
                limit 1
                """;
            // coalesce turns null columns into false. When the store has no row, the fallback
            // record also sets every flag to false, so no supervisor is required.
            flags = await conexao.QueryFirstOrDefaultAsync<FlagsFiscal>(sql,
                        new { e = _usuario.CodEmpresa, l = _usuario.CodLoja })
                    ?? new FlagsFiscal(false, false, false, false);
        }
        // Any function other than the three listed needs no supervisor.
        var exige = funcao switch
        {
            Pdv.Nucleo.Venda.FuncaoFiscal.Fechamento => flags.ExigeFechamento,
            Pdv.Nucleo.Venda.FuncaoFiscal.Sangria => flags.ExigeSangria,
            Pdv.Nucleo.Venda.FuncaoFiscal.AbrirGaveta => flags.ExigeGaveta,
            _ => false
        };
        if (!exige)
        {
            // Nothing is required, so the function is authorized without opening a dialog.
            return true;
        }

        var fiscal = new Pdv.Nucleo.Venda.FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja);
        // A null result from the supervisor dialog means no authorization, so the caller stops its
        // operation.
        return await FiscalCaixaWindow.PedirAsync(dona, fiscal, flags.PorCartao, funcao) != null;
    }

    /// <summary>
    /// The property names match the SQL column aliases, which is how Dapper maps each row into this
    /// record.
    /// </summary>
    private sealed record FlagsFiscal(bool ExigeFechamento, bool ExigeSangria, bool ExigeGaveta, bool PorCartao);

    /// <summary>
    /// Manda o movimento ao ERP na hora e diz como ficou; sem conexão, ele sobe
    /// na próxima sincronização.
    /// </summary>
    private async Task<string> SubirMovimentoAsync(long idLocal, string tipoParaOErp,
                                                   string motivo, decimal valor,
                                                   int? codForma)
    {
        // A false result from EnviarAsync and any exception other than OutOfMemoryException both
        // produce the same "no connection" text. Callers never fail here after the local write has
        // already happened.
        try
        {
            var servico = new ServicoMovimentoCaixa(_api, _fabrica);
            var ok = await servico.EnviarAsync(idLocal, tipoParaOErp, motivo, valor,
                _numCaixa, _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id, codForma);
            return ok ? "Enviado ao ERP." : "Sem conexão — sobe na próxima sincronização.";
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            return "Sem conexão — sobe na próxima sincronização.";
        }
    }

    /// <summary>
    /// Abre a janela de Funções de Caixa e carrega o estado do caixa e as datas
    /// das últimas cargas.
    /// </summary>
    public async Task AbrirAsync(Window dono, bool cupomEmAndamento)
    {
        // A second call while the window is open returns immediately and does not open a duplicate
        // window.
        if (_janelaAberta)
        {
            return;
        }

        _janelaAberta = true;
        // Stored in the field so that every operation started from this window checks the same
        // value.
        _cupomEmAndamento = cupomEmAndamento;
        try
        {
            var vm = new FuncoesCaixaViewModel { Operador = _usuario.Email };
            var janela = new FuncoesCaixaWindow { DataContext = vm };

            // Notices are shown over the functions window only while it is visible. After it
            // closes, they resolve without showing anything.
            vm.AvisoPedido = (texto, erro) => janela.IsVisible
                ? AvisoWindow.MostrarAsync(janela, texto, erro ? "ATENÇÃO" : "FUNÇÕES DE CAIXA")
                : Task.CompletedTask;
            // The scale load has its own method because it writes files for each configured scale.
            // Every other load type goes through ExecutarCargaAsync.
            vm.CargaPedida += tipo => tipo == TipoCarga.Balanca
                ? ExecutarCargaBalancaAsync(vm, janela)
                : ExecutarCargaAsync(vm, janela, tipo);
            vm.OperacaoPedida += nome => ExecutarOperacaoExclusivaAsync(vm, janela, nome);

            // Not awaited, so the modal opens at once and fills in when the reads finish. The
            // method catches its own failures and reports them through the view model.
            _ = CarregarEstadoInicialAsync(vm);
            // The finally block clears the guard even if the modal throws, so the window can be
            // opened again.
            await DialogoModal.MostrarAsync(janela, dono);
        }
        finally
        {
            _janelaAberta = false;
        }
    }

    private async Task CarregarEstadoInicialAsync(FuncoesCaixaViewModel vm)
    {
        try
        {
            var estado = await Caixa.ObterEstadoAsync();
            vm.CaixaAberto = estado.Aberto;
            // Selling is allowed only when the till is open and was not opened by another user.
            // For example, if user 7 opened the till and user 9 is logged in, vm.CaixaAberto is
            // true but _venda.CaixaAberto is false.
            _venda.CaixaAberto = estado.Aberto && !estado.AbertoPorOutroUsuario(_usuario.Id);
            if (estado.AbertoPorOutroUsuario(_usuario.Id))
            {
                await vm.AvisarErroAsync("O caixa foi aberto por outro usuário. Feche com ele antes de operar com este.");
            }
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            await vm.AvisarErroAsync("Não consegui ler o estado do caixa: " + erro.Message);
        }

        try
        {
            var parametros = new ParametroRepositorio(_fabrica,
                new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa));
            // A failure here is swallowed, so only the load dates stay blank.
            vm.CarregarDatas(await parametros.ObterConfigPdvAsync());
        }
        catch (Exception)
        {
            // Sem as datas das cargas o restante da tela segue valendo.
        }
    }

    /// <summary>
    /// Roda a carga de produto, cliente ou configuração pedida em Funções de
    /// Caixa, com a janela de progresso.
    /// </summary>
    private async Task ExecutarCargaAsync(FuncoesCaixaViewModel vm, Window dona, TipoCarga tipo)
    {
        // A request that arrives after the functions window has closed is ignored.
        if (!dona.IsVisible)
        {
            return;
        }

        using var cancelamento = new CancellationTokenSource();
        // CarregandoCarga stays true for the whole run. ExecutarCargaBalancaAsync checks it so a
        // scale load cannot start during this run. The finally block clears it.
        vm.CarregandoCarga = true;
        (SituacaoCarga situacao, string mensagem)? desfecho = null;

        var tela = new CargaViewModel { Titulo = CargaViewModel.TituloDe(tipo) };
        // The checklist labels depend on the load type. The default branch covers ClienteCompleta
        // and any other value.
        var rotulos = tipo switch
        {
            TipoCarga.Configuracao => ServicoCarga.RotulosConfiguracao(),
            TipoCarga.ProdutoParcial => ServicoCarga.RotulosProduto(true),
            TipoCarga.ProdutoCompleta => ServicoCarga.RotulosProduto(false),
            TipoCarga.ClienteParcial => ServicoCarga.RotulosCliente(true),
            _ => ServicoCarga.RotulosCliente(false)
        };
        tela.MontarChecklist(rotulos);
        // The modal's task is not awaited here. It is awaited in the finally block after the
        // outcome is set, so the window stays open to show how the load ended.
        var modalFechado = AbrirModalDaCarga(tela, dona, cancelamento);

        // Progress reports are posted to the UI thread. For example, in the Baixando phase with
        // Total 500 and Registros 120 the text reads "… 120 de 500"; with Total 0 it reads "… 120
        // registro(s)".
        var progresso = new Progress<ProgressoCarga>(p => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            tela.AtualizarEtapa(p);
            tela.ProgressoTexto = p.Fase switch
            {
                FaseEtapa.Baixando => p.Total > 0
                    ? $"Baixando {p.Etapa}… {p.Registros} de {p.Total}"
                    : $"Baixando {p.Etapa}… {p.Registros} registro(s)",
                FaseEtapa.Gravando => $"Gravando {p.Etapa} no banco local… {p.Registros} registro(s)",
                _ => $"{p.Etapa}: {p.Registros} registro(s) concluído(s)"
            };
        }));

        try
        {
            var servico = new ServicoCarga(_api, _fabrica, _numCaixa, _usuario.CodEmpresa, _usuario.CodLoja);
            var ct = cancelamento.Token;
            // The token is passed to each load, so the modal's cancel button ends the load through
            // OperationCanceledException. An unknown type produces a failed result instead of an
            // exception.
            var resultado = tipo switch
            {
                TipoCarga.ProdutoParcial
                    => await servico.CargaProdutoAsync(true, progresso, ct),
                TipoCarga.ProdutoCompleta
                    => await servico.CargaProdutoAsync(false, progresso, ct),
                TipoCarga.ClienteParcial
                    => await servico.CargaClienteAsync(true, progresso, ct),
                TipoCarga.ClienteCompleta
                    => await servico.CargaClienteAsync(false, progresso, ct),
                TipoCarga.Configuracao
                    => await servico.CargaConfiguracaoAsync(
                        new CredenciaisCarga(_usuario.CodEmpresa, _usuario.Email, _usuario.SenhaMd5),
                        progresso, ct),
                _ => new ResultadoCarga(false, 0, "Carga desconhecida.", Array.Empty<string>(), 0)
            };
            if (resultado.Ok)
            {
                // Only a successful product load calls FotosDeProduto.Limpar.
                if (tipo is TipoCarga.ProdutoParcial or TipoCarga.ProdutoCompleta)
                {
                    FotosDeProduto.Limpar();
                }
                desfecho = (SituacaoCarga.Concluida, resultado.Mensagem);
            }
            else
            {
                tela.FalharEtapaAtual();
                // On failure, the last warning, if there is one, is appended after "  ·  ".
                desfecho = (SituacaoCarga.Falhou, resultado.Mensagem +
                    (resultado.Avisos.Count > 0 ? "  ·  " + resultado.Avisos[^1] : ""));
            }
            // Logging, reloading the dates and updating the sale footer happen for both successful
            // and failed results, but are skipped when an exception is thrown.
            LogCarga.Gravar(tipo.ToString(), resultado);
            await RecarregarDatasAsync(vm);
            AtualizarRodapeDaVenda(vm);
        }
        catch (OperationCanceledException)
        {
            // Reached when the operator cancels from the progress modal. The step in progress is
            // marked as failed.
            tela.FalharEtapaAtual();
            desfecho = (SituacaoCarga.Cancelada,
                "Carga cancelada. Nada da etapa em andamento foi alterado.");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            tela.FalharEtapaAtual();
            desfecho = (SituacaoCarga.Falhou, "Falha inesperada na carga: " + erro.Message);
        }
        finally
        {
            vm.CarregandoCarga = false;
            // The finally block always gives the modal an outcome. If desfecho is still null,
            // ConcluirModalDaCargaAsync shows a generic failure.
            await ConcluirModalDaCargaAsync(tela, desfecho, modalFechado);
        }
    }

    /// <summary>
    /// Abre a janela de progresso de uma carga; o cancelamento pedido nela
    /// cancela o token da carga. A tarefa devolvida conclui com a janela fechada.
    /// </summary>
    private static Task AbrirModalDaCarga(CargaViewModel tela, Window dona,
                                          CancellationTokenSource cancelamento)
    {
        // The modal's cancel request is routed straight to this load's token source.
        tela.CancelamentoPedido += cancelamento.Cancel;
        return DialogoModal.MostrarAsync(new CargaWindow { DataContext = tela }, dona);
    }

    private static async Task ConcluirModalDaCargaAsync(CargaViewModel tela,
        (SituacaoCarga situacao, string mensagem)? desfecho, Task modalFechado)
    {
        // Waits first, so progress reports still in the queue are applied before the final state
        // and cannot overwrite it.
        await DrenarProgressoAsync();
        var (situacao, mensagem) =
            desfecho ?? (SituacaoCarga.Falhou, "A carga parou de forma inesperada.");
        tela.Concluir(situacao, mensagem);
        // Returns only after the operator closes the progress modal.
        await modalFechado;
    }

    /// <summary>
    /// Aguarda na prioridade Background para que os avisos de progresso já
    /// postados cheguem à tela antes do desfecho.
    /// </summary>
    private static async Task DrenarProgressoAsync()
    {
        // An empty callback at Background priority runs only after the work already posted at
        // higher priority, such as the progress updates, has run.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { },
            Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Atualiza os produtos e gera o arquivo de carga de cada balança configurada
    /// na loja; sem conexão, usa os produtos do banco local.
    /// </summary>
    private async Task ExecutarCargaBalancaAsync(FuncoesCaixaViewModel vm, Window dona)
    {
        // Refuses to start while another load is running.
        if (vm.CarregandoCarga)
        {
            return;
        }

        ParametrosPdv parametros;
        try
        {
            parametros = await new ParametroRepositorio(_fabrica,
                new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa)).ObterParametrosAsync();
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            await vm.AvisarErroAsync("Não consegui ler os parâmetros da loja: " + erro.Message);
            return;
        }

        // Missing parameters are read as empty strings after trimming. The first scale needs a
        // brand, a folder and a recognized model; any one missing stops the load with a notice.
        var marca1 = parametros.Texto("des_marca_balanca", "").Trim();
        var caminho1 = parametros.Texto("des_caminho_carga", "").Trim();
        if (marca1.Length == 0)
        {
            await vm.AvisarErroAsync("Marca da balança não foi configurada!");
            return;
        }
        if (caminho1.Length == 0)
        {
            await vm.AvisarErroAsync("Pasta de carga para o arquivo da balança não foi configurada!");
            return;
        }
        // ModeloPorNome returns null for an unknown brand. The pattern both tests for null and
        // unwraps the value.
        if (CargaBalanca.ModeloPorNome(marca1) is not { } modelo1)
        {
            await vm.AvisarErroAsync("Marca de balança não reconhecida: " + marca1);
            return;
        }

        var marca2 = parametros.Texto("des_marca_balanca_dois", "").Trim();
        var caminho2 = parametros.Texto("des_caminho_carga_dois", "").Trim();
        // The second scale is used only when both its brand and its folder are set. If only one of
        // them is filled in, the second scale is skipped without a notice.
        var temBalanca2 = marca2.Length > 0 && caminho2.Length > 0;
        ModeloBalanca? modelo2 = null;
        if (temBalanca2)
        {
            modelo2 = CargaBalanca.ModeloPorNome(marca2);
            if (modelo2 == null)
            {
                await vm.AvisarErroAsync("Marca da balança 2 não reconhecida: " + marca2);
                return;
            }
        }

        if (!await ConfirmacaoWindow.PerguntarAsync(dona, "CARGA DA BALANÇA",
                "Você tem certeza que deseja gerar arquivo de carga da balança?",
                "M10 8a2.5 2.5 0 0 1 4 0 M8.5 8h7l1.8 11H6.7L8.5 8Z"))
        {
            return;
        }
        // Checked again after the confirmation dialog, because the window may have closed or
        // another operation may have started while the dialog was open.
        if (!dona.IsVisible || vm.Ocupado)
        {
            return;
        }

        using var cancelamento = new CancellationTokenSource();
        vm.CarregandoCarga = true;
        (SituacaoCarga situacao, string mensagem)? desfecho = null;

        // The checklist is the partial product-load steps followed by one step per scale.
        var rotulos = new List<string>(ServicoCarga.RotulosProduto(true)) { RotuloBalanca1 };
        if (temBalanca2)
        {
            rotulos.Add(RotuloBalanca2);
        }
        var tela = new CargaViewModel { Titulo = CargaViewModel.TituloDe(TipoCarga.Balanca) };
        tela.MontarChecklist(rotulos);
        var modalFechado = AbrirModalDaCarga(tela, dona, cancelamento);

        var progresso = new Progress<ProgressoCarga>(p => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            tela.AtualizarEtapa(p);
            tela.ProgressoTexto = p.Fase switch
            {
                FaseEtapa.Baixando => p.Total > 0
                    ? $"Baixando {p.Etapa}… {p.Registros} de {p.Total}"
                    : $"Baixando {p.Etapa}… {p.Registros} registro(s)",
                FaseEtapa.Gravando => $"Gravando {p.Etapa} no banco local… {p.Registros} registro(s)",
                _ => $"{p.Etapa}: {p.Registros} registro(s) concluído(s)"
            };
        }));

        try
        {
            var ct = cancelamento.Token;
            var servico = new ServicoCarga(_api, _fabrica, _numCaixa, _usuario.CodEmpresa, _usuario.CodLoja);
            // The partial product load runs first. A failed result does not stop the scale load;
            // the files are then built from the products already in the local database.
            var parcial = await servico.CargaProdutoAsync(true, progresso, ct);
            var avisos = new List<string>(parcial.Avisos);
            // Drains the queued product progress so the manual step updates below are not
            // overwritten by late reports.
            await DrenarProgressoAsync();
            if (!parcial.Ok)
            {
                tela.FalharEtapaAtual();
            }

            // Marks the scale step as started, using the Baixando phase with zero records.
            tela.AtualizarEtapa(new ProgressoCarga(RotuloBalanca1, 0, FaseEtapa.Baixando, 0));
            tela.ProgressoTexto = "Gerando o arquivo da balança 1…";
            var repo = new BalancaRepositorio(_fabrica);
            var produtos = await repo.ListarAsync(_usuario.CodEmpresa, _usuario.CodLoja, ct);
            // With no products there is nothing to write. Returning here still runs the finally
            // block, which shows the failure in the modal.
            if (produtos.Count == 0)
            {
                tela.FalharEtapaAtual();
                desfecho = (SituacaoCarga.Falhou, "Não foram encontrados produtos");
                return;
            }

            var linhas = produtos
                .Select(l => new LinhaBalanca(l.CodEan, l.DesProduto, l.Unidade, l.QtdDiasValidade,
                    l.ValVenda, l.ValVendaPromocao, l.DtaInicioPromocao, l.DtaFimPromocao))
                .ToList();
            // The same product lines are converted once per scale. The second argument is false
            // for the first scale and true for the second, and each conversion adds its own
            // warnings.
            var (itens1, avisos1) = CargaBalanca.Converter(linhas, false, DateTime.Now);
            avisos.AddRange(avisos1);
            // The files are written to the configured folder before the step is marked as done
            // with the item count.
            CargaBalanca.GravarArquivos(modelo1, itens1, caminho1);
            tela.AtualizarEtapa(new ProgressoCarga(RotuloBalanca1, itens1.Count, FaseEtapa.Concluida, 0));

            if (temBalanca2)
            {
                tela.AtualizarEtapa(new ProgressoCarga(RotuloBalanca2, 0, FaseEtapa.Baixando, 0));
                tela.ProgressoTexto = "Gerando o arquivo da balança 2…";
                var (itens2, avisos2) = CargaBalanca.Converter(linhas, true, DateTime.Now);
                avisos.AddRange(avisos2);
                CargaBalanca.GravarArquivos(modelo2!.Value, itens2, caminho2);
                tela.AtualizarEtapa(new ProgressoCarga(RotuloBalanca2, itens2.Count, FaseEtapa.Concluida, 0));
            }

            // The load is recorded as done only after every scale file has been written.
            await repo.MarcarCargaAsync(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa, ct);
            // When the partial product load failed, the success message adds that local products
            // were used.
            desfecho = (SituacaoCarga.Concluida, "Arquivo carga da balança gerado com sucesso!" +
                (parcial.Ok ? "" : "  ·  Sem conexão — usei os produtos do banco local."));
            // The log receives the product-load warnings together with the warnings from each
            // conversion.
            LogCarga.Gravar(avisos, "Balança");
            await RecarregarDatasAsync(vm);
            AtualizarRodapeDaVenda(vm);
        }
        catch (OperationCanceledException)
        {
            tela.FalharEtapaAtual();
            desfecho = (SituacaoCarga.Cancelada, "Carga cancelada. Nenhum arquivo foi alterado.");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            tela.FalharEtapaAtual();
            desfecho = (SituacaoCarga.Falhou, "Falha na carga da balança: " + erro.Message);
        }
        finally
        {
            vm.CarregandoCarga = false;
            await ConcluirModalDaCargaAsync(tela, desfecho, modalFechado);
        }
    }

    /// <summary>
    /// Any failure is swallowed, so a load's outcome does not depend on reading the dates again.
    /// </summary>
    private async Task RecarregarDatasAsync(FuncoesCaixaViewModel vm)
    {
        try
        {
            var parametros = new ParametroRepositorio(_fabrica,
                new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa));
            vm.CarregarDatas(await parametros.ObterConfigPdvAsync());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Devolve as datas das últimas cargas ao rodapé da tela de venda.
    /// </summary>
    private void AtualizarRodapeDaVenda(FuncoesCaixaViewModel vm)
    {
        // Copies the four last-load dates, just reloaded into the functions view model, to the
        // sale screen.
        _venda.UltimaCargaProduto = vm.UltimaProdutos;
        _venda.UltimaCargaCliente = vm.UltimaClientes;
        _venda.UltimaCargaConfiguracao = vm.UltimaConfiguracao;
        _venda.UltimaCargaBalanca = vm.UltimaBalanca;
    }

    /// <summary>
    /// Uma operação por vez em Funções de Caixa: toda operação abre um diálogo,
    /// e sem isso um segundo clique empilharia outro em cima do primeiro.
    /// </summary>
    private async Task ExecutarOperacaoExclusivaAsync(FuncoesCaixaViewModel vm, Window dona, string nome)
    {
        // When the slot is taken, the request is dropped rather than waiting for the running
        // operation to finish.
        if (!await _operacaoExclusiva.WaitAsync(0))
        {
            return;
        }

        vm.OperacaoEmAndamento = true;
        try
        {
            await ExecutarOperacaoAsync(vm, dona, nome);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Any error except OutOfMemoryException is reported with the lowercased operation
            // name, for example "Falha em sangria: …". The finally block always frees the slot.
            await vm.AvisarErroAsync($"Falha em {nome.ToLowerInvariant()}: {erro.Message}");
        }
        finally
        {
            vm.OperacaoEmAndamento = false;
            _operacaoExclusiva.Release();
        }
    }

    private async Task ExecutarOperacaoAsync(FuncoesCaixaViewModel vm, Window dona, string nome)
    {
        // These operations are refused while a sale receipt is in progress, and the functions
        // window is closed after the notice.
        var operacoesDoCaixa = new[] { "Abertura", "Fechamento", "Recebimento", "Sangria", "Suprimento", "Vale presente" };
        if (_cupomEmAndamento && operacoesDoCaixa.Contains(nome))
        {
            await vm.AvisarErroAsync("Para usar as funções, não pode ter cupom em andamento!");
            FecharTela(vm, dona);
            return;
        }

        // TEF ADM runs before the till state is read, so it does not depend on whether the till is
        // open.
        if (nome == "TEF ADM")
        {
            await AdmTef.ExecutarAsync(dona, _fabrica, _usuario, _numCaixa,
                _cupomEmAndamento, vm.AvisarErroAsync);
            return;
        }

        var estado = await Caixa.ObterEstadoAsync();
        // Only these operations are allowed while the till is open under another user.
        var operacoesSemCaixa = new[] { "Abre gaveta", "Consulta saldo", "Cadastro cliente", "Reimpressão fechamento", "Visão geral" };
        if (estado.AbertoPorOutroUsuario(_usuario.Id) && !operacoesSemCaixa.Contains(nome))
        {
            await vm.AvisarErroAsync("O caixa está aberto por outro usuário. Feche com ele primeiro.");
            return;
        }

        // A name with no matching case does nothing.
        switch (nome)
        {
            case "Abertura":
                if (estado.Aberto)
                {
                    await vm.AvisarErroAsync("O caixa já está aberto!");
                    return;
                }
                // Opening is allowed only when the till is closed.
                await AbrirCaixaAsync(vm, dona);
                break;

            case "Fechamento":
                if (!estado.Aberto)
                {
                    await vm.AvisarErroAsync("O CAIXA JÁ ESTÁ FECHADO!");
                    FecharTela(vm, dona);
                    return;
                }
                // The closing order is: supervisor, confirmation, pending-TEF check, then
                // FecharTurnoAsync. Returning at any step leaves the till open.
                if (!await FiscalAutorizaAsync(dona, Pdv.Nucleo.Venda.FuncaoFiscal.Fechamento))
                {
                    return;
                }
                if (!await ConfirmacaoWindow.PerguntarAsync(dona, "FECHAMENTO DE CAIXA",
                        "Você tem certeza que deseja fazer o FECHAMENTO do caixa?", IconeFechamento))
                {
                    return;
                }
                var recusa = await MotivoTefParaNaoFecharAsync(dona);
                if (recusa != null)
                {
                    await vm.AvisarErroAsync(recusa);
                    return;
                }
                // A null prompt is passed, so no print question is set here.
                await FecharTurnoAsync(vm, dona, estado, null);
                FecharTela(vm, dona);
                break;

            case "Suprimento":
                if (!estado.Aberto)
                {
                    await vm.AvisarErroAsync("Abra o caixa antes do suprimento.");
                    return;
                }
                // The title and the movement type are the same string for cash-in.
                await MovimentoComValorAsync(vm, dona, "SUPRIMENTO", "SUPRIMENTO");
                break;

            case "Sangria":
                if (!estado.Aberto)
                {
                    await vm.AvisarErroAsync("Abra o caixa antes da sangria.");
                    return;
                }
                // Cash removal requires an open till and, when the store asks for it, a supervisor
                // before the amount dialog opens.
                if (!await FiscalAutorizaAsync(dona, Pdv.Nucleo.Venda.FuncaoFiscal.Sangria))
                {
                    return;
                }
                await MovimentoComValorAsync(vm, dona, "SANGRIA", "SANGRIA");
                break;

            case "Abre gaveta":
                if (!await FiscalAutorizaAsync(dona, Pdv.Nucleo.Venda.FuncaoFiscal.AbrirGaveta))
                {
                    return;
                }
                await AbrirGavetaAsync(vm);
                break;

            case "Consulta saldo":
                await new ClientesOrquestrador(_fabrica, _api, _usuario, _numCaixa).AbrirConsultaSaldoAsync(dona);
                break;

            case "Cadastro cliente":
                await new ClientesOrquestrador(_fabrica, _api, _usuario, _numCaixa).AbrirListaClientesAsync(dona);
                break;

            case "Vale presente":
                if (!estado.Aberto)
                {
                    await vm.AvisarErroAsync("Abra o caixa antes do vale presente.");
                    return;
                }
                await new ClientesOrquestrador(_fabrica, _api, _usuario, _numCaixa)
                    .AbrirValePresenteAsync(dona, vm);
                break;

            case "Recebimento":
                if (!estado.Aberto)
                {
                    await vm.AvisarErroAsync("O CAIXA TEM QUE ESTAR ABERTO!");
                    return;
                }
                await AbrirRecebimentoAsync(vm, dona);
                break;

            case "Reimpressão fechamento":
                // Reprinting a closing uses the same supervisor rule as closing the till.
                if (!await FiscalAutorizaAsync(dona, Pdv.Nucleo.Venda.FuncaoFiscal.Fechamento))
                {
                    return;
                }
                await AbrirReimpressaoFechamentoAsync(dona);
                break;

            case "Visão geral":
                // Overview access is checked against the user's permission before the window
                // opens.
                if (!await VisaoGeralOrquestrador.PermiteAsync(_fabrica, _usuario))
                {
                    await vm.AvisarErroAsync("Usuário sem permissão para acessar a visão geral!");
                    return;
                }
                await VisaoGeralOrquestrador.AbrirAsync(dona, _fabrica, _usuario, _numCaixa);
                break;
        }
    }

    /// <summary>
    /// Fecha as Funções de Caixa, só quando a janela ainda está visível.
    /// </summary>
    private static void FecharTela(FuncoesCaixaViewModel vm, Window dona)
    {
        // Clears the operation flag before closing, because ExecutarOperacaoExclusivaAsync clears
        // it again only after this returns.
        vm.OperacaoEmAndamento = false;
        if (dona.IsVisible)
        {
            dona.Close();
        }
    }

    /// <summary>
    /// Devolve a mensagem de recusa do fechamento quando há transação TEF sem
    /// desfecho neste caixa, ou null.
    /// </summary>
    private Task<string?> MotivoTefParaNaoFecharAsync(Window dona)
    {
        return PendenciasTefDoCaixa.MotivoParaRecusarAsync(dona, _fabrica, _usuario, _numCaixa,
            TransacaoTefPendenteNoFechamento);
    }

    /// <summary>
    /// Oferece o fechamento do caixa do próprio operador que ficou aberto em
    /// outro dia.
    /// </summary>
    public async Task OferecerFechamentoDeOutroDiaAsync(Window principal)
    {
        // Shares the semaphore with the window's operations, so this offer never overlaps one of
        // them. If the slot is taken, the offer is skipped.
        if (!await _operacaoExclusiva.WaitAsync(0))
        {
            return;
        }

        try
        {
            var estado = await Caixa.ObterEstadoAsync();
            // EstadoCaixa decides, from the current time and user id, whether this till qualifies
            // as open from another day.
            if (!estado.OfereceFechamentoDeOutroDia(DateTime.Now, _usuario.Id))
            {
                return;
            }

            var confirmou = await ConfirmacaoWindow.PerguntarAsync(principal, "FECHAMENTO DE CAIXA",
                "Existe caixa ABERTO do dia anterior, deseja fechar agora?", IconeFechamento);
            if (!confirmou)
            {
                return;
            }

            // The sale screen is told a closing is in progress. The inner finally block clears the
            // flag on every path, including refusals.
            _venda.ProcessandoFechamentoCaixa = true;
            try
            {
                if (!await FiscalAutorizaAsync(principal, Pdv.Nucleo.Venda.FuncaoFiscal.Fechamento))
                {
                    return;
                }

                // A view model is built without a window so that the shared close routine can
                // report through it. Its notices appear over the main window.
                var vm = new FuncoesCaixaViewModel { Operador = _usuario.Email, CaixaAberto = true };
                vm.AvisoPedido = (texto, erro) => principal.IsVisible
                    ? AvisoWindow.MostrarAsync(principal, texto, erro ? "ATENÇÃO" : "FECHAMENTO DE CAIXA")
                    : Task.CompletedTask;
                var recusa = await MotivoTefParaNaoFecharAsync(principal);
                if (recusa != null)
                {
                    await vm.AvisarErroAsync(recusa);
                    return;
                }
                try
                {
                    // Unlike the regular closing, this path passes a print question. Failures are
                    // shown as a notice here instead of reaching the caller.
                    await FecharTurnoAsync(vm, principal, estado,
                        "Você deseja imprimir o fechamento?");
                }
                catch (Exception erro) when (erro is not OutOfMemoryException)
                {
                    await vm.AvisarErroAsync("Falha no fechamento: " + erro.Message);
                }
            }
            finally
            {
                _venda.ProcessandoFechamentoCaixa = false;
            }
        }
        finally
        {
            _operacaoExclusiva.Release();
        }
    }

    /// <summary>
    /// Fecha o turno na base local, pede a contagem cega quando ligada, envia o
    /// fechamento ao ERP e imprime o cupom do fechamento.
    /// </summary>
    private async Task FecharTurnoAsync(FuncoesCaixaViewModel vm, Window dona,
        EstadoCaixa estado, string? perguntaImpressao = null)
    {
        // With no recorded opening time, the shift is taken to start at midnight today. This value
        // bounds every query in the closing report.
        var aberturaDoTurno = estado.AbertoEm ?? DateTime.Now.Date;
        // Pending sales are sent before the local close, so the closing report reflects what
        // reached the server.
        await EnviarPendentesAntesDoFechamentoAsync(dona);

        // The blind-count flag is read before closing. An exception other than the two parameter
        // exceptions stops the closing before anything is written.
        var cegoLigado = await FechamentoCegoLigadoAsync();
        // From this point the till is closed locally, and both view models are marked closed, even
        // if a later step fails.
        var (idFechamento, fechadoEm) = await Caixa.FecharAsync();
        vm.CaixaAberto = false;
        _venda.CaixaAberto = false;
        IReadOnlyList<LinhaCego> cego = Array.Empty<LinhaCego>();
        if (cegoLigado)
        {
            // The blind count runs only when the flag is on. An empty result leaves the report
            // without a blind-count section.
            cego = await ContagemCegaAsync(vm, dona, aberturaDoTurno, fechadoEm);
        }
        // The closing is sent with value 0 and no payment form.
        var envio = await SubirMovimentoAsync(idFechamento, "FECHAMENTO", "FECHAMENTO DE CAIXA", 0, null);
        await RegistrarAuditoriaDoFechamentoAsync();
        // Not awaited: the notification runs in the background and catches its own failures.
        NotificarFechamentoAsync();
        await vm.AvisarSucessoAsync("Caixa fechado. " + envio);
        // The blind-count lines go to the printout, and the question is used only when a caller
        // gave one.
        await ImprimirFechamentoAsync(vm, dona, aberturaDoTurno, fechadoEm, cego, perguntaImpressao);
    }

    /// <summary>
    /// Envia as vendas pendentes antes de fechar o caixa, com a janela de espera;
    /// uma falha no envio não impede o fechamento.
    /// </summary>
    private async Task EnviarPendentesAntesDoFechamentoAsync(Window dona)
    {
        // Skipped when there is no network interface or the API token is blank. The closing then
        // goes ahead without syncing.
        if (!NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(_api.Token))
        {
            return;
        }

        // The wait window is closed in the finally block, and its closing is awaited, so no wait
        // window is left open over the next dialog.
        var aguarde = AguardeWindow.Mostrar(dona, "Aguarde, sincronizando…", out var aguardeFechada);
        try
        {
            try
            {
                // The pending sales are sent only when the probe reports a connection.
                var conexao = await _api.SondarAsync(DateTime.Now);
                if (conexao)
                {
                    var servico = new ServicoEnvioPendentes(_api, _fabrica,
                        _usuario.CodEmpresa, _usuario.CodLoja, _usuario.Id, null, null, null);
                    await servico.EnviarAsync(null);
                }
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                // O fechamento segue mesmo sem conseguir enviar as pendências.
            }
        }
        finally
        {
            aguarde.Fechar();
            await aguardeFechada;
        }
    }

    /// <summary>
    /// Registra a auditoria do fechamento; a falha não impede o fechamento.
    /// </summary>
    private async Task RegistrarAuditoriaDoFechamentoAsync()
    {
        try
        {
            // The audit failure is swallowed, so the closing already written locally is not
            // undone.
            var repo = new Pdv.Nucleo.Venda.VendaRepositorio(_fabrica, _usuario.CodEmpresa,
                _usuario.CodLoja, _numCaixa, _usuario.Id);
            await repo.RegistrarAuditoriaAsync("FECHAMENTO DE CAIXA",
                "FECHAMENTO DE CAIXA EFETUADO COM SUCESSO", 0, 0);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Avisa o fechamento por WhatsApp; a falha não impede o fechamento.
    /// </summary>
    private async Task NotificarFechamentoAsync()
    {
        try
        {
            // The machine settings and the file-based configuration are both read inside the try
            // block, so a failure in either is also swallowed.
            var maquina = await new ConfigMaquinaRepositorio(_fabrica).LerAsync();
            await Pdv.Sync.Api.NotificacaoFechamento.NotificarAsync(
                _fabrica,
                Pdv.Dados.Configuracao.ConfiguracaoPdv.CarregarProcurandoAcima().WhatsAppVoti,
                maquina.TpoEnvioWhatsapp, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa,
                _usuario.Id);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Lê flg_fechamento_cego da configuração do PDV; sem os parâmetros, o
    /// fechamento cego fica desligado.
    /// </summary>
    private async Task<bool> FechamentoCegoLigadoAsync()
    {
        try
        {
            var repo = new ParametroRepositorio(_fabrica,
                new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa));
            var parametros = await repo.ObterConfigPdvAsync();
            // Defaults to false when the flag is absent. Only the not-found and ambiguous
            // parameter exceptions are mapped to false; other exceptions reach the caller.
            return parametros.Flag("flg_fechamento_cego", false);
        }
        catch (ParametrosNaoEncontradosException)
        {
            return false;
        }
        catch (ParametrosAmbiguosException)
        {
            return false;
        }
    }

    /// <summary>
    /// Pede a contagem cega por forma de pagamento do turno e grava o resultado
    /// calculado.
    /// </summary>
    private async Task<IReadOnlyList<LinhaCego>> ContagemCegaAsync(FuncoesCaixaViewModel vm, Window dona,
                                                     DateTime abertura, DateTime fechamento)
    {
        var repo = new FechamentoRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa);
        IReadOnlyList<(string Forma, int TpoForma)> formas;
        try
        {
            // Lists the payment forms used by the current user between opening and closing. A read
            // failure is reported and the count is skipped.
            formas = await repo.FormasFechamentoCegoAsync(_usuario.Id, abertura, fechamento);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            await vm.AvisarErroAsync("Não consegui listar as formas para a contagem do caixa: " + erro.Message);
            return Array.Empty<LinhaCego>();
        }

        // Nada para conferir no turno: a tela não se abre.
        if (formas.Count == 0)
        {
            return Array.Empty<LinhaCego>();
        }

        var tela = new FechamentoCegoViewModel(formas);
        var janela = new FechamentoCegoWindow { DataContext = tela };
        IReadOnlyList<(string Forma, int TpoForma, decimal Informado)>? contagem = null;
        // Saving stores the counted values and closes the window. Closing the window any other way
        // leaves contagem null, and an empty list is returned.
        tela.Salvou += itens =>
        {
            contagem = itens;
            janela.Close();
        };
        await DialogoModal.MostrarAsync(janela, dona);
        if (contagem == null)
        {
            return Array.Empty<LinhaCego>();
        }

        var linhas = Array.Empty<LinhaCego>() as IReadOnlyList<LinhaCego>;
        try
        {
            // CalcularCego combines the shift data with the typed counts. The saved rows carry the
            // receipt, sale, system and typed amounts for each form.
            linhas = RelatorioFechamento.CalcularCego(
                await MontarDadosFechamentoAsync(_usuario.Id, abertura, fechamento), contagem);
            var itensServidor = linhas
                .Select(l => (l.Forma, l.TpoForma, l.Recebimento, l.Venda, l.Sistema, l.Digitado))
                .ToList();
            await repo.GravarFechamentoCegoAsync(_usuario.Id, abertura, fechamento, itensServidor);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // If CalcularCego succeeded but saving failed, the computed lines are still returned
            // and printed. If the calculation itself threw, the list stays empty.
            await vm.AvisarErroAsync("Não consegui gravar a contagem do caixa: " + erro.Message);
        }
        return linhas;
    }

    /// <summary>
    /// Confere o módulo financeiro da loja e o perfil do usuário e abre o
    /// recebimento novo ou o antigo, conforme o tipo do módulo.
    /// </summary>
    private async Task AbrirRecebimentoAsync(FuncoesCaixaViewModel vm, Window dona)
    {
        var repo = new RecebimentoAntigoRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja,
            _numCaixa, _usuario.Id);
        // The store must have the financial module enabled and the user's profile must allow
        // receipts; otherwise a notice is shown and nothing opens.
        var (modulo, tipo) = await repo.ModuloFinanceiroAsync();
        if (!modulo)
        {
            await vm.AvisarErroAsync("Loja não tem o módulo financeiro habilitado!");
            return;
        }
        if (!await repo.PerfilPermiteAsync(_usuario.CodPerfilUsuario))
        {
            await vm.AvisarErroAsync("Usuário sem permissão para fazer recebimento!");
            return;
        }

        // "NOVO" and "AMBOS" open the new receipt flow. Any other module type opens the old flow.
        if (tipo is "NOVO" or "AMBOS")
        {
            var orquestrador = new RecebimentoOrquestrador(_fabrica, _api, _usuario, _numCaixa);
            await orquestrador.AbrirAsync(dona, vm);
        }
        else
        {
            var orquestrador = new RecebimentoAntigoOrquestrador(_fabrica, _api, _usuario, _numCaixa);
            await orquestrador.AbrirAsync(dona, vm);
        }
    }

    private async Task AbrirCaixaAsync(FuncoesCaixaViewModel vm, Window dona)
    {
        var valorVm = new ValorCaixaViewModel("ABERTURA DE CAIXA — FUNDO DE TROCO", false, true);
        await valorVm.CarregarFormasAsync(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja);
        var janela = new ValorCaixaWindow { DataContext = valorVm };
        (decimal valor, int? codForma, string desForma)? pedido = null;
        // The third argument of the event is ignored for opening. The form description is taken
        // from the selected form, or empty if none is selected.
        valorVm.Confirmou += (valor, codForma, _) =>
        {
            pedido = (valor, codForma, valorVm.FormaSelecionada?.Descricao ?? "");
            janela.Close();
        };
        valorVm.Cancelou += janela.Close;
        await DialogoModal.MostrarAsync(janela, dona);
        // Closing the dialog without confirming leaves pedido null, and nothing is written.
        if (pedido is not { } confirmado)
        {
            return;
        }

        // The opening is written locally first, then sent to the ERP as a SUPRIMENTO with the
        // reason "ABERTURA".
        var idLocal = await Caixa.AbrirAsync(confirmado.valor, confirmado.codForma);
        var envio = await SubirMovimentoAsync(idLocal, "SUPRIMENTO", "ABERTURA", confirmado.valor, confirmado.codForma);
        await RegistrarAuditoriaDaAberturaAsync(confirmado.valor);
        // Both view models are marked open only after the local write, so a failed write leaves
        // them unchanged.
        vm.CaixaAberto = true;
        _venda.CaixaAberto = true;
        await vm.AvisarSucessoAsync($"Caixa aberto com fundo de R$ {confirmado.valor:N2}. {envio}");
        // The receipt for opening has an empty reason.
        await ImprimirComprovanteAsync(vm, dona, "ABERTURA", confirmado.valor,
            "", confirmado.desForma);
    }

    /// <summary>
    /// Registra a auditoria da abertura e avisa o responsável; a falha não
    /// impede a abertura, que já está gravada.
    /// </summary>
    private async Task RegistrarAuditoriaDaAberturaAsync(decimal valor)
    {
        try
        {
            const string rotina = "ABERTURA DE CAIXA";
            var obs = NotificacaoAuditoria.ObsAbertura(valor);
            var repo = new Pdv.Nucleo.Venda.VendaRepositorio(_fabrica, _usuario.CodEmpresa,
                _usuario.CodLoja, _numCaixa, _usuario.Id);
            await repo.RegistrarAuditoriaAsync(rotina, obs, valor, 0);
            // The supervisor notice is sent only after the audit row is written. If the audit
            // throws, the notice is skipped as well.
            AvisoAoChefe.Disparar(_fabrica, _usuario, _numCaixa, rotina, obs, valor);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
        }
    }

    private async Task MovimentoComValorAsync(FuncoesCaixaViewModel vm, Window dona,
                                              string titulo, string tipo)
    {
        // Na sangria mostra o saldo de cada forma, oculto quando o fechamento cego está ligado.
        var saldos = tipo == "SANGRIA" ? await Caixa.SaldoPorFormaAsync() : null;
        // For cash removal, the dialog gets the balance per form, and the balances are hidden when
        // the blind count is on. For cash-in, the balances are null and never hidden.
        var ocultarSaldo = tipo == "SANGRIA" && await FechamentoCegoLigadoAsync();
        var valorVm = new ValorCaixaViewModel(titulo, true, false)
        {
            SaldoPorForma = saldos,
            OcultarSaldo = ocultarSaldo
        };
        await valorVm.CarregarFormasAsync(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja);
        var janela = new ValorCaixaWindow { DataContext = valorVm };
        (decimal valor, int? codForma, string motivo, string desForma)? pedido = null;
        valorVm.Confirmou += (valor, codForma, motivo) =>
        {
            pedido = (valor, codForma, motivo, valorVm.FormaSelecionada?.Descricao ?? "");
            janela.Close();
        };
        valorVm.Cancelou += janela.Close;
        await DialogoModal.MostrarAsync(janela, dona);
        if (pedido is not { } confirmado)
        {
            return;
        }

        // The local record is written first, and its id is what the ERP send refers to.
        var idLocal = await Caixa.RegistrarAsync(tipo, confirmado.valor, confirmado.motivo, confirmado.codForma);
        var envio = await SubirMovimentoAsync(idLocal, tipo, confirmado.motivo, confirmado.valor, confirmado.codForma);

        await vm.AvisarSucessoAsync($"{titulo}: R$ {confirmado.valor:N2} registrado. {envio}");
        await ImprimirComprovanteAsync(vm, dona, tipo, confirmado.valor, confirmado.motivo, confirmado.desForma);
    }

    /// <summary>
    /// A new printing helper is built on every access, scoped to this till and user.
    /// </summary>
    private ImpressaoDeCupom Impressao => new(_fabrica, _usuario, _numCaixa);

    private Task ImprimirCupomAsync(FuncoesCaixaViewModel vm, Window dona, string rotina,
                                    string tituloPreview,
                                    Func<Pdv.Perifericos.CabecalhoLoja, bool, Task<IReadOnlyList<Pdv.Perifericos.LinhaCupom>>> montarAsync)
    {
        return Impressao.ImprimirAsync(dona, rotina, tituloPreview, vm.AvisarErro, montarAsync);
    }

    private Task ImprimirComprovanteAsync(FuncoesCaixaViewModel vm, Window dona, string tipo,
                                          decimal valor, string motivo, string desForma)
    {
        // The receipt lines are built from the values the operator confirmed and the current time.
        return ImprimirCupomAsync(vm, dona, tipo, "COMPROVANTE " + tipo,
            (loja, comCabecalhoTexto) => Task.FromResult<IReadOnlyList<Pdv.Perifericos.LinhaCupom>>(
                ComprovanteCaixa.Montar(tipo, valor, motivo, _usuario.Email, desForma, _numCaixa, loja,
                    DateTime.Now, comCabecalhoTexto)));
    }

    /// <summary>
    /// Imprime o cupom do fechamento do turno e avisa a primeira falha da
    /// impressão, se houver.
    /// </summary>
    private async Task ImprimirFechamentoAsync(FuncoesCaixaViewModel vm, Window dona, DateTime abertura,
        DateTime fechamento, IReadOnlyList<LinhaCego> cego, string? pergunta)
    {
        _falhaNaImpressao = null;
        // GuardarFalhaNaImpressao collects errors in place of an immediate notice. The report data
        // is rebuilt inside the builder and the blind-count lines are attached with `with`.
        await Impressao.ImprimirAsync(dona, "FECHAMENTO", "FECHAMENTO DE CAIXA", GuardarFalhaNaImpressao,
            async (loja, comCabecalhoTexto) => RelatorioFechamento.Montar(
                await MontarDadosFechamentoAsync(_usuario.Id, abertura, fechamento) with { Cego = cego },
                loja, DateTime.Now, comCabecalhoTexto),
            null, false, false, false, pergunta);
        // Only the first stored failure is shown, and only after printing has finished.
        var falha = _falhaNaImpressao;
        if (falha != null)
        {
            await vm.AvisarErroAsync(falha);
        }
    }

    private void GuardarFalhaNaImpressao(string texto)
    {
        if (_falhaNaImpressao == null)
        {
            _falhaNaImpressao = texto;
        }
    }

    /// <summary>
    /// Reúne os dados do cupom de fechamento do turno, da abertura até o
    /// fechamento.
    /// </summary>
    private async Task<DadosFechamento> MontarDadosFechamentoAsync(
        int codUsuarioDoTurno, DateTime abertura, DateTime? fechamento)
    {
        // Each section is a separate query over the same shift window (user, opening, closing),
        // run one after another.
        var repo = new FechamentoRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa);
        var suprimentos = await repo.MovimentosAsync("SUPRIMENTO", codUsuarioDoTurno, abertura, fechamento);
        var sangrias = await repo.MovimentosAsync("SANGRIA", codUsuarioDoTurno, abertura, fechamento);
        var vendedores = new List<VendedorFechamento>();
        vendedores.AddRange((await repo.VendedoresAsync(codUsuarioDoTurno, abertura, fechamento))
            .Select(v => new VendedorFechamento(v.Item1, v.Item2)));
        IReadOnlyList<ProdutoFechamento> produtos = Array.Empty<ProdutoFechamento>();
        // The products-sold section is filled only when the store parameter is on; otherwise it
        // stays empty.
        if (await ProdutosVendidosLigadoAsync())
        {
            var itens = new List<ProdutoFechamento>();
            itens.AddRange((await repo.ProdutosVendidosAsync(codUsuarioDoTurno, abertura, fechamento))
                .Select(p => new ProdutoFechamento(p.Item1, p.Item2, p.Item3)));
            produtos = itens;
        }
        var formaDinheiro = await repo.FormaDinheiroAsync();

        var recebimentos = new List<FormaValor>();
        recebimentos.AddRange((await repo.RecebimentosAsync(codUsuarioDoTurno, abertura, fechamento))
            .Select(r => new FormaValor(r.Item1, r.Item2)));
        var troco = await repo.TrocoAsync(codUsuarioDoTurno, abertura, fechamento);

        var vendas = new List<VendaFechamento>();
        vendas.AddRange((await repo.VendasAsync(codUsuarioDoTurno, abertura, fechamento))
            .Select(v => new VendaFechamento(v.Item1, (int)v.Item2, v.Item3)));
        var fundos = new List<MotivoValor>();
        fundos.AddRange((await repo.FundoDeCaixaAsync(codUsuarioDoTurno, abertura, fechamento))
            .Select(f => new MotivoValor(f.Item1, f.Item2)));
        var suprimentosDoTurno = new List<MovimentoFechamento>();
        suprimentosDoTurno.AddRange(suprimentos.Select(s => new MovimentoFechamento(s.Item1, s.Item2,
            [.. s.Item3.Select(m => new MotivoValor(m.Item1, m.Item2))])));
        var sangriasDoTurno = new List<MovimentoFechamento>();
        sangriasDoTurno.AddRange(sangrias.Select(s => new MovimentoFechamento(s.Item1, s.Item2,
            [.. s.Item3.Select(m => new MotivoValor(m.Item1, m.Item2))])));
        var trocas = new List<TrocaFechamento>();
        trocas.AddRange((await repo.TrocasAsync(codUsuarioDoTurno, abertura, fechamento))
            .Select(t => new TrocaFechamento(t.Item1, t.Item2)));
        var desconto = await repo.DescontoAsync(codUsuarioDoTurno, abertura, fechamento);
        var qtdVendas = await repo.QtdVendasAsync(codUsuarioDoTurno, abertura, fechamento);
        // The blind count is not filled here. Callers attach it with `with { Cego = … }`.
        return new DadosFechamento(abertura, fechamento, _usuario.Email,
            _numCaixa, formaDinheiro, recebimentos, troco, vendas, fundos,
            suprimentosDoTurno, sangriasDoTurno, trocas, desconto, qtdVendas, null, vendedores, produtos);
    }

    /// <summary>
    /// Lê flg_imprime_produtos_vendidos_fechamento; sem os parâmetros, o cupom
    /// segue sem a seção de produtos vendidos.
    /// </summary>
    private async Task<bool> ProdutosVendidosLigadoAsync()
    {
        try
        {
            var repo = new ParametroRepositorio(_fabrica,
                new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, _numCaixa));
            // Unlike FechamentoCegoLigadoAsync, this reads ObterParametrosAsync rather than the
            // PDV configuration. Only the two parameter exceptions become false.
            var parametros = await repo.ObterParametrosAsync();
            return parametros.Flag("flg_imprime_produtos_vendidos_fechamento", false);
        }
        catch (ParametrosNaoEncontradosException)
        {
            return false;
        }
        catch (ParametrosAmbiguosException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lista as aberturas do período escolhido e reimprime o fechamento do turno
    /// escolhido.
    /// </summary>
    private async Task AbrirReimpressaoFechamentoAsync(Window dona)
    {
        var vm = new ReimpressaoFechamentoViewModel();
        var janela = new ReimpressaoFechamentoWindow { DataContext = vm };
        vm.AvisoPedido = texto => janela.IsVisible
            ? AvisoWindow.MostrarAsync(janela, texto, "ATENÇÃO")
            : Task.CompletedTask;
        // The window's search and confirm actions are delegated here, so the queries and printing
        // stay in this class.
        vm.Buscar = BuscarTurnosAsync;
        vm.Confirmar = turno => ReimprimirFechamentoAsync(vm, janela, turno);
        await DialogoModal.MostrarAsync(janela, dona);
    }

    private Task<IReadOnlyList<AberturaParaReimpressao>> BuscarTurnosAsync(DateTime de, DateTime ate)
    {
        return new FechamentoRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, _numCaixa)
            .AberturasParaReimpressaoAsync(de, ate);
    }

    private async Task ReimprimirFechamentoAsync(ReimpressaoFechamentoViewModel vm, Window janela,
        AberturaParaReimpressao? turno)
    {
        try
        {
            var cegoLigado = false;
            var administrador = false;
            // With no turn selected, both checks stay false and MotivoDeRecusa decides the refusal
            // text.
            if (turno is not null)
            {
                cegoLigado = await FechamentoCegoLigadoAsync();
                administrador = await new PerfilUsuarioRepositorio(_fabrica).AdministradorAsync(_usuario.CodPerfilUsuario);
            }
            var recusa = ReimpressaoFechamento.MotivoDeRecusa(turno, cegoLigado, administrador, _usuario.Id);
            if (recusa != null)
            {
                await vm.AvisarAsync(recusa);
                return;
            }

            // Non-null here because MotivoDeRecusa returned no refusal. The cegoLigado value read
            // above is passed to the report builder.
            var escolhido = turno!;
            await Impressao.ImprimirAsync(janela, "FECHAMENTO", "FECHAMENTO DE CAIXA",
                vm.Avisar,
                (loja, comCabecalhoTexto) => MontarReimpressaoAsync(escolhido, cegoLigado, loja, comCabecalhoTexto),
                null, false, true, false, "Você deseja imprimir o fechamento?");
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException is shown in the reprint window, and that
            // window stays open.
            await vm.AvisarAsync("Não foi possível imprimir o fechamento do caixa: " + erro.Message);
        }
    }

    /// <summary>
    /// Monta o cupom da reimpressão do fechamento, com a contagem cega gravada
    /// quando o fechamento cego está ligado.
    /// </summary>
    private async Task<IReadOnlyList<Pdv.Perifericos.LinhaCupom>> MontarReimpressaoAsync(
        AberturaParaReimpressao turno, bool cegoLigado, Pdv.Perifericos.CabecalhoLoja loja, bool comCabecalhoTexto)
    {
        // The data is queried for the turn's own user, not the logged-in user.
        var dados = await MontarDadosFechamentoAsync(turno.CodUsuario, turno.Abertura, turno.Fechamento);
        var cego = Array.Empty<LinhaCego>() as IReadOnlyList<LinhaCego>;
        // The saved blind count is added only when the flag is on and the turn has a closing time.
        if (cegoLigado && turno.Fechamento is { } fechadoEm)
        {
            var contagem = await new FechamentoRepositorio(_fabrica, _usuario.CodEmpresa,
                _usuario.CodLoja, _numCaixa)
                .FechamentoCegoGravadoAsync(turno.CodUsuario, turno.Abertura, fechadoEm);
            var itens = new List<LinhaCego>();
            itens.AddRange(contagem.Select(c =>
                new LinhaCego(c.Item1, c.Item2, c.Item3, c.Item4, c.Item5, c.Item6)));
            cego = itens;
        }

        return RelatorioFechamento.Montar(dados with { Cego = cego }, loja, DateTime.Now, comCabecalhoTexto);
    }

    private async Task AbrirGavetaAsync(FuncoesCaixaViewModel vm)
    {
        string caminhoImpressora;
        try
        {
            // A database failure leaves the printer path empty. Gaveta.Abrir is still called and
            // its returned text, when not null, is shown as the error.
            caminhoImpressora = new ConfigMaquinaRepositorio(_fabrica).Ler().Impressora1;
        }
        catch (Npgsql.NpgsqlException)
        {
            caminhoImpressora = "";
        }

        var erro = Pdv.Perifericos.Gaveta.Abrir(caminhoImpressora);
        if (erro == null)
        {
            await vm.AvisarSucessoAsync("Comando enviado à gaveta.");
        }
        else
        {
            await vm.AvisarErroAsync(erro);
        }
    }
}
