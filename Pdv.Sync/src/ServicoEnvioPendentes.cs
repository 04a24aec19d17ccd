/*
 * Sends the PDV's locally pending records to the ERP HTTP API and, for each record accepted, sets
 * flg_enviado in the local PostgreSQL tables. EnviarSemTravaAsync runs the stages in a fixed
 * order: cash movements, haveres, trocas, audits, old receivables, pre-sales, quotes,
 * consignments, service orders, contingency retransmission, sales, then NF-e registration. That
 * order lets a sale find the records it references already sent. When a stage throws, it becomes a
 * failure count and the next stage still runs. Most stages read their pending rows on one
 * connection, post them one at a time, and open a fresh connection to flag each success; a reply
 * with no server response ends that stage's loop.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;

namespace Pdv.Sync.Api;

/// <summary>
/// Envia ao ERP o que ficou pendente no PDV: movimentos de caixa, haveres, trocas,
/// auditorias, títulos antigos, pré-vendas, orçamentos, consignados, ordens de serviço,
/// vendas (com o XML da NFC-e) e o registro das NF-e. Para cada lançamento aceito pela
/// API, marca flg_enviado = true; a falha de uma etapa conta e segue para a próxima.
/// </summary>
public sealed class ServicoEnvioPendentes
{
    /// <summary>
    /// A auditoria guarda o aviso das NFC-e SEM XML que não sobem, para não emiti-lo a
    /// cada tentativa.
    /// </summary>
    internal const string AuditoriaNfceSemXml = "NFC-E SEM XML NAO ENVIADA";
    /// <summary>
    /// Audit type written by MarcarVendaNfeSemReenvioAsync. The same value is used to look up an
    /// earlier record, so each caixa/cupom pair gets at most one audit row of this type.
    /// </summary>
    internal const string AuditoriaVendaNfeSemReenvio = "VENDA NF-E SEM REENVIO AO ERP";

    /// <summary>
    /// Client for every POST and PUT in this class. It is also handed to the pre-sale, quote,
    /// consignment, service-order, troca, receivable and NF-e services built here.
    /// </summary>
    private readonly ClienteApi _api;
    /// <summary>
    /// Opens a new connection for each query or flag update. No connection stays open while an API
    /// call is waiting for its reply.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Together with _codLoja, this scopes every local select and update and the tenant lock taken
    /// by the public entry points.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// Sent as the registering and altering user of cash movements. The sub-services receive it
    /// through checked((int)...), which throws OverflowException above int.MaxValue; the
    /// surrounding catch then counts one failure.
    /// </summary>
    private readonly long _codUsuario;
    /// <summary>
    /// Finds a sale's NFC-e XML by its key. Its Legado folders also go to the contingency
    /// retransmitter and are named in the missing-XML warning.
    /// </summary>
    private readonly LocalizadorXmlVenda _xmls;
    // Onde procurar os XMLs das NF-e (modelo 55) para o registro e a conferência.
    private readonly PastasNfe _pastasNfe;
    /// <summary>
    /// Clock that is used only by EtapaRegistroNfe. When the constructor gets null, it defaults to
    /// DateTimeOffset.Now.
    /// </summary>
    private readonly Func<DateTimeOffset> _relogio;
    /// <summary>
    /// Created on first use by ServicoDaNfe. The same instance then serves both the cancellation
    /// check of NF-e sales and the NF-e registration step of this object.
    /// </summary>
    private ServicoNfe? _servicoNfe;
    /// <summary>
    /// Store row cached by ChaveDaNfeLocalAsync. When the repository returns null, the field stays
    /// null and the next call queries again.
    /// </summary>
    private LojaLinha? _lojaDaNfe;

    /// <summary>
    /// Only api and fabrica are required. The XML locator, NF-e folders and clock fall back to
    /// their defaults when they are null.
    /// </summary>
    public ServicoEnvioPendentes(ClienteApi api,
        FabricaConexao fabrica,
        int codEmpresa,
        int codLoja,
        long codUsuario,
        LocalizadorXmlVenda? xmls = null,
        PastasNfe? pastasNfe = null,
        Func<DateTimeOffset>? relogio = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _codUsuario = codUsuario;
        _xmls = xmls ?? LocalizadorXmlVenda.Padrao;
        _pastasNfe = pastasNfe ?? PastasNfe.Padrao;
        _relogio = relogio ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// Built lazily around the same ClienteApi, so the NF-e key consult and the registration step
    /// share one service object.
    /// </summary>
    private ServicoNfe ServicoDaNfe => _servicoNfe ??= new ServicoNfe(_api);

    /// <returns>O resumo do que foi aceito pela API e das falhas.</returns>
    public Task<ResumoPendentes> EnviarAsync(
        IProgress<string>? progresso = null,
        CancellationToken ct = default)
        => TravaOutboxTenant.ExecutarAsync(
            _fabrica,
            _codEmpresa,
            _codLoja,
            () => EnviarSemTravaAsync(progresso, ct),
            new ResumoPendentes(0, 0, 0, 1) { TravaOcupada = true },
            ct);

    /// <summary>
    /// Runs the whole pipeline inside the tenant lock wrapper of EnviarAsync. That wrapper's
    /// fallback result reports one failure with TravaOcupada set. Sent counts are kept per kind,
    /// and every stage adds to the single falhas total. For example, two rejected movements plus
    /// one stage that threw give falhas = 3.
    /// </summary>
    private async Task<ResumoPendentes> EnviarSemTravaAsync(
        IProgress<string>? progresso,
        CancellationToken ct)
    {
        // Os avisos visíveis de todo o envio — o das NFC-e sem XML, os da retransmissão
        // em contingência e os da criação da NF-e.
        var avisos = new List<string>();
        // The default (0, 1) turns an exception into zero sent and one failure. falhas starts from
        // this stage's own failure count.
        var (mov, falhasMov) = await ContenierFalhaRecuperavelAsync(
            MovimentosAsync(progresso, ct),
            (0, 1));
        var falhas = falhasMov;

        // Haveres de cliente e trocas de mercadoria que ficaram pendentes de envio.
        falhas += await ContenierFalhaRecuperavelAsync(HaveresAsync(progresso, ct), 1);
        // Haveres and trocas return only their failure count. If either throws, it counts as a
        // single failure, however many rows were still waiting.
        falhas += await ContenierFalhaRecuperavelAsync(TrocasAsync(progresso, ct), 1);

        // Auditorias (operações críticas autorizadas) gravadas local com flg_enviado=false.
        var (aud, falhasAud) = await ContenierFalhaRecuperavelAsync(
            AuditoriasAsync(progresso, ct),
            (0, 1));
        // Audits run before old receivables and sales. Their sent count goes to the summary's
        // second positional field.
        falhas += falhasAud;

        // Títulos antigos (a prazo / convênio) antes de qualquer venda.
        falhas += await ContenierFalhaRecuperavelAsync(
            TitulosAntigosAsync(progresso, ct),
            1);

        // Pré-vendas sobem antes das vendas que as faturam.
        var enviadasPV = 0;
        // This block and the next three follow one pattern. Each builds its sub-service with
        // checked((int)_codUsuario), adds Enviados to its own counter and adds Falhas to falhas.
        // Any exception, including the overflow, counts as one failure. When ct is already
        // cancelled, the filter lets the exception escape and aborts the rest of the pipeline.
        try
        {
            var preVendas = await new ServicoPreVenda(_api, _fabrica, _codEmpresa, _codLoja, checked((int)_codUsuario))
                .EnviarSemTravaAsync(ct)
                .ConfigureAwait(false);
            enviadasPV = preVendas.Enviados;
            falhas += preVendas.Falhas;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            falhas++;
        }

        // Orçamentos gravados offline sobem antes da venda que os referencia.
        var enviadasOrc = 0;
        try
        {
            var orcamentos = await new ServicoOrcamento(_api, _fabrica, _codEmpresa, _codLoja, checked((int)_codUsuario))
                .EnviarSemTravaAsync(ct)
                .ConfigureAwait(false);
            enviadasOrc = orcamentos.Enviados;
            falhas += orcamentos.Falhas;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            falhas++;
        }

        // Consignados offline sobem antes da venda consignada.
        var enviadasCons = 0;
        try
        {
            var consignados = await new ServicoConsignado(_api, _fabrica, _codEmpresa, _codLoja, checked((int)_codUsuario))
                .EnviarSemTravaAsync(ct)
                .ConfigureAwait(false);
            enviadasCons = consignados.Enviados;
            falhas += consignados.Falhas;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            falhas++;
        }

        // Ordens de serviço offline sobem antes da venda faturada da OS.
        var enviadasOs = 0;
        try
        {
            var ordensServico = await new ServicoOrdemServico(_api, _fabrica, _codEmpresa, _codLoja, checked((int)_codUsuario))
                .EnviarSemTravaAsync(ct)
                .ConfigureAwait(false);
            enviadasOs = ordensServico.Enviados;
            falhas += ordensServico.Falhas;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            falhas++;
        }

        // Retransmite as NFC-e emitidas em contingência antes do envio das vendas, para
        // que a venda localize o XML da nota retransmitida.
        try
        {
            // Rejeitadas, Indeterminadas and SemXmlDoLegado all add to the failures, and Recados
            // join the visible warnings. This catch has no cancellation filter, so a cancellation
            // here counts as one failure and the pipeline moves on to the sales step.
            var retransmissao = await new Pdv.Fiscal.RetransmissorContingencia(
                _fabrica,
                _codEmpresa,
                _codLoja,
                _xmls.Legado).RetransmitirAsync(progresso, ct).ConfigureAwait(false);
            falhas += retransmissao.Rejeitadas + retransmissao.Indeterminadas + retransmissao.SemXmlDoLegado;
            avisos.AddRange(retransmissao.Recados);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            falhas++;
        }

        // VendasAsync appends to the same avisos list, so its missing-XML and NF-e cancellation
        // messages follow the retransmission messages.
        var (enviadas, falhasVendas) = await ContenierFalhaRecuperavelAsync(
            VendasAsync(progresso, avisos, ct),
            (0, 1));
        falhas += falhasVendas;

        // O registro das NF-e depende de internet e fica pendente até aqui; roda depois
        // do envio das vendas.
        var nfes = 0;
        // NF-e registration gets the shared warning list and the same lazily built ServicoNfe that
        // the sales step may already have created. Its registered count becomes NfesRegistradas.
        var (nfesRegistradas, falhasNfe) = await ContenierFalhaRecuperavelAsync(
            new EtapaRegistroNfe(
                ServicoDaNfe,
                _fabrica,
                _codEmpresa,
                _codLoja,
                _pastasNfe,
                _relogio).EnviarSemTravaAsync(avisos, ct),
            (0, 1));
        nfes = nfesRegistradas;
        falhas += falhasNfe;

        // The positional arguments are movements sent, audits sent, sales sent and total failures.
        // The other counts and the warnings go through init properties.
        return new ResumoPendentes(mov, aud, enviadas, falhas)
        {
            OrcamentosEnviados = enviadasOrc,
            PreVendasEnviadas = enviadasPV,
            ConsignadosEnviados = enviadasCons,
            OrdensServicoEnviadas = enviadasOs,
            NfesRegistradas = nfes,
            Avisos = avisos
        };
    }

    /// <summary>
    /// Awaits a stage task that is already running and replaces any exception except
    /// OutOfMemoryException with valorPadrao. OperationCanceledException is not filtered, so a
    /// cancelled stage also yields valorPadrao. Because the argument is an async method call, an
    /// exception thrown before that method's first await is still stored in the task and caught
    /// here.
    /// </summary>
    private static async Task<T> ContenierFalhaRecuperavelAsync<T>(
        Task<T> tarefa,
        T valorPadrao)
    {
        try
        {
            return await tarefa.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return valorPadrao;
        }
    }

    /// <summary>
    /// Reads every unsent cash movement of the store except FECHAMENTO and posts them one at a
    /// time. A movement is flagged when the reply is Ok or a duplicate. The reading connection is
    /// disposed before the first POST.
    /// </summary>
    private async Task<(int Enviados, int Falhas)> MovimentosAsync(
        IProgress<string>? progresso,
        CancellationToken ct)
    {
        List<MovPendente> pendentes;
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            // The COALESCEs and casts make every column non-null and give it the exact type of the
            // matching MovPendente constructor parameter, so Dapper can build the positional
            // record. Missing dates fall back to the database's localtimestamp.
            pendentes = (await conexao.QueryAsync<MovPendente>(new CommandDefinition(
                """
                select id,
                       cast(coalesce(num_caixa, 0) as bigint)          as NumCaixa,
                       coalesce(tpo_registro, '')                      as TpoRegistro,
                       coalesce(des_motivo, '')                        as DesMotivo,
                       coalesce(dta_movimentacao, localtimestamp)      as DtaMovimentacao,
                       cast(coalesce(val_total, 0) as numeric)         as ValTotal,
                       coalesce(dta_cadastro, localtimestamp)          as DtaCadastro,
                       coalesce(dta_alteracao, dta_cadastro, localtimestamp) as DtaAlteracao,
                       cast(coalesce(cod_forma_pagamento, 0) as bigint) as CodFormaPagamento
                from tb_movimento_caixa
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and flg_enviado = false and tpo_registro <> 'FECHAMENTO'
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct))
                .ConfigureAwait(false)).AsList();
        }

        var enviados = 0;
        var falhas = 0;
        if (pendentes.Count > 0)
        {
            progresso?.Report("Sincronizando movimento de caixa pendente…");
        }

        // Cancellation is checked per row, so a cancelled run stops between two posts, never in
        // the middle of a flag update.
        foreach (var mov in pendentes)
        {
            ct.ThrowIfCancellationRequested();

            // ABERTURA is sent as SUPRIMENTO and other types go unchanged. Dates use
            // day-month-year plus hours and minutes in the invariant culture. decimal.Round here
            // rounds half to even, so 2.345 becomes 2.34, while ComoFormatFloat would give 2.35.
            var payload = new Dictionary<string, object?>
            {
                ["numCaixa"] = mov.NumCaixa,
                ["tpoRegistro"] = mov.TpoRegistro == "ABERTURA" ? "SUPRIMENTO" : mov.TpoRegistro,
                ["des_motivo"] = mov.DesMotivo,
                ["dtaMovimentacao"] = mov.DtaMovimentacao.ToString("dd-MM-yyyy HH:mm", Inv),
                ["valTotal"] = decimal.Round(mov.ValTotal, 2),
                ["empresa"] = _codEmpresa,
                ["loja"] = _codLoja,
                ["dtaCadastro"] = mov.DtaCadastro.ToString("dd-MM-yyyy HH:mm", Inv),
                ["dataAlteracao"] = mov.DtaAlteracao.ToString("dd-MM-yyyy HH:mm", Inv),
                ["codUserCadastro"] = _codUsuario,
                ["codUserAlteracao"] = _codUsuario
            };

            // The payment-form key is left out when the column is null or 0.
            if (mov.CodFormaPagamento > 0)
            {
                payload["codFormaPagamento"] = mov.CodFormaPagamento;
            }

            var resp = await _api.PostarAsync(
                "/api/v1/auth/movimentoCaixa",
                payload,
                Timeout20s,
                ct).ConfigureAwait(false);
            // A duplicate reply (status 400 with an "already registered" phrase) counts as
            // success. A movement the ERP already holds is then flagged instead of being posted
            // again on every run.
            if (resp.Ok || EhDuplicado(resp))
            {
                await MarcarMovimentoAsync(mov.Id, ct).ConfigureAwait(false);
                enviados++;
            }
            else
            {
                falhas++;
                // With no server response, the loop stops so the remaining movements are not tried
                // against an unreachable API. They stay unsent and are read again next run. Other
                // errors only count and move on.
                if (resp.SemResposta)
                {
                    break;
                }
            }
        }

        return (enviados, falhas);
    }

    /// <summary>
    /// Flags one movement. The update matches empresa, loja and id together, so only this store's
    /// row with that id changes.
    /// </summary>
    private async Task MarcarMovimentoAsync(long id, CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_movimento_caixa set flg_enviado = true
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and id = @id
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, id },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Títulos antigos pendentes: sem num_lote do PDV cria o título; com num_lote quita
    /// o título existente.
    /// </summary>
    private async Task<int> TitulosAntigosAsync(
        IProgress<string>? progresso,
        CancellationToken ct)
    {
        // The repository receives 0 as its fourth argument and the user id through a checked int
        // cast. An overflow throws here, and the caller counts one failure.
        var repo = new RecebimentoAntigoRepositorio(
            _fabrica, _codEmpresa, _codLoja, 0, checked((int)_codUsuario));
        var pendentes = await repo.PendentesDeEnvioAsync(ct).ConfigureAwait(false);
        if (pendentes.Count == 0)
        {
            return 0;
        }
        progresso?.Report("Sincronizando recebimentos pendentes…");

        var servico = new ServicoRecebimentoAntigo(_api);
        var falhas = 0;
        foreach (var p in pendentes)
        {
            ct.ThrowIfCancellationRequested();
            // Each title goes through one of the two service calls. Only a true result flags it. A
            // false result counts a failure and the loop goes on, because this stage has no stop
            // on a missing response.
            var ok = p.NumLotePdv.HasValue
                ? await servico.QuitarAsync(p, _codEmpresa, _codLoja, ct).ConfigureAwait(false)
                : await servico.CriarTituloAsync(p, _codEmpresa, _codLoja, ct).ConfigureAwait(false);
            if (ok)
            {
                await repo.MarcarEnviadoAsync(p.Id, ct).ConfigureAwait(false);
            }
            else
            {
                falhas++;
            }
        }
        // Returns failures only. Flagged titles do not appear in the summary counts.
        return falhas;
    }

    /// <summary>
    /// Haveres (crédito de cliente) pendentes do PDV. id_cliente vai sempre.
    /// </summary>
    private async Task<int> HaveresAsync(
        IProgress<string>? progresso,
        CancellationToken ct)
    {
        // Haveres are read with null columns coalesced and cast, so the positional HaverPendente
        // record always gets values of the right type. A missing client becomes 0.
        List<HaverPendente> pendentes;
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            pendentes = (await conexao.QueryAsync<HaverPendente>(new CommandDefinition(
                """
                select id,
                       coalesce(des_tipo, '')                              as DesTipo,
                       coalesce(des_motivo, '')                            as DesMotivo,
                       cast(coalesce(val_haver, 0) as numeric)             as ValHaver,
                       cast(coalesce(cod_cliente, 0) as bigint)            as CodCliente,
                       coalesce(dta_cadastro, localtimestamp)              as DtaCadastro,
                       cast(coalesce(cod_usuario_cadastro, 0) as bigint)   as CodUsuarioCadastro,
                       cast(coalesce(cod_usuario_alteracao, 0) as bigint)  as CodUsuarioAlteracao
                from tb_haver_cliente
                where flg_enviado = false
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct))
                .ConfigureAwait(false)).AsList();
        }

        var falhas = 0;
        if (pendentes.Count > 0)
        {
            progresso?.Report("Sincronizando haver pendente…");
        }

        foreach (var h in pendentes)
        {
            // Worked case for the sign rule below: a SAIDA of 10.005 rounds half to even to 10.00
            // and is sent as -10.00, while an ENTRADA of 10.005 is sent as 10.00.
            ct.ThrowIfCancellationRequested();
            // A SAIDA vai com val_haver negativo; as demais, com o valor como está.
            var payload = new Dictionary<string, object?>
            {
                ["valHaver"] = h.DesTipo == "SAIDA"
                    ? decimal.Round(h.ValHaver, 2) * -1
                    : decimal.Round(h.ValHaver, 2),
                ["empresa"] = _codEmpresa,
                ["loja"] = _codLoja,
                ["idCliente"] = h.CodCliente,
                ["dtaEmissao"] = h.DtaCadastro.ToString("dd-MM-yyyy HH:mm", Inv),
                ["desTipo"] = h.DesTipo,
                ["desMotivo"] = h.DesMotivo,
                ["idUsuarioCadastro"] = h.CodUsuarioCadastro,
                ["idUsuarioAlteracao"] = h.CodUsuarioAlteracao
            };

            // The client id and both user ids come from the row itself, not from this service's
            // user. A null cod_cliente is sent as 0.
            var resp = await _api.PostarAsync(
                "/api/v1/auth/haver",
                payload,
                Timeout20s,
                ct).ConfigureAwait(false);

            // Success or duplicate flags the haver on a fresh connection scoped by id, empresa and
            // loja. Sent haveres are not counted, only failures.
            if (resp.Ok || EhDuplicado(resp))
            {
                await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
                await conexao.ExecuteAsync(new CommandDefinition(
                    """
                    update tb_haver_cliente set flg_enviado = true
                    where id = @id and cod_empresa = @codEmpresa and cod_loja = @codLoja
                    """,
                    new { id = h.Id, codEmpresa = _codEmpresa, codLoja = _codLoja },
                    cancellationToken: ct)).ConfigureAwait(false);
            }
            else
            {
                falhas++;
                // A missing server response stops the loop, leaving the rest of the haveres for
                // the next run.
                if (resp.SemResposta)
                {
                    break;
                }
            }
        }

        return falhas;
    }

    /// <summary>
    /// Trocas de mercadoria pendentes (tb_comprovante_troca com flg_enviado=false).
    /// A classificação decide entre POST (criação) e PUT (quitação) em /trocaMercadoria.
    /// </summary>
    private async Task<int> TrocasAsync(
        IProgress<string>? progresso,
        CancellationToken ct)
    {
        List<TrocaPendente> pendentes;
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            // No id column is read. Each troca is later flagged by matching its field values, so
            // two rows with identical values cannot be told apart.
            pendentes = (await conexao.QueryAsync<TrocaPendente>(new CommandDefinition(
                """
                select coalesce(num_cupom, '')                            as NumCupom,
                       cast(coalesce(num_caixa, 0) as bigint)             as NumCaixa,
                       cast(coalesce(val_cupom, 0) as numeric)            as ValCupom,
                       cast(cod_empresa as bigint)                        as CodEmpresa,
                       cast(cod_loja as bigint)                           as CodLoja,
                       cast(coalesce(cod_usuario_cadastro, 0) as bigint)  as CodUsuarioCadastro,
                       cast(coalesce(cod_usuario_alteracao, 0) as bigint) as CodUsuarioAlteracao,
                       cast(coalesce(id_troca_origem, 0) as bigint)       as IdTrocaOrigem,
                       coalesce(bolquitado, false)                        as BolQuitado,
                       coalesce(des_motivo, '')                           as DesMotivo,
                       coalesce(dta_cadastro, localtimestamp)             as DtaCadastro
                from tb_comprovante_troca
                where flg_enviado = false
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct))
                .ConfigureAwait(false)).AsList();
        }

        var falhas = 0;
        if (pendentes.Count > 0)
        {
            progresso?.Report("Sincronizando troca pendente…");
        }

        foreach (var t in pendentes)
        {
            ct.ThrowIfCancellationRequested();
            // The policy decides from the quitado flag, origin id and motive. An invalid
            // combination counts a failure and moves to the next troca without any API call.
            var classificacao = PoliticaEnvioTrocaErp.Classificar(
                t.BolQuitado,
                t.IdTrocaOrigem,
                t.DesMotivo);
            if (!classificacao.Valida)
            {
                falhas++;
                continue;
            }
            var criar = classificacao.Criacao;
            var quitar = classificacao.Quitacao;

            // A quitação manda numCupom como texto; a criação, como número positivo.
            object numCupomPayload;
            // Quitação sends the trimmed text, so " 0123 " goes as "0123". Creation parses it to
            // the number 123. A creation whose cupom is empty, "0", negative or not numeric counts
            // a failure and is never sent.
            if (quitar)
            {
                numCupomPayload = t.NumCupom.Trim();
            }
            else if (long.TryParse(t.NumCupom.Trim(), out var ncu) && ncu > 0)
            {
                numCupomPayload = ncu;
            }
            else
            {
                falhas++;
                continue;
            }
            // A quitação keeps the stored registration date, while a creation sends the current
            // local time. dataAlteracao is always now. Empresa and loja come from the row, not
            // from the service's fields.
            var payload = new Dictionary<string, object?>
            {
                ["numCupom"] = numCupomPayload,
                ["numCaixa"] = t.NumCaixa,
                ["bolQuitado"] = classificacao.BolQuitadoPayload,
                ["valCupom"] = decimal.Round(t.ValCupom, 2),
                ["empresa"] = t.CodEmpresa,
                ["loja"] = t.CodLoja,
                ["dtaCadastro"] = (quitar ? t.DtaCadastro : DateTime.Now).ToString("dd-MM-yyyy HH:mm", Inv),
                ["dataAlteracao"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm", Inv),
                ["codUserCadastro"] = t.CodUsuarioCadastro,
                ["codUserAlteracao"] = t.CodUsuarioAlteracao
            };
            if (classificacao.IncluirIdTrocaMercadoria)
            {
                payload["idTrocaMercadoria"] = t.IdTrocaOrigem;
            }

            // Both verbs use the same endpoint. The classification alone chooses POST or PUT.
            var resp = classificacao.UsarPost
                ? await _api.PostarAsync(
                    "/api/v1/auth/trocaMercadoria",
                    payload,
                    Timeout20s,
                    ct).ConfigureAwait(false)
                : await _api.AtualizarAsync(
                    "/api/v1/auth/trocaMercadoria",
                    payload,
                    Timeout20s,
                    ct).ConfigureAwait(false);
            var respOk = resp.Ok;
            // When a quitação reply is not Ok, the voucher is read back from the ERP. It counts as
            // done only if the voucher is quitado with the same troca id, caixa and value at two
            // places. For example, local 15.004 and remote 15.00 both round to 15.00 and match. A
            // lookup error counts as not done.
            if (quitar && !respOk)
            {
                try
                {
                    var voucher = await new ServicoTroca(_api).ConsultarAsync(t.NumCupom, ct)
                        .ConfigureAwait(false);
                    respOk = voucher is not null
                        && voucher.Quitado
                        && voucher.IdTroca == t.IdTrocaOrigem
                        && voucher.NumCaixa == t.NumCaixa
                        && decimal.Round(voucher.ValCupom, 2) == decimal.Round(t.ValCupom, 2);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    respOk = false;
                }
            }

            // A duplicate reply is accepted only for a creation. Flagging then runs in a
            // transaction so the count check below can decide whether to keep it.
            if (respOk || (criar && EhDuplicado(resp)))
            {
                await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
                await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
                int marcadas;
                // Quitação matches the same normalized values the payload used: origin id, trimmed
                // cupom text, caixa and value rounded to two places. It also requires the row to
                // be quitado and still unsent.
                if (quitar)
                {
                    marcadas = await conexao.ExecuteAsync(new CommandDefinition(
                        """
                        update tb_comprovante_troca
                        set flg_enviado = true
                        where id_troca_origem = @idTrocaOrigem
                          and trim(coalesce(num_cupom::text, '')) = @numCupom
                          and coalesce(num_caixa, 0) = @numCaixa
                          and round(cast(coalesce(val_cupom, 0) as numeric), 2) = @valCupom
                          and coalesce(bolquitado, false) = true
                          and coalesce(flg_enviado, false) = false
                          and cod_empresa = @codEmpresa and cod_loja = @codLoja
                        """,
                        new
                        {
                            idTrocaOrigem = t.IdTrocaOrigem,
                            numCupom = t.NumCupom.Trim(),
                            numCaixa = t.NumCaixa,
                            valCupom = decimal.Round(t.ValCupom, 2),
                            codEmpresa = _codEmpresa,
                            codLoja = _codLoja
                        },
                        tx,
                        cancellationToken: ct)).ConfigureAwait(false);
                }
                else if (classificacao.Operacao == OperacaoEnvioTrocaErp.CriarSangriaQuitada)
                {
                    // For a quitado sangria creation, the row must have no origin id, be quitado
                    // and have a motive starting with the sangria prefix, alongside the cupom,
                    // caixa and rounded value.
                    marcadas = await conexao.ExecuteAsync(new CommandDefinition(
                        """
                        update tb_comprovante_troca
                        set flg_enviado = true
                        where trim(coalesce(num_cupom::text, '')) = @numCupom
                          and coalesce(num_caixa, 0) = @numCaixa
                          and round(cast(coalesce(val_cupom, 0) as numeric), 2) = @valCupom
                          and coalesce(bolquitado, false) = true
                          and coalesce(id_troca_origem, 0) = 0
                          and left(coalesce(des_motivo, ''), char_length(@prefixo)) = @prefixo
                          and coalesce(flg_enviado, false) = false
                          and cod_empresa = @codEmpresa and cod_loja = @codLoja
                        """,
                        new
                        {
                            numCupom = t.NumCupom.Trim(),
                            numCaixa = t.NumCaixa,
                            valCupom = decimal.Round(t.ValCupom, 2),
                            prefixo = "TROCA F9 - SANGRIA:",
                            codEmpresa = _codEmpresa,
                            codLoja = _codLoja
                        },
                        tx,
                        cancellationToken: ct)).ConfigureAwait(false);
                }
                else
                {
                    // A plain creation compares num_cupom with the untrimmed stored text and
                    // requires a row that is not quitado, has no origin id and is unsent.
                    marcadas = await conexao.ExecuteAsync(new CommandDefinition(
                        """
                        update tb_comprovante_troca set flg_enviado = true
                        where num_cupom = @numCupom and num_caixa = @numCaixa
                          and cod_empresa = @codEmpresa and cod_loja = @codLoja
                          and coalesce(bolquitado, false) = false
                          and coalesce(id_troca_origem, 0) = 0
                          and coalesce(flg_enviado, false) = false
                        """,
                        new { numCupom = t.NumCupom, numCaixa = t.NumCaixa, codEmpresa = _codEmpresa, codLoja = _codLoja },
                        tx,
                        cancellationToken: ct)).ConfigureAwait(false);
                }
                // Commits only when exactly one row changed. With 0 matches, or 2 identical rows,
                // the transaction is disposed without commit, so it rolls back. The troca counts a
                // failure and stays pending even though the ERP accepted it.
                if (marcadas == 1)
                {
                    await tx.CommitAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    falhas++;
                }
            }
            else
            {
                falhas++;
                // A missing server response stops the loop. Rejections that still got a reply only
                // count.
                if (resp.SemResposta)
                {
                    break;
                }
            }
        }

        return falhas;
    }

    /// <summary>
    /// Runs haveres and trocas alone under the tenant lock and passes 1 as the wrapper's fallback
    /// result. No progress is reported.
    /// </summary>
    public Task<int> EnviarHaverETrocaAsync(CancellationToken ct = default) =>
        TravaOutboxTenant.ExecutarAsync(
            _fabrica,
            _codEmpresa,
            _codLoja,
            () => EnviarHaverETrocaSemTravaAsync(ct),
            1,
            ct);

    private async Task<int> EnviarHaverETrocaSemTravaAsync(CancellationToken ct)
    {
        var falhas = 0;
        // Each part is wrapped separately, so a troca failure is still counted after a haver
        // exception, and the total is at most the sum of both.
        falhas += await ContenierFalhaRecuperavelAsync(HaveresAsync(null, ct), 1);
        falhas += await ContenierFalhaRecuperavelAsync(TrocasAsync(null, ct), 1);
        return falhas;
    }

    /// <summary>
    /// Runs only the trocas under the tenant lock, with 1 as the wrapper's fallback result.
    /// </summary>
    public Task<int> EnviarTrocasAsync(CancellationToken ct = default) =>
        TravaOutboxTenant.ExecutarAsync(
            _fabrica,
            _codEmpresa,
            _codLoja,
            () => EnviarTrocasSemTravaAsync(ct),
            1,
            ct);

    private async Task<int> EnviarTrocasSemTravaAsync(CancellationToken ct)
    {
        try
        {
            // Any exception except OutOfMemoryException, cancellation included, is reported as one
            // failure instead of being rethrown.
            return await TrocasAsync(null, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return 1;
        }
    }

    /// <summary>
    /// Auditorias pendentes (tb_pdv_auditoria, flg_enviado=false) — operações críticas
    /// autorizadas e registradas local no momento da autorização. POST /auth/PDVAuditoria
    /// entrega ao ERP. Filtramos por empresa+loja do posto.
    /// </summary>
    private async Task<(int Enviados, int Falhas)> AuditoriasAsync(
        IProgress<string>? progresso,
        CancellationToken ct)
    {
        List<AudPendente> pendentes;
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            // The store codes are read back from each row and sent in the payload. Null operator,
            // fiscal, caixa and cupom values become 0.
            pendentes = (await conexao.QueryAsync<AudPendente>(new CommandDefinition(
                """
                select id,
                       cast(cod_empresa as bigint)                        as CodEmpresa,
                       cast(cod_loja as bigint)                           as CodLoja,
                       cast(coalesce(cod_usuario, 0) as bigint)           as CodUsuario,
                       cast(coalesce(cod_fiscal, 0) as bigint)            as CodFiscal,
                       cast(coalesce(cod_usuario_operador, 0) as bigint)  as CodUsuarioOperador,
                       coalesce(dta_cadastro, localtimestamp)             as DtaCadastro,
                       coalesce(tpo_registro, '')                         as TpoRegistro,
                       cast(coalesce(num_caixa, 0) as bigint)             as NumCaixa,
                       cast(coalesce(num_cupom, 0) as bigint)             as NumCupom,
                       coalesce(des_obs, '')                              as DesObs,
                       cast(coalesce(valor, 0) as numeric)                as Valor
                from tb_pdv_auditoria
                where flg_enviado = false
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct))
                .ConfigureAwait(false)).AsList();
        }

        var enviados = 0;
        var falhas = 0;
        if (pendentes.Count > 0)
        {
            progresso?.Report("Sincronizando auditoria pendente…");
        }

        foreach (var a in pendentes)
        {
            ct.ThrowIfCancellationRequested();

            // idOperador is always sent, even as 0, but idFiscal only when it is positive.
            // flgEnviado is the text "True", not a JSON boolean. The value is rounded half to even
            // at two places.
            var payload = new Dictionary<string, object?>
            {
                ["idOperador"] = a.CodUsuarioOperador
            };
            if (a.CodFiscal > 0)
            {
                payload["idFiscal"] = a.CodFiscal;
            }
            payload["numCaixa"] = a.NumCaixa;
            payload["numCupom"] = a.NumCupom;
            payload["tpoRegistro"] = a.TpoRegistro;
            payload["desObs"] = a.DesObs;
            payload["flgEnviado"] = "True";
            payload["valor"] = decimal.Round(a.Valor, 2);
            payload["dtaCadastro"] = a.DtaCadastro.ToString("dd-MM-yyyy HH:mm", Inv);
            payload["empresa"] = a.CodEmpresa;
            payload["loja"] = a.CodLoja;
            payload["idUsuario"] = a.CodUsuario;

            var resp = await _api
                .PostarAsync("/api/v1/auth/PDVAuditoria", payload, Timeout20s, ct)
                .ConfigureAwait(false);

            // The flag update matches id and empresa. It does not filter by loja the way the
            // select did.
            if (resp.Ok || EhDuplicado(resp))
            {
                await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
                await conexao.ExecuteAsync(new CommandDefinition(
                    "update tb_pdv_auditoria set flg_enviado = true where id = @id and cod_empresa = @codEmpresa",
                    new { id = a.Id, codEmpresa = _codEmpresa },
                    cancellationToken: ct)).ConfigureAwait(false);
                enviados++;
            }
            else
            {
                falhas++;
                if (resp.SemResposta)
                {
                    // A missing server response stops the loop. The rest of the audits are read
                    // again next run.
                    break;
                }
            }
        }

        return (enviados, falhas);
    }

    private async Task<(int Enviados, int Falhas)> VendasAsync(
        IProgress<string>? progresso,
        List<string> avisos,
        CancellationToken ct)
    {
        // Troca o código local (negativo) da OS pelo do ERP nas vendas pendentes antes
        // do envio.
        try
        {
            // This must run before pending sales are read, so that negative local OS codes are
            // already replaced by ERP codes in the sale, its items and its financial rows. A
            // failure here is ignored unless ct has been cancelled.
            await ResolverVinculoDaOrdemServicoAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            // Tolerante: segue para o envio normal; a próxima rodada tenta de novo.
        }

        List<VendaPendente> pendentes;
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            // Vendas dos últimos dias marcadas como enviadas sem o código do ERP voltam
            // para a fila.
            await conexao.ExecuteAsync(new CommandDefinition(
                """
                update tb_venda set flg_enviado = false
                where flg_enviado = true and coalesce(cod_venda_origem, 0) = 0
                  and cast(dta_venda as date) > @limite
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new { limite = DateTime.Today.AddDays(-29), codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);

            // Reading after the requeue on the same connection lets requeued sales be sent again
            // in this same run.
            pendentes = (await conexao.QueryAsync<VendaPendente>(new CommandDefinition(
                """
                select cod_venda                                          as CodVenda,
                       cast(coalesce(num_cupom, 0) as bigint)             as NumCupom,
                       cast(coalesce(num_nfce, 0) as bigint)              as NumNfce,
                       cast(coalesce(num_caixa, 0) as bigint)             as NumCaixa,
                       cast(coalesce(cod_os, 0) as bigint)                as CodOs,
                       coalesce(flg_cancelado, false)                     as FlgCancelado,
                       coalesce(flg_importa_pre_venda, false)             as FlgImportaPreVenda,
                       cast(coalesce(val_frete, 0) as numeric)            as ValFrete,
                       coalesce(dta_venda, localtimestamp)                as DtaVenda,
                       cast(coalesce(val_desconto, 0) as numeric)         as ValDesconto,
                       cast(coalesce(val_total, 0) as numeric)            as ValTotal,
                       cast(coalesce(val_troco, 0) as numeric)            as ValTroco,
                       cast(coalesce(val_total_pagamento, 0) as numeric)  as ValTotalPagamento,
                       coalesce(tpo_venda, 'V')                           as TpoVenda,
                       cast(coalesce(cod_venda_origem, 0) as bigint)      as CodVendaOrigem,
                       cast(coalesce(cod_cliente, 0) as bigint)           as CodCliente,
                       cast(coalesce(cod_vendedor, 0) as bigint)          as CodVendedor,
                       coalesce(obs_venda, '')                            as ObsVenda,
                       coalesce(obs_interno, '')                          as ObsInterno,
                       cast(coalesce(id_interno, 0) as bigint)            as IdEfeitoLocal,
                       coalesce(des_chave_nfce, '')                       as ChaveNfce,
                       coalesce(des_protocolo_nfce, '')                   as ProtocoloNfce,
                       coalesce(flg_nfe, false)                           as FlgNfe,
                       cast(coalesce(num_nf, 0) as bigint)                as NumNf,
                       cast(coalesce(num_serie, 0) as bigint)             as SerieNfe
                from tb_venda
                -- flg_contigencia: NFC-e ainda presa nao sobe. Ela iria como
                -- nota fiscal SEM protocolo e sem XML, e depois de regularizar
                -- ja' estaria marcada como enviada — o ERP nunca receberia o
                -- protocolo. Sobe na rodada seguinte a' regularizacao.
                where flg_enviado = false and flg_contigencia = false
                  and cod_empresa = @codEmpresa and cod_loja = @codLoja
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct))
                .ConfigureAwait(false)).AsList();
        }

        var enviadas = 0;
        var falhas = 0;
        if (pendentes.Count > 0)
        {
            progresso?.Report("Sincronizando vendas pendentes…");
        }

        foreach (var v in pendentes)
        {
            ct.ThrowIfCancellationRequested();
            string? xml = null;
            // Only NFC-e sales need an XML. For any other sale type, xml stays null and no xml key
            // is sent.
            if (v.TpoVenda == "NFCe")
            {
                // NFC-e sem chave não sobe: avisa uma vez e grava na auditoria. Com chave,
                // a venda espera o XML aparecer.
                var xmlFiscal = v.ChaveNfce.Trim().Length == 44
                    ? _xmls.Localizar(
                        v.ChaveNfce,
                        cancelada: v.FlgCancelado,
                        dtaVenda: v.DtaVenda)
                    : null;
                // No XML has three outcomes. Without a 44-character key, the sale is skipped and
                // no failure is counted; it warns only when the audit reports a first record. With
                // a key, it counts a failure and warns on every run until the file appears.
                if (xmlFiscal is null)
                {
                    var aviso = AvisoNfceSemXml(v, _xmls.Legado);
                    var auditoriaGravou = await AuditarNfceSemXmlAsync(v, aviso, ct)
                        .ConfigureAwait(false);
                    // The audit is written for both cases, but its result only matters here. A
                    // second run finds the record, gets false and skips the sale silently.
                    if (v.ChaveNfce.Trim().Length != 44)
                    {
                        // Já registrada na auditoria em outra rodada: não repete o aviso.
                        if (!auditoriaGravou)
                        {
                            continue;
                        }
                        avisos.Add(aviso);
                        continue;
                    }
                    // Com chave, a venda continua pendente e o aviso acompanha cada rodada
                    // até o XML ser encontrado.
                    falhas++;
                    avisos.Add(aviso);
                    continue;
                }
                // The XML content is kept only for this iteration and goes into the payload's xml
                // key.
                xml = xmlFiscal.Conteudo;
            }

            var nfeCanceladaNoErp = false;
            // The policy looks only at the NF-e flag, the ERP sale code and the cancel flag to
            // choose between plain sending, marking without resend and checking the cancellation
            // first.
            var acaoVendaNfe = PoliticaEnvioVendaErp.DecidirVendaComNfe(
                v.FlgNfe,
                v.CodVendaOrigem,
                v.FlgCancelado);
            // A sale marked without resend is never counted as sent. It counts a failure only when
            // marking throws, and either way the loop moves to the next sale.
            if (acaoVendaNfe == EnvioVendaComNfe.MarcarSemReenvio)
            {
                try
                {
                    await MarcarVendaNfeSemReenvioAsync(v, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
                {
                    // Sem conseguir marcar a venda, ela continua pendente e conta como falha.
                    falhas++;
                }
                continue;
            }

            if (acaoVendaNfe == EnvioVendaComNfe.ConferirCancelamentoNoErp)
            {
                // The second value is the consult error's SemResposta. Example: the ERP still
                // shows the NF-e authorized, so the result is (false, false, message); the failure
                // is counted, the message is shown and the loop continues. With no server
                // response, it is (false, true, "") and the loop stops.
                var (nfeAutorizadaNoErp, naoContar, recado) =
                    await ConferirCancelamentoDaNfeAsync(v, ct).ConfigureAwait(false);
                if (!nfeAutorizadaNoErp)
                {
                    falhas++;
                    if (recado.Length > 0)
                    {
                        avisos.Add(recado);
                    }
                    if (!naoContar)
                    {
                        // O cancelamento não pode ser enviado: a venda continua pendente
                        // e o lote segue para a próxima.
                        continue;
                    }
                    // Sem resposta do ERP: para o lote; a próxima rodada refaz.
                    break;
                }
                // Setting this flag is what lets EnviarVendaAsync accept a PUT for a cancelled
                // NF-e sale. Without it, that call throws.
                nfeCanceladaNoErp = true;
            }

            try
            {
                var respostaVenda = await EnviarVendaAsync(v, xml, nfeCanceladaNoErp, ct)
                    .ConfigureAwait(false);
                // Null means a return sale whose troca, haver or movement has not been sent yet.
                // The sale stays pending and counts a failure.
                if (respostaVenda is null)
                {
                    falhas++;
                    continue;
                }
                var resp = respostaVenda.Value;
                // The ERP id is read even from error replies. PodeVincularIdVenda accepts it only
                // when it is positive and the reply is Ok or a duplicate.
                var idVenda = ExtrairIdVenda(resp.Corpo);
                var duplicado = EhDuplicado(resp);
                if (PodeVincularIdVenda(resp, idVenda))
                {
                    // The cancel state that was sent is passed along. If the sale was sent as
                    // active but cancelled locally meanwhile, flg_enviado becomes false and the
                    // cancellation goes out on a later run, while the ERP code is still stored.
                    await AtualizaVendaAsync(v.CodVenda, idVenda, v.FlgCancelado, ct).ConfigureAwait(false);
                    enviadas++;
                }
                else if (resp.Ok || resp.Status == 500 || duplicado)
                {
                    // Sucesso sem ID, duplicado ou erro do ERP não é envio final.
                    await AtualizaVendaComErroAsync(v.CodVenda, v.FlgCancelado, ct).ConfigureAwait(false);
                    falhas++;
                }
                else
                {
                    falhas++;
                    if (resp.SemResposta)
                    {
                        // Other rejections only count. A missing server response stops the
                        // remaining sales.
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Exceptions from building or sending, such as the policy
                // InvalidOperationException or a failed query, count one failure. A cancellation
                // lands here too, and the next iteration's ThrowIfCancellationRequested ends the
                // loop.
                falhas++;
            }
            finally
            {
                // Drops the XML reference before the next sale is loaded.
                xml = null;
            }
        }

        return (enviadas, falhas);
    }

    /// <summary>
    /// Replaces a sale's negative local OS code with the ERP code of that OS. Example: sale cod_os
    /// -7 matches tb_os cod_os 7; if its cod_os_origem is 1520, the items and the sale get 1520 and
    /// the financial rows get that OS's num_os. The sale goes last because the child updates find
    /// their rows through v.cod_os &lt; 0.
    /// </summary>
    private async Task ResolverVinculoDaOrdemServicoAsync(CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // 1) Financeiro das vendas pendentes ligadas a uma OS local com código do ERP.
        var parametros = new { codEmpresa = _codEmpresa, codLoja = _codLoja };
        // The financial rows receive tb_os.num_os, not cod_os_origem. This is the value later sent
        // as numOs for each payment form.
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_venda_financeiro f
            set num_os = coalesce(o.num_os, 0)
            from tb_venda v, tb_os o
            where f.cod_venda = v.cod_venda
              and f.cod_empresa = v.cod_empresa
              and f.cod_loja = v.cod_loja
              and v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
              and v.flg_enviado = false
              and v.cod_os < 0
              and o.cod_os = -v.cod_os
              and o.cod_empresa = v.cod_empresa
              and o.cod_loja = v.cod_loja
              and coalesce(o.cod_os_origem, 0) > 0
            """,
            parametros,
            tx,
            cancellationToken: ct)).ConfigureAwait(false);

        // 2) Vínculo dos itens da venda.
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_venda_item i
            set cod_os = o.cod_os_origem
            from tb_venda v, tb_os o
            where i.cod_venda = v.cod_venda
              and i.cod_empresa = v.cod_empresa
              and i.cod_loja = v.cod_loja
              and v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
              and v.flg_enviado = false
              and v.cod_os < 0
              and o.cod_os = -v.cod_os
              and o.cod_empresa = v.cod_empresa
              and o.cod_loja = v.cod_loja
              and coalesce(o.cod_os_origem, 0) > 0
            """,
            parametros,
            tx,
            cancellationToken: ct)).ConfigureAwait(false);

        // 3) Vínculo da própria venda (depois dos filhos, que dependem do código local).
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_venda v
            set cod_os = o.cod_os_origem
            from tb_os o
            where v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
              and v.flg_enviado = false
              and v.cod_os < 0
              and o.cod_os = -v.cod_os
              and o.cod_empresa = v.cod_empresa
              and o.cod_loja = v.cod_loja
              and coalesce(o.cod_os_origem, 0) > 0
            """,
            parametros,
            tx,
            cancellationToken: ct)).ConfigureAwait(false);

        // All three updates commit together. If any of them throws, the transaction is disposed
        // without commit and rolled back, so the children are never relinked without the sale.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Texto do aviso das NFC-e sem XML a partir da venda e das pastas do PDV antigo
    /// onde o localizador ainda procura.
    /// </summary>
    internal static string AvisoNfceSemXml(
        VendaPendente v,
        PastasFiscaisDoLegado legado)
    {
        // Sem chave, o aviso nomeia o caixa e o número da NFC-e.
        var nota = $"NFC-e {v.NumNfce} (caixa {v.NumCaixa})";
        // Uses the same trimmed 44-character test as VendasAsync to pick the no-key text, so the
        // wording matches the path the sale took.
        if (v.ChaveNfce.Trim().Length != 44)
        {
            return $"{nota} não foi enviada ao ERP: a venda está sem a chave da nota (no "
                + "PDV antigo, a NFC-e em contingência finalizada como não fiscal fica "
                + "assim) e, como lá, não sobe. Este aviso aparece uma vez; o registro fica "
                + "na auditoria do caixa.";
        }
        // For a cancelled sale, the text says that both the cancellation XML and the note XML are
        // missing. It ends with the trimmed key so the note can be found by hand.
        return $"{nota} não foi enviada ao ERP: o XML {(v.FlgCancelado ? "do cancelamento e o da nota não estão" : "da nota não está")} "
            + $"neste computador (nem nas pastas do PDV antigo, em {legado.PastaXml}). A venda "
            + "continua pendente e sobe quando o XML for encontrado. Chave: "
            + $"{v.ChaveNfce.Trim()}";
    }

    /// <summary>
    /// Registra o problema na auditoria do caixa (tb_pdv_auditoria → ERP). Devolve false
    /// quando o registro já existia; tolerante: sem banco nem rede, o aviso é mostrado do
    /// mesmo jeito. A descrição obedece o varchar(500) da tb_pdv_auditoria.
    /// </summary>
    private async Task<bool> AuditarNfceSemXmlAsync(VendaPendente v, string aviso, CancellationToken ct)
    {
        try
        {
            // num_cupom na auditoria: num_nfce quando a venda tem número de NFC-e, o
            // cupom quando não tem.
            var numCupom = v.NumNfce > 0 ? (long)v.NumNfce : (long)v.NumCupom;
            await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
            {
                // The dedup looks at type, store, caixa and that cupom number. Any earlier record
                // of this type for the pair suppresses a new one.
                var jaRegistrada = await conexao.ExecuteScalarAsync<bool>(new CommandDefinition(
                    """
                    select exists (select 1 from tb_pdv_auditoria
                                   where cod_empresa = @codEmpresa and cod_loja = @codLoja
                                     and tpo_registro = @tipo
                                     and coalesce(num_caixa, 0) = @numCaixa
                                     and coalesce(num_cupom, 0) = @numCupom)
                    """,
                    new
                    {
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        tipo = AuditoriaNfceSemXml,
                        numCaixa = (long)v.NumCaixa,
                        numCupom = numCupom
                    },
                    cancellationToken: ct)).ConfigureAwait(false);
                // Returning false tells VendasAsync not to repeat the warning for a keyless NFC-e.
                if (jaRegistrada)
                {
                    // Já avisada em outra rodada: o registro é a deduplicação.
                    return false;
                }
            }

            // The warning is cut to its first 500 characters for the column size. The caixa goes
            // through a checked int cast, and an overflow lands in the catch below.
            await new VendaRepositorio(
                _fabrica,
                _codEmpresa,
                _codLoja,
                checked((int)v.NumCaixa),
                checked((int)_codUsuario)).RegistrarAuditoriaAsync(
                AuditoriaNfceSemXml,
                aviso.Length > 500 ? aviso[..500] : aviso,
                v.ValTotal,
                numCupom,
                0,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            // Sem registro de auditoria o aviso é mostrado do mesmo jeito.
        }
        // True is also returned when the lookup or the write threw, so the warning is still shown,
        // and tried again next run.
        return true;
    }

    /// <summary>
    /// Venda com NF-e que voltou à fila já com o código do ERP e sem cancelamento: não é
    /// reenviada; fica registrada uma vez na auditoria do caixa.
    /// </summary>
    private async Task MarcarVendaNfeSemReenvioAsync(VendaPendente v, CancellationToken ct)
    {
        // Runs before the audit and outside its try. With false as the sent state, the row is
        // flagged only while flg_cancelado is false. An exception from this update propagates, and
        // VendasAsync counts it as a failure.
        await AtualizaVendaComErroAsync(v.CodVenda, false, ct).ConfigureAwait(false);
        var mensagem =
            $"Venda {v.CodVenda} da NF-e nº {v.NumNf} (série {v.SerieNfe}) voltou à fila de envio " +
            $"já com o código do ERP ({v.CodVendaOrigem}) e sem cancelamento: não foi reenviada " +
            "(o PUT /vendas cancelaria a venda no ERP).";
        try
        {
            await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
            {
                // Unlike the NFC-e audit, the dedup here always uses NumCupom and not the NF-e
                // number.
                var jaRegistrada = await conexao.ExecuteScalarAsync<bool>(new CommandDefinition(
                    """
                    select exists (select 1 from tb_pdv_auditoria
                                   where cod_empresa = @codEmpresa and cod_loja = @codLoja
                                     and tpo_registro = @tipo
                                     and coalesce(num_caixa, 0) = @numCaixa
                                     and coalesce(num_cupom, 0) = @numCupom)
                    """,
                    new
                    {
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        tipo = AuditoriaVendaNfeSemReenvio,
                        numCaixa = v.NumCaixa,
                        numCupom = v.NumCupom
                    },
                    cancellationToken: ct))
                    .ConfigureAwait(false);
                if (jaRegistrada)
                {
                    return;
                }
            }
            // The message is cut to 500 characters. A failure of the lookup or the write is
            // swallowed because the sale is already flagged.
            await new VendaRepositorio(
                _fabrica,
                _codEmpresa,
                _codLoja,
                checked((int)v.NumCaixa),
                checked((int)_codUsuario))
                .RegistrarAuditoriaAsync(
                    AuditoriaVendaNfeSemReenvio,
                    mensagem.Length > 500 ? mensagem[..500] : mensagem,
                    v.ValTotal,
                    v.NumCupom,
                    0,
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            // A auditoria é só informativa: a venda já foi marcada.
        }
    }

    /// <summary>
    /// Confere no ERP, pela chave da NF-e local, se a nota da venda cancelada no PDV já
    /// está cancelada lá antes de enviar o cancelamento da venda.
    /// </summary>
    private async Task<(bool NfeAutorizadaNoErp, bool NaoContar, string Recado)> ConferirCancelamentoDaNfeAsync(VendaPendente v, CancellationToken ct)
    {
        // The note number only labels the messages. The key itself comes from the XML found on
        // disk.
        var nota = $"NF-e nº {v.NumNf}";
        string? chave;
        try
        {
            // A lookup exception is treated like a missing XML, so the sale stays pending with the
            // support message. Cancellation still propagates.
            chave = await ChaveDaNfeLocalAsync(v, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            chave = null;
        }
        if (chave is null)
        {
            // Sem o XML não há como conferir: a venda fica pendente até o XML aparecer.
            return (false, false,
                $"A venda da {nota} foi cancelada no PDV, mas o XML da NF-e não está neste "
                + "computador: não é possível conferir o cancelamento no ERP. A venda "
                + "continua pendente; chame o suporte.");
        }
        // This is the first use of ServicoDaNfe in a run when a cancelled NF-e sale is pending.
        // Later, the registration step reuses the same instance.
        var consulta = await ServicoDaNfe.ConsultarChaveAsync(chave, ct).ConfigureAwait(false);
        // A consult error without a server response returns an empty message and true as the
        // second value, so the caller stops the loop quietly. Other errors carry the ERP text.
        if (consulta.Erro is { } erroConsulta)
        {
            return (false, erroConsulta.SemResposta,
                erroConsulta.SemResposta
                    ? ""
                    : $"Não foi possível consultar a {nota} no ERP para enviar o cancelamento da venda: {erroConsulta.Texto}");
        }
        var situacao = consulta.Valor;
        // Only a note the ERP reports as cancelled allows the cancellation to be sent.
        if (situacao is { Cancelada: true })
        {
            return (true, false, "");
        }
        // Found but not cancelled: the sale waits until the NF-e is cancelled in the ERP.
        if (situacao is { Encontrada: true })
        {
            return (false, false,
                $"A venda da {nota} foi cancelada no PDV, mas a NF-e continua autorizada "
                + "no ERP; cancele a NF-e no ERP.");
        }
        return (false, false,
            $"A venda da {nota} foi cancelada no PDV, mas a NF-e não foi encontrada no ERP. "
            + "Chame o suporte.");
    }

    private async Task<string?> ChaveDaNfeLocalAsync(VendaPendente v, CancellationToken ct)
    {
        // The number must be 1 to 999999999 and the series 0 to 999. For example, NumNf 0 or
        // series 1000 yields null before any disk or database access. The range also makes the
        // checked int cast of the series below safe.
        if (v.NumNf is < 1 or > 999999999 || v.SerieNfe is < 0 or > 999)
        {
            return null;
        }
        _lojaDaNfe ??= await new LojaRepositorio(_fabrica).BuscarAsync(
            _codEmpresa, _codLoja, ct).ConfigureAwait(false);
        if (_lojaDaNfe is null)
        {
            return null;
        }
        // The search uses the store's UF and CNPJ plus series, number and sale date. A missing
        // file gives null through ?.Chave.
        return LocalizadorNfeAutorizada
            .Localizar(_pastasNfe, _lojaDaNfe.Uf, _lojaDaNfe.Cnpj, checked((int)v.SerieNfe),
                v.NumNf, null, v.DtaVenda)?.Chave;
    }

    private async Task<RespostaApi?> EnviarVendaAsync(
        VendaPendente v,
        string? xml,
        bool nfeCanceladaNoErp,
        CancellationToken ct)
    {
        // A sale that already has an ERP code is sent as a PUT. A PUT for an NF-e sale is refused
        // unless the policy allows it, which may depend on the cancellation check; the exception
        // is counted by the caller.
        if (PoliticaEnvioVendaErp.DeveAtualizar(v.CodVendaOrigem) &&
            !PoliticaEnvioVendaErp.PodeAtualizar(v.FlgNfe, v.FlgCancelado, nfeCanceladaNoErp))
        {
            throw new InvalidOperationException(
                $"Venda {v.CodVenda} com NF-e nº {v.NumNf}: o PUT /vendas cancelaria a venda no ERP " +
                "e não foi liberado pela conferência da NF-e.");
        }

        // The classification computes the cupom and NFC-e numbers to send, whether this is a
        // return and whether payment forms go along. A return's troca cupom is read from
        // obs_interno.
        var classificacao = PoliticaEnvioVendaErp.Classificar(
            v.TpoVenda,
            v.NumCupom,
            v.NumNfce,
            v.ObsInterno);
        if (classificacao.Devolucao &&
            classificacao.NumCupomTroca is null)
        {
            throw new InvalidOperationException(
                $"Venda de devolucao {v.CodVenda} sem numCupomTroca valido em obs_interno.");
        }
        // A return is held back, with no query or API call, until its local troca, haver or
        // movement records are sent as the policy requires.
        if (classificacao.Devolucao &&
            !await DependenciasDaDevolucaoEnviadasAsync(v, classificacao.NumCupomTroca!.Value, ct)
                .ConfigureAwait(false))
        {
            return null;
        }

        // One connection serves both the items query and the optional payments query. It is
        // disposed before the payload is built and the request is sent.
        var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        List<ItemPendente> itens;
        List<FormaPendente> formas;
        await using (conexao)
        {
            // Items are matched by caixa, cupom and cod_venda together. An item stored under
            // another cupom number for the same sale is not sent.
            itens = (await conexao.QueryAsync<ItemPendente>(new CommandDefinition(
                """
                select cast(coalesce(i.qtd_item, 0) as numeric)            as QtdItem,
                       cast(coalesce(i.val_unitario, 0) as numeric)        as ValUnitario,
                       cast(coalesce(i.val_custo, 0) as numeric)           as ValCusto,
                       cast(coalesce(i.val_desconto, 0) as numeric)        as ValDesconto,
                       cast(coalesce(i.val_desconto_venda, 0) as numeric)  as ValDescontoVenda,
                       cast(coalesce(i.val_acrescimo_venda, 0) as numeric) as ValAcrescimoVenda,
                       cast(coalesce(i.subtotal, 0) as numeric)            as Subtotal,
                       cast(i.cod_produto as bigint)                       as CodPlu,
                       coalesce(i.dta_cadastro, localtimestamp)            as DtaCadastro,
                       coalesce(i.dta_alteracao, i.dta_cadastro, localtimestamp) as DtaAlteracao,
                       coalesce(i.des_pis_cst, '')                         as DesPisCst,
                       cast(coalesce(i.val_aliq_pis, 0) as numeric)        as ValAliqPis,
                       cast(coalesce(i.val_pis, 0) as numeric)             as ValPis,
                       coalesce(i.des_cofins_cst, '')                      as DesCofinsCst,
                       cast(coalesce(i.val_aliq_cofins, 0) as numeric)     as ValAliqCofins,
                       cast(coalesce(i.val_cofins, 0) as numeric)          as ValCofins,
                       coalesce(i.flg_movimenta_estoque, false)            as FlgMovimentaEstoque,
                       coalesce(i.flg_transformado, false)                 as FlgTransformado,
                       -- codPreVenda (D12): o item faturado de um documento salvo OFFLINE
                       -- nasce com cod_pre_venda = 0; o id do ERP so' existe depois que o
                       -- orcamento sobe (e ele sobe ANTES da venda nesta rodada). Resolve por
                       -- tb_pre_venda_cupom (a venda x documento do GravaPrevendaCupom,
                       -- UFinalizacaoVenda 7394-7440) -> tb_pre_venda.cod_venda_origem; se
                       -- continuar 0, vai sem codPreVenda, como o legado offline (17779-17780).
                       -- O fallback e' por VENDA, nao por ITEM (tb_venda_item nao guarda o
                       -- cod_venda LOCAL do documento), e o cupom do IMPORTAR multiplo tem
                       -- VARIOS documentos: com 2+ linhas em tb_pre_venda_cupom nao ha' como
                       -- saber de qual documento e' o item, entao ele vai SEM codPreVenda
                       -- (como o legado offline) — amarrar no documento errado e' pior que
                       -- ausente. So' resolve quando a venda tem UM documento de origem.
                       cast(case when coalesce(i.cod_pre_venda, 0) > 0 then i.cod_pre_venda
                                 when coalesce(i.flg_transformado, false)
                                      and (select count(*)
                                           from tb_pre_venda_cupom c2
                                           where c2.cod_venda = i.cod_venda
                                             and c2.cod_empresa = i.cod_empresa
                                             and c2.cod_loja = i.cod_loja) = 1 then coalesce((
                                      select p.cod_venda_origem
                                      from tb_pre_venda_cupom c
                                      join tb_pre_venda p on p.cod_venda = c.cod_pre_venda
                                                         and p.cod_empresa = c.cod_empresa
                                                         and p.cod_loja = c.cod_loja
                                      where c.cod_venda = i.cod_venda
                                        and c.cod_empresa = i.cod_empresa and c.cod_loja = i.cod_loja
                                        and coalesce(p.cod_venda_origem, 0) > 0
                                      order by c.id limit 1), 0)
                                 else 0 end as bigint)                     as CodPreVenda,
                       coalesce(i.des_descricao_produto, '')               as DesDescricaoProduto
                from tb_venda_item i
                where i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
                  and i.num_caixa = @numCaixa and i.num_cupom = @numCupom
                  and i.cod_venda = @codVenda
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = v.NumCaixa, numCupom = v.NumCupom, codVenda = v.CodVenda },
                cancellationToken: ct))
                .ConfigureAwait(false)).AsList();

            // Without payment forms, an empty list is used and the formas key is left out of the
            // payload entirely.
            if (classificacao.EnviarFormasPagamento)
            {
                formas = (await conexao.QueryAsync<FormaPendente>(new CommandDefinition(
                    """
                    select cast(coalesce(cod_forma_pagamento, 0) as bigint)    as CodFormaPagamento,
                           cast(coalesce(val_pagamento, 0) as numeric)         as ValPagamento,
                           cast(coalesce(dta_vencimento, dta_venda, current_date)
                                as timestamp)                                  as DtaVencimento,
                           cast(coalesce(num_dias, 0) as bigint)               as NumDias,
                           cast(coalesce(num_parcela, 0) as bigint)            as NumParcela,
                           cast(coalesce(qtd_meses, 0) as bigint)              as QtdMeses,
                           cast(coalesce(val_troco, 0) as numeric)             as ValTroco,
                           cast(coalesce(tpo_forma, 0) as bigint)              as TpoForma,
                           cast(coalesce(cod_taxa_cartao_item, 0) as bigint)   as CodTaxaCartaoItem,
                           cast(coalesce(qtd_parcela_taxa_cartao, 0) as bigint) as QtdParcelaTaxaCartao,
                           cast(coalesce(per_taxa_cartao, 0) as numeric)       as PerTaxaCartao,
                           coalesce(cod_autorizacao_cartao, '')                as CodAutorizacaoCartao,
                           cast(coalesce(num_os, 0) as bigint)                 as NumOs
                    from tb_venda_financeiro
                    where cod_empresa = @codEmpresa and cod_loja = @codLoja
                      and num_caixa = @numCaixa and cod_venda = @codVenda
                    """,
                    new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = v.NumCaixa, codVenda = v.CodVenda },
                    cancellationToken: ct))
                    .ConfigureAwait(false)).AsList();
            }
            else
            {
                formas = new List<FormaPendente>();
            }
        }

        // Whole quantities add their value and fractional ones count as one unit. Example: items
        // of 2, 0.350 and 1 give qtdItem 4.
        var qtdItem = 0m;
        foreach (var item in itens)
        {
            qtdItem += item.QtdItem == decimal.Truncate(item.QtdItem)
                ? decimal.Truncate(item.QtdItem)
                : 1m;
        }

        var dtaVenda = v.DtaVenda.ToString("dd-MM-yyyy HH:mm", Inv);
        var itensPayload = new List<Dictionary<string, object?>>();
        foreach (var i in itens)
        {
            // Quantity keeps three places and money two, rounded away from zero. The description
            // is trimmed and cut to 120 characters, and each CST is cut to 2.
            var itemJson = new Dictionary<string, object?>
            {
                ["quantidade"] = ComoFormatFloat(i.QtdItem, 3),
                ["valUnitario"] = ComoFormatFloat(i.ValUnitario, 2),
                ["valCusto"] = ComoFormatFloat(i.ValCusto, 2),
                ["valDesconto"] = ComoFormatFloat(i.ValDesconto, 2),
                ["valDescontoVenda"] = ComoFormatFloat(i.ValDescontoVenda, 2),
                ["subtotal"] = ComoFormatFloat(i.Subtotal, 2),
                ["produto"] = i.CodPlu,
                ["dtaCadastro"] = i.DtaCadastro.ToString("dd-MM-yyyy HH:mm", Inv),
                ["dataAlteracao"] = i.DtaAlteracao.ToString("dd-MM-yyyy HH:mm", Inv),
                ["descricaoProduto"] = Recorta(i.DesDescricaoProduto.Trim(), 120),
                ["valAcrescimo"] = ComoFormatFloat(i.ValAcrescimoVenda, 2),
                ["numCSTPis"] = Recorta(i.DesPisCst, 2),
                ["aliqPIS"] = ComoFormatFloat(i.ValAliqPis, 2),
                ["valPIS"] = ComoFormatFloat(i.ValPis, 2),
                ["numCSTCofins"] = Recorta(i.DesCofinsCst, 2),
                ["aliqCofins"] = ComoFormatFloat(i.ValAliqCofins, 2),
                ["valCofins"] = ComoFormatFloat(i.ValCofins, 2),
                ["flagTransformado"] = i.FlgTransformado,
                ["flgMovimentaEstoque"] = i.FlgMovimentaEstoque
            };
            // codPreVenda goes only when the query resolved a positive ERP id. codOs goes only
            // when the sale's OS code is positive, so a still-negative local code is omitted.
            if (i.CodPreVenda > 0) itemJson["codPreVenda"] = i.CodPreVenda;
            if (v.CodOs > 0) itemJson["codOs"] = v.CodOs;
            itensPayload.Add(itemJson);
        }

        var formasPayload = new List<Dictionary<string, object?>>();
        foreach (var f in formas)
        {
            // valTroco is sent unrounded, unlike the other amounts. Each payment form repeats the
            // sale date, cancel flag and sale type.
            var fpJson = new Dictionary<string, object?>
            {
                ["formaPagamento"] = f.CodFormaPagamento,
                ["valPagamento"] = ComoFormatFloat(f.ValPagamento, 2),
                ["dtaVencimento"] = f.DtaVencimento.ToString("dd-MM-yyyy", Inv),
                ["numDias"] = f.NumDias,
                ["numOs"] = f.NumOs,
                ["numParcelas"] = f.NumParcela,
                ["qtdParcelas"] = f.QtdMeses,
                ["valTroco"] = f.ValTroco,
                ["dtaVenda"] = dtaVenda,
                ["flagCancelado"] = v.FlgCancelado,
                ["tpoVenda"] = v.TpoVenda,
                ["tpoForma"] = f.TpoForma
            };
            // Card-fee fields are added only for forms with a fee item. The authorization code
            // then goes even when empty.
            if (f.CodTaxaCartaoItem > 0)
            {
                fpJson["idTaxaCartaoItem"] = f.CodTaxaCartaoItem;
                fpJson["qtdParcelaTaxaCartao"] = f.QtdParcelaTaxaCartao;
                fpJson["codigoAutorizacao"] = f.CodAutorizacaoCartao;
                fpJson["perTaxaCartao"] = ComoFormatFloat(f.PerTaxaCartao, 2);
            }
            if (v.CodCliente > 0)
            {
                fpJson["idCliente"] = v.CodCliente;
            }
            formasPayload.Add(fpJson);
        }

        // idInterno is always 0. The sale's local id is not sent.
        var payload = new Dictionary<string, object?>
        {
            ["idInterno"] = 0
        };
        if (v.CodOs > 0)
        {
            payload["codOS"] = v.CodOs;
        }
        // numCupom always comes from the classification. numNFCe and numCupomTroca are added only
        // when the classification produced them.
        payload["numCupom"] = classificacao.NumCupom;
        if (classificacao.NumNfce is { } numNfce)
        {
            payload["numNFCe"] = numNfce;
        }
        if (classificacao.NumCupomTroca is { } numCupomTrocaPayload)
        {
            payload["numCupomTroca"] = numCupomTrocaPayload;
        }
        payload["numCaixa"] = v.NumCaixa;
        payload["statusVenda"] = v.FlgCancelado ? "CANCELADA" : "TRANSMITIDA";
        payload["flgImportaPreVenda"] = v.FlgImportaPreVenda;
        // val_frete = taxa de entrega: `valAcrescimo` leva o acréscimo; `valFrete` leva
        // sempre 0.00.
        payload["valAcrescimo"] = ComoFormatFloat(v.ValFrete, 2);
        payload["itens"] = itensPayload;
        if (classificacao.EnviarFormasPagamento)
        {
            payload["formas"] = formasPayload;
        }
        payload["dtaVenda"] = dtaVenda;
        // Delivery fee travels as valAcrescimo, so valFrete is the fixed decimal 0.00.
        payload["valFrete"] = 0.00m;
        payload["valDesconto"] = ComoFormatFloat(v.ValDesconto, 2);
        payload["valTotal"] = ComoFormatFloat(v.ValTotal, 2);
        payload["flagCancelado"] = v.FlgCancelado;
        payload["valTroco"] = ComoFormatFloat(v.ValTroco, 2);
        payload["valTotalPagamento"] = ComoFormatFloat(v.ValTotalPagamento, 2);
        // The unit count from above is rounded to two places, so it is always a whole number.
        payload["qtdItem"] = ComoFormatFloat(qtdItem, 2);
        payload["tpoVenda"] = v.TpoVenda;
        if (v.CodVendaOrigem > 0)
        {
            payload["idVenda"] = v.CodVendaOrigem;
        }
        if (v.CodCliente > 0)
        {
            payload["idCliente"] = v.CodCliente;
        }
        if (v.CodVendedor > 0)
        {
            payload["codVendedor"] = v.CodVendedor;
        }
        // The observation always starts with "*", so an empty obs_venda is sent as "*".
        payload["desObservacao"] = "*" + v.ObsVenda;
        // Key and protocol go for every NFC-e with a key. The xml key is added only when a file
        // was found.
        if (v.TpoVenda == "NFCe" && v.ChaveNfce.Trim().Length > 0)
        {
            var chaveNfce = v.ChaveNfce.Trim();
            payload["desChaveNfceSat"] = chaveNfce;
            payload["desProtocoloNfceSat"] = v.ProtocoloNfce.Trim();
            if (xml is not null)
            {
                payload["xml"] = xml;
            }
        }
        if (v.FlgCancelado)
        {
            // A cancelled sale gets an extra observation quoting the classified cupom number.
            payload["observacao"] = $"Cupom:{classificacao.NumCupom} CANCELADO PELO PDV";
        }

        // The verb again follows whether an ERP code exists, matching the check at the start of
        // this method.
        return PoliticaEnvioVendaErp.DeveAtualizar(v.CodVendaOrigem)
            ? await _api.AtualizarAsync("/api/v1/auth/vendas", payload, Timeout20s, ct).ConfigureAwait(false)
            : await _api.PostarAsync("/api/v1/auth/vendas", payload, Timeout20s, ct).ConfigureAwait(false);
    }

    // Arredonda os valores do payload: 2 casas para os monetários, 3 na quantidade.
    internal static decimal ComoFormatFloat(decimal valor, int casas = 2) =>
        decimal.Round(valor, casas, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Reports whether everything a return sale depends on locally has reached the ERP. The
    /// decision itself is left to PoliticaDependenciasVendaTrocaErp.
    /// </summary>
    private async Task<bool> DependenciasDaDevolucaoEnviadasAsync(
        VendaPendente venda,
        long numCupomTroca,
        CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // A select with no FROM always yields exactly one row, as QuerySingleAsync requires.
        // bool_and over zero rows is null and is coalesced to false, so "enviado" is true only
        // when matching rows exist and all are flagged.
        var estado = await conexao.QuerySingleAsync<EstadoDependenciasVendaTrocaErp>(new CommandDefinition(
            """
            select
                @idEfeitoLocal > 0 as PossuiVinculoLocal,
                exists (
                    select 1
                    from tb_comprovante_troca c
                    where trim(coalesce(c.num_cupom::text, '')) = @numCupomTroca
                      and coalesce(c.num_caixa, 0) = @numCaixa
                      and c.cod_empresa = @codEmpresa and c.cod_loja = @codLoja
                ) as TemComprovante,
                coalesce((
                    select bool_and(coalesce(c.flg_enviado, false))
                    from tb_comprovante_troca c
                    where trim(coalesce(c.num_cupom::text, '')) = @numCupomTroca
                      and coalesce(c.num_caixa, 0) = @numCaixa
                      and c.cod_empresa = @codEmpresa and c.cod_loja = @codLoja
                ), false) as ComprovanteEnviado,
                exists (
                    select 1
                    from tb_comprovante_troca c
                    where trim(coalesce(c.num_cupom::text, '')) = @numCupomTroca
                      and coalesce(c.num_caixa, 0) = @numCaixa
                      and left(coalesce(c.des_motivo, ''), char_length(@prefixoSangria))
                          = @prefixoSangria
                      and c.cod_empresa = @codEmpresa and c.cod_loja = @codLoja
                ) as ComprovanteSangria,
                exists (
                    select 1 from tb_haver_cliente h
                    where h.id = @idEfeitoLocal
                      and h.cod_empresa = @codEmpresa and h.cod_loja = @codLoja
                ) as TemHaver,
                coalesce((
                    select bool_and(coalesce(h.flg_enviado, false))
                    from tb_haver_cliente h
                    where h.id = @idEfeitoLocal
                      and h.cod_empresa = @codEmpresa and h.cod_loja = @codLoja
                ), false) as HaverEnviado,
                exists (
                    select 1 from tb_movimento_caixa m
                    where m.id = @idEfeitoLocal
                      and coalesce(m.num_caixa, 0) = @numCaixa
                      and m.cod_empresa = @codEmpresa and m.cod_loja = @codLoja
                ) as TemMovimento,
                coalesce((
                    select bool_and(coalesce(m.flg_enviado, false))
                    from tb_movimento_caixa m
                    where m.id = @idEfeitoLocal
                      and coalesce(m.num_caixa, 0) = @numCaixa
                      and m.cod_empresa = @codEmpresa and m.cod_loja = @codLoja
                ), false) as MovimentoEnviado
            """,
            new
            {
                idEfeitoLocal = venda.IdEfeitoLocal,
                numCupomTroca = numCupomTroca.ToString(Inv),
                numCaixa = venda.NumCaixa,
                prefixoSangria = "TROCA F9 - SANGRIA:",
                codEmpresa = _codEmpresa,
                codLoja = _codLoja
            },
            cancellationToken: ct))
            .ConfigureAwait(false);
        // The result gates EnviarVendaAsync. When it is false, that method returns null and the
        // sale waits for the next run.
        return PoliticaDependenciasVendaTrocaErp.Liberada(estado);
    }

    /// <summary>
    /// Stores the ERP id only when none exists, so a later reply never replaces a stored code.
    /// flg_enviado becomes true only if the row's cancel flag still equals the state that was sent.
    /// </summary>
    private async Task AtualizaVendaAsync(long codVenda, long idErp, bool canceladaEnviada, CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_venda
            set cod_venda_origem = case
                    when coalesce(cod_venda_origem, 0) = 0 then @idErp
                    else cod_venda_origem
                end,
                flg_enviado = (coalesce(flg_cancelado, false) = @canceladaEnviada)
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and cod_venda = @codVenda
            """,
            new { idErp, canceladaEnviada, codEmpresa = _codEmpresa, codLoja = _codLoja, codVenda },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Atualiza flg_enviado conforme o estado de cancelamento da venda, sem gravar o
    /// código do ERP.
    /// </summary>
    private async Task AtualizaVendaComErroAsync(long codVenda, bool canceladaEnviada, CancellationToken ct)
    {
        // Same flag rule without the ERP id. A row flagged here keeps cod_venda_origem at 0, which
        // brings it back through the requeue at the start of VendasAsync while it is inside the
        // 29-day window.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_venda
            set flg_enviado = (coalesce(flg_cancelado, false) = @canceladaEnviada)
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and cod_venda = @codVenda
            """,
            new { canceladaEnviada, codEmpresa = _codEmpresa, codLoja = _codLoja, codVenda },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// A duplicate is only a 400 whose body contains one of five phrases, matched
    /// case-insensitively. A 409 or a differently worded 400 counts as an ordinary rejection.
    /// </summary>
    private static bool EhDuplicado(RespostaApi resposta) =>
        resposta.Status == 400 &&
        (resposta.Corpo.Contains("já registrado", StringComparison.OrdinalIgnoreCase) ||
         resposta.Corpo.Contains("ja registrado", StringComparison.OrdinalIgnoreCase) ||
         resposta.Corpo.Contains("já registrada", StringComparison.OrdinalIgnoreCase) ||
         resposta.Corpo.Contains("ja registrada", StringComparison.OrdinalIgnoreCase) ||
         resposta.Corpo.Contains("already registered", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example: an Ok reply with idVenda 0 cannot link, and neither can a 500 with a positive id.
    /// </summary>
    internal static bool PodeVincularIdVenda(RespostaApi resposta, long idVenda)
    {
        // O `idVenda` do ERP só confirma o vínculo quando a resposta é Ok ou duplicada.
        return idVenda > 0 && (resposta.Ok || EhDuplicado(resposta));
    }

    /// <summary>
    /// Returns 0 when the body is not JSON, when its root is not an object (TryGetProperty then
    /// throws and is caught), when the key is absent, or when the value does not fit in a long.
    /// Both {"idVenda":123} and {"idVenda":"123"} give 123.
    /// </summary>
    private static long ExtrairIdVenda(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (!doc.RootElement.TryGetProperty("idVenda", out var id))
            {
                return 0;
            }
            return id.ValueKind switch
            {
                JsonValueKind.Number when id.TryGetInt64(out var v) => v,
                JsonValueKind.String when long.TryParse(id.GetString(), out var v) => v,
                _ => 0
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Cuts by UTF-16 code units. A string no longer than the limit is returned unchanged.
    /// </summary>
    private static string Recorta(string texto, int tamanho) =>
        texto.Length > tamanho ? texto[..tamanho] : texto;

    /// <summary>
    /// Positional records filled by Dapper from the column aliases. Their parameter types match the
    /// casts in the SQL.
    /// </summary>
    private sealed record MovPendente(
        long Id,
        long NumCaixa,
        string TpoRegistro,
        string DesMotivo,
        DateTime DtaMovimentacao,
        decimal ValTotal,
        DateTime DtaCadastro,
        DateTime DtaAlteracao,
        long CodFormaPagamento);

    private sealed record HaverPendente(
        long Id,
        string DesTipo,
        string DesMotivo,
        decimal ValHaver,
        long CodCliente,
        DateTime DtaCadastro,
        long CodUsuarioCadastro,
        long CodUsuarioAlteracao);

    private sealed record TrocaPendente(
        string NumCupom,
        long NumCaixa,
        decimal ValCupom,
        long CodEmpresa,
        long CodLoja,
        long CodUsuarioCadastro,
        long CodUsuarioAlteracao,
        long IdTrocaOrigem,
        bool BolQuitado,
        string DesMotivo,
        DateTime DtaCadastro);

    private sealed record AudPendente(
        long Id,
        long CodEmpresa,
        long CodLoja,
        long CodUsuario,
        long CodFiscal,
        long CodUsuarioOperador,
        DateTime DtaCadastro,
        string TpoRegistro,
        long NumCaixa,
        long NumCupom,
        string DesObs,
        decimal Valor);

    /// <summary>
    /// Internal because the internal AvisoNfceSemXml takes it as a parameter.
    /// </summary>
    internal sealed record VendaPendente(
        long CodVenda,
        long NumCupom,
        long NumNfce,
        long NumCaixa,
        long CodOs,
        bool FlgCancelado,
        bool FlgImportaPreVenda,
        decimal ValFrete,
        DateTime DtaVenda,
        decimal ValDesconto,
        decimal ValTotal,
        decimal ValTroco,
        decimal ValTotalPagamento,
        string TpoVenda,
        long CodVendaOrigem,
        long CodCliente,
        long CodVendedor,
        string ObsVenda,
        string ObsInterno,
        long IdEfeitoLocal,
        string ChaveNfce,
        string ProtocoloNfce,
        bool FlgNfe,
        long NumNf,
        long SerieNfe);

    /// <summary>
    /// CodPreVenda is already resolved by the items query, and 0 means it is not sent.
    /// </summary>
    private sealed record ItemPendente(
        decimal QtdItem,
        decimal ValUnitario,
        decimal ValCusto,
        decimal ValDesconto,
        decimal ValDescontoVenda,
        decimal ValAcrescimoVenda,
        decimal Subtotal,
        long CodPlu,
        DateTime DtaCadastro,
        DateTime DtaAlteracao,
        string DesPisCst,
        decimal ValAliqPis,
        decimal ValPis,
        string DesCofinsCst,
        decimal ValAliqCofins,
        decimal ValCofins,
        bool FlgMovimentaEstoque,
        bool FlgTransformado,
        long CodPreVenda,
        string DesDescricaoProduto);

    /// <summary>
    /// DtaVencimento falls back to the sale date, then to the current date, so the payload always
    /// has a due date.
    /// </summary>
    private sealed record FormaPendente(
        long CodFormaPagamento,
        decimal ValPagamento,
        DateTime DtaVencimento,
        long NumDias,
        long NumParcela,
        long QtdMeses,
        decimal ValTroco,
        long TpoForma,
        long CodTaxaCartaoItem,
        long QtdParcelaTaxaCartao,
        decimal PerTaxaCartao,
        string CodAutorizacaoCartao,
        long NumOs);

    // Timeout aplicado a cada request à API.
    private static readonly TimeSpan Timeout20s = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Used for every date format in the payloads and for the troca cupom text, so output does not
    /// depend on the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = CultureInfo.InvariantCulture;
}
