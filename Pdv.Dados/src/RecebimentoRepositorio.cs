/*
 * Reads and writes point-of-sale receivables data through Dapper using PostgreSQL SQL, with every
 * statement scoped to the company and store given at construction. The lookup methods read store
 * settings, a profile permission and customers. SubstituirSnapshotAsync replaces the store's
 * instalment rows wholesale, and TitulosAbertosAsync lists the unsettled ones. GravarQuitacaoAsync
 * writes one receipt row per settled instalment, plus a closing row and a cash movement, in one
 * transaction after ValidarQuitacao checks the amounts. Receipt rows start with flg_enviado false,
 * so QuitacoesNaoEnviadasAsync and PendentesDeEnvioAsync report them until
 * MarcarQuitacaoEnviadaAsync sets the flag for each id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Holds no mutable state; the four codes fixed at construction scope every statement, so one
/// instance serves one company, store, till and user.
/// </summary>
public sealed class RecebimentoRepositorio
{
    /// <summary>
    /// Every method opens its own connection from here and disposes it with await using before
    /// returning, so no connection or transaction outlives a call.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// The till number and user code never filter a query; only GravarQuitacaoAsync writes them
    /// into rows and into the receipt observation text.
    /// </summary>
    private readonly int _numCaixa;
    private readonly int _codUsuario;

    /// <summary>
    /// Only the factory is checked for null; the four codes are stored as given, with no range
    /// check.
    /// </summary>
    public RecebimentoRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa, int codUsuario)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
    }

    /// <summary>
    /// Le do banco o flag do modulo financeiro da loja e o tipo de modulo atual.
    /// </summary>
    public async Task<(bool Habilitado, string Tipo)> ModuloFinanceiroAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Maps the two columns by position into a value tuple; when no store row matches,
        // QueryFirstOrDefaultAsync returns the default tuple with both members null.
        var registro = await conexao.QueryFirstOrDefaultAsync<(bool? flg, string tipo)>(new CommandDefinition(
            """
            select flg_modulo_financeiro, coalesce(tpo_modulo_financeiro_atual, '')
            from tb_loja where id = @codLoja and cod_empresa = @codEmpresa
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        // A null flag counts as disabled and the type is trimmed and upper-cased, so ' rb ' comes
        // back as 'RB' and a missing store row as (false, "").
        return (registro.flg ?? false, (registro.tipo ?? "").Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Reads the bolpdvrecebimento column of the given profile; a missing profile and a null column
    /// both give false.
    /// </summary>
    public async Task<bool> PerfilPermiteAsync(int codPerfil, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var permite = await conexao.ExecuteScalarAsync<bool?>(new CommandDefinition(
            "select bolpdvrecebimento from tb_perfil_usuario where id = @codPerfil",
            new { codPerfil }, cancellationToken: ct)).ConfigureAwait(false);
        return permite ?? false;
    }

    /// <summary>
    /// Builds the customer search in three parts: a fixed select of the store's partners whose
    /// tpo_parceiro is 'C' or 'FN', then an OR group of the filters the inputs enable, then an
    /// ordering that ranks the closest matches first.
    /// </summary>
    public async Task<IReadOnlyList<ClienteFinanceiro>> BuscarClientesAsync(
        long? codInterno, string? nomeOuCpf, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var sql =
            """
            select p.cod_pessoa               as CodPessoa,
                   coalesce(p.cod_interno, 0) as CodInterno,
                   coalesce(p.des_nome, '')   as Nome,
                   coalesce(p.num_cpf, '')    as Cpf,
                   coalesce(p.des_fantasia, '') as Fantasia,
                   trim(coalesce(p.des_endereco, '') || ' ' || coalesce(p.num_endereco, '')) as Endereco,
                   coalesce(p.des_complemento, '') as Complemento,
                   coalesce(p.des_bairro, '')  as Bairro,
                   coalesce(p.num_cep, '')     as Cep,
                   coalesce(c.des_cidade, '')  as Cidade,
                   coalesce(e.des_sigla, '')   as Uf,
                   coalesce(p.des_observacao, '') as Observacao,
                   coalesce(p.flg_bloqueado, false)             as FlgBloqueado,
                   coalesce(p.des_alerta_pdv, '')               as DesAlertaPdv,
                   cast(coalesce(p.cod_vendedor, 0) as bigint)  as CodVendedor,
                   cast(coalesce(p.val_percentual_desconto_fidelidade, 0) as numeric)
                                                                as PercDescontoFidelidade,
                   coalesce(p.num_telefone, '')                 as Telefone,
                   coalesce(p.num_celular, '')                  as Celular
            from tb_pessoa p
            left join tb_cidade c on p.cod_cidade = c.cod_cidade
            left join tb_estado e on c.cod_estado = e.cod_estado
            where p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
              and p.tpo_parceiro in ('C', 'FN')
            """;
        // Only a positive internal code filters; null, zero or a negative value becomes null,
        // which drops both the code condition and the code-first ordering.
        var codigo = codInterno is > 0 ? codInterno : null;
        var temNome = !string.IsNullOrWhiteSpace(nomeOuCpf);
        // The digits-only and document forms come from BuscaDeCliente, and each adds its
        // conditions below only when it returns a non-empty string.
        var digitos = BuscaDeCliente.SoDigitos(nomeOuCpf);
        var documento = BuscaDeCliente.Documento(nomeOuCpf);
        var condicoes = new System.Collections.Generic.List<string>();
        // The collected conditions are later joined with OR, so a row is returned when any single
        // filter matches, not all of them.
        if (codigo.HasValue) condicoes.Add("p.cod_interno = @codigo");
        // Five text columns share the same @filtro pattern and are compared after upper(), which
        // is why the search text is upper-cased further down.
        if (temNome)
        {
            condicoes.Add("upper(p.des_nome) like @filtro");
            condicoes.Add("upper(p.num_cpf) like @filtro");
            condicoes.Add("upper(coalesce(p.des_fantasia, '')) like @filtro");
            condicoes.Add("upper(coalesce(p.num_telefone, '')) like @filtro");
            condicoes.Add("upper(coalesce(p.num_celular, '')) like @filtro");
        }
        // Strips everything except digits and capital letters from the stored document, so
        // formatted and unformatted values compare equal against the normalized search text.
        if (documento.Length > 0)
            condicoes.Add("regexp_replace(upper(coalesce(p.num_cpf, '')), '[^0-9A-Z]', '', 'g') like @filtroDocumento");
        // Phone and mobile numbers are compared on digits only, so a stored '(11) 9999' matches
        // the digits '119999'.
        if (digitos.Length > 0)
        {
            condicoes.Add("regexp_replace(coalesce(p.num_telefone, ''), '[^0-9]', '', 'g') like @filtroDigitos");
            condicoes.Add("regexp_replace(coalesce(p.num_celular, ''), '[^0-9]', '', 'g') like @filtroDigitos");
        }
        // With no filter at all, the where clause keeps every customer of the store with those
        // partner types.
        if (condicoes.Count > 0)
            sql += " and (" + string.Join(" or ", condicoes) + ") ";
        sql += " order by ";
        // An exact internal-code hit sorts ahead of every name match.
        if (codigo.HasValue) sql += "(case when p.cod_interno = @codigo then 0 else 1 end), ";
        // Names that start with the search text come before names that only contain it, then
        // everything is alphabetical; with an empty search the prefix is just '%', so every name
        // ranks 0 and the order is purely by name.
        sql += """
            (case when upper(p.des_nome) like @prefixo then 0 else 1 end),
                  p.des_nome
            """;
        // Spaces become wildcards: ' abc def ' gives 'ABC%DEF', so @filtro is '%ABC%DEF%' (both
        // words in that order, anything between) and @prefixo is 'ABC%DEF%'.
        var filtro = (nomeOuCpf ?? "").Trim().ToUpperInvariant().Replace(' ', '%');
        // Every parameter is supplied whichever conditions were added, so the parameter object
        // needs no change when a condition is added or removed.
        var itens = await conexao.QueryAsync<ClienteFinanceiro>(new CommandDefinition(sql,
            new
            {
                codEmpresa = _codEmpresa, codLoja = _codLoja, codigo,
                filtro = "%" + filtro + "%", prefixo = filtro + "%",
                filtroDigitos = "%" + digitos + "%",
                filtroDocumento = "%" + documento + "%"
            }, cancellationToken: ct)).ConfigureAwait(false);
        // Copied into a list to satisfy the IReadOnlyList return type.
        return itens.ToList();
    }

    /// <summary>
    /// Uses the same projection as BuscarClientesAsync but selects by cod_pessoa with no
    /// tpo_parceiro filter, so any person of this company and store can be loaded.
    /// </summary>
    public async Task<ClienteFinanceiro?> BuscarClientePorCodigoAsync(long codPessoa, CancellationToken ct = default)
    {
        // Non-positive codes short-circuit to null without opening a connection.
        if (codPessoa <= 0) return null;

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        const string sql =
            """
            select p.cod_pessoa               as CodPessoa,
                   coalesce(p.cod_interno, 0) as CodInterno,
                   coalesce(p.des_nome, '')   as Nome,
                   coalesce(p.num_cpf, '')    as Cpf,
                   coalesce(p.des_fantasia, '') as Fantasia,
                   trim(coalesce(p.des_endereco, '') || ' ' || coalesce(p.num_endereco, '')) as Endereco,
                   coalesce(p.des_complemento, '') as Complemento,
                   coalesce(p.des_bairro, '')  as Bairro,
                   coalesce(p.num_cep, '')     as Cep,
                   coalesce(c.des_cidade, '')  as Cidade,
                   coalesce(e.des_sigla, '')   as Uf,
                   coalesce(p.des_observacao, '') as Observacao,
                   coalesce(p.flg_bloqueado, false)             as FlgBloqueado,
                   coalesce(p.des_alerta_pdv, '')               as DesAlertaPdv,
                   cast(coalesce(p.cod_vendedor, 0) as bigint)  as CodVendedor,
                   cast(coalesce(p.val_percentual_desconto_fidelidade, 0) as numeric)
                                                                as PercDescontoFidelidade,
                   coalesce(p.num_telefone, '')                 as Telefone,
                   coalesce(p.num_celular, '')                  as Celular
            from tb_pessoa p
            left join tb_cidade c on p.cod_cidade = c.cod_cidade
            left join tb_estado e on c.cod_estado = e.cod_estado
            where p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
              and p.cod_pessoa = @codPessoa
            """;
        // Yields null when no row of this company and store has that code.
        return await conexao.QueryFirstOrDefaultAsync<ClienteFinanceiro?>(new CommandDefinition(sql,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, codPessoa }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts the store's receipt rows still flagged as unsent; GravarQuitacaoAsync inserts them
    /// with flg_enviado false and MarcarQuitacaoEnviadaAsync clears them one id at a time.
    /// </summary>
    public async Task<int> QuitacoesNaoEnviadasAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            select count(*)::int
            from tb_financeiro_titulo_recebido_new
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and flg_enviado = false
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the same rows that QuitacoesNaoEnviadasAsync counts, in ascending id, the order the
    /// receipt sequence handed the ids out; estorno and observation nulls come back as false and
    /// empty.
    /// </summary>
    public async Task<IReadOnlyList<QuitacaoPendente>> PendentesDeEnvioAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var itens = await conexao.QueryAsync<QuitacaoPendente>(new CommandDefinition(
            """
            select id                            as Id,
                   cod_financeiro_titulo_item    as CodFinanceiroTituloItem,
                   cod_financeiro_titulo_capa    as CodFinanceiroTituloCapa,
                   num_parcela                   as NumParcela,
                   val_recebido::numeric         as ValRecebido,
                   val_juros::numeric            as ValJuros,
                   val_desconto::numeric         as ValDesconto,
                   dta_pagamento                 as DtaPagamento,
                   cod_forma_pagamento::int      as CodFormaPagamento,
                   coalesce(des_observacao, '')  as DesObservacao,
                   coalesce(flg_recebimento_estornado, false) as FlgRecebimentoEstornado,
                   dta_cadastro                  as DtaCadastro,
                   cod_usuario_cadastro::int     as CodUsuarioCadastro,
                   cod_usuario_alteracao::int    as CodUsuarioAlteracao
            from tb_financeiro_titulo_recebido_new
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and flg_enviado = false
            order by id
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        return itens.ToList();
    }

    /// <summary>
    /// Sets the flag for a single id; the company and store filter leaves another store's row with
    /// that id untouched, and an unknown id updates nothing without raising an error.
    /// </summary>
    public async Task MarcarQuitacaoEnviadaAsync(long id, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await conexao.ExecuteAsync(new CommandDefinition(
            """
            update tb_financeiro_titulo_recebido_new set flg_enviado = true
            where id = @id and cod_empresa = @codEmpresa and cod_loja = @codLoja
            """,
            new { id, codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Substitui os titulos da loja pelo snapshot recebido: apaga as linhas da loja
    /// e insere o snapshot, na mesma transacao.
    /// </summary>
    public async Task SubstituirSnapshotAsync(IReadOnlyList<TituloImportado> titulos, CancellationToken ct = default)
    {
        // A null list throws before any connection opens; an empty list still runs, leaving the
        // store with no instalment rows at all.
        ArgumentNullException.ThrowIfNull(titulos);

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The delete and all inserts share this transaction; if any statement throws, the method
        // exits before CommitAsync, and disposing the uncommitted transaction rolls it back, so
        // the previous rows survive.
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Removes only this company and store's rows; rows of other stores stay.
        await conexao.ExecuteAsync(new CommandDefinition(
                "delete from tb_financeiro_titulo_item where cod_empresa = @codEmpresa and cod_loja = @codLoja",
                new { codEmpresa = _codEmpresa, codLoja = _codLoja }, tx, cancellationToken: ct))
            .ConfigureAwait(false);

        // One insert per instalment, each a separate round trip inside the same transaction.
        foreach (var titulo in titulos)
        {
            // Ids come from the snapshot, not from a sequence; cod_financeiro_titulo_capa,
            // url_anexo and cod_forma_pagamento_origem are written as fixed 0, '' and 0, and
            // company and store come from the repository rather than the snapshot. Text dates pass
            // through Data, so an unparseable date is stored as null, and a null type or
            // observation becomes an empty string.
            await conexao.ExecuteAsync(new CommandDefinition(
                """
                insert into tb_financeiro_titulo_item
                  (id, id_titulo_capa, dta_alteracao, dta_cadastro, dta_quitacao,
                   dta_ultimo_pagamento, dta_vencimento, flg_quitado, flg_status,
                   num_parcela, qtd_parcela, val_parcela, val_recebido,
                   cod_empresa, cod_usuario_alteracao, cod_usuario_cadastro, cod_loja,
                   cod_financeiro_titulo_capa, url_anexo, val_desconto_total,
                   val_juros_total, tpo_titulo, dta_emissao, des_obs,
                   val_taxa_cartao_total, val_restante, cod_forma_pagamento_origem)
                values
                  (@Id, @IdTituloCapa, @DtaAlteracao, @DtaCadastro, @DtaQuitacao,
                   @DtaUltimoPagamento, @DtaVencimento, @FlgQuitado, @FlgStatus,
                   @NumParcela, @QtdParcela, @ValParcela, @ValRecebido,
                   @Empresa, @IdUsuarioAlteracao, @IdUsuarioCadastro, @Loja,
                   0, '', @ValDescontoTotal,
                   @ValJurosTotal, @TpoTitulo, @DtaEmissao, @DesObs,
                   @ValTaxaCartaoTotal, @ValRestante, 0)
                """,
                new
                {
                    titulo.Id, titulo.IdTituloCapa,
                    DtaAlteracao = Data(titulo.DtaAlteracao), DtaCadastro = Data(titulo.DtaCadastro),
                    DtaQuitacao = Data(titulo.DtaQuitacao), DtaUltimoPagamento = Data(titulo.DtaUltimoPagamento),
                    DtaVencimento = Data(titulo.DtaVencimento),
                    titulo.FlgQuitado, titulo.FlgStatus, titulo.NumParcela, titulo.QtdParcela,
                    titulo.ValParcela, titulo.ValRecebido,
                    Empresa = _codEmpresa, titulo.IdUsuarioAlteracao, titulo.IdUsuarioCadastro,
                    Loja = _codLoja, titulo.ValDescontoTotal, titulo.ValJurosTotal,
                    TpoTitulo = titulo.TpoTitulo ?? "", DtaEmissao = Data(titulo.DtaEmissao),
                    DesObs = titulo.DesObs ?? "", titulo.ValTaxaCartaoTotal, titulo.ValRestante
                }, tx, cancellationToken: ct))
                .ConfigureAwait(false);
        }
        // Reached only when the delete and every insert succeeded.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses dashed day-month-year text with minutes, with seconds, or as a date only, in the
    /// invariant culture after trimming; null, blank or any other layout yields null instead of
    /// throwing.
    /// </summary>
    private static DateTime? Data(string? texto) => DateTime.TryParseExact((texto ?? "").Trim(),
        ["dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy"],
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
        out var data) ? data : null;

    /// <summary>
    /// Titulos em aberto da loja, calculando os dias de atraso.
    /// </summary>
    public async Task<IReadOnlyList<TituloAberto>> TitulosAbertosAsync(
        DateTime? emissaoDe, DateTime? emissaoAte, bool apenasVencidos, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // DiasAtraso is today minus the due date in whole days, so an instalment due three days
        // ago gives 3, one due today gives 0 and one not yet due gives a negative number.
        var sql =
            """
            select id                          as Id,
                   id_titulo_capa              as IdTituloCapa,
                   num_parcela::int            as NumParcela,
                   qtd_parcela::int            as QtdParcela,
                   dta_emissao                 as DtaEmissao,
                   dta_vencimento              as DtaVencimento,
                   (current_date - cast(dta_vencimento as date))::int as DiasAtraso,
                   val_parcela::numeric        as ValParcela,
                   val_restante::numeric       as ValRestante,
                   coalesce(val_juros_total, 0)::numeric as ValJurosTotal,
                   dta_ultimo_pagamento        as DtaUltimoPagamento
            from tb_financeiro_titulo_item
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and flg_quitado = false
            """;
        // The issue-date range applies only when both bounds are given; with just one, no date
        // filter is added. Both ends of between are inclusive.
        if (emissaoDe.HasValue && emissaoAte.HasValue)
            sql += " and cast(dta_emissao as date) between @emissaoDe and @emissaoAte ";
        // An instalment due today counts as overdue, so every row kept here has DiasAtraso of 0 or
        // more.
        if (apenasVencidos)
            sql += " and cast(dta_vencimento as date) <= current_date ";
        // Earliest due date first.
        sql += " order by dta_vencimento asc";

        // .Date drops the time of day, so the bounds compare calendar days against
        // cast(dta_emissao as date).
        var itens = await conexao.QueryAsync<TituloAberto>(new CommandDefinition(sql, new
        {
            codEmpresa = _codEmpresa, codLoja = _codLoja,
            emissaoDe = emissaoDe?.Date, emissaoAte = emissaoAte?.Date
        }, cancellationToken: ct)).ConfigureAwait(false);
        return itens.ToList();
    }

    public async Task<(decimal Juros, decimal Multa)> JurosMultaAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var registro = await conexao.QueryFirstOrDefaultAsync<(decimal? juros, decimal? multa)>(new CommandDefinition(
            """
            select val_juros_financeiro::numeric, val_multa_financeiro::numeric
            from tb_loja where id = @codLoja and cod_empresa = @codEmpresa
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        // A missing store row or a null column gives 0 for that rate.
        return (registro.juros ?? 0m, registro.multa ?? 0m);
    }

    /// <summary>
    /// Each call advances the batch sequence and returns a new number; PostgreSQL does not roll
    /// back nextval, so a number is not reused even if the later settlement fails.
    /// </summary>
    public async Task<long> ProximoLoteAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
            "select nextval('tb_recebimento_lote_seq')", cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Grava uma quitacao de caixa: um registro de recebimento por titulo baixado,
    /// fechamento e movimento de caixa. Tudo na mesma transacao.
    /// </summary>
    public async Task<QuitacaoGravada> GravarQuitacaoAsync(QuitacaoCaixa quitacao, CancellationToken ct = default)
    {
        // Validation runs before any connection is opened, so invalid input never reaches the
        // database.
        ValidarQuitacao(quitacao);

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Receipts, closing and cash movement succeed or fail together; an exception before
        // CommitAsync leaves none of them written.
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // One local timestamp serves as cadastro and alteracao date on every row of this
        // settlement, and it is also returned to the caller.
        var agora = DateTime.Now;
        var ids = new List<long>();

        // One receipt row per part; the settlement-wide values (payment form, batch, partner,
        // total paid and change) are repeated on every row.
        foreach (var parte in quitacao.Partes)
        {
            // The id comes from the receipt sequence through returning id; the card fields and
            // payment account are fixed zeros, and rows start unsent and not reversed.
            var id = await conexao.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                insert into tb_financeiro_titulo_recebido_new
                  (id, des_observacao, dta_pagamento, val_desconto, val_juros,
                   val_recebido, val_taxa_cartao, cod_conta_pagamento,
                   cod_forma_pagamento, cod_financeiro_titulo_capa,
                   cod_financeiro_titulo_item, num_parcela, dta_alteracao,
                   dta_cadastro, cod_empresa, cod_usuario_alteracao,
                   cod_usuario_cadastro, cod_loja, flg_recebimento_estornado,
                   cod_autorizacao_cartao, cod_taxa_cartao_item, per_taxa_cartao,
                   num_lote_pdv, num_caixa, cod_parceiro, des_nome_parceiro,
                   des_forma_pagamento, dta_vencimento, val_titulo, val_original,
                   val_total_pago, val_total_troco, flg_enviado)
                values
                  (nextval('tb_financeiro_titulo_recebido_seq'), @observacao,
                   @dtaPagamento, @valDesconto, @valJuros, @valRecebido, 0, 0,
                   @codForma, @idCapa, @idItem, @numParcela, @agora, @agora,
                   @codEmpresa, @codUsuario, @codUsuario, @codLoja, false,
                   0, 0, 0, @numLote, @numCaixa, @codParceiro, @nomeParceiro,
                   @desForma, @dtaVencimento, @valTitulo, @valOriginal,
                   @totalPago, @totalTroco, false)
                returning id
                """,
                new
                {
                    observacao = $"Recebimento efetuado no PDV nº: {_numCaixa}",
                    dtaPagamento = quitacao.DataQuitacao, valDesconto = parte.ValDesconto,
                    valJuros = parte.ValJuros, valRecebido = parte.ValRecebido,
                    codForma = quitacao.CodFormaPagamento, idCapa = parte.IdTituloCapa, idItem = parte.IdTituloItem,
                    numParcela = parte.NumParcela, agora, codEmpresa = _codEmpresa, codUsuario = _codUsuario,
                    codLoja = _codLoja, numLote = quitacao.NumLote, numCaixa = _numCaixa,
                    codParceiro = quitacao.CodParceiro, nomeParceiro = quitacao.NomeParceiro,
                    desForma = quitacao.DesFormaPagamento, dtaVencimento = parte.DtaVencimento,
                    valTitulo = parte.ValTitulo, valOriginal = parte.ValOriginal,
                    totalPago = quitacao.TotalPago, totalTroco = quitacao.TotalTroco
                }, tx, cancellationToken: ct)).ConfigureAwait(false);
            // The ids follow the order of quitacao.Partes.
            ids.Add(id);
        }

        // One closing row per settlement, holding the gross amount paid and the change given: paid
        // 100 with 20 of change stores val_recebido 100 and val_troco 20.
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
                agora, codUsuario = _codUsuario, codEmpresa = _codEmpresa, codLoja = _codLoja,
                numCaixa = _numCaixa, dtaQuitacao = quitacao.DataQuitacao,
                codForma = quitacao.CodFormaPagamento, troco = quitacao.TotalTroco,
                recebido = quitacao.TotalPago
            }, tx, cancellationToken: ct)).ConfigureAwait(false);

        // The cash movement records the net amount, 100 − 20 = 80 in that example, the same total
        // that ValidarQuitacao checked against the sum of the parts.
        await conexao.ExecuteAsync(new CommandDefinition(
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
            """,
            new { agora, numCaixa = _numCaixa, valor = quitacao.TotalPago - quitacao.TotalTroco,
                codUsuario = _codUsuario,
                codForma = quitacao.CodFormaPagamento, codEmpresa = _codEmpresa, codLoja = _codLoja },
            tx, cancellationToken: ct)).ConfigureAwait(false);

        await tx.CommitAsync(ct).ConfigureAwait(false);
        // Returns the receipt ids with the shared timestamp.
        return new QuitacaoGravada(ids, agora);
    }

    /// <summary>
    /// Stops at the first broken rule with ArgumentNullException, ArgumentOutOfRangeException or
    /// ArgumentException, all naming quitacao.
    /// </summary>
    private static void ValidarQuitacao(QuitacaoCaixa quitacao)
    {
        ArgumentNullException.ThrowIfNull(quitacao);
        if (quitacao.NumLote <= 0) throw new ArgumentOutOfRangeException(nameof(quitacao), "Numero do lote deve ser maior que zero.");
        if (quitacao.CodFormaPagamento <= 0) throw new ArgumentException("Forma de pagamento invalida.", nameof(quitacao));
        if (quitacao.TotalPago <= 0) throw new ArgumentException("Total pago deve ser maior que zero.", nameof(quitacao));
        // Change may be zero or equal to the whole payment but never negative or above it, so the
        // net amount is never negative.
        if (quitacao.TotalTroco < 0 || quitacao.TotalTroco > quitacao.TotalPago)
            throw new ArgumentException("Troco deve estar entre zero e o total pago.", nameof(quitacao));
        // A settlement must cover at least one instalment.
        if (quitacao.Partes is null || quitacao.Partes.Count == 0)
            throw new ArgumentException("Quitacao deve conter ao menos um titulo.", nameof(quitacao));

        foreach (var parte in quitacao.Partes)
        {
            // Each part must name a positive instalment and header id.
            if (parte.IdTituloItem <= 0 || parte.IdTituloCapa <= 0)
                throw new ArgumentException("Titulo da quitacao invalido.", nameof(quitacao));
            // Each part must receive a positive amount; interest, discount, title and original
            // values may be zero but not negative.
            if (parte.ValRecebido <= 0)
                throw new ArgumentException("Valor recebido de cada titulo deve ser positivo.", nameof(quitacao));
            if (parte.ValJuros < 0 || parte.ValDesconto < 0 || parte.ValTitulo < 0 || parte.ValOriginal < 0)
                throw new ArgumentException("Valores financeiros da quitacao nao podem ser negativos.", nameof(quitacao));
        }

        // Both sides are rounded to two places with banker's rounding before comparing: paid 100
        // with change 20 gives 80.00, and parts 50 plus 29.995 sum to 79.995, which rounds to
        // 80.00 and passes, while 50 plus 29.99 gives 79.99 and fails.
        var totalLiquido = decimal.Round(quitacao.TotalPago - quitacao.TotalTroco, 2, MidpointRounding.ToEven);
        var somaPartes = decimal.Round(quitacao.Partes.Sum(p => p.ValRecebido), 2, MidpointRounding.ToEven);
        if (somaPartes != totalLiquido)
            throw new ArgumentException("Soma das partes deve ser igual ao total pago menos o troco.", nameof(quitacao));
    }
}
