/*
 * Reads and writes the PDV's local PostgreSQL copy of receivable titles and their settlements,
 * with every query scoped by the company, store and, in places, till numbers given to the
 * constructor. Each read method opens its own connection through the factory, runs one Dapper
 * query, turns nulls into zeros or empty strings in SQL, and returns a materialized list or
 * scalar. SubstituirCacheAsync replaces the local title cache from an ERP list inside one
 * transaction. GravarQuitacaoAsync, after ValidarQuitacao has checked the input, writes a whole
 * settlement inside another transaction, using a lot number taken beforehand from
 * ProximoLoteAsync. Received rows start with flg_enviado false, which the pending queries select
 * and MarcarEnviadoAsync and DesmarcarEnviadoAsync toggle per id.
 */
using System.Data;
using System.Text;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Grava uma quitacao do recebimento na base LOCAL do PDV (PostgreSQL),
/// que tem o mesmo esquema do ERP.
///
///   1. NAO HA UPDATE EM tb_financeiro_titulo ao quitar. O titulo original
///      fica INTACTO. Cada quitacao e' um registro NOVO em
///      tb_financeiro_titulo_recebido e, para parcial, um NOVO titulo
///      ABERTO pelo residual ('(PARCIAL) ').
///   2. Baixa de haver como SAIDA em tb_haver_cliente, com o motivo
///      'Saldo Utilizado no Recebimento do PDV, Caixa: {n}'.
///   3. Haver, titulos recebidos, residual, fechamento do recebimento e
///      movimento de caixa de uma quitacao sao gravados em UMA transacao.
/// </summary>
public sealed class RecebimentoAntigoRepositorio
{
    /// <summary>
    /// Connection source for every method; each call opens and disposes its own connection, so no
    /// connection or transaction is shared between calls.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Company and store numbers go into the where clause of almost every query and into every
    /// inserted row, so one instance only sees and writes that pair's data.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// Till number stamped on settlements, closing rows and cash movements. TitulosDoLoteAsync
    /// filters by it, and the withdrawal reason text includes it.
    /// </summary>
    private readonly int _numCaixa;
    /// <summary>
    /// User stamped as creator and last editor on every row GravarQuitacaoAsync writes.
    /// </summary>
    private readonly int _codUsuario;

    private const string SqlRecebido = """
        insert into tb_financeiro_titulo_recebido
          (id, cod_titulo, cod_interno, cod_nfe, cod_venda, dta_cadastro, dta_alteracao,
           des_titulo, dta_entrada, dta_vencimento, flg_quitado, num_parcela, obs_titulo,
           qtd_meses, tpo_parcela, tpo_titulo, val_titulo, cod_categoria,
           cod_usuario_alteracao, cod_usuario_cadastro, cod_conta, cod_empresa, cod_loja,
           cod_parceiro, dta_quitacao, val_desconto, val_acrescimo, val_parcela, cod_nfce,
           cod_forma_pagamento, cod_ordem_servico, cod_titulo_pai, val_recebido,
           num_documento, cod_nfentrada, cod_nfse, dtaentradagrid, cod_boleto,
           des_obs_pagamento, num_lote_pdv, num_caixa, val_total_pago, val_total_troco,
           flg_enviado)
        values
          (nextval('tb_financeiro_titulo_recebido_seq'), @CodTitulo, @CodInterno, @CodNfe,
           @CodVenda, @Agora, @Agora, @DesTitulo, @DtaEntrada, @DtaVencimento, true,
           @NumParcela, @ObsTitulo, @QtdMeses, @TpoParcela, @TpoTitulo, @ValTitulo,
           @CodCategoria, @CodUsuario, @CodUsuario, @CodConta, @CodEmpresa, @CodLoja,
           @CodParceiro, @DtaQuitacao, @ValDesconto, @ValAcrescimo, @ValParcela, @CodNfce,
           @CodForma, @CodOrdemServico, @CodTituloPai, @ValRecebido, @NumDocumento,
           @CodNfEntrada, @CodNfse, @DtaEntradaGrid, @CodBoleto, @DesObsPagamento,
           @NumLote, @NumCaixa, @TotalPago, @TotalTroco, false)
        returning id
        """;

