/*
 * Reads and cancels sales stored in tb_venda for one company, store and till, which are fixed at
 * construction and passed as parameters to the queries. ConsultarAsync validates a filter and
 * builds one WHERE clause. It then fetches a page of sales, the totals over every matching row and
 * the till's last opening, all in a single batch. DetalharAsync loads one sale's header and then
 * its items and payments. CancelarAsync runs every check and write in one transaction that locks
 * the sale row, so an exception before the commit rolls back every change.
 * ImpedimentoDoCancelamento repeats the cancel guards without writing, which lets
 * ObterPagamentosTefAsync report why a cancel would be refused, while the two service-order
 * methods look for other live sales and shared card payments tied to the same service order.
 */
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Consulta e cancelamento de vendas registradas no caixa.
/// </summary>
public sealed class VendasCaixaRepositorio
{
    /// <summary>
    /// Upper bound on TamanhoPagina enforced by ValidarConsulta. With at most 200 rows per page,
    /// the checked offset still overflows for a huge page number, e.g. Pagina 20,000,000 times 200
    /// exceeds int.MaxValue and throws OverflowException instead of wrapping.
    /// </summary>
    private const int TamanhoMaximoPagina = 200;

    /// <summary>
    /// Each public method opens its own connection from this factory and disposes it with await
    /// using before returning; no connection is kept between calls.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Company and store bound every query; the user is stamped on the cancelled sale, the
    /// vouchers, the credits and the audit row written by CancelarAsync.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    /// <summary>
    /// Used for the till's last opening and for the terminal voucher counter and exchange vouchers
    /// in CancelarAsync; item, payment and cancel queries use the till number stored on the sale
    /// instead.
    /// </summary>
    private readonly int _numCaixa;
    private readonly int _codUsuario;

    /// <summary>
    /// Venda com NF-e: enquanto o ERP nao cancelar a NF-e, o caixa nao cancela
    /// a venda localmente. Texto exibido ao gerente.
    /// </summary>
    public const string ImpedimentoNfeSemCancelamentoNoErp =
        "Venda com NF-e: o cancelamento só é liberado depois que a NF-e for cancelada no ERP.";

    /// <summary>
    /// Shared by UltimaAberturaAsync and the third statement of the ConsultarAsync batch, so
    /// company, store and till must be present in both parameter sets. max over no rows still
    /// yields one row holding null, which maps to a null DateTime?.
    /// </summary>
    private const string SqlUltimaAbertura = """
        select max(m.dta_movimentacao)
        from tb_movimento_caixa m
        where m.cod_empresa = @codEmpresa
          and m.cod_loja = @codLoja
          and m.num_caixa = @numCaixa
          and m.tpo_registro = 'ABERTURA'
        """;

