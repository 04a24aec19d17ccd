/*
 * Saves and restores sales put on hold for one company, store and register, using PostgreSQL
 * through Dapper on connections that the factory opens for each call. GravarAsync turns the
 * current sale's items into a header in tb_venda_espera and rows in tb_venda_item_espera, then
 * empties tb_venda_temp. ListarAsync and ItensAsync read those rows back for the hold screen.
 * RetomarAsync copies chosen items back into tb_venda_temp and deletes the held sale. Every write
 * runs in its own transaction and uses ApagarNaTransacaoAsync, which deletes items before the
 * header.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Vendas em espera - a porta do python:
/// <c>PegaPermissaoParVendaEspera</c>, <c>ReteEspera</c>, <c>PegaTodasVendas</c>,
/// <c>PegaItensPreVendaNoBanco</c>, <c>apagaItemBancoTemp</c>, <c>RetornaDadosTemp</c>
/// e <c>delDadosTempDelBancoVendaEspera</c>.
/// O python repete o mesmo miolo de gravação em quatro telas; aqui é um método só.
/// </summary>
public sealed class VendaEsperaRepositorio
{
    /// <summary>
    /// This field is the only source of connections. Each public method opens one and disposes it
    /// before returning, so no connection or transaction lives between calls.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// These ids are fixed for the instance. Company and store scope every read and delete of held
    /// sales, and the register also narrows the listing. Together they stamp the header and item
    /// inserts.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly int _numCaixa;
    /// <summary>
    /// Used only as cod_usuario_cadastro and cod_usuario_alteracao on the header insert.
    /// </summary>
    private readonly int _codUsuario;

    public VendaEsperaRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja,
        int numCaixa, int codUsuario)
    {
        // A null factory fails here, at construction, not at the first database call.
        _fabrica = fabrica ?? throw new System.ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
    }

    /// <summary>
    /// python <c>PegaPermissaoParVendaEspera</c> - a permissão do perfil de venda em espera.
    /// </summary>
    public async Task<bool> PermiteAsync(int perfil, CancellationToken ct = default)
    {
        // The coalesce turns a null flag into false. If no profile row matches, the scalar is null
        // and Dapper returns default(bool), so the result is also false.
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        const string sql = """
            select coalesce(bolvendaemespera, false) from tb_perfil_usuario
            where id = @perfil
            """;
        return await conexao.ExecuteScalarAsync<bool>(
            new CommandDefinition(sql, new { perfil }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Ficha 12/13 - <c>gravarVendaEmEsperaOpcoes</c>: grava a venda na
    /// <c>tb_venda_espera</c>/<c>tb_venda_item_espera</c> e apaga a temporária,
    /// numa transação. <paramref name="codEsperaDeOrigem"/> (0 em ficha 12)
    /// apaga a espera de onde a venda foi retomada antes da regravação (ficha 13).
    /// </summary>
    public async Task<long> GravarAsync(VendaEsperaParaGravar espera, CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(espera);

        // One timestamp is taken for the whole save, so the header and every item share
        // dta_cadastro and dta_alteracao. Items get only the date part as dta_venda, while the
        // header's dta_venda keeps the time.
        System.DateTime agora = System.DateTime.Now;
        System.DateTime hoje = agora.Date;
        // Items with zero or negative quantity are dropped before the totals and inserts. If none
        // remain, a header with zero totals and no items is still written.
        List<ItemVenda> itens = espera.Itens.Where(i => i.Qtd > 0).ToList();

        // Each sum is rounded to two places by RoundAbnt.Arredondar. The sum of ValAcrescimoVenda
        // is stored as val_frete.
        decimal valTotal = RoundAbnt.Arredondar(itens.Sum(i => i.ValTotalItem), 2);
        decimal valDesconto = RoundAbnt.Arredondar(itens.Sum(i => i.ValDescontoVenda), 2);
        decimal valFrete = RoundAbnt.Arredondar(itens.Sum(i => i.ValAcrescimoVenda), 2);
        // The quantity total is not rounded; for example, quantities 1.5 and 2 give 3.5.
        decimal qtdItem = itens.Sum(i => i.Qtd);

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // One transaction covers several steps: deleting the origin hold, reading the coupon, the
        // header, the items and the temp clear. If any step throws, everything is rolled back,
        // including the deleted origin hold.
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // Only a positive origin id triggers the delete. The delete runs first, inside the
            // same transaction.
            if (espera.CodEsperaDeOrigem > 0)
                await ApagarNaTransacaoAsync(conexao, tx, espera.CodEsperaDeOrigem, ct).ConfigureAwait(false);

            // É o "cupom" da tela de espera - o último cupom do caixa + 1,
            // sem reservar nada: dois caixas gravando ao mesmo tempo podem repetir o número.
            const string colheCupom = """
                select coalesce(num_ultimo_cupom, 0) + 1 from tb_pdv
                where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
                """;
            // This read runs inside the transaction, but tb_pdv is not updated here. If no tb_pdv
            // row matches, the scalar is null and numCupom becomes 0. The value is written to the
            // header and to every item.
            long numCupom = await conexao.ExecuteScalarAsync<long>(
                new CommandDefinition(colheCupom,
                    new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                    tx, cancellationToken: ct)).ConfigureAwait(false);

            // Most columns get fixed values: empty strings, zero amounts, null client and vendor,
            // 'F' and 'V' types. Only the totals, users, company, store, register, coupon,
            // quantity and timestamp come from this sale.
            const string insereVenda = """
                insert into tb_venda_espera
                  (cod_venda, dta_cadastro, dta_alteracao, des_bairro, des_complemento,
                   des_endereco, obs_venda, dta_venda, flg_cancelado, flg_nfe, num_cpf,
                   num_cep, num_endereco, num_rg, tpo_pessoa, tpo_venda, val_desconto,
                   val_frete, val_total, cod_cidade, cod_cliente, cod_usuario_alteracao,
                   cod_usuario_cadastro, cod_empresa, cod_loja, cod_vendedor, num_nfce,
                   des_chave_nfce, des_protocolo_nfce, des_status_nfce, flg_consulmidor_final,
                   val_aliq_interestadual, val_aliq_interno_dest, val_total_pagamento,
                   val_troco, flg_cupom, num_cupom, des_chave_nfce_cancelada, flg_imp_venda,
                   hora_entrega, num_caixa, qtd_item, id_interno, flg_importa_pre_venda,
                   flg_nfse, des_status_condicional, transformado_em, flg_enviado)
                values
                  (nextval('tb_venda_seq'), @agora, @agora, '', '',
                   '', '', @agora, false, false, '',
                   '', '', '', 'F', 'V', @valDesconto,
                   @valFrete, @valTotal, 0, null, @codUsuario,
                   @codUsuario, @codEmpresa, @codLoja, null, null,
                   '', '', '', true,
                   0, 0, 0,
                   0, true, @numCupom, '', false,
                   '', @numCaixa, @qtdItem, 0, false,
                   false, '', '', false)
                returning cod_venda
                """;
            // cod_venda comes from tb_venda_seq through returning. It links each item row and is
            // the value the method returns.
            long codVenda = await conexao.ExecuteScalarAsync<long>(
                new CommandDefinition(insereVenda,
                    new
                    {
                        agora, valDesconto, valFrete, valTotal,
                        codUsuario = _codUsuario, codEmpresa = _codEmpresa, codLoja = _codLoja,
                        numCupom, numCaixa = _numCaixa, qtdItem
                    }, tx, cancellationToken: ct)).ConfigureAwait(false);

            // Items are inserted one at a time in list order. Each costs two lookups and one
            // insert.
            foreach (ItemVenda item in itens)
                await InserirItemAsync(conexao, tx, codVenda, numCupom, agora, hoje, item, ct).ConfigureAwait(false);

            // This delete has no filter, so it removes every row of tb_venda_temp. It runs only
            // after the header and all items are written.
            await conexao.ExecuteAsync(
                new CommandDefinition("delete from tb_venda_temp", null, tx, cancellationToken: ct)).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
            return codVenda;
        }
        catch
        {
            // Rollback gets CancellationToken.None so that it still runs when ct caused the
            // failure. The bare throw then rethrows the original exception.
            await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// python <c>PegaTodasVendas</c>: as não canceladas da loja/caixa. O total e o
    /// desconto saem da própria <c>tb_venda_espera</c>, que é o que a tela mostra.
    /// </summary>
    public async Task<IReadOnlyList<VendaEsperaResumo>> ListarAsync(CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Only this register's holds are listed, and a null flg_cancelado counts as not cancelled.
        // Rows are ordered newest first, with ties broken by the higher cod_venda. QtdItens counts
        // item rows, not quantities, and val_frete is exposed as ValAcrescimo. The casts fix the
        // column types that Dapper maps to VendaEsperaResumo by alias.
        const string sql = """
            select cast(v.cod_venda as bigint)                        as CodVenda,
                   v.dta_cadastro                                     as DtaCadastro,
                   cast(coalesce((select count(*) from tb_venda_item_espera i
                                  where i.cod_venda = v.cod_venda
                                    and i.cod_empresa = v.cod_empresa
                                    and i.cod_loja = v.cod_loja), 0) as int) as QtdItens,
                   cast(coalesce(v.val_total, 0) as numeric)          as ValTotal,
                   cast(coalesce(v.val_desconto, 0) as numeric)       as ValDesconto,
                   cast(coalesce(v.val_frete, 0) as numeric)          as ValAcrescimo,
                   cast(coalesce(v.num_cupom, 0) as bigint)           as NumCupom
            from tb_venda_espera v
            where v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
              and v.num_caixa = @numCaixa
              and coalesce(v.flg_cancelado, false) = false
            order by v.dta_cadastro desc, v.cod_venda desc
            """;
        IEnumerable<VendaEsperaResumo> lista = await conexao.QueryAsync<VendaEsperaResumo>(
            new CommandDefinition(sql,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                cancellationToken: ct)).ConfigureAwait(false);
        // The result is materialized so that callers get a complete list after the connection is
        // disposed.
        return lista.ToList();
    }

    /// <summary>
    /// python <c>PegaItensPreVendaNoBanco</c>. O filtro por loja/empresa garante
    /// que a retomada só traga itens da própria loja.
    /// </summary>
    public async Task<IReadOnlyList<ItemVendaEspera>> ItensAsync(long codVenda, CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The left join keeps items whose product is missing, inactive or from another store. For
        // those items the product columns come back as empty strings and TemCadastro is false.
        // Item amounts default to zero when null. The filter does not include the register, so a
        // hold saved at another register of the same store can also be read. cod_produto is
        // exposed as CodPlu.
        const string sql = """
            select cast(i.cod_item as bigint)                          as CodItem,
                   cast(i.cod_produto as bigint)                       as CodPlu,
                   cast(coalesce(i.qtd_item, 0) as numeric)            as Qtd,
                   cast(coalesce(i.val_unitario, 0) as numeric)        as ValUnitario,
                   cast(coalesce(i.val_desconto, 0) as numeric)        as ValDescontoItem,
                   cast(coalesce(i.val_desconto_venda, 0) as numeric)  as ValDescontoVenda,
                   cast(coalesce(i.val_acrescimo_venda, 0) as numeric) as ValAcrescimoVenda,
                   cast(coalesce(i.val_custo, 0) as numeric)           as ValCusto,
                   cast(coalesce(i.subtotal, 0) as numeric)            as Subtotal,
                   coalesce(i.des_descricao_produto, '')               as Descricao,
                   coalesce(p.cod_interno, '')                         as CodInterno,
                   coalesce(p.cod_ean, '')                             as CodEan,
                   coalesce(p.unidade, '')                             as Unidade,
                   (p.cod_plu is not null)                             as TemCadastro
            from tb_venda_item_espera i
            left join tb_produto p
                   on p.cod_plu = i.cod_produto
                  and p.cod_empresa = i.cod_empresa
                  and p.cod_loja = i.cod_loja
                  and p.flg_status = true
            where i.cod_venda = @codVenda
              and i.cod_empresa = @codEmpresa
              and i.cod_loja = @codLoja
            order by i.cod_item
            """;
        IEnumerable<ItemVendaEspera> itens = await conexao.QueryAsync<ItemVendaEspera>(
            new CommandDefinition(sql,
                new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct)).ConfigureAwait(false);
        // The result is materialized before the connection is disposed.
        return itens.ToList();
    }

    /// <summary>
    /// Ficha 13 - <c>retornaVendaAbertaItens</c>: despeja os itens salvos na
    /// temporária e apaga a venda em espera de onde vieram.
    /// </summary>
    public async Task RetomarAsync(long codVenda, IReadOnlyCollection<ItemVenda> itens,
        CancellationToken ct = default)
    {
        // Three steps run in order in one transaction: empty the temp table, insert the items,
        // delete the held sale. If any step fails, both the temp table and the held sale stay as
        // they were.
        System.ArgumentNullException.ThrowIfNull(itens);

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // This also has no filter, so the temp table ends up holding only the items passed in
            // here.
            await conexao.ExecuteAsync(
                new CommandDefinition("delete from tb_venda_temp", null, tx, cancellationToken: ct)).ConfigureAwait(false);

            // UPSERT: se a temporária já trouxer item com o mesmo seq,
            // sobe o do espera em cima do existente.
            const string insereTemp = """
                insert into tb_venda_temp
                  (seq, cod_interno, des_produto, qtd, val_venda, val_total_item, cod_plu,
                   cod_ean, excluir, val_desconto_item, val_desconto_venda, val_acrescimo_item,
                   val_acrescimo_venda, cod_imposto, cod_ncm, cod_cest, val_custo, cod_venda,
                   cod_item, num_ncm, num_cfop, cod_icms_situacao_tributaria, num_cest,
                   cod_origem_produto, unidade, val_venda_bruto, aliq_icms, flg_transformado,
                   cod_pre_venda, flg_descricao_adicional, des_status_condicional,
                   flg_derivado_combustivel, codigo_anp, descricao_anp, val_venda_2,
                   val_venda_1, cod_pis_situacao_tributaria, cod_cofins_situacao_tributaria,
                   val_aliq_pis, val_aliq_cofins, val_venda_promocao, des_marca, des_cor,
                   des_tamanho, flg_movimenta_estoque, val_pis, val_cofins)
                values
                  (@Seq, @CodInterno, @Descricao, @Qtd, @ValVenda, @ValTotalItem, @CodPlu,
                   @CodEan, 0, @ValDescontoItem, @ValDescontoVenda, 0,
                   @ValAcrescimoVenda, @CodImposto, @CodNcm, @CodCest, @ValCusto, @CodPreVendaLocal,
                   @CodItemPreVenda, @Ncm, @NumCfop, @CodIcmsSt, @Cest,
                   @CodOrigem, @Unidade, @ValVendaBruto, @AliqIcms, @FlgTransformado,
                   @CodPreVendaErp, @FlgDescricaoAdicional, '',
                   @FlgDerivadoCombustivel, @CodigoAnp, @DescricaoAnp, @ValVenda2,
                   @ValVenda1, @CodPisSt, @CodCofinsSt,
                   @ValAliqPis, @ValAliqCofins, @ValVendaPromocao, @DesMarca, @DesCor,
                   @DesTamanho, @FlgMovimentaEstoque, 0, 0)
                on conflict (seq) do update set
                   qtd = excluded.qtd, val_venda = excluded.val_venda,
                   val_total_item = excluded.val_total_item,
                   val_desconto_item = excluded.val_desconto_item,
                   val_desconto_venda = excluded.val_desconto_venda,
                   val_acrescimo_venda = excluded.val_acrescimo_venda,
                   val_venda_bruto = excluded.val_venda_bruto,
                   cod_venda = excluded.cod_venda, cod_item = excluded.cod_item,
                   flg_transformado = excluded.flg_transformado,
                   cod_pre_venda = excluded.cod_pre_venda,
                   flg_movimenta_estoque = excluded.flg_movimenta_estoque
                """;
            // The parameter object comes from VendaRepositorio.ParametrosItemTemp, so the names it
            // exposes must match the placeholders above.
            foreach (ItemVenda item in itens)
                await conexao.ExecuteAsync(new CommandDefinition(insereTemp,
                    VendaRepositorio.ParametrosItemTemp(item), tx, cancellationToken: ct))
                    .ConfigureAwait(false);

            // python: delDadosTempDelBancoVendaEspera(NumVenda), logo após o retorno.
            await ApagarNaTransacaoAsync(conexao, tx, codVenda, ct).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>python <c>delDadosTempDelBancoVendaEspera</c>.</summary>
    public async Task ApagarAsync(long codVenda, CancellationToken ct = default)
    {
        // The shared delete gets its own transaction so that a hold's items and header are removed
        // together.
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await using NpgsqlTransaction tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            await ApagarNaTransacaoAsync(conexao, tx, codVenda, ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Takes the caller's connection and transaction so it can run inside a larger save or resume.
    /// Items are deleted before the header, and both deletes are scoped by company and store but
    /// not by register. An unknown codVenda deletes nothing and raises no error.
    /// </summary>
    private async Task ApagarNaTransacaoAsync(System.Data.IDbConnection conexao,
        System.Data.IDbTransaction tx, long codVenda, CancellationToken ct)
    {
        const string sqlItens = """
            delete from tb_venda_item_espera
            where cod_venda = @codVenda and cod_empresa = @codEmpresa and cod_loja = @codLoja
            """;
        await conexao.ExecuteAsync(new CommandDefinition(sqlItens,
            new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja }, tx, cancellationToken: ct))
            .ConfigureAwait(false);

        const string sql = """
            delete from tb_venda_espera
            where cod_venda = @codVenda and cod_empresa = @codEmpresa and cod_loja = @codLoja
            """;
        await conexao.ExecuteAsync(new CommandDefinition(sql,
            new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja }, tx, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one item row for a held sale inside the caller's transaction, after checking its NCM
    /// and CEST against the registers.
    /// </summary>
    private async Task InserirItemAsync(System.Data.IDbConnection conexao, System.Data.IDbTransaction tx,
        long codVenda, long numCupom, System.DateTime agora, System.DateTime hoje, ItemVenda item,
        CancellationToken ct)
    {
        // NCM e CEST só vão gravados se existirem no cadastro; senão vão em branco.
        string? res = await conexao.ExecuteScalarAsync<string?>(new CommandDefinition(
            "select num_ncm from tb_ncm where num_ncm = @ncm limit 1",
            new { ncm = item.Ncm }, tx, cancellationToken: ct)).ConfigureAwait(false);
        // The query returns the NCM code itself when it exists in tb_ncm, so a code that is not
        // registered is stored as an empty string.
        string ncmValido = res ?? "";
        // A CodCest of zero or less skips the lookup. A positive id is translated to num_cest from
        // tb_cest, and an unknown id gives an empty string.
        string cest = item.CodCest > 0
            ? await conexao.ExecuteScalarAsync<string?>(new CommandDefinition(
                "select num_cest from tb_cest where id = @id limit 1",
                new { id = item.CodCest }, tx, cancellationToken: ct)).ConfigureAwait(false) ?? ""
            : "";

        // Tax amount columns are written as zero. Only the CFOP, the CSTs, the PIS and COFINS
        // rates and the sale amounts come from the item.
        const string sql = """
            insert into tb_venda_item_espera
              (cod_item, dta_cadastro, dta_alteracao, des_observacao, cod_empresa, cod_loja,
               num_cfop, num_cst, num_ncm, qtd_item, subtotal, val_unitario, cod_produto,
               cod_venda, num_cest, val_base_icms_retido, val_fcp, val_icms, val_icms_retido,
               val_icms_mva, val_icms_st, val_mva, val_red_icms, val_red_icms_st, flg_cupom,
               val_desconto, val_custo, val_desconto_venda, des_descricao_produto, aliq_icms,
               aliq_ipi, des_pis_cst, val_aliq_pis, val_pis, des_cofins_cst, val_aliq_cofins,
               val_cofins, val_ipi, des_status_condicional, val_acrescimo_venda, dta_venda,
               num_cupom, num_caixa, flg_transformado, flg_movimenta_estoque, des_item_pdv)
            values
              (nextval('tb_venda_item_seq'), @agora, @agora, '', @codEmpresa, @codLoja,
               @numCfop, @numCst, @numNcm, @qtdItem, @subtotal, @valUnitario, @codProduto,
               @codVenda, @numCest, 0, 0, 0, 0,
               0, 0, 0, 0, 0, true,
               @valDesconto, @valCusto, @valDescontoVenda, @descricao, 0,
               0, @desPisCst, @valAliqPis, 0, @desCofinsCst, @valAliqCofins,
               0, 0, '', @valAcrescimoVenda, @hoje,
               @numCupom, @numCaixa, @flgTransformado, @flgMovimentaEstoque, '')
            """;
        // Subtotal is (ValVendaBruto minus ValDescontoItem) times Qtd, unrounded; for example,
        // (5.00 - 0.50) * 3 = 13.50. Sale-level discount and surcharge are stored separately and
        // are not applied here. A description longer than 120 characters keeps only its first 120.
        // The CST codes are stored as their ToString text.
        await conexao.ExecuteAsync(new CommandDefinition(sql,
        new
        {
            agora, codEmpresa = _codEmpresa, codLoja = _codLoja,
            numCfop = item.Fiscal.NumCfop,
            numCst = item.Fiscal.CodIcmsSituacaoTributaria.ToString(),
            numNcm = ncmValido,
            qtdItem = item.Qtd,
            subtotal = (item.ValVendaBruto - item.ValDescontoItem) * item.Qtd,
            valUnitario = item.ValVendaBruto,
            codProduto = item.CodPlu, codVenda, numCest = cest,
            valDesconto = item.ValDescontoItem, valCusto = item.ValCusto,
            valDescontoVenda = item.ValDescontoVenda,
            descricao = item.Descricao.Length > 120 ? item.Descricao[..120] : item.Descricao,
            desPisCst = item.Fiscal.CodPisSituacaoTributaria.ToString(),
            valAliqPis = item.Fiscal.ValAliqPis,
            desCofinsCst = item.Fiscal.CodCofinsSituacaoTributaria.ToString(),
            valAliqCofins = item.Fiscal.ValAliqCofins,
            valAcrescimoVenda = item.ValAcrescimoVenda,
            hoje, numCupom, numCaixa = _numCaixa,
            flgTransformado = item.FlgTransformado, item.FlgMovimentaEstoque
        }, tx, cancellationToken: ct)).ConfigureAwait(false);
    }
}