    /// <summary>
    /// Only the factory is checked here. Zero or negative company, store, till or user values are
    /// accepted and are rejected only when GravarQuitacaoAsync validates, so the read methods run
    /// with whatever was passed.
    /// </summary>
    public RecebimentoAntigoRepositorio(
        FabricaConexao fabrica, int codEmpresa, int codLoja,
        int numCaixa, int codUsuario)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
    }

    /// <summary>
    /// Flag do modulo financeiro da loja (tb_loja.flg_modulo_financeiro) e o
    /// tipo atual (tpo_modulo_financeiro_atual), aparado e em maiusculas.
    /// </summary>
    public async Task<(bool Ativo, string Tipo)> ModuloFinanceiroAsync(
        CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The row is read into a nullable tuple. When no store matches, QueryFirstOrDefault
        // returns the default tuple with both members null, and the return below turns that into
        // (false, "").
        var linha = await conexao.QueryFirstOrDefaultAsync<(bool? FlgModulo, string? Tipo)>(
            new CommandDefinition(
                """
                select flg_modulo_financeiro, coalesce(tpo_modulo_financeiro_atual, '')
                from tb_loja where id = @codLoja and cod_empresa = @codEmpresa
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);

        // Example: a stored type of " basico " comes back as "BASICO". A null flag counts as
        // inactive.
        return (linha.FlgModulo.GetValueOrDefault(),
            (linha.Tipo ?? "").Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Autorizacao de quitar do perfil do usuario
    /// (tb_perfil_usuario.bolpdvrecebimento).
    /// </summary>
    public async Task<bool> PerfilPermiteAsync(int codPerfil, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Returns false both when the profile id does not exist and when the column is null, so a
        // missing profile never grants permission.
        return await conexao.ExecuteScalarAsync<bool?>(new CommandDefinition(
            "select bolpdvrecebimento from tb_perfil_usuario where id = @codPerfil",
            new { codPerfil }, cancellationToken: ct)).ConfigureAwait(false) ?? false;
    }

    /// <summary>
    /// Juros e multa por atraso da loja
    /// (tb_loja.val_juros_financeiro / val_multa_financeiro).
    /// </summary>
    public async Task<(decimal Juros, decimal Multa)> JurosMultaAsync(
        CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The ::numeric casts make the columns map to decimal whatever their stored type. A
        // missing store or a null column yields zero through GetValueOrDefault below.
        var linha = await conexao.QueryFirstOrDefaultAsync<(decimal? Juros, decimal? Multa)>(
            new CommandDefinition(
                """
                select val_juros_financeiro::numeric, val_multa_financeiro::numeric
                from tb_loja where id = @codLoja and cod_empresa = @codEmpresa
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);

        return (linha.Juros.GetValueOrDefault(), linha.Multa.GetValueOrDefault());
    }

    /// <summary>
    /// Quantas quitacoes desta loja ainda nao foram transmitidas ao ERP.
    /// </summary>
    public async Task<int> QuitacoesNaoEnviadasAsync(CancellationToken ct = default)
    {
        // This uses the same filter as PendentesDeEnvioAsync, so at a given moment the count
        // equals the length of that list. It includes the residual rows written by
        // GravarQuitacaoAsync, which are also inserted with flg_enviado false.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            select count(*)::int from tb_financeiro_titulo_recebido
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and flg_enviado = false
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Quitacoes desta loja que ainda nao foram transmitidas ao ERP,
    /// em ordem de id.
    /// </summary>
    public async Task<IReadOnlyList<PendenteAntigo>> PendentesDeEnvioAsync(
        CancellationToken ct = default)
    {
        // Every text and number column is coalesced so PendenteAntigo receives empty strings and
        // zeros instead of nulls. Only the two quitation dates and the lot and till numbers can
        // still be null, and rows come in id order, which follows the sequence that generated
        // them.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var linhas = await conexao.QueryAsync<PendenteAntigo>(
            new CommandDefinition(
                """
                select id                                            as Id,
                       cod_titulo                                    as CodTitulo,
                       coalesce(des_titulo, '')                      as DesTitulo,
                       coalesce(tpo_titulo, '')                      as TpoTitulo,
                       coalesce(tpo_parcela, '')                     as TpoParcela,
                       coalesce(qtd_meses, 0)                        as QtdMeses,
                       coalesce(num_parcela, 0)                      as NumParcela,
                       coalesce(cod_parceiro, 0)                     as CodParceiro,
                       cast(dta_entrada as timestamp)                as DtaEntrada,
                       cast(dta_vencimento as timestamp)             as DtaVencimento,
                       dta_quitacao                                  as DtaQuitacao,
                       dta_cadastro                                  as DtaCadastro,
                       cast(coalesce(val_recebido, 0) as numeric)    as ValRecebido,
                       cast(coalesce(val_desconto, 0) as numeric)    as ValDesconto,
                       cast(coalesce(val_acrescimo, 0) as numeric)   as ValAcrescimo,
                       cast(coalesce(val_titulo, 0) as numeric)      as ValTitulo,
                       cast(coalesce(val_parcela, 0) as numeric)     as ValParcela,
                       coalesce(obs_titulo, '')                      as ObsTitulo,
                       coalesce(cod_conta, 0)                        as CodConta,
                       coalesce(cod_forma_pagamento, 0)              as CodFormaPagamento,
                       num_lote_pdv                                  as NumLotePdv,
                       num_caixa                                     as NumCaixa
                from tb_financeiro_titulo_recebido
                where cod_empresa = @codEmpresa and cod_loja = @codLoja and flg_enviado = false
                order by id
                """,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);

        // The collection expression copies the Dapper result into a list, so callers get a
        // materialized snapshot that does not depend on the disposed connection.
        return [.. linhas];
    }

    /// <summary>
    /// Sets flg_enviado to true for one settled row. Because the update also matches company and
    /// store, an id from another store changes nothing, and that raises no error.
    /// </summary>
    public async Task MarcarEnviadoAsync(long id, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_financeiro_titulo_recebido set flg_enviado = true
            where id = @id and cod_empresa = @codEmpresa and cod_loja = @codLoja
            """,
            new { id, codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Desmarca uma quitacao como enviada ao ERP (flg_enviado = false),
    /// mantendo tudo o mais intacto, para que volte a ser enviada na
    /// proxima sincronizacao.
    /// </summary>
    public async Task DesmarcarEnviadoAsync(long id, CancellationToken ct = default)
    {
        // This is the inverse of MarcarEnviadoAsync, with the same company and store scoping, so
        // an unknown id also passes silently.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_financeiro_titulo_recebido set flg_enviado = false
            where id = @id and cod_empresa = @codEmpresa and cod_loja = @codLoja
            """,
            new { id, codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the received rows of one lot for this till and company, in id order. Unlike
    /// ItensDoLoteAsync, it filters by till and not by store, so the same lot number on another
    /// till is not mixed in.
    /// </summary>
    public async Task<IReadOnlyList<TituloDoLoteLocal>> TitulosDoLoteAsync(
        long numLote, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var linhas = await conexao.QueryAsync<TituloDoLoteLocal>(
            new CommandDefinition("""
                select id                                       as Id,
                       cod_titulo                               as CodTitulo,
                       cast(coalesce(val_titulo, 0) as numeric) as ValTitulo
                from tb_financeiro_titulo_recebido
                where num_lote_pdv = @numLote and num_caixa = @numCaixa
                  and cod_empresa = @codEmpresa
                order by id
                """, new { numLote, numCaixa = _numCaixa, codEmpresa = _codEmpresa },
                cancellationToken: ct)).ConfigureAwait(false);

        return [.. linhas];
    }

    /// <summary>
    /// Lista os lotes gravados localmente, agrupando as quitacoes do mesmo
    /// lote (num_lote_pdv + num_caixa).
    ///
    /// Filtrado por cod_parceiro quando codParceiro &gt; 0.
    /// Quando de/ate sao fornecidos, considera apenas as quitacoes com
    /// cast(dta_cadastro as date) &gt;= de e &lt;= ate.
    /// Ordenado por data decrescente e numero do lote decrescente.
    /// </summary>
    public async Task<IReadOnlyList<LoteRecebidoAntigo>> LotesRecebidosAsync(
        long codParceiro, DateTime? de, DateTime? ate,
        CancellationToken ct = default)
    {
        // Groups received rows into one line per lot. Residual rows from GravarQuitacaoAsync have
        // no num_lote_pdv, so the not-null condition leaves them out.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // ValTotalPago and ValTotalTroco are in the group by, not summed. GravarQuitacaoAsync
        // copies the same lot totals into every row of the lot, so the lot still collapses into
        // one group while val_recebido is summed across its titles. Example: two titles receiving
        // 30 and 20 in one lot paid with 60 give one line with pago 60, troco 10 and recebido 50.
        var sql = new StringBuilder("""
            select r.num_lote_pdv                                    as NumLotePdv,
                   coalesce(r.num_caixa, 0)                          as NumCaixa,
                   cast(cast(r.dta_cadastro as date) as timestamp)    as DtaCadastro,
                   coalesce(r.cod_parceiro, 0)                       as CodParceiro,
                   coalesce(p.des_nome, '')                          as DesNome,
                   cast(coalesce(r.val_total_pago, 0) as numeric)    as ValTotalPago,
                   cast(coalesce(r.val_total_troco, 0) as numeric)   as ValTotalTroco,
                   cast(coalesce(sum(r.val_recebido), 0) as numeric) as ValRecebido
            from tb_financeiro_titulo_recebido r
            left join tb_pessoa p on r.cod_parceiro = p.cod_pessoa
            where r.cod_empresa = @codEmpresa
              and r.cod_loja = @codLoja
              and r.num_lote_pdv is not null
              and cast(r.dta_cadastro as date) > '2023-08-08'
            """);

        // Zero or a negative partner code means all partners; the parameter is still sent but is
        // not referenced.
        if (codParceiro > 0)
            sql.Append(" and r.cod_parceiro = @codParceiro ");

        // The date range applies only when both ends are given; if either is null, no date filter
        // is added. between is inclusive at both ends, and the values are passed with their time
        // removed below.
        if (de.HasValue && ate.HasValue)
            sql.Append(" and cast(r.dta_cadastro as date) between @de and @ate ");

        // Rows of one lot created on different calendar days would fall into separate groups,
        // because the cast date is part of the grouping key.
        sql.Append("""
             group by r.num_lote_pdv, r.num_caixa, cast(r.dta_cadastro as date),
                      r.cod_parceiro, p.des_nome, r.val_total_pago, r.val_total_troco
             order by cast(r.dta_cadastro as date) desc, r.num_lote_pdv desc
            """);

        var linhas = await conexao.QueryAsync<LoteRecebidoAntigo>(
            new CommandDefinition(sql.ToString(),
                new
                {
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    codParceiro,
                    de = de?.Date,
                    ate = ate?.Date
                },
                cancellationToken: ct)).ConfigureAwait(false);

        return [.. linhas];
    }

    /// <summary>
    /// Lists the titles of one lot within this company and store, with payment method and partner
    /// names. The left joins keep a row whose method or partner is missing, with empty text in its
    /// place.
    /// </summary>
    public async Task<IReadOnlyList<ItemDoLoteAntigo>> ItensDoLoteAsync(
        long numLote, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var linhas = await conexao.QueryAsync<ItemDoLoteAntigo>(
            new CommandDefinition("""
                select r.cod_titulo                                    as CodTitulo,
                       coalesce(r.des_titulo, '')                      as DesTitulo,
                       coalesce(p.des_nome, '')                        as DesNome,
                       cast(r.dta_vencimento as timestamp)             as DtaVencimento,
                       cast(coalesce(r.val_titulo, 0) as numeric)      as ValTitulo,
                       cast(coalesce(r.val_total_pago, 0) as numeric)  as ValTotalPago,
                       cast(coalesce(r.val_total_troco, 0) as numeric) as ValTotalTroco,
                       coalesce(f.des_forma, '')                       as DesForma,
                       coalesce(r.num_caixa, 0)                        as NumCaixa,
                       r.dta_cadastro                                  as DtaCadastro,
                       cast(coalesce(r.val_acrescimo, 0) as numeric)   as ValAcrescimo,
                       coalesce(r.des_obs_pagamento, '')               as DesObsPagamento
                from tb_financeiro_titulo_recebido r
                left join tb_financeiro_forma_pagamento f
                  on r.cod_forma_pagamento = f.cod_forma
                left join tb_pessoa p on r.cod_parceiro = p.cod_pessoa
                where r.num_lote_pdv = @numLote
                  and r.cod_empresa = @codEmpresa
                  and r.cod_loja = @codLoja
                order by r.id
                """, new { numLote, codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);

        return [.. linhas];
    }

    /// <summary>
    /// Substitui TODO o cache de titulos da loja: apaga as linhas da
    /// (empresa, loja) e reinsere a partir da lista vinda do ERP. Titulos
    /// sem forma de pagamento recebem a primeira forma de dinheiro da loja.
    ///
    /// O insert e o delete rodam na mesma transacao para nao deixar o
    /// caixa lendo uma janela vazia ou pela metade no meio do replace.
    /// </summary>
    public async Task SubstituirCacheAsync(
        IReadOnlyList<TituloDoErpAntigo> titulos, CancellationToken ct = default)
    {
        // A null list throws before any connection is opened. An empty list is accepted and
        // empties the cache for this company and store.
        ArgumentNullException.ThrowIfNull(titulos);

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Finds the fallback payment method before the transaction starts: the first row returned
        // with tpo_forma 0 for this company and store. If none exists, GetValueOrDefault gives 0,
        // and titles without their own method are stored with code 0.
        var formaPadrao = (await conexao.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            select cod_forma from tb_financeiro_forma_pagamento
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and tpo_forma = 0
            limit 1
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct)).ConfigureAwait(false)).GetValueOrDefault();

        // Delete and inserts share this transaction. If any insert fails, the transaction is
        // disposed without commit and rolled back, so the previous cache stays whole.
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Only this company and store's rows are removed, and the original titles are not kept:
        // the cache is rebuilt entirely from the list.
        await conexao.ExecuteAsync(new CommandDefinition(
            "delete from tb_financeiro_titulo where cod_empresa = @codEmpresa and cod_loja = @codLoja",
            new { codEmpresa = _codEmpresa, codLoja = _codLoja },
            tx, cancellationToken: ct)).ConfigureAwait(false);

        // One local timestamp is taken for the whole batch. It stands in for missing creation and
        // change dates, and its date part for missing entry and due dates.
        var hoje = DateTime.Now;
        foreach (var titulo in titulos)
        {
            // on conflict on cod_titulo turns a repeated code into an update. Example: if the list
            // holds code 7 twice, the second occurrence overwrites the first, and a code 7 left
            // over from another company or store, which the delete above did not touch, is taken
            // over by this company and store.
            await conexao.ExecuteAsync(new CommandDefinition(
                """
                insert into tb_financeiro_titulo
                  (cod_titulo, des_titulo, tpo_titulo, qtd_meses, num_parcela, tpo_parcela,
                   cod_parceiro, dta_cadastro, dta_alteracao, dta_entrada, dta_vencimento,
                   val_recebido, val_titulo, val_desconto, val_acrescimo, val_parcela,
                   flg_quitado, obs_titulo, cod_conta, val_original, cod_forma_pagamento,
                   cod_empresa, cod_loja)
                values
                  (@CodTitulo, @DesTitulo, @TpoTitulo, @QtdMeses, @NumParcela, @TpoParcela,
                   @CodParceiro, @DtaCadastro, @DtaAlteracao, @DtaEntrada, @DtaVencimento,
                   @ValRecebido, @ValTitulo, @ValDesconto, @ValAcrescimo, @ValParcela,
                   @FlgQuitado, @ObsTitulo, @CodConta, @ValTitulo, @CodForma,
                   @CodEmpresa, @CodLoja)
                on conflict (cod_titulo) do update set
                   des_titulo = @DesTitulo, tpo_titulo = @TpoTitulo, qtd_meses = @QtdMeses,
                   num_parcela = @NumParcela, tpo_parcela = @TpoParcela,
                   cod_parceiro = @CodParceiro, dta_cadastro = @DtaCadastro,
                   dta_alteracao = @DtaAlteracao, dta_entrada = @DtaEntrada,
                   dta_vencimento = @DtaVencimento, val_recebido = @ValRecebido,
                   val_titulo = @ValTitulo, val_desconto = @ValDesconto,
                   val_acrescimo = @ValAcrescimo, val_parcela = @ValParcela,
                   flg_quitado = @FlgQuitado, obs_titulo = @ObsTitulo,
                   cod_conta = @CodConta, val_original = @ValTitulo,
                   cod_forma_pagamento = @CodForma, cod_empresa = @CodEmpresa,
                   cod_loja = @CodLoja
                """,
                new
                {
                    CodTitulo = titulo.IdTitulo,
                    DesTitulo = titulo.DesTitulo ?? "",
                    TpoTitulo = titulo.TpoTitulo ?? "",
                    QtdMeses = titulo.QtdParcelas,
                    titulo.NumParcela,
                    TpoParcela = titulo.TpoParcela ?? "",
                    CodParceiro = titulo.IdCliente,
                    DtaCadastro = titulo.DtaCadastro ?? hoje,
                    DtaAlteracao = titulo.DtaAlteracao ?? hoje,
                    DtaEntrada = (titulo.DtaEntrada ?? hoje).Date,
                    DtaVencimento = (titulo.DtaVencimento ?? hoje).Date,
                    titulo.ValRecebido,
                    titulo.ValTitulo,
                    titulo.ValDesconto,
                    titulo.ValAcrescimo,
                    titulo.ValParcela,
                    titulo.FlgQuitado,
                    ObsTitulo = titulo.ObsTitulo ?? "",
                    CodConta = titulo.IdConta,
                    CodForma = titulo.IdFormaPagamentoLancamento > 0
                        ? titulo.IdFormaPagamentoLancamento
                        : formaPadrao,
                    CodEmpresa = _codEmpresa,
                    CodLoja = _codLoja
                }, tx, cancellationToken: ct)).ConfigureAwait(false);
        }

        // The commit is the only point where the new cache becomes visible; cancellation before it
        // rolls everything back.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Titulos em aberto da loja, sem os de forma de pagamento tipo 2 e 3,
    /// ordenados pelo vencimento. Filtros opcionais por periodo de entrada,
    /// parceiro e apenas vencidos.
    /// </summary>
    public async Task<IReadOnlyList<TituloAbertoAntigo>> TitulosAbertosAsync(
        long codParceiro, DateTime? entradaDe, DateTime? entradaAte,
        bool apenasVencidos, CancellationToken ct = default)
    {
        // Open titles for this company and store, with partner and payment-method data and the
        // days overdue computed in the database.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // DiasAtraso is the current date minus the due date in whole days. A title due three days
        // from now gives -3, and one due today gives 0. Because the payment method is left-joined
        // and then compared with tpo_forma, a title whose method has no match has a null
        // tpo_forma, fails both comparisons and is left out; OcultosPorFormaAsync counts those
        // titles.
        var sql = new StringBuilder("""
            select t.cod_titulo                                  as CodTitulo,
                   coalesce(t.cod_interno, 0)                    as CodInterno,
                   coalesce(t.cod_nfe, 0)                        as CodNfe,
                   coalesce(t.des_titulo, '')                    as DesTitulo,
                   cast(t.dta_entrada as timestamp)              as DtaEntrada,
                   cast(t.dta_vencimento as timestamp)           as DtaVencimento,
                   (current_date - cast(t.dta_vencimento as date))::int as DiasAtraso,
                   coalesce(t.num_parcela, 0)                    as NumParcela,
                   coalesce(t.qtd_meses, 0)                      as QtdMeses,
                   coalesce(t.tpo_parcela, '')                   as TpoParcela,
                   coalesce(t.tpo_titulo, '')                    as TpoTitulo,
                   coalesce(t.obs_titulo, '')                    as ObsTitulo,
                   cast(coalesce(t.val_parcela, 0) as numeric)   as ValParcela,
                   cast(coalesce(t.val_titulo, 0) as numeric)    as ValTitulo,
                   cast(coalesce(t.val_desconto, 0) as numeric)  as ValDesconto,
                   cast(coalesce(t.val_acrescimo, 0) as numeric) as ValAcrescimo,
                   cast(coalesce(t.val_original, 0) as numeric)  as ValOriginal,
                   cast(coalesce(t.val_recebido, 0) as numeric)  as ValRecebido,
                   coalesce(t.cod_categoria, 0)                  as CodCategoria,
                   coalesce(t.cod_conta, 0)                      as CodConta,
                   coalesce(t.cod_parceiro, 0)                   as CodParceiro,
                   coalesce(t.cod_nfce, 0)                       as CodNfce,
                   coalesce(t.cod_forma_pagamento, 0)            as CodFormaPagamento,
                   coalesce(t.cod_ordem_servico, 0)              as CodOrdemServico,
                   coalesce(t.cod_titulo_pai, 0)                 as CodTituloPai,
                   coalesce(t.num_documento, '')                 as NumDocumento,
                   coalesce(t.cod_nfentrada, 0)                  as CodNfEntrada,
                   coalesce(t.cod_nfse, 0)                       as CodNfse,
                   coalesce(t.dtaentradagrid, '')                as DtaEntradaGrid,
                   coalesce(t.cod_boleto, 0)                     as CodBoleto,
                   coalesce(p.des_nome, '')                      as DesNome,
                   coalesce(p.num_cpf, '')                       as NumCpf
            from tb_financeiro_titulo t
            left join tb_pessoa p on t.cod_parceiro = p.cod_pessoa
            left join tb_financeiro_forma_pagamento f
              on t.cod_forma_pagamento = f.cod_forma
            where t.cod_empresa = @codEmpresa
              and t.cod_loja = @codLoja
              and t.flg_quitado = false
              and f.tpo_forma <> 2
              and f.tpo_forma <> 3
            """);

        // The entry-date range requires both ends, as in LotesRecebidosAsync; with only one end
        // given, it is ignored.
        if (entradaDe.HasValue && entradaAte.HasValue)
            sql.Append(" and cast(t.dta_entrada as date) between @entradaDe and @entradaAte ");

        if (codParceiro > 0)
            sql.Append(" and t.cod_parceiro = @codParceiro ");

        // The comparison is <= current_date, so titles due today count as overdue here even though
        // their DiasAtraso is 0.
        if (apenasVencidos)
            sql.Append(" and cast(t.dta_vencimento as date) <= current_date ");

        sql.Append(" order by t.dta_vencimento asc");

        var linhas = await conexao.QueryAsync<TituloAbertoAntigo>(
            new CommandDefinition(sql.ToString(),
                new
                {
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    codParceiro,
                    entradaDe = entradaDe?.Date,
                    entradaAte = entradaAte?.Date
                },
                cancellationToken: ct)).ConfigureAwait(false);

        return [.. linhas];
    }

    /// <summary>
    /// Quantos titulos em aberto ficam fora da lista por terem uma forma de
    /// pagamento que nao existe na base local, com os mesmos filtros de
    /// <see cref="TitulosAbertosAsync"/>.
    /// </summary>
    public async Task<int> OcultosPorFormaAsync(
        long codParceiro, DateTime? entradaDe, DateTime? entradaAte,
        bool apenasVencidos, CancellationToken ct = default)
    {
        // Counts the open titles whose payment-method code matches no row in the payment-method
        // table, which are exactly the rows TitulosAbertosAsync drops through its null comparison.
        // It appends the same optional filters so the two numbers refer to the same selection.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // The existence check is not limited to this company or store, so a matching method code
        // registered anywhere counts as existing.
        var sql = new StringBuilder("""
            select count(*)::int
            from tb_financeiro_titulo t
            where t.cod_empresa = @codEmpresa
              and t.cod_loja = @codLoja
              and t.flg_quitado = false
              and not exists (select 1 from tb_financeiro_forma_pagamento f
                              where f.cod_forma = t.cod_forma_pagamento)
            """);

        if (entradaDe.HasValue && entradaAte.HasValue)
            sql.Append(" and cast(t.dta_entrada as date) between @entradaDe and @entradaAte ");

        if (codParceiro > 0)
            sql.Append(" and t.cod_parceiro = @codParceiro ");

        if (apenasVencidos)
            sql.Append(" and cast(t.dta_vencimento as date) <= current_date ");

        return await conexao.ExecuteScalarAsync<int>(
            new CommandDefinition(sql.ToString(),
                new
                {
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    codParceiro,
                    entradaDe = entradaDe?.Date,
                    entradaAte = entradaAte?.Date
                },
                cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the use of a customer's credit balance as a SAIDA row in tb_haver_cliente, using the
    /// caller's connection and transaction so it commits or rolls back with the rest of the
    /// settlement. The returned task is not awaited here; GravarQuitacaoAsync awaits it.
    /// </summary>
    private Task BaixarHaverAsync(
        IDbConnection conexao,
        IDbTransaction tx,
        HaverDoRecebimento haver,
        DateTime agora,
        CancellationToken ct)
    {
        return conexao.ExecuteAsync(new CommandDefinition(
            """
            insert into tb_haver_cliente
              (id, des_motivo, des_tipo, dta_alteracao, dta_cadastro, val_haver,
               cod_cliente, cod_empresa, cod_loja, cod_usuario_alteracao,
               flg_enviado, cod_usuario_cadastro)
            values
              (nextval('tb_comprovante_troca_seq'), @motivo, 'SAIDA', @agora, @agora,
               @valor, @codCliente, @codEmpresa, @codLoja, @codUsuario,
               false, @codUsuario)
            """, new
            {
                motivo = $"Saldo Utilizado no Recebimento do PDV, Caixa: {_numCaixa}",
                agora,
                valor = haver.Valor,
                codCliente = haver.CodCliente,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                codUsuario = _codUsuario
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Takes the next lot number from its sequence on a separate connection, outside any
    /// transaction. A PostgreSQL sequence value is not returned on rollback, so a settlement that
    /// fails after this call leaves a gap in lot numbers.
    /// </summary>
    public async Task<long> ProximoLoteAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
            "select nextval('tb_recebimento_lote_seq')", cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one complete settlement atomically and returns the new ids. Validation runs first, so
    /// invalid input throws before a connection is opened. Inside the transaction the order is:
    /// balance withdrawal, one received row per settled title, the optional residual title with its
    /// received row, the closing row, the cash movement, and the commit.
    /// </summary>
    public async Task<QuitacaoAntigaGravada> GravarQuitacaoAsync(
        QuitacaoAntiga quitacao, CancellationToken ct = default)
    {
        ValidarQuitacao(quitacao);

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Disposing this transaction without the commit at the end rolls everything back, so an
        // exception or cancellation at any step leaves no partial settlement.
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // One local timestamp is shared by every row of the settlement, which keeps their creation
        // and change times identical.
        var agora = DateTime.Now;
        var ids = new List<long>();

        if (quitacao.Haver is { } haver)
            await BaixarHaverAsync(conexao, tx, haver, agora, ct).ConfigureAwait(false);

        foreach (var q in quitacao.Quitados)
        {
            // Each received row's id is collected in the same order as quitacao.Quitados, so
            // ids[i] belongs to the i-th settled title.
            var id = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
                SqlRecebido,
                ParametrosRecebido(q, quitacao, agora),
                tx, cancellationToken: ct)).ConfigureAwait(false);
            ids.Add(id);
        }

        // Both stay 0 when no residual exists, and callers can test for that.
        long idResidual = 0, codTituloResidual = 0;
        if (quitacao.Residual is { } residual)
        {
            // The residual title's code is taken from the sequence first because the same code
            // must go into tb_financeiro_titulo and into its received row below.
            codTituloResidual = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
                "select nextval('tb_financeiro_titulo_seq')", null, tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // One parameter object serves both residual inserts. Example: if the origin title is
            // "Parcela 2" and 40 remains, a new open title "(PARCIAL) Parcela 2" is created with
            // val_parcela and val_titulo both 40, keeping the origin's due date or, when it has
            // none, today.
            var parametros = new
            {
                CodTitulo = codTituloResidual,
                CodForma = residual.Origem.CodFormaPagamento,
                DesTitulo = "(PARCIAL) " + residual.Origem.DesTitulo,
                residual.Origem.TpoTitulo,
                residual.Origem.TpoParcela,
                residual.Origem.CodParceiro,
                Agora = agora,
                DtaEntrada = agora.Date,
                DtaVencimento = (residual.Origem.DtaVencimento ?? agora).Date,
                residual.Valor,
                residual.ObsTitulo,
                residual.Origem.CodConta,
                CodEmpresa = _codEmpresa,
                CodLoja = _codLoja
            };

            // The residual becomes a new open title in the cache table, while the origin title row
            // is left unchanged.
            await conexao.ExecuteAsync(new CommandDefinition(
                """
                insert into tb_financeiro_titulo
                  (cod_titulo, cod_forma_pagamento, des_titulo, tpo_titulo, tpo_parcela,
                   cod_parceiro, dta_cadastro, dta_alteracao, dta_entrada, dta_vencimento,
                   val_parcela, val_titulo, flg_quitado, obs_titulo, cod_conta,
                   cod_empresa, cod_loja)
                values
                  (@CodTitulo, @CodForma, @DesTitulo, @TpoTitulo, @TpoParcela,
                   @CodParceiro, @Agora, @Agora, @DtaEntrada, @DtaVencimento,
                   @Valor, @Valor, false, @ObsTitulo, @CodConta,
                   @CodEmpresa, @CodLoja)
                """, parametros, tx, cancellationToken: ct)).ConfigureAwait(false);

            // The residual also gets a row in tb_financeiro_titulo_recebido, with flg_quitado
            // false and no lot or till number. That keeps it out of the lot listings but not out
            // of the pending-send queries.
            idResidual = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                insert into tb_financeiro_titulo_recebido
                  (id, cod_titulo, cod_forma_pagamento, des_titulo, tpo_titulo, tpo_parcela,
                   cod_parceiro, dta_cadastro, dta_alteracao, dta_entrada, dta_vencimento,
                   val_parcela, val_titulo, flg_quitado, obs_titulo, cod_conta,
                   cod_empresa, flg_enviado, cod_loja)
                values
                  (nextval('tb_financeiro_titulo_recebido_seq'), @CodTitulo, @CodForma,
                   @DesTitulo, @TpoTitulo, @TpoParcela, @CodParceiro, @Agora, @Agora,
                   @DtaEntrada, @DtaVencimento, @Valor, @Valor, false, @ObsTitulo,
                   @CodConta, @CodEmpresa, false, @CodLoja)
                returning id
                """, parametros, tx, cancellationToken: ct)).ConfigureAwait(false);
        }

        // One closing row per settlement records the totals. Its quitation date keeps only the
        // date part, while the received rows store the full DataQuitacao.
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            insert into tb_fechamento_recebimento
              (id, dta_cadastro, cod_usuario_cadastro, cod_empresa, cod_loja,
               num_caixa, dta_quitacao, cod_forma_pagamento, val_troco, val_recebido)
            values
              (nextval('tb_fechamento_recebimento_seq'), @agora, @codUsuario,
               @codEmpresa, @codLoja, @numCaixa, @dtaQuitacao, @codForma,
               @troco, @recebido)
            """,
            new
            {
                agora,
                codUsuario = _codUsuario,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                numCaixa = _numCaixa,
                dtaQuitacao = quitacao.DataQuitacao.Date,
                codForma = quitacao.CodFormaPagamento,
                troco = quitacao.TotalTroco,
                recebido = quitacao.TotalPago
            }, tx, cancellationToken: ct)).ConfigureAwait(false);

        // The cash movement records the net amount that stayed in the till. Example: paid 100 with
        // 20 change gives a val_total of 80. Validation guarantees change never exceeds the amount
        // paid, so this value is never negative.
        var idMovimento = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            insert into tb_movimento_caixa
              (id, flg_enviado, dta_cadastro, dta_alteracao, des_motivo,
               dta_movimentacao, num_caixa, tpo_registro, val_total,
               cod_usuario_alteracao, cod_usuario_cadastro,
               cod_forma_pagamento, cod_empresa, cod_loja)
            values
              (nextval('tb_mov_caixa_seq'), false, @agora, @agora, 'RECEBIMENTO',
               @agora, @numCaixa, 'RECEBIMENTO', @valor,
               @codUsuario, @codUsuario, @codForma, @codEmpresa, @codLoja)
            returning id
            """,
            new
            {
                agora,
                numCaixa = _numCaixa,
                valor = quitacao.TotalPago - quitacao.TotalTroco,
                codUsuario = _codUsuario,
                codForma = quitacao.CodFormaPagamento,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja
            }, tx, cancellationToken: ct)).ConfigureAwait(false);

        await tx.CommitAsync(ct).ConfigureAwait(false);
        // The timestamp is returned so callers can show or match the exact creation time written
        // on every row.
        return new QuitacaoAntigaGravada(ids, idResidual, codTituloResidual, idMovimento, agora);
    }

    /// <summary>
    /// Builds the parameter object for SqlRecebido. Per-title amounts (ValTitulo, ValParcela,
    /// ValRecebido, ObsTitulo, DesObsPagamento) come from the QuitadoAntigo itself, descriptive
    /// data from its Dados, and the lot, payment method and totals from the whole settlement.
    /// cod_venda receives the same value as CodNfe. Missing entry or due dates fall back to the
    /// settlement date's day.
    /// </summary>
    private object ParametrosRecebido(
        QuitadoAntigo q, QuitacaoAntiga quitacao, DateTime agora) => new
    {
        q.Dados.CodTitulo,
        q.Dados.CodInterno,
        q.Dados.CodNfe,
        CodVenda = q.Dados.CodNfe,
        Agora = agora,
        q.Dados.DesTitulo,
        DtaEntrada = q.Dados.DtaEntrada?.Date ?? agora.Date,
        DtaVencimento = q.Dados.DtaVencimento?.Date ?? agora.Date,
        q.Dados.NumParcela,
        q.ObsTitulo,
        q.Dados.QtdMeses,
        q.Dados.TpoParcela,
        q.Dados.TpoTitulo,
        q.ValTitulo,
        q.Dados.CodCategoria,
        CodUsuario = _codUsuario,
        q.Dados.CodConta,
        CodEmpresa = _codEmpresa,
        CodLoja = _codLoja,
        q.Dados.CodParceiro,
        DtaQuitacao = quitacao.DataQuitacao,
        q.Dados.ValDesconto,
        q.Dados.ValAcrescimo,
        q.ValParcela,
        q.Dados.CodNfce,
        CodForma = quitacao.CodFormaPagamento,
        q.Dados.CodOrdemServico,
        q.Dados.CodTituloPai,
        q.ValRecebido,
        q.Dados.NumDocumento,
        q.Dados.CodNfEntrada,
        q.Dados.CodNfse,
        q.Dados.DtaEntradaGrid,
        q.Dados.CodBoleto,
        DesObsPagamento = q.DesObsPagamento,
        NumLote = quitacao.NumLote,
        NumCaixa = _numCaixa,
        TotalPago = quitacao.TotalPago,
        TotalTroco = quitacao.TotalTroco
    };

    /// <summary>
    /// Checks the instance's scoping values and the settlement before anything is written. Each
    /// failure throws an ArgumentException or ArgumentOutOfRangeException naming the settlement, so
    /// a misconfigured terminal also surfaces here rather than in the constructor.
    /// </summary>
    private void ValidarQuitacao(QuitacaoAntiga quitacao)
    {
        ArgumentNullException.ThrowIfNull(quitacao);

        if (_codEmpresa <= 0 || _codLoja <= 0)
            throw new ArgumentException(
                "Empresa e loja do terminal devem estar preenchidas.", nameof(quitacao));

        if (_numCaixa <= 0)
            throw new ArgumentException("Numero do caixa invalido.", nameof(quitacao));

        if (_codUsuario <= 0)
            throw new ArgumentException("Usuario do recebimento invalido.", nameof(quitacao));

        if (quitacao.NumLote <= 0)
            throw new ArgumentOutOfRangeException(nameof(quitacao),
                "Numero do lote deve ser maior que zero.");

        if (quitacao.CodFormaPagamento <= 0)
            throw new ArgumentException("Forma de pagamento invalida.", nameof(quitacao));

        // Zero is rejected as well, so every recorded settlement has received some money.
        if (quitacao.TotalPago <= 0m)
            throw new ArgumentException(
                "Total pago deve ser maior que zero.", nameof(quitacao));

        // Example: paid 50 with 60 change is rejected, while paid 50 with 50 change passes and
        // gives a cash movement of 0.
        if (quitacao.TotalTroco < 0m || quitacao.TotalTroco > quitacao.TotalPago)
            throw new ArgumentException(
                "Troco deve estar entre zero e o total pago.", nameof(quitacao));

        // A null or empty list is rejected, so every settlement writes at least one received row.
        if (quitacao.Quitados == null || quitacao.Quitados.Count == 0)
            throw new ArgumentException(
                "Quitacao deve conter ao menos um titulo.", nameof(quitacao));

        foreach (var q in quitacao.Quitados)
        {
            // Each title must reference a positive code. Zero amounts are allowed, but negative
            // ones are not.
            if (q.Dados == null || q.Dados.CodTitulo <= 0)
                throw new ArgumentException(
                    "Titulo da quitacao invalido.", nameof(quitacao));

            if (q.ValRecebido < 0m)
                throw new ArgumentException(
                    "Valor recebido de cada titulo nao pode ser negativo.", nameof(quitacao));

            if (q.ValTitulo < 0m)
                throw new ArgumentException(
                    "Valor do titulo quitado nao pode ser negativo.", nameof(quitacao));
        }

        // A residual of zero or less would create an open title with no balance, so a residual
        // must be positive when present; leaving it null means no residual is written.
        if (quitacao.Residual is { } residual && residual.Valor <= 0m)
            throw new ArgumentException(
                "Titulo residual so' existe com valor positivo.", nameof(quitacao));

        // A withdrawal, when present, needs both a customer and a positive amount, because
        // BaixarHaverAsync writes them without further checks.
        if (quitacao.Haver is { } haver &&
            (haver.CodCliente <= 0 || haver.Valor <= 0m))
            throw new ArgumentException(
                "Baixa de haver exige cliente e valor positivos.", nameof(quitacao));
    }
}