    /// <summary>
    /// Rejects a null factory and any id of zero or below, so every query can rely on positive
    /// tenant values.
    /// </summary>
    public VendasCaixaRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja,
        int numCaixa, int codUsuario)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        if (codEmpresa <= 0) throw new ArgumentOutOfRangeException(nameof(codEmpresa));
        if (codLoja <= 0) throw new ArgumentOutOfRangeException(nameof(codLoja));
        if (numCaixa <= 0) throw new ArgumentOutOfRangeException(nameof(numCaixa));
        if (codUsuario <= 0) throw new ArgumentOutOfRangeException(nameof(codUsuario));

        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
    }

    /// <summary>
    /// Horario da ultima abertura do caixa atual (maior dta_movimentacao dos
    /// registros de ABERTURA). Null quando nao ha abertura registrada.
    /// </summary>
    public async Task<DateTime?> UltimaAberturaAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // The single max column comes back as the scalar; with no ABERTURA row for this till the
        // value is null.
        return await conexao.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
            SqlUltimaAbertura,
            ParametrosTenant(),
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns one page of sale summaries plus totals over every matching row, not only the page,
    /// and the till's last opening time. Validation runs first, so an invalid filter throws before
    /// any connection is opened.
    /// </summary>
    public async Task<PaginaVendasCaixa> ConsultarAsync(
        ConsultaVendasCaixa consulta,
        CancellationToken ct = default)
    {
        ValidarConsulta(consulta);

        // The same WHERE text is pasted under both the page query and the totals query, so the
        // count and sums describe exactly the rows being paged; MontarFiltros also creates the
        // parameter bag used by all three statements.
        var filtros = MontarFiltros(consulta, out var parametros);
        // Pages start at 1: Pagina 3 with TamanhoPagina 50 gives offset 100, skipping the first
        // two pages. checked turns an overflowing product into OverflowException.
        var offset = checked((consulta.Pagina - 1) * consulta.TamanhoPagina);
        parametros.Add(
            "offset",
            offset);
        parametros.Add("limite", consulta.TamanhoPagina);

        // Aliases must equal the LinhaResumo property names for Dapper to fill them. Tipo encodes
        // NFCE as 2, SAT as 3, a 'V' sale with flg_nfe as 4 and anything else as 1. Subtotal adds
        // the discount back and removes the freight: total 90, discount 10, freight 5 gives 95.
        // NumDocumento is the NFC-e number for NFCE and SAT rows and the coupon number otherwise.
        // QtdItens counts the item rows of the sale's own till.
        const string sqlOrigem = """
                select cast(v.cod_venda as bigint)                         as CodVenda,
                       cast(coalesce(v.cod_venda_origem, 0) as bigint)    as CodVendaErp,
                       cast(coalesce(v.num_cupom, 0) as bigint)           as NumCupom,
                       cast(case
                           when upper(coalesce(v.tpo_venda, 'V')) in ('NFCE', 'SAT')
                               then coalesce(v.num_nfce, 0)
                           else coalesce(v.num_cupom, 0)
                       end as bigint)                                     as NumDocumento,
                       coalesce(v.dta_venda, v.dta_cadastro)              as DataVenda,
                       cast(coalesce(v.num_caixa, 0) as int)              as NumCaixa,
                       case upper(coalesce(v.tpo_venda, 'V'))
                           when 'NFCE' then 2
                           when 'SAT'  then 3
                           when 'V'    then case when coalesce(v.flg_nfe, false) then 4 else 1 end
                           else 1
                       end::int                                           as Tipo,
                       coalesce(p.des_nome, '')                           as Cliente,
                       coalesce(nullif(trim(v.num_cpf), ''), p.num_cpf, '') as DocumentoCliente,
                       cast(coalesce(v.val_total, 0)
                            + coalesce(v.val_desconto, 0)
                            - coalesce(v.val_frete, 0) as numeric)         as Subtotal,
                       cast(coalesce(v.val_desconto, 0) as numeric)       as Desconto,
                       cast(coalesce(v.val_frete, 0) as numeric)          as Acrescimo,
                       cast(coalesce(v.val_total, 0) as numeric)          as Total,
                       coalesce(v.flg_cancelado, false)                   as Cancelada,
                       coalesce(v.flg_enviado, false)                     as Enviada,
                       coalesce(nullif(trim(u.des_nome), ''), u.des_email, '') as Operador,
                       coalesce(vd.des_nome, '')                          as Vendedor,
                       coalesce(v.obs_venda, '')                          as Observacao,
                       cast((select count(*)
                             from tb_venda_item vi
                             where vi.cod_venda = v.cod_venda
                               and vi.cod_empresa = @codEmpresa
                               and vi.cod_loja = @codLoja
                               and vi.num_caixa = v.num_caixa) as numeric) as QtdItens,
                       cast(case when coalesce(v.flg_nfe, false)
                           then coalesce(v.num_nf, 0) else 0 end as bigint) as NumNfe,
                       cast(case when coalesce(v.flg_nfe, false)
                           then coalesce(v.num_serie, 0) else 0 end as int)  as SerieNfe,
                       v.dta_cadastro                                     as DataCadastro
                from tb_venda v
                left join tb_pessoa p
                  on p.cod_pessoa = v.cod_cliente
                 and p.cod_empresa = v.cod_empresa
                 and p.cod_loja = v.cod_loja
                left join tb_usuario u
                  on u.id = v.cod_usuario_cadastro
                 and u.cod_empresa = v.cod_empresa
                 and (u.cod_loja = v.cod_loja or u.cod_loja is null)
                left join tb_vendedor vd
                  on vd.cod_vendedor = v.cod_vendedor
                 and vd.cod_empresa = v.cod_empresa
                 and vd.cod_loja = v.cod_loja
                """;

        // Repeats the joins of sqlOrigem because the search clause from MontarFiltros refers to
        // p.des_nome and p.num_cpf. TotalAtivas sums only non-cancelled totals even when the
        // filter selects cancelled sales, so it can be 0 while TotalResultados is positive;
        // QtdPendentes counts matching rows with flg_enviado false.
        const string sqlTotais = """
            select count(*)::int as TotalResultados,
                   cast(coalesce(sum(case
                       when not coalesce(v.flg_cancelado, false)
                           then coalesce(v.val_total, 0)
                       else 0
                   end), 0) as numeric) as TotalAtivas,
                   count(*) filter
                       (where not coalesce(v.flg_enviado, false))::int as QtdPendentes
            from tb_venda v
            left join tb_pessoa p
              on p.cod_pessoa = v.cod_cliente
             and p.cod_empresa = v.cod_empresa
             and p.cod_loja = v.cod_loja
            left join tb_usuario u
              on u.id = v.cod_usuario_cadastro
             and u.cod_empresa = v.cod_empresa
             and (u.cod_loja = v.cod_loja or u.cod_loja is null)
            left join tb_vendedor vd
              on vd.cod_vendedor = v.cod_vendedor
             and vd.cod_empresa = v.cod_empresa
             and vd.cod_loja = v.cod_loja
            """;

        // O MAX(dta_movimentacao) da abertura sai do mesmo round-trip
        // da pagina (terceiro resultset), em vez de uma conexao extra.
        var sql = $"""
            {sqlOrigem}
            {filtros}
            order by coalesce(v.dta_venda, v.dta_cadastro) desc, v.cod_venda desc
            offset @offset rows fetch next @limite rows only;

            {sqlTotais}
            {filtros};

            {SqlUltimaAbertura};
            """;

        // All three statements travel in one command over one connection.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        using var grade = await conexao.QueryMultipleAsync(new CommandDefinition(
            sql,
            parametros,
            cancellationToken: ct)).ConfigureAwait(false);

        // Reads follow statement order: page rows, then the single totals row, then the opening
        // time; reordering the SQL requires reordering these reads.
        var linhas = (await grade.ReadAsync<LinhaResumo>().ConfigureAwait(false)).AsList();
        var totais = await grade.ReadSingleAsync<LinhaTotais>().ConfigureAwait(false);
        // ReadSingleAsync needs exactly one row, which the max query yields even when the till has
        // no opening; the value is then null.
        var aberturaCaixa = await grade.ReadSingleAsync<DateTime?>().ConfigureAwait(false);
        return new PaginaVendasCaixa(
            linhas.Select(ConverterResumo).ToList(),
            totais.TotalResultados,
            totais.TotalAtivas,
            totais.QtdPendentes,
            aberturaCaixa);
    }

    /// <summary>
    /// Loads one sale of this company and store over a single connection in two round trips: the
    /// header first, then items and payments. Returns null when no sale has that code or its
    /// tpo_venda is not V, NFCE or SAT.
    /// </summary>
    public async Task<DetalheVendaCaixa?> DetalharAsync(
        long codVenda,
        CancellationToken ct = default)
    {
        // Codes of zero or below throw before a connection is opened.
        if (codVenda <= 0) throw new ArgumentOutOfRangeException(nameof(codVenda));

        // Repeats the summary columns of sqlOrigem under the same aliases, so LinhaDetalhe, which
        // inherits LinhaResumo, can go through ConverterResumo; a column added to one list belongs
        // in the other. Most address fields prefer the value on the sale and fall back to the
        // client record when it is blank after trimming. The city comes from the sale's cod_cidade
        // unless it is null or 0, then from the client's, and the state follows the city.
        const string sqlCapa = """
            select cast(v.cod_venda as bigint)                         as CodVenda,
                   cast(coalesce(v.cod_venda_origem, 0) as bigint)    as CodVendaErp,
                   cast(coalesce(v.num_cupom, 0) as bigint)           as NumCupom,
                   cast(case
                       when upper(coalesce(v.tpo_venda, 'V')) in ('NFCE', 'SAT')
                           then coalesce(v.num_nfce, 0)
                       else coalesce(v.num_cupom, 0)
                   end as bigint)                                     as NumDocumento,
                   coalesce(v.dta_venda, v.dta_cadastro)              as DataVenda,
                   cast(coalesce(v.num_caixa, 0) as int)              as NumCaixa,
                   case upper(coalesce(v.tpo_venda, 'V'))
                       when 'NFCE' then 2
                       when 'SAT'  then 3
                       when 'V'    then case when coalesce(v.flg_nfe, false) then 4 else 1 end
                       else 1
                   end::int                                           as Tipo,
                   coalesce(p.des_nome, '')                           as Cliente,
                   coalesce(nullif(trim(v.num_cpf), ''), p.num_cpf, '') as DocumentoCliente,
                   cast(coalesce(v.val_total, 0)
                        + coalesce(v.val_desconto, 0)
                        - coalesce(v.val_frete, 0) as numeric)         as Subtotal,
                   cast(coalesce(v.val_desconto, 0) as numeric)       as Desconto,
                   cast(coalesce(v.val_frete, 0) as numeric)          as Acrescimo,
                   cast(coalesce(v.val_total, 0) as numeric)          as Total,
                   coalesce(v.flg_cancelado, false)                   as Cancelada,
                   coalesce(v.flg_enviado, false)                     as Enviada,
                   coalesce(nullif(trim(u.des_nome), ''), u.des_email, '') as Operador,
                   coalesce(vd.des_nome, '')                          as Vendedor,
                   coalesce(v.obs_venda, '')                          as Observacao,
                   cast((select count(*)
                         from tb_venda_item vi
                         where vi.cod_venda = v.cod_venda
                           and vi.cod_empresa = @codEmpresa
                           and vi.cod_loja = @codLoja
                           and vi.num_caixa = v.num_caixa) as numeric) as QtdItens,
                   cast(case when coalesce(v.flg_nfe, false)
                       then coalesce(v.num_nf, 0) else 0 end as bigint) as NumNfe,
                   cast(case when coalesce(v.flg_nfe, false)
                       then coalesce(v.num_serie, 0) else 0 end as int)  as SerieNfe,
                   v.dta_cadastro                                     as DataCadastro,
                   cast(coalesce(v.cod_cliente, 0) as bigint)         as CodCliente,
                   coalesce(p.des_nome, '')                           as NomeCliente,
                   coalesce(p.des_fantasia, '')                       as FantasiaCliente,
                   coalesce(nullif(trim(v.tpo_pessoa), ''), p.tpo_pessoa, 'F') as TipoPessoaCliente,
                   coalesce(v.num_rg, p.num_rg, '')                   as RgCliente,
                   coalesce(nullif(trim(v.des_endereco), ''), p.des_endereco, '') as EnderecoCliente,
                   coalesce(nullif(trim(v.num_endereco), ''), p.num_endereco, '') as NumeroEnderecoCliente,
                   coalesce(nullif(trim(v.des_complemento), ''), p.des_complemento, '') as ComplementoCliente,
                   coalesce(nullif(trim(v.des_bairro), ''), p.des_bairro, '') as BairroCliente,
                   coalesce(nullif(trim(v.num_cep), ''), p.num_cep, '') as CepCliente,
                   coalesce(c.des_cidade, '')                         as CidadeCliente,
                   coalesce(e.des_sigla, '')                          as UfCliente,
                   coalesce(p.num_telefone, '')                       as TelefoneCliente,
                   coalesce(p.num_celular, '')                        as CelularCliente,
                   cast(coalesce(v.val_total_pagamento, 0) as numeric) as TotalPago,
                   cast(coalesce(v.val_troco, 0) as numeric)          as Troco,
                   cast(coalesce(v.num_nfce, 0) as bigint)            as NumNfce,
                   coalesce(v.des_chave_nfce, '')                     as ChaveNfce,
                   coalesce(v.des_protocolo_nfce, '')                 as ProtocoloNfce,
                   coalesce(v.des_status_nfce, '')                    as StatusNfce,
                   coalesce(v.flg_contigencia, false)                 as Contingencia,
                   coalesce(v.obs_interno, '')                        as ObservacaoInterna,
                   cast(coalesce(v.cod_vendedor, 0) as bigint)        as CodVendedor
            from tb_venda v
            left join tb_pessoa p
              on p.cod_pessoa = v.cod_cliente
             and p.cod_empresa = v.cod_empresa
             and p.cod_loja = v.cod_loja
            left join tb_cidade c
              on c.cod_cidade = coalesce(nullif(v.cod_cidade, 0), p.cod_cidade)
            left join tb_estado e on e.cod_estado = c.cod_estado
            left join tb_usuario u
              on u.id = v.cod_usuario_cadastro
             and u.cod_empresa = v.cod_empresa
             and (u.cod_loja = v.cod_loja or u.cod_loja is null)
            left join tb_vendedor vd
              on vd.cod_vendedor = v.cod_vendedor
             and vd.cod_empresa = v.cod_empresa
             and vd.cod_loja = v.cod_loja
            where v.cod_venda = @codVenda
              and v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
              and upper(coalesce(v.tpo_venda, 'V')) in ('V', 'NFCE', 'SAT');
            """;

        // Two statements read back in order: items, then payments, both limited to the sale's
        // stored till. An item's Total is its subtotal minus its share of the sale discount plus
        // its share of the sale surcharge: 100 - 5 + 2 gives 97. With no description on the item
        // or product the text is 'Produto ' plus the code, e.g. 'Produto 42'. A payment's due date
        // falls back to the sale date, then to the current date.
        const string sqlItensEPagamentos = """
            select cast(i.cod_item as bigint)                       as CodItem,
                   cast(coalesce(i.cod_produto, 0) as bigint)      as CodProduto,
                   coalesce(p.cod_interno, '')                     as CodInterno,
                   coalesce(p.cod_ean, '')                         as CodEan,
                   coalesce(nullif(trim(i.des_descricao_produto), ''),
                            p.des_produto,
                            'Produto ' || coalesce(i.cod_produto, 0)::text) as Descricao,
                   coalesce(p.unidade, '')                         as Unidade,
                   cast(coalesce(i.qtd_item, 0) as numeric)        as Quantidade,
                   cast(coalesce(i.val_unitario, 0) as numeric)    as ValorUnitario,
                   cast(coalesce(i.val_desconto, 0) as numeric)    as DescontoUnitario,
                   cast(coalesce(i.val_desconto_venda, 0) as numeric) as DescontoVenda,
                   cast(coalesce(i.val_acrescimo_venda, 0) as numeric) as AcrescimoVenda,
                   cast(coalesce(i.subtotal, 0) as numeric)        as Subtotal,
                   cast(coalesce(i.subtotal, 0)
                        - coalesce(i.val_desconto_venda, 0)
                        + coalesce(i.val_acrescimo_venda, 0) as numeric) as Total
            from tb_venda_item i
            left join tb_produto p
              on p.cod_plu = i.cod_produto
             and p.cod_empresa = @codEmpresa
             and p.cod_loja = @codLoja
            where i.cod_venda = @codVenda
              and i.cod_empresa = @codEmpresa
              and i.cod_loja = @codLoja
              and i.num_caixa = @numCaixa
            order by i.cod_item;

            select cast(f.cod_pagamento as bigint)                  as CodPagamento,
                   cast(coalesce(f.cod_forma_pagamento, 0) as bigint) as CodFormaPagamento,
                   coalesce(fp.des_forma, '')                      as Forma,
                   cast(coalesce(f.tpo_forma, fp.tpo_forma, 0) as int) as TipoForma,
                   cast(coalesce(f.val_pagamento, 0) as numeric)   as Valor,
                   cast(coalesce(f.dta_vencimento, f.dta_venda, current_date)
                        as timestamp)                                as Vencimento,
                   cast(coalesce(f.num_parcela, 0) as int)         as Parcela,
                   cast(coalesce(f.val_troco, 0) as numeric)       as Troco,
                   coalesce(f.cod_autorizacao_cartao, '')          as Autorizacao,
                   coalesce(f.smarttef_payment_id, '')             as SmartTefPaymentId,
                   coalesce(fp.imprime_recibo, false)              as ImprimeRecibo,
                   cast(coalesce(f.qtd_meses, 0) as int)           as QtdMeses,
                   cast(coalesce(f.cod_cliente, 0) as bigint)      as CodCliente
            from tb_venda_financeiro f
            left join tb_financeiro_forma_pagamento fp
              on fp.cod_forma = f.cod_forma_pagamento
             and fp.cod_empresa = @codEmpresa
             and fp.cod_loja = @codLoja
            where f.cod_venda = @codVenda
              and f.cod_empresa = @codEmpresa
              and f.cod_loja = @codLoja
              and f.num_caixa = @numCaixa
            order by f.cod_pagamento;
            """;

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var parametros = new
        {
            codVenda,
            codEmpresa = _codEmpresa,
            codLoja = _codLoja
        };

        // Returns null when the header query finds no row, including a sale whose tpo_venda is
        // outside V, NFCE and SAT.
        var capa = await conexao.QueryFirstOrDefaultAsync<LinhaDetalhe>(new CommandDefinition(
            sqlCapa,
            parametros,
            cancellationToken: ct)).ConfigureAwait(false);
        if (capa is null)
        {
            return null;
        }

        // Items and payments are filtered by the till stored on the sale (capa.NumCaixa), not by
        // this repository's till, so a sale from another till of the same store still shows its
        // lines.
        var parametrosItens = new
        {
            codVenda,
            codEmpresa = _codEmpresa,
            codLoja = _codLoja,
            numCaixa = capa.NumCaixa
        };

        using var grade = await conexao.QueryMultipleAsync(new CommandDefinition(
            sqlItensEPagamentos,
            parametrosItens,
            cancellationToken: ct)).ConfigureAwait(false);

        // Items are read before payments, matching the statement order.
        var itens = (await grade.ReadAsync<LinhaItem>().ConfigureAwait(false)).AsList();
        var pagamentos = (await grade.ReadAsync<LinhaPagamento>().ConfigureAwait(false)).AsList();

        // The summary part goes through ConverterResumo; the client, payment-total and NFC-e
        // fields come from the header row as read, and each item and payment maps field by field
        // into its public record.
        return new DetalheVendaCaixa(
            ConverterResumo(capa),
            capa.CodCliente,
            capa.NomeCliente,
            capa.FantasiaCliente,
            capa.TipoPessoaCliente,
            capa.DocumentoCliente,
            capa.RgCliente,
            capa.EnderecoCliente,
            capa.NumeroEnderecoCliente,
            capa.ComplementoCliente,
            capa.BairroCliente,
            capa.CepCliente,
            capa.CidadeCliente,
            capa.UfCliente,
            capa.TelefoneCliente,
            capa.CelularCliente,
            capa.TotalPago,
            capa.Troco,
            capa.NumNfce,
            capa.ChaveNfce,
            capa.ProtocoloNfce,
            capa.StatusNfce,
            capa.Contingencia,
            capa.ObservacaoInterna,
            itens.Select(i => new VendaCaixaItem(
                    i.CodItem,
                    i.CodProduto,
                    i.CodInterno,
                    i.CodEan,
                    i.Descricao,
                    i.Unidade,
                    i.Quantidade,
                    i.ValorUnitario,
                    i.DescontoUnitario,
                    i.DescontoVenda,
                    i.AcrescimoVenda,
                    i.Subtotal,
                    i.Total))
                .ToList(),
            pagamentos.Select(p => new VendaCaixaPagamento(
                    p.CodPagamento,
                    p.CodFormaPagamento,
                    p.Forma,
                    p.TipoForma,
                    p.Valor,
                    p.Vencimento,
                    p.Parcela,
                    p.Troco,
                    p.Autorizacao,
                    p.SmartTefPaymentId,
                    p.ImprimeRecibo,
                    p.QtdMeses,
                    p.CodCliente))
                .ToList(),
            capa.CodVendedor);
    }

    /// <summary>
    /// Cancels one sale. In the same transaction it reopens the sale's service order, issues a
    /// voucher or client credit for each payment whose form type is 8, records a cashback SAIDA
    /// entry and writes an audit row. An already cancelled sale returns a result with the first
    /// flag false and the second true; a successful cancel returns the first flag true with the
    /// reversals issued. Every refusal throws, and the uncommitted transaction is rolled back on
    /// dispose.
    /// </summary>
    public async Task<CancelamentoVendaCaixaResultado> CancelarAsync(
        long codVenda,
        int codFiscal = 0,
        string? chaveNfceCancelada = null,
        bool tefResolvido = false,
        bool nfeCanceladaNoErp = false,
        CancellationToken ct = default)
    {
        // codFiscal may be 0; it is written unchanged into the audit row.
        if (codVenda <= 0) throw new ArgumentOutOfRangeException(nameof(codVenda));
        if (codFiscal < 0) throw new ArgumentOutOfRangeException(nameof(codFiscal));

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Every statement below passes tx, so the row locks taken by the FOR UPDATE selects last
        // until commit or rollback.
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // FOR UPDATE locks the sale row, so two concurrent cancels of the same sale run one after
        // the other and the second sees Cancelada true. The row is found by company and store
        // only; the till used afterwards is the one stored on the sale.
        const string sqlVenda = """
            select cast(v.cod_venda as bigint)                 as CodVenda,
                   cast(coalesce(v.num_cupom, 0) as bigint)    as NumCupom,
                   cast(case
                       when upper(coalesce(v.tpo_venda, 'V')) in ('NFCE', 'SAT')
                           then coalesce(v.num_nfce, 0)
                       else coalesce(v.num_cupom, 0)
                   end as bigint)                              as NumDocumento,
                   cast(coalesce(v.cod_cliente, 0) as bigint)  as CodCliente,
                   coalesce(v.tpo_venda, 'V')                  as TipoVenda,
                   coalesce(v.flg_cancelado, false)            as Cancelada,
                   coalesce(v.flg_enviado, false)              as Enviada,
                   cast(coalesce(v.cod_venda_origem, 0) as bigint) as CodVendaErp,
                   cast(coalesce(v.num_caixa, 0) as int)       as NumCaixa,
                   cast(coalesce(v.val_cashback, 0) as numeric) as Cashback,
                   cast(coalesce(v.val_total, 0) as numeric)   as Total,
                   cast(coalesce(v.cod_os, 0) as bigint)       as CodOs,
                   coalesce(v.flg_nfe, false)                  as FlgNfe
            from tb_venda v
            where v.cod_venda = @codVenda
              and v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
            for update
            """;

        // Marks the sale cancelled and clears flg_enviado, which puts it back among the pending
        // rows that ConsultarAsync counts. A null @chaveCancelada keeps the stored NFC-e cancel
        // key. The final condition makes the update match no row when the sale is already
        // cancelled, and the caller turns that into an error.
        const string sqlAtualizarVenda = """
            update tb_venda
            set flg_cancelado = true,
                flg_enviado = false,
                des_chave_nfce_cancelada = coalesce(@chaveCancelada, des_chave_nfce_cancelada),
                dta_alteracao = @agora,
                cod_usuario_alteracao = @codUsuario
            where cod_venda = @codVenda
              and cod_empresa = @codEmpresa
              and cod_loja = @codLoja
              and num_caixa = @numCaixa
              and not coalesce(flg_cancelado, false)
            """;

        // Sets a service order back to @emAberto only when it is @faturado (compared trimmed and
        // upper-cased) and no non-cancelled sale of the store still points at it. A positive
        // @codOs matches cod_os_origem and a negative one matches cod_os by its absolute value:
        // -15 selects cod_os 15, 15 selects cod_os_origem 15. It runs after this sale is marked
        // cancelled in the same transaction, so the sale itself no longer counts.
        const string sqlAtualizarOs = """
            update tb_os o
            set status_os_interno = @emAberto
            where o.cod_empresa = @codEmpresa
              and o.cod_loja = @codLoja
              and upper(trim(coalesce(o.status_os_interno, ''))) = @faturado
              and ((@codOs > 0 and o.cod_os_origem = @codOs)
                   or (@codOs < 0 and o.cod_os = -@codOs))
              and not exists (
                  select 1
                  from tb_venda v
                  where v.cod_empresa = o.cod_empresa
                    and v.cod_loja = o.cod_loja
                    and not coalesce(v.flg_cancelado, false)
                    and (v.cod_os = -o.cod_os
                         or (coalesce(o.cod_os_origem, 0) > 0 and v.cod_os = o.cod_os_origem)))
            """;

        // Reads and locks this terminal's last voucher number, so another cancel on the same
        // terminal cannot read the same value before this one commits. The result is null only
        // when no tb_pdv row matches; a null column becomes 0.
        const string sqlPdv = """
            select cast(coalesce(num_ultimo_cupom_troca, 0) as bigint)
            from tb_pdv
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
            for update
            """;

        // True when any payment of the sale, on its stored till, carries a non-blank TEF payment
        // id.
        const string sqlExisteTef = """
            select exists (
                       select 1
                       from tb_venda_financeiro vf
                       where vf.cod_venda = @codVenda
                         and vf.cod_empresa = @codEmpresa
                         and vf.cod_loja = @codLoja
                         and vf.num_caixa = @numCaixa
                         and coalesce(trim(vf.smarttef_payment_id), '') <> ''
                   )
            """;

        // Lists the value of each payment whose form in tb_financeiro_forma_pagamento has
        // tpo_forma 8; the inner join leaves out payments with no matching form row. Each value
        // becomes one voucher or client credit below.
        const string sqlValorPagamentoTef = """
            select cast(coalesce(vf.val_pagamento, 0) as numeric)
            from tb_venda_financeiro vf
            join tb_financeiro_forma_pagamento fp
              on fp.cod_forma = vf.cod_forma_pagamento
             and fp.cod_empresa = vf.cod_empresa
             and fp.cod_loja = vf.cod_loja
            where vf.cod_venda = @codVenda
              and vf.cod_empresa = @codEmpresa
              and vf.cod_loja = @codLoja
              and vf.num_caixa = @numCaixa
              and coalesce(fp.tpo_forma, 0) = 8
            """;

        var parametrosVenda = new
        {
            codVenda,
            codEmpresa = _codEmpresa,
            codLoja = _codLoja
        };

        // Returns null for no row and throws if the code matches more than one row in this company
        // and store.
        var venda = await conexao.QuerySingleOrDefaultAsync<LinhaCancelamento>(new CommandDefinition(
            sqlVenda,
            parametrosVenda,
            transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false);

        // A sale of another company or store is treated as missing.
        if (venda is null)
        {
            throw new KeyNotFoundException("Venda nao encontrada nesta empresa e loja.");
        }

        // Cancelling twice is not an error: the commit only ends the transaction and releases the
        // lock, and the result reports that the sale was already cancelled.
        if (venda.Cancelada)
        {
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return new CancelamentoVendaCaixaResultado(codVenda, false, true);
        }

        // Venda enviada sem o identificador do ERP: o envio pode ter sido
        // gravado no ERP sem retorno; cancelar agora arriscaria duplicar o
        // lancamento no ERP.
        if (venda.Enviada && venda.CodVendaErp <= 0)
        {
            throw new InvalidOperationException(
                "O ERP ainda nao confirmou o identificador desta venda. Reenvie as pendencias antes de tentar cancelar novamente.");
        }

        // With flg_nfe, a 'V' sale is classified as Nfe; SAT sales stop here.
        var tipo = ClassificarTipo(venda.TipoVenda, venda.FlgNfe);
        if (tipo == TipoVendaCaixa.Sat)
        {
            throw new InvalidOperationException(
                "Venda SAT nao pode ser cancelada: o SAT foi descontinuado.");
        }

        // Only NFC-e sales need the key of the fiscal cancel event, and that trimmed key is what
        // gets written to des_chave_nfce_cancelada.
        var fiscal = tipo == TipoVendaCaixa.Nfce;
        if (fiscal && string.IsNullOrWhiteSpace(chaveNfceCancelada))
        {
            throw new InvalidOperationException(
                "Venda fiscal nao pode ser cancelada sem o evento fiscal correspondente.");
        }

        // Apart from the NFC-e case, only tpo_venda 'V' (trimmed, any case) may go on; TipoVenda
        // is not null here because the query coalesces it to 'V'. An NF-e sale passes because its
        // tpo_venda is 'V'.
        if (!fiscal && !venda.TipoVenda.Trim().Equals("V", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Este tipo de registro nao pode ser cancelado pela tela de vendas.");
        }

        // These guards mirror ImpedimentoDoCancelamento in the same order, so a change here
        // belongs there too.
        if (venda.FlgNfe && !nfeCanceladaNoErp)
        {
            throw new InvalidOperationException(ImpedimentoNfeSemCancelamentoNoErp);
        }

        // Payment queries use the till stored on the sale.
        var parametrosFinanceiro = new
        {
            codVenda,
            codEmpresa = _codEmpresa,
            codLoja = _codLoja,
            numCaixa = venda.NumCaixa
        };

        var existeTef = await conexao.ExecuteScalarAsync<bool>(new CommandDefinition(
            sqlExisteTef,
            parametrosFinanceiro,
            transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false);
        // A sale with any TEF payment id needs the caller to state that the card transaction was
        // already reversed.
        if (existeTef && !tefResolvido)
        {
            throw new InvalidOperationException(
                "Venda com pagamento TEF exige estorno da transacao antes do cancelamento.");
        }

        // Read before the sale row changes; each value drives one pass of the voucher loop.
        var valoresTef = await conexao.QueryAsync<decimal>(new CommandDefinition(
            sqlValorPagamentoTef,
            parametrosFinanceiro,
            transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false);

        var pagosComVoucher = valoresTef.AsList();
        // One local timestamp is shared by the sale update, vouchers, credits and audit row.
        var agora = DateTime.Now;

        // Only fiscal sales send the trimmed NFC-e key; other sales send null, which keeps the
        // stored key.
        var linhas = await conexao.ExecuteAsync(new CommandDefinition(
            sqlAtualizarVenda,
            new
            {
                codVenda,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                numCaixa = venda.NumCaixa,
                codUsuario = _codUsuario,
                chaveCancelada = fiscal ? chaveNfceCancelada!.Trim() : null,
                agora
            },
            transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false);

        // Any count other than 1 means the row no longer matched the till read from it or was
        // already cancelled, so the exception rolls everything back.
        if (linhas != 1)
        {
            throw new InvalidOperationException("A venda mudou durante o cancelamento e nao foi alterada.");
        }

        // CodOs 0 means no service order; any other value, positive or negative, goes to
        // sqlAtualizarOs.
        if (venda.CodOs != 0)
        {
            // A OS faturada por esta venda volta a ficar em aberto, desde que
            // nenhuma outra venda ativa continue ligada a ela.
            await conexao.ExecuteAsync(new CommandDefinition(
                sqlAtualizarOs,
                new
                {
                    emAberto = "EM ABERTO",
                    faturado = "FATURADO",
                    codOs = venda.CodOs,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja
                },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);
        }

        // Returned to the caller; empty when no payment of form type 8 exists and the cashback is
        // 0 or less.
        var estornos = new List<EstornoCancelamento>();

        if (pagosComVoucher.Count > 0)
        {
            var numUltimo = await conexao.ExecuteScalarAsync<long?>(new CommandDefinition(
                sqlPdv,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Without this terminal's tb_pdv row no voucher number can be made, so the whole
            // cancel is refused and rolled back.
            if (numUltimo is null)
            {
                throw new InvalidOperationException("tb_pdv do terminal nao foi encontrado para gerar o vale do cancelamento.");
            }

            // One number, built from this terminal and its last stored number, is reused for every
            // reversal of this cancel and then stored back in tb_pdv; with two voucher payments
            // both reversals carry the same number.
            var numVoucher = TrocaRepositorio.GerarNumeroVoucherF9(_numCaixa, numUltimo.Value);

            // Each payment value produces one record: client credit when the sale has a client,
            // otherwise an exchange voucher.
            foreach (var valor in pagosComVoucher)
            {
                // A client code above 0 returns the value as credit on the client's account.
                if (venda.CodCliente > 0)
                {
                    // ENTRADA adds the value to the client's credit; the id comes from
                    // tb_comprovante_troca_seq, the same sequence the exchange vouchers use.
                    const string sqlHaver = """
                        insert into tb_haver_cliente
                          (id, des_motivo, des_tipo, dta_alteracao, dta_cadastro, val_haver,
                           cod_cliente, cod_empresa, cod_loja, cod_usuario_alteracao,
                           flg_enviado, cod_usuario_cadastro)
                        values
                          (nextval('tb_comprovante_troca_seq'), @motivo, 'ENTRADA', @agora, @agora,
                           @valor, @codCliente, @codEmpresa, @codLoja, @codUsuario,
                           false, @codUsuario)
                        """;

                    await conexao.ExecuteAsync(new CommandDefinition(
                        sqlHaver,
                        new
                        {
                            motivo = $"Cancelamento de Cupom nº {venda.NumDocumento}",
                            agora,
                            valor,
                            codCliente = venda.CodCliente,
                            codEmpresa = _codEmpresa,
                            codLoja = _codLoja,
                            codUsuario = _codUsuario
                        },
                        transaction: tx,
                        cancellationToken: ct)).ConfigureAwait(false);

                    // The credit is reported with the shared voucher number, although the credit
                    // row does not store it.
                    estornos.Add(new EstornoCancelamento(
                        TipoEstornoCancelamento.Haver,
                        numVoucher,
                        valor,
                        venda.CodCliente));
                }
                else
                {
                    // Creates an open exchange voucher (bolquitado false) with no client, numbered
                    // with @numVoucher and tied to this terminal.
                    const string sqlTroca = """
                        insert into tb_comprovante_troca
                          (id, dta_cadastro, dta_alteracao, num_caixa, num_cupom,
                           cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa, cod_loja,
                           bolquitado, cod_cliente, des_motivo, val_cupom, flg_enviado)
                        values
                          (nextval('tb_comprovante_troca_seq'), @agora, @agora, @numCaixa,
                           @numVoucher, @codUsuario, @codUsuario, @codEmpresa, @codLoja,
                           false, 0, @motivo, @valor, false)
                        """;

                    await conexao.ExecuteAsync(new CommandDefinition(
                        sqlTroca,
                        new
                        {
                            agora,
                            numCaixa = _numCaixa,
                            numVoucher,
                            codUsuario = _codUsuario,
                            codEmpresa = _codEmpresa,
                            codLoja = _codLoja,
                            motivo = $"Cancelamento de Cupom nº: {venda.NumDocumento}",
                            valor
                        },
                        transaction: tx,
                        cancellationToken: ct)).ConfigureAwait(false);

                    // CodCliente 0 marks a voucher that belongs to no client.
                    estornos.Add(new EstornoCancelamento(
                        TipoEstornoCancelamento.Troca,
                        numVoucher,
                        valor,
                        CodCliente: 0));
                }
            }

            // Runs once after the loop and stores the number just used, so the next cancel on this
            // terminal starts from it.
            const string sqlAtualizarPdv = """
                update tb_pdv set num_ultimo_cupom_troca = @numVoucher
                where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
                """;

            await conexao.ExecuteAsync(new CommandDefinition(
                sqlAtualizarPdv,
                new { numVoucher, codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);
        }

        // Cashback granted on the sale is taken back from the client's credit; a value of 0 or
        // less writes nothing.
        if (venda.Cashback > 0)
        {
            // Same shape as the ENTRADA insert, with des_tipo SAIDA and the sale's client code.
            const string sqlHaverSaida = """
                insert into tb_haver_cliente
                  (id, des_motivo, des_tipo, dta_alteracao, dta_cadastro, val_haver,
                   cod_cliente, cod_empresa, cod_loja, cod_usuario_alteracao,
                   flg_enviado, cod_usuario_cadastro)
                values
                  (nextval('tb_comprovante_troca_seq'), @motivo, 'SAIDA', @agora, @agora,
                   @valor, @codCliente, @codEmpresa, @codLoja, @codUsuario,
                   false, @codUsuario)
                """;

            await conexao.ExecuteAsync(new CommandDefinition(
                sqlHaverSaida,
                new
                {
                    motivo = $"Estorno de Cashback ref ao CANCELAMENTO do Cupom nº {venda.NumDocumento}",
                    agora,
                    valor = venda.Cashback,
                    codCliente = venda.CodCliente,
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    codUsuario = _codUsuario
                },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Cashback reversals carry no voucher number and report 0.
            estornos.Add(new EstornoCancelamento(
                TipoEstornoCancelamento.Cashback,
                0,
                venda.Cashback,
                venda.CodCliente));
        }

        // Records the cancelling user in both user columns, the given codFiscal, the sale's till,
        // coupon number and total.
        const string sqlAuditoria = """
            insert into tb_pdv_auditoria
              (cod_empresa, cod_loja, cod_usuario, cod_fiscal, cod_usuario_operador,
               dta_cadastro, tpo_registro, num_caixa, num_cupom, des_obs,
               flg_enviado, valor)
            values
              (@codEmpresa, @codLoja, @codUsuario, @codFiscal, @codUsuario,
               @agora, 'CANCELAMENTO CUPOM', @numCaixa, @numCupom,
               'CUPOM CANCELADO', false, @valor)
            """;

        await conexao.ExecuteAsync(new CommandDefinition(
            sqlAuditoria,
            new
            {
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                codUsuario = _codUsuario,
                codFiscal,
                agora,
                numCaixa = venda.NumCaixa,
                numCupom = venda.NumCupom,
                valor = venda.Total
            },
            transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false);

        // Commit releases the locks on tb_venda and tb_pdv and makes every write visible at once.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        // The second flag false marks that the sale was not already cancelled.
        return new CancelamentoVendaCaixaResultado(codVenda, true, false, estornos);
    }

    /// <summary>
    /// Public and static so callers can check a filter before calling ConsultarAsync, which calls
    /// it again. Throws on the first problem in this order: null, undefined enum values, a missing
    /// date, a reversed period, a page number below 1, a page size outside 1 to 200.
    /// </summary>
    public static void ValidarConsulta(ConsultaVendasCaixa consulta)
    {
        ArgumentNullException.ThrowIfNull(consulta);

        if (!Enum.IsDefined(consulta.Situacao))
        {
            throw new ArgumentOutOfRangeException(nameof(consulta), "Situacao invalida.");
        }

        if (!Enum.IsDefined(consulta.Envio))
        {
            throw new ArgumentOutOfRangeException(nameof(consulta), "Filtro de envio invalido.");
        }

        if (!Enum.IsDefined(consulta.Tipo))
        {
            throw new ArgumentOutOfRangeException(nameof(consulta), "Tipo de venda invalido.");
        }

        // default(DateTime) counts as an unset date, so either end missing is refused; Inicio
        // equal to Fim is accepted.
        if (consulta.Inicio == default || consulta.Fim == default)
        {
            throw new ArgumentException("Periodo da consulta e obrigatorio.", nameof(consulta));
        }

        if (consulta.Inicio > consulta.Fim)
        {
            throw new ArgumentException(
                "Data inicial nao pode ser posterior a data final.",
                nameof(consulta));
        }

        if (consulta.Pagina <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(consulta), "Pagina deve ser positiva.");
        }

        if (consulta.TamanhoPagina <= 0 || consulta.TamanhoPagina > TamanhoMaximoPagina)
        {
            throw new ArgumentOutOfRangeException(
                nameof(consulta),
                $"Tamanho da pagina deve estar entre 1 e {TamanhoMaximoPagina}.");
        }
    }

    /// <summary>
    /// Trims and upper-cases before matching, so ' nfce ' is Nfce; null, empty and any other text,
    /// including 'V', fall to NaoFiscal.
    /// </summary>
    public static TipoVendaCaixa ClassificarTipo(string? tipoVenda)
    {
        return (tipoVenda?.Trim().ToUpperInvariant()) switch
        {
            "NFCE" => TipoVendaCaixa.Nfce,
            "SAT" => TipoVendaCaixa.Sat,
            _ => TipoVendaCaixa.NaoFiscal
        };
    }

    /// <summary>
    /// Como <see cref="ClassificarTipo(string?)"/>, mas a venda 'V' com flg_nfe
    /// e classificada como NF-e.
    /// </summary>
    public static TipoVendaCaixa ClassificarTipo(string? tipoVenda, bool flgNfe)
    {
        // Only a NaoFiscal result can become Nfe, and only when the text is 'V' or null: 'X' with
        // flgNfe stays NaoFiscal, and 'NFCE' with flgNfe stays Nfce.
        var tipo = ClassificarTipo(tipoVenda);
        if (flgNfe && tipo == TipoVendaCaixa.NaoFiscal
            && (tipoVenda ?? "V").Trim().Equals("V", StringComparison.OrdinalIgnoreCase))
        {
            return TipoVendaCaixa.Nfe;
        }

        return tipo;
    }

    /// <summary>
    /// Ids de pagamento TEF registrados na venda, se ha pagamento de cartao
    /// sem id TEF e o impedimento local ao cancelamento da venda.
    /// </summary>
    public async Task<PagamentosTefVendaCaixa> ObterPagamentosTefAsync(
        long codVenda,
        bool nfeCanceladaNoErp = false,
        CancellationToken ct = default)
    {
        // Reads without a transaction or lock, so the result describes the sale at the moment of
        // reading; CancelarAsync runs its own checks again under lock.
        if (codVenda <= 0) throw new ArgumentOutOfRangeException(nameof(codVenda));

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Fills LinhaCancelamento with only the columns the impediment check needs; its other
        // properties stay at their defaults.
        const string sqlVenda = """
            select coalesce(v.tpo_venda, 'V')                  as TipoVenda,
                   coalesce(v.flg_cancelado, false)            as Cancelada,
                   coalesce(v.flg_enviado, false)              as Enviada,
                   cast(coalesce(v.cod_venda_origem, 0) as bigint) as CodVendaErp,
                   cast(coalesce(v.num_caixa, 0) as int)       as NumCaixa,
                   coalesce(v.flg_nfe, false)                  as FlgNfe
            from tb_venda v
            where v.cod_venda = @codVenda
              and v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
            """;

        // First statement: the distinct trimmed TEF payment ids of the sale, sorted. Second:
        // whether any payment has a card administrator CNPJ but no TEF id, read as
        // tefSemComprovante.
        const string sqlIds = """
            select distinct trim(vf.smarttef_payment_id)
            from tb_venda_financeiro vf
            where vf.cod_venda = @codVenda
              and vf.cod_empresa = @codEmpresa
              and vf.cod_loja = @codLoja
              and vf.num_caixa = @numCaixa
              and coalesce(trim(vf.smarttef_payment_id), '') <> ''
            order by 1;

            select exists (
                       select 1
                       from tb_venda_financeiro vf
                       where vf.cod_venda = @codVenda
                         and vf.cod_empresa = @codEmpresa
                         and vf.cod_loja = @codLoja
                         and vf.num_caixa = @numCaixa
                         and coalesce(trim(vf.num_cnpj_administradora), '') <> ''
                         and coalesce(trim(vf.smarttef_payment_id), '') = ''
                   );
            """;

        var parametros = new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja };
        var venda = await conexao.QuerySingleOrDefaultAsync<LinhaCancelamento>(new CommandDefinition(
            sqlVenda,
            parametros,
            cancellationToken: ct)).ConfigureAwait(false);

        // An unknown sale yields PagamentosTefVendaCaixa.Nenhum instead of an exception.
        if (venda is null)
        {
            return PagamentosTefVendaCaixa.Nenhum;
        }

        // Uses the sale's stored till, as CancelarAsync does.
        var parametrosIds = new
        {
            codVenda,
            codEmpresa = _codEmpresa,
            codLoja = _codLoja,
            numCaixa = venda.NumCaixa
        };

        using var grade = await conexao.QueryMultipleAsync(new CommandDefinition(
            sqlIds,
            parametrosIds,
            cancellationToken: ct)).ConfigureAwait(false);

        var ids = (await grade.ReadAsync<string>().ConfigureAwait(false)).AsList();
        var tefSemComprovante = await grade.ReadSingleAsync<bool>().ConfigureAwait(false);

        // The impediment text is empty when a cancel would pass the local guards.
        return new PagamentosTefVendaCaixa(
            ids,
            tefSemComprovante,
            ImpedimentoDoCancelamento(venda, nfeCanceladaNoErp));
    }

    /// <summary>
    /// Unpacks the row for the static overload; nfeCanceladaNoErp comes from the caller.
    /// </summary>
    private static string ImpedimentoDoCancelamento(LinhaCancelamento venda, bool nfeCanceladaNoErp)
    {
        return ImpedimentoDoCancelamento(
            venda.TipoVenda,
            venda.Cancelada,
            venda.Enviada,
            venda.CodVendaErp,
            venda.FlgNfe,
            nfeCanceladaNoErp);
    }

    /// <summary>
    /// Critica local do cancelamento, com as mesmas guardas de
    /// <c>CancelarAsync</c>, sem gravar nada. Vazio quando nao ha impedimento.
    /// </summary>
    internal static string ImpedimentoDoCancelamento(
        string? tipoVenda,
        bool cancelada,
        bool enviada,
        long codVendaErp,
        bool flgNfe,
        bool nfeCanceladaNoErp)
    {
        // Returns the first refusal in the order CancelarAsync checks them. The NFC-e key and the
        // TEF reversal are not checked, since they depend on inputs only CancelarAsync receives.
        // An already cancelled sale is a refusal here, while CancelarAsync returns a result for
        // it.
        if (cancelada)
        {
            return "Esta venda já havia sido cancelada.";
        }

        if (enviada && codVendaErp <= 0)
        {
            return "O ERP ainda nao confirmou o identificador desta venda. Reenvie as pendencias antes de tentar cancelar novamente.";
        }

        var tipo = ClassificarTipo(tipoVenda, flgNfe);
        if (tipo == TipoVendaCaixa.Sat)
        {
            return "Venda SAT nao pode ser cancelada: o SAT foi descontinuado.";
        }

        // A null tipoVenda counts as 'V', matching the coalesce in the SQL.
        if (tipo != TipoVendaCaixa.Nfce
            && !(tipoVenda ?? "V").Trim().Equals("V", StringComparison.OrdinalIgnoreCase))
        {
            return "Este tipo de registro nao pode ser cancelado pela tela de vendas.";
        }

        if (flgNfe && !nfeCanceladaNoErp)
        {
            return ImpedimentoNfeSemCancelamentoNoErp;
        }

        return "";
    }

    /// <summary>
    /// Builds the WHERE clause shared by the page and totals statements and, through the out
    /// parameter, a bag seeded with the tenant values, so numCaixa is also present for
    /// SqlUltimaAbertura in the same batch. Filter values travel only as parameters; only fixed
    /// clause text is concatenated.
    /// </summary>
    private string MontarFiltros(ConsultaVendasCaixa consulta, out DynamicParameters parametros)
    {
        parametros = new DynamicParameters(ParametrosTenant());
        parametros.Add("inicio", consulta.Inicio);
        parametros.Add("fim", consulta.Fim);

        // Base clauses: company, store, both ends of the period inclusive on the sale date (or the
        // registration date when the sale date is null), and only V, NFCE or SAT records. The list
        // is not narrowed to this till.
        var clausulas = new List<string>
        {
            "v.cod_empresa = @codEmpresa",
            "v.cod_loja = @codLoja",
            "coalesce(v.dta_venda, v.dta_cadastro) >= @inicio",
            "coalesce(v.dta_venda, v.dta_cadastro) <= @fim",
            "upper(coalesce(v.tpo_venda, 'V')) in ('V', 'NFCE', 'SAT')"
        };

        // Values not listed add no clause, so any other defined Situacao lists both active and
        // cancelled sales.
        switch (consulta.Situacao)
        {
            case SituacaoVendaCaixa.Ativas:
                clausulas.Add("not coalesce(v.flg_cancelado, false)");
                break;
            case SituacaoVendaCaixa.Canceladas:
                clausulas.Add("coalesce(v.flg_cancelado, false)");
                break;
        }

        // Values not listed add no clause, so sent and pending sales both appear.
        switch (consulta.Envio)
        {
            case EnvioVendaCaixa.Enviadas:
                clausulas.Add("coalesce(v.flg_enviado, false)");
                break;
            case EnvioVendaCaixa.Pendentes:
                clausulas.Add("not coalesce(v.flg_enviado, false)");
                break;
        }

        // NaoFiscal and Nfe split 'V' sales by flg_nfe, mirroring the Tipo column of the query;
        // values not listed add no clause.
        switch (consulta.Tipo)
        {
            case TipoVendaCaixa.NaoFiscal:
                clausulas.Add("upper(coalesce(v.tpo_venda, 'V')) = 'V' and not coalesce(v.flg_nfe, false)");
                break;
            case TipoVendaCaixa.Nfce:
                clausulas.Add("upper(coalesce(v.tpo_venda, 'V')) = 'NFCE'");
                break;
            case TipoVendaCaixa.Sat:
                clausulas.Add("upper(coalesce(v.tpo_venda, 'V')) = 'SAT'");
                break;
            case TipoVendaCaixa.Nfe:
                clausulas.Add("upper(coalesce(v.tpo_venda, 'V')) = 'V' and coalesce(v.flg_nfe, false)");
                break;
        }

        // The term becomes one LIKE pattern tested against codes, document numbers, the client
        // name, the CPF on the sale or the client, and the observation. Text columns are
        // upper-cased to match the upper-cased pattern.
        var padrao = PadraoTexto(consulta.Termo);
        if (padrao.Length > 0)
        {
            // The parameter is added only together with its clause, so a blank term adds neither.
            parametros.Add("termo", padrao);
            clausulas.Add("""
                (cast(v.cod_venda as text) like @termo
                 or cast(coalesce(v.cod_venda_origem, 0) as text) like @termo
                 or cast(coalesce(v.num_cupom, 0) as text) like @termo
                 or cast(coalesce(v.num_nfce, 0) as text) like @termo
                 or (coalesce(v.flg_nfe, false)
                     and cast(coalesce(v.num_nf, 0) as text) like @termo)
                 or upper(coalesce(p.des_nome, '')) like @termo
                 or upper(coalesce(v.num_cpf, '')) like @termo
                 or upper(coalesce(p.num_cpf, '')) like @termo
                 or upper(coalesce(v.obs_venda, '')) like @termo)
                """);
        }

        // The list is never empty, so the result is a valid WHERE with clauses joined by 'and' on
        // new lines.
        return "where " + string.Join("\n  and ", clausulas);
    }

    /// <summary>
    /// MontarFiltros copies these values into DynamicParameters and UltimaAberturaAsync passes the
    /// object as is.
    /// </summary>
    private object ParametrosTenant(long? codVenda = null)
    {
        return new
        {
            codEmpresa = _codEmpresa,
            codLoja = _codLoja,
            numCaixa = _numCaixa,
            codVenda
        };
    }

    /// <summary>
    /// The int Tipo from the SQL is cast straight to TipoVendaCaixa, so the numbers in the SQL CASE
    /// must equal the enum values.
    /// </summary>
    private static VendaCaixaResumo ConverterResumo(LinhaResumo linha)
    {
        return new VendaCaixaResumo(
            linha.CodVenda,
            linha.CodVendaErp,
            linha.NumCupom,
            linha.NumDocumento,
            linha.DataVenda,
            linha.NumCaixa,
            (TipoVendaCaixa)linha.Tipo,
            linha.Cliente,
            linha.DocumentoCliente,
            linha.Subtotal,
            linha.Desconto,
            linha.Acrescimo,
            linha.Total,
            linha.Cancelada,
            linha.Enviada,
            linha.Operador,
            linha.Vendedor,
            linha.Observacao,
            linha.QtdItens,
            linha.NumNfe,
            linha.SerieNfe,
            linha.DataCadastro);
    }

    // Pagamento TEF desta venda (mesmo id TEF, ou mesmo CNPJ e autorizacao)
    // que tambem consta de outra venda nao cancelada da mesma OS, no mesmo
    // caixa. A OS pode estar ligada pelo proprio codigo ou pelo codigo de
    // origem, nos dois sentidos. Null quando nao ha.
    public async Task<TefDaOutraVendaDaOs?> TefDaOutraVendaDaOsAsync(
        long codVenda,
        CancellationToken ct = default)
    {
        // Returns null when the sale is unknown or has no service order, when its own payments
        // give no token, or when no other sale shares one.
        if (codVenda <= 0) throw new ArgumentOutOfRangeException(nameof(codVenda));

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // When no row is found the tuple comes back with default values, so CodOs 0 covers both a
        // missing sale and a sale without a service order.
        var vendaAtual = await conexao.QuerySingleOrDefaultAsync<(long CodOs, long NumCaixa)>(new CommandDefinition(
            """
            select cast(coalesce(v.cod_os, 0) as bigint)   as CodOs,
                   cast(coalesce(v.num_caixa, 0) as bigint) as NumCaixa
            from tb_venda v
            where v.cod_venda = @codVenda
              and v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
            """,
            new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct)).ConfigureAwait(false);

        if (vendaAtual.CodOs == 0)
        {
            return null;
        }

        // Fetches the payments of sales in the same till tied to the service order directly or
        // through tb_os in either direction. If this sale's cod_os is -15 and tb_os 15 has
        // cod_os_origem 40, sales with cod_os 40 match, and the reverse also holds. Cancelled
        // sales are dropped, except the current one, whose payments are kept.
        var pagamentos = (await conexao.QueryAsync<LinhaTefDaOs>(new CommandDefinition(
            """
            select cast(v.cod_venda as bigint)                          as CodVenda,
                   cast(case
                       when upper(coalesce(v.tpo_venda, 'V')) in ('NFCE', 'SAT')
                           then coalesce(v.num_nfce, 0)
                       else coalesce(v.num_cupom, 0)
                   end as bigint)                                       as NumDocumento,
                   coalesce(trim(vf.smarttef_payment_id), '')           as PaymentId,
                   coalesce(trim(vf.num_cnpj_administradora), '')       as Cnpj,
                   coalesce(trim(vf.cod_autorizacao_cartao), '')        as Autorizacao,
                   cast(coalesce(vf.val_pagamento, 0) as numeric)       as Valor
            from tb_venda v
            join tb_venda_financeiro vf
              on vf.cod_venda = v.cod_venda
             and vf.cod_empresa = v.cod_empresa
             and vf.cod_loja = v.cod_loja
            where v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
              and (v.cod_os = @codOs
                   or exists (
                       select 1
                       from tb_os o
                       where o.cod_empresa = v.cod_empresa
                         and o.cod_loja = v.cod_loja
                         and coalesce(o.cod_os_origem, 0) > 0
                         and ((@codOs = -o.cod_os and v.cod_os = o.cod_os_origem)
                              or (@codOs = o.cod_os_origem and v.cod_os = -o.cod_os))))
              and v.num_caixa = @numCaixa
              and (v.cod_venda = @codVenda or not coalesce(v.flg_cancelado, false))
            order by v.cod_venda, vf.cod_pagamento
            """,
            new
            {
                codVenda,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                codOs = vendaAtual.CodOs,
                numCaixa = vendaAtual.NumCaixa
            },
            cancellationToken: ct)).ConfigureAwait(false)).AsList();

        // Tokens of this sale's payments; a payment with neither a TEF id nor both CNPJ and
        // authorization gives null and is dropped.
        var desta = pagamentos
            .Where(l => l.CodVenda == codVenda)
            .Select(TokenTef)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        if (desta.Count == 0)
        {
            return null;
        }

        // Takes the first other sale, in cod_venda then payment order, with any token in common;
        // only that sale is reported even if several share tokens.
        var outra = pagamentos.FirstOrDefault(l =>
        {
            if (l.CodVenda == codVenda)
            {
                return false;
            }

            var token = TokenTef(l);
            return token is not null && desta.Contains(token);
        });

        if (outra is null)
        {
            return null;
        }

        // Tokens that this sale and the chosen other sale have in common.
        var compartilhadas = pagamentos
            .Where(l => l.CodVenda == outra.CodVenda)
            .Select(TokenTef)
            .OfType<string>()
            .Where(desta.Contains)
            .ToHashSet(StringComparer.Ordinal);

        // Sums the shared-token payments of both sales: a 50.00 payment whose id appears once in
        // each sale gives 100.00.
        var valor = pagamentos
            .Where(l => (l.CodVenda == codVenda || l.CodVenda == outra.CodVenda)
                        && TokenTef(l) is { } token && compartilhadas.Contains(token))
            .Sum(l => l.Valor);

        // The flag is true when at least one shared token is a TEF id rather than a CNPJ and
        // authorization pair.
        return new TefDaOutraVendaDaOs(
            outra.NumDocumento,
            valor,
            compartilhadas.Any(t => t.StartsWith("P:", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Returns the document number of the lowest-code non-cancelled sale, other than this one, tied
    /// to the same service order directly or through tb_os in either direction. Returns null when
    /// the sale is unknown, has no service order or no such sale exists. Unlike
    /// TefDaOutraVendaDaOsAsync, a sale on any till of the store counts.
    /// </summary>
    public async Task<long?> OutraVendaVivaDaOsAsync(
        long codVenda,
        CancellationToken ct = default)
    {
        if (codVenda <= 0) throw new ArgumentOutOfRangeException(nameof(codVenda));

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // A missing sale gives null, which GetValueOrDefault turns into 0, so it is handled like a
        // sale without a service order.
        var codOs = (await conexao.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(
            """
            select cast(coalesce(v.cod_os, 0) as bigint)
            from tb_venda v
            where v.cod_venda = @codVenda
              and v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
            """,
            new { codVenda, codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct)).ConfigureAwait(false)).GetValueOrDefault();

        if (codOs == 0)
        {
            return null;
        }

        // A matching sale with no number stored gives 0, which differs from the null returned when
        // no sale matches.
        return await conexao.QueryFirstOrDefaultAsync<long?>(new CommandDefinition(
            """
            select cast(case
                       when upper(coalesce(v.tpo_venda, 'V')) in ('NFCE', 'SAT')
                           then coalesce(v.num_nfce, 0)
                       else coalesce(v.num_cupom, 0)
                   end as bigint)
            from tb_venda v
            where v.cod_empresa = @codEmpresa
              and v.cod_loja = @codLoja
              and v.cod_venda <> @codVenda
              and not coalesce(v.flg_cancelado, false)
              and (v.cod_os = @codOs
                   or exists (
                       select 1
                       from tb_os o
                       where o.cod_empresa = v.cod_empresa
                         and o.cod_loja = v.cod_loja
                         and coalesce(o.cod_os_origem, 0) > 0
                         and ((@codOs = -o.cod_os and v.cod_os = o.cod_os_origem)
                              or (@codOs = o.cod_os_origem and v.cod_os = -o.cod_os))))
            order by v.cod_venda
            limit 1
            """,
            new
            {
                codVenda,
                codOs,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja
            },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns free text into a LIKE pattern. Blank input gives empty, so no search clause is added.
    /// Otherwise the words are upper-cased and joined with %, so ' abc  123 ' becomes '%ABC%123%'
    /// and matches text containing the words in that order with anything between them.
    /// </summary>
    internal static string PadraoTexto(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return "";
        }

        var tokens = valor
            .Trim()
            .ToUpperInvariant()
            .Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        return "%" + string.Join("%", tokens) + "%";
    }

    /// <summary>
    /// Key used to compare card payments across sales: 'P:' plus the TEF id when present, else 'N:'
    /// plus CNPJ, '|' and authorization when both exist, else null. The prefixes keep an id from
    /// ever equalling a CNPJ pair.
    /// </summary>
    private static string? TokenTef(LinhaTefDaOs linha)
    {
        if (linha.PaymentId.Length > 0)
        {
            return "P:" + linha.PaymentId;
        }

        if (linha.Cnpj.Length > 0 && linha.Autorizacao.Length > 0)
        {
            return "N:" + linha.Cnpj + "|" + linha.Autorizacao;
        }

        return null;
    }

    /// <summary>
    /// Dapper fills these by matching the SQL aliases, and a renamed alias leaves its property at
    /// the default without an error. Not sealed because LinhaDetalhe inherits it; DataCadastro is
    /// nullable because v.dta_cadastro is selected without coalesce.
    /// </summary>
    private class LinhaResumo
    {
        public long CodVenda { get; init; }
        public long CodVendaErp { get; init; }
        public long NumCupom { get; init; }
        public long NumDocumento { get; init; }
        public DateTime DataVenda { get; init; }
        public int NumCaixa { get; init; }
        public int Tipo { get; init; }
        public string Cliente { get; init; } = "";
        public string DocumentoCliente { get; init; } = "";
        public decimal Subtotal { get; init; }
        public decimal Desconto { get; init; }
        public decimal Acrescimo { get; init; }
        public decimal Total { get; init; }
        public bool Cancelada { get; init; }
        public bool Enviada { get; init; }
        public string Operador { get; init; } = "";
        public string Vendedor { get; init; } = "";
        public string Observacao { get; init; } = "";
        public decimal QtdItens { get; init; }
        public long NumNfe { get; init; }
        public int SerieNfe { get; init; }
        public DateTime? DataCadastro { get; init; }
    }

    /// <summary>
    /// Adds the detail columns of sqlCapa; inheriting the summary columns lets ConverterResumo take
    /// the same row.
    /// </summary>
    private sealed class LinhaDetalhe : LinhaResumo
    {
        public long CodCliente { get; init; }
        public string NomeCliente { get; init; } = "";
        public string FantasiaCliente { get; init; } = "";
        public string TipoPessoaCliente { get; init; } = "";
        public string RgCliente { get; init; } = "";
        public string EnderecoCliente { get; init; } = "";
        public string NumeroEnderecoCliente { get; init; } = "";
        public string ComplementoCliente { get; init; } = "";
        public string BairroCliente { get; init; } = "";
        public string CepCliente { get; init; } = "";
        public string CidadeCliente { get; init; } = "";
        public string UfCliente { get; init; } = "";
        public string TelefoneCliente { get; init; } = "";
        public string CelularCliente { get; init; } = "";
        public decimal TotalPago { get; init; }
        public decimal Troco { get; init; }
        public long NumNfce { get; init; }
        public string ChaveNfce { get; init; } = "";
        public string ProtocoloNfce { get; init; } = "";
        public string StatusNfce { get; init; } = "";
        public bool Contingencia { get; init; }
        public string ObservacaoInterna { get; init; } = "";
        public long CodVendedor { get; init; }
    }

    /// <summary>
    /// The single row of sqlTotais, counted over every matching sale rather than one page.
    /// </summary>
    private sealed class LinhaTotais
    {
        public int TotalResultados { get; init; }
        public decimal TotalAtivas { get; init; }
        public int QtdPendentes { get; init; }
    }

    /// <summary>
    /// Matches the aliases of the item statement one to one.
    /// </summary>
    private sealed class LinhaItem
    {
        public long CodItem { get; init; }
        public long CodProduto { get; init; }
        public string CodInterno { get; init; } = "";
        public string CodEan { get; init; } = "";
        public string Descricao { get; init; } = "";
        public string Unidade { get; init; } = "";
        public decimal Quantidade { get; init; }
        public decimal ValorUnitario { get; init; }
        public decimal DescontoUnitario { get; init; }
        public decimal DescontoVenda { get; init; }
        public decimal AcrescimoVenda { get; init; }
        public decimal Subtotal { get; init; }
        public decimal Total { get; init; }
    }

    /// <summary>
    /// Vencimento is not null because the SQL falls back to the current date.
    /// </summary>
    private sealed class LinhaPagamento
    {
        public long CodPagamento { get; init; }
        public long CodFormaPagamento { get; init; }
        public string Forma { get; init; } = "";
        public int TipoForma { get; init; }
        public decimal Valor { get; init; }
        public DateTime Vencimento { get; init; }
        public int Parcela { get; init; }
        public decimal Troco { get; init; }
        public string Autorizacao { get; init; } = "";
        public string SmartTefPaymentId { get; init; } = "";
        public bool ImprimeRecibo { get; init; }
        public int QtdMeses { get; init; }
        public long CodCliente { get; init; }
    }

    /// <summary>
    /// One payment row of a sale tied to the service order; the text columns are trimmed and
    /// coalesced in SQL, so TokenTef can test Length directly.
    /// </summary>
    private sealed class LinhaTefDaOs
    {
        public long CodVenda { get; init; }
        public long NumDocumento { get; init; }
        public string PaymentId { get; init; } = "";
        public string Cnpj { get; init; } = "";
        public string Autorizacao { get; init; } = "";
        public decimal Valor { get; init; }
    }

    /// <summary>
    /// Filled by the locked select in CancelarAsync and by the shorter select in
    /// ObterPagamentosTefAsync; both coalesce TipoVenda to 'V', so it is not null.
    /// </summary>
    private sealed class LinhaCancelamento
    {
        public long CodVenda { get; init; }
        public long NumCupom { get; init; }
        public long NumDocumento { get; init; }
        public long CodCliente { get; init; }
        public string TipoVenda { get; init; } = "";
        public bool Cancelada { get; init; }
        public bool Enviada { get; init; }
        public long CodVendaErp { get; init; }
        public int NumCaixa { get; init; }
        public decimal Cashback { get; init; }
        public decimal Total { get; init; }
        public long CodOs { get; init; }
        public bool FlgNfe { get; init; }
    }
}
