using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Leituras de fechamento de caixa: totais de recebimentos, vendas,
/// movimentos, trocas e cancelados, formas de pagamento, fundo de caixa e
/// os registros do fechamento cego gravados no banco.
///
/// O recorte do caixa e o usuario logado: tb_venda tem
/// cod_usuario_cadastro pra isso, e as duas tabelas de recebimento tem
/// cod_usuario_cadastro e num_caixa. Janela: dta_cadastro maior ou igual a
/// abertura; fechamento e nulo enquanto o caixa esta aberto.
/// </summary>
public sealed class FechamentoRepositorio
{
    /// <summary>
    /// O Dapper substitui cada <c>@nome</c> do SQL pela propriedade
    /// correspondente; estes sao os parametros da janela.
    /// </summary>
    private object Parametros(int codUsuario, DateTime abertura, DateTime? fechamento) =>
        new
        {
            codEmpresa = _codEmpresa,
            codLoja = _codLoja,
            numCaixa = _numCaixa,
            codUsuario,
            abertura,
            fechamento
        };

    /// <summary>
    /// A clausula que fecha a janela contra a coluna dada; sem o limite do
    /// fechamento enquanto o caixa esta aberto (fechamento nulo).
    /// </summary>
    private static string Janela(string coluna, DateTime? fechamento) =>
        " and " + coluna + " >= @abertura " +
        (fechamento == null ? "" : " and " + coluna + " <= @fechamento ");
    public FechamentoRepositorio(
        FabricaConexao fabrica,
            int codEmpresa, int codLoja, int numCaixa)
    {
        // This fails fast at construction. Every query depends on the factory.
        _fabrica = fabrica
            ?? throw new ArgumentNullException(nameof(fabrica));
        // Company, store and register are fixed per instance. All queries are scoped by them, and
        // the operator and window come per call.
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
    }

    #region - FormaDinheiroAsync -
    /// <summary>
    /// A descricao da forma de pagamento tipo dinheiro (tpo_forma 0); vazia
    /// quando a filial nao tem forma de dinheiro cadastrada.
    /// </summary>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<string> FormaDinheiroAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // Among several cash forms, the alphabetically first description is returned. limit 1
        // keeps the scalar query to a single row.
        var descricao = await conexao.ExecuteScalarAsync<string?>(
            new CommandDefinition(
            """
            select des_forma from tb_financeiro_forma_pagamento
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and tpo_forma = 0
            order by des_forma limit 1
            """,
            new
            {
                codEmpresa = _codEmpresa,
                codLoja = _codLoja
            }, cancellationToken: ct))
            .ConfigureAwait(false);
        // No cash form registered gives an empty string, never null.
        return descricao ?? "";
    }
    #endregion

    #region - RecebimentosAsync -
    /// <summary>
    /// O total recebido por forma de pagamento no caixa
    /// (tb_fechamento_recebimento): recebido menos troco.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string FormaPagamento, decimal Total)>>
        RecebimentosAsync(int codUsuario, DateTime abertura, DateTime? fechamento,
            CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // The sum is val_recebido minus val_troco per row. For example, 50.00 received with 12.50
        // change counts 37.50. Grouping also by tpo_forma splits same-named forms of different
        // types into separate rows.
        var recebimentos = await conexao.QueryAsync<(string FormaPagamento, decimal Total)>(
            new CommandDefinition(
            """
            select f.des_forma, sum(r.val_recebido - r.val_troco)::numeric as valor
            from tb_fechamento_recebimento r
            inner join tb_financeiro_forma_pagamento f
              on r.cod_forma_pagamento = f.cod_forma
             and r.cod_empresa = f.cod_empresa
             and r.cod_loja = f.cod_loja
            where r.cod_empresa = @codEmpresa and r.cod_loja = @codLoja
              and r.num_caixa = @numCaixa and r.cod_usuario_cadastro = @codUsuario
            """ + Janela("r.dta_cadastro", fechamento) + """
            group by f.des_forma, f.tpo_forma
            order by f.des_forma
            """,
            Parametros(codUsuario, abertura, fechamento), cancellationToken: ct))
            .ConfigureAwait(false);
        return recebimentos.ToList();
    }
    #endregion

    #region - TrocoAsync -
    /// <summary>
    /// O total de troco devolvido nas vendas do caixa (cabecalho tb_venda,
    /// exceto canceladas).
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<decimal> TrocoAsync(int codUsuario, DateTime abertura,
        DateTime? fechamento, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // sum over no rows gives null, not zero. This reads decimal? and maps null to 0 below.
        var troco = await conexao.ExecuteScalarAsync<decimal?>(
            new CommandDefinition(
            """
            select sum(val_troco)::numeric from tb_venda
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and num_caixa = @numCaixa and cod_usuario_cadastro = @codUsuario
              and flg_cancelado = false
            """ + Janela("dta_cadastro", fechamento),
            Parametros(codUsuario, abertura, fechamento), cancellationToken: ct))
            .ConfigureAwait(false);
        // No sales in the window, or all of them cancelled, gives 0.
        return troco ?? 0m;
    }
    #endregion

    #region - VendasAsync -
    /// <summary>
    /// O total de venda por forma de pagamento no caixa: soma dos pagamentos
    /// das vendas nao canceladas, exceto a forma tipo 8, com a junta por
    /// venda e data que descarta pagamentos orfaos de vendas removidas.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string FormaPagamento, long TipoForma, decimal Total)>>
        VendasAsync(int codUsuario, DateTime abertura, DateTime? fechamento,
            CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // Only payments of sales that are not cancelled count. Payments of type 8 are left out of
        // the totals.
        var vendas = await conexao.QueryAsync<(string FormaPagamento, long TipoForma, decimal Total)>(
            new CommandDefinition(
            """
            select f.des_forma, f.tpo_forma::bigint, sum(pg.val_pagamento)::numeric as valor
            from tb_financeiro_forma_pagamento f
            inner join tb_venda_financeiro pg
              on pg.cod_forma_pagamento = f.cod_forma
             and pg.cod_empresa = f.cod_empresa
             and pg.cod_loja = f.cod_loja
            inner join tb_venda
              on pg.cod_venda = tb_venda.cod_venda
             and cast(pg.dta_venda as date) = cast(tb_venda.dta_venda as date)
             and pg.cod_empresa = tb_venda.cod_empresa
             and pg.cod_loja = tb_venda.cod_loja
            where tb_venda.flg_cancelado = false
              and pg.cod_empresa = @codEmpresa and pg.cod_loja = @codLoja
              and pg.num_caixa = @numCaixa and pg.cod_usuario_cadastro = @codUsuario
              and f.tpo_forma <> 8
            """ + Janela("pg.dta_cadastro", fechamento) + """
            group by f.des_forma, f.tpo_forma
            order by f.des_forma
            """,
            Parametros(codUsuario, abertura, fechamento), cancellationToken: ct))
            .ConfigureAwait(false);
        return vendas.ToList();
    }
    #endregion

    #region - FundoDeCaixaAsync / MovimentosAsync -
    /// <summary>
    /// Os fundos de caixa de abertura: motivo e valor de cada registro ABERTURA.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string Motivo, decimal Total)>> FundoDeCaixaAsync(
        int codUsuario, DateTime abertura, DateTime? fechamento,
        CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // Each ABERTURA row is returned on its own, unsummed. Several floats in one window show up
        // as several rows.
        var fundos = await conexao.QueryAsync<(string Motivo, decimal Total)>(
            new CommandDefinition(
            """
            select coalesce(des_motivo, ''), val_total::numeric
            from tb_movimento_caixa
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and num_caixa = @numCaixa and cod_usuario_cadastro = @codUsuario
              and tpo_registro = 'ABERTURA'
            """ + Janela("dta_movimentacao", fechamento),
            Parametros(codUsuario, abertura, fechamento), cancellationToken: ct))
            .ConfigureAwait(false);
        return fundos.ToList();
    }

    /// <summary>
    /// A movimentacao por forma de pagamento e motivo no caixa, por tipo de
    /// registro (SUPRIMENTO ou SANGRIA). Agrupada por forma com a soma e os
    /// motivos; a forma vem vazia quando o movimento nao tem forma de
    /// pagamento.
    /// </summary>
    /// <param name="tipoRegistro">O tipo do registro.</param>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string FormaPagamento, decimal Total, IReadOnlyList<(string Motivo, decimal Total)> Motivos)>>
        MovimentosAsync(string tipoRegistro, int codUsuario, DateTime abertura,
            DateTime? fechamento, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // Rows come ungrouped so each reason keeps its own value. Grouping and summing happen in
        // memory below.
        var linhas = await conexao.QueryAsync<(string FormaPagamento, string Motivo, decimal Valor)>(
            new CommandDefinition(
            """
            select coalesce(f.des_forma, ''), coalesce(m.des_motivo, ''), m.val_total::numeric
            from tb_movimento_caixa m
            left join tb_financeiro_forma_pagamento f
              on m.cod_forma_pagamento = f.cod_forma
             and m.cod_empresa = f.cod_empresa
             and m.cod_loja = f.cod_loja
            where m.cod_empresa = @codEmpresa and m.cod_loja = @codLoja
              and m.num_caixa = @numCaixa and m.cod_usuario_cadastro = @codUsuario
              and m.tpo_registro = @tipoRegistro
            """ + Janela("m.dta_movimentacao", fechamento) + """
            order by f.des_forma
            """,
            new
            {
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                numCaixa = _numCaixa,
                codUsuario,
                abertura,
                fechamento,
                tipoRegistro
            },
            cancellationToken: ct))
            .ConfigureAwait(false);

        // Agrupa por forma, ordena as formas sem diferenciar caixa e
        // anexa os motivos de cada forma.
        return linhas
            .GroupBy(l => l.FormaPagamento)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (
                g.Key,
                g.Sum(l => l.Valor),
                (IReadOnlyList<(string Motivo, decimal Total)>)g
                    .Select(l => (l.Motivo, l.Valor)).ToList()))
            .ToList();
    }
    #endregion

    #region - TrocasAsync -
    /// <summary>
    /// As trocas do caixa: numero do cupom e valor de cada comprovante de
    /// troca. O cupom vem como texto, vazio quando nulo.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string Cupom, decimal Total)>> TrocasAsync(
        int codUsuario, DateTime abertura, DateTime? fechamento,
        CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // num_cupom is cast to text before coalesce. A null coupon number then becomes an empty
        // string, since both coalesce branches must be text.
        var trocas = await conexao.QueryAsync<(string Cupom, decimal Total)>(
            new CommandDefinition(
            """
            select coalesce(num_cupom::text, ''), val_cupom::numeric
            from tb_comprovante_troca
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and num_caixa = @numCaixa and cod_usuario_cadastro = @codUsuario
            """ + Janela("dta_cadastro", fechamento),
            Parametros(codUsuario, abertura, fechamento), cancellationToken: ct))
            .ConfigureAwait(false);
        return trocas.ToList();
    }
    #endregion

    #region - DescontoAsync -
    /// <summary>
    /// O total de desconto concedido no caixa (tb_venda_item: o desconto
    /// rateado da venda mais o desconto por item), exceto vendas canceladas.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<decimal> DescontoAsync(int codUsuario, DateTime abertura,
        DateTime? fechamento, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // Both sums are null when no item matches. Each is defaulted on its own, so one null side
        // does not void the other.
        var desconto = await conexao.QueryFirstAsync<(decimal? Rateado, decimal? PorItem)>(
            new CommandDefinition(
            """
            select sum(i.val_desconto_venda)::numeric,
                   sum(i.val_desconto * i.qtd_item)::numeric
            from tb_venda v
            inner join tb_venda_item i
              on v.cod_venda = i.cod_venda
             and v.cod_empresa = i.cod_empresa
             and v.cod_loja = i.cod_loja
            where v.flg_cancelado = false
              and v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
              and v.num_caixa = @numCaixa and v.cod_usuario_cadastro = @codUsuario
            """ + Janela("v.dta_cadastro", fechamento),
            Parametros(codUsuario, abertura, fechamento), cancellationToken: ct))
            .ConfigureAwait(false);
        // The per-item discount was already multiplied by quantity in SQL. For example, 0.50 on 3
        // units adds 1.50 to the apportioned sale discount.
        return (desconto.Rateado ?? 0m) + (desconto.PorItem ?? 0m);
    }
    #endregion

    #region - QtdVendasAsync / VendedoresAsync / ProdutosVendidosAsync -
    /// <summary>
    /// A quantidade de pagamentos das vendas nao canceladas do caixa, exceto
    /// a forma tipo 8.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<int> QtdVendasAsync(int codUsuario, DateTime abertura,
        DateTime? fechamento, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // This counts payment rows, not sales. A sale paid with two forms counts twice.
        return await conexao.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            select count(*)::int
            from tb_financeiro_forma_pagamento f
            inner join tb_venda_financeiro pg
              on pg.cod_forma_pagamento = f.cod_forma
             and pg.cod_empresa = f.cod_empresa
             and pg.cod_loja = f.cod_loja
            inner join tb_venda
              on pg.cod_venda = tb_venda.cod_venda
             and cast(pg.dta_venda as date) = cast(tb_venda.dta_venda as date)
             and pg.cod_empresa = tb_venda.cod_empresa
             and pg.cod_loja = tb_venda.cod_loja
            where tb_venda.flg_cancelado = false
              and pg.cod_empresa = @codEmpresa and pg.cod_loja = @codLoja
              and pg.num_caixa = @numCaixa and pg.cod_usuario_cadastro = @codUsuario
              and f.tpo_forma <> 8
            """ + Janela("pg.dta_cadastro", fechamento),
            Parametros(codUsuario, abertura, fechamento),
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Os vendedores do caixa: o total de venda de cada vendedor pelos
    /// pagamentos (pago menos troco, excluindo a forma tipo 8 e as vendas
    /// tipo 'T'). Maiores vendas primeiro pra exibicao.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string Nome, decimal Total)>> VendedoresAsync(
        int codUsuario, DateTime abertura, DateTime? fechamento,
        CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // The amount per seller is payment minus change. For example, 100.00 paid with 20.00
        // change counts 80.00. A null tpo_venda is treated as 'V', so it is not excluded as 'T'.
        // Only cod_vendedor above 0 joins a seller.
        var vend = await conexao.QueryAsync<(string Nome, decimal Valor)>(
            new CommandDefinition(
            """
            select coalesce(vd.des_nome, ''),
                   sum(pg.val_pagamento - pg.val_troco)::numeric as valor
            from tb_financeiro_forma_pagamento f
            inner join tb_venda_financeiro pg
              on pg.cod_forma_pagamento = f.cod_forma
             and pg.cod_empresa = f.cod_empresa
             and pg.cod_loja = f.cod_loja
            inner join tb_venda
              on pg.cod_venda = tb_venda.cod_venda
             and cast(pg.dta_venda as date) = cast(tb_venda.dta_venda as date)
             and pg.cod_empresa = tb_venda.cod_empresa
             and pg.cod_loja = tb_venda.cod_loja
            inner join tb_vendedor vd
              on tb_venda.cod_vendedor = vd.cod_vendedor
            where tb_venda.flg_cancelado = false
              and tb_venda.cod_empresa = @codEmpresa and tb_venda.cod_loja = @codLoja
              and tb_venda.cod_vendedor > 0
              and tb_venda.num_caixa = @numCaixa
              and tb_venda.cod_usuario_cadastro = @codUsuario
              and f.tpo_forma <> 8
              and upper(coalesce(tb_venda.tpo_venda, 'V')) <> 'T'
            """ + Janela("tb_venda.dta_cadastro", fechamento) + """
            group by vd.des_nome
            order by sum(tb_venda.val_total) desc, coalesce(vd.des_nome, '')
            """,
            Parametros(codUsuario, abertura, fechamento), cancellationToken: ct))
            .ConfigureAwait(false);
        return vend.ToList();
    }

    /// <summary>
    /// Os produtos vendidos no caixa (tb_venda_item juntado ao cabecalho): a
    /// quantidade e o total por produto (tb_venda_item.subtotal), excluindo
    /// vendas tipo 'T' e canceladas, maiores quantidades primeiro pra
    /// exibicao. O desconto nao e subtraido do total.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento, ou nulo com o caixa aberto.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string Descricao, decimal Quantidade, decimal Total)>>
        ProdutosVendidosAsync(int codUsuario, DateTime abertura,
            DateTime? fechamento, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // Items are matched to products by cod_plu only, and the window applies to the item's own
        // dta_cadastro. Products with equal descriptions are merged by the group by.
        var linhas = await conexao.QueryAsync<(string Descricao, decimal Quantidade, decimal Total)>(
            new CommandDefinition(
            """
            select coalesce(p.des_produto, ''),
                   sum(i.qtd_item)::numeric as quantidade,
                   sum(i.subtotal)::numeric as valor
            from tb_venda_item i
            inner join tb_produto p
              on i.cod_produto = p.cod_plu
            inner join tb_venda v
              on i.cod_venda = v.cod_venda
             and i.cod_empresa = v.cod_empresa
             and i.cod_loja = v.cod_loja
            where v.flg_cancelado = false
              and i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
              and i.num_caixa = @numCaixa
              and v.cod_usuario_cadastro = @codUsuario
              and upper(coalesce(v.tpo_venda, 'V')) <> 'T'
            """ + Janela("i.dta_cadastro", fechamento) + """
            group by p.des_produto
            order by sum(i.qtd_item) desc, coalesce(p.des_produto, '')
            """,
            Parametros(codUsuario, abertura, fechamento), cancellationToken: ct))
            .ConfigureAwait(false);
        return linhas.ToList();
    }
    #endregion

    #region - FormasFechamentoCegoAsync -
    /// <summary>
    /// As formas de fechamento cego do caixa, descricao e tipo de cada forma
    /// (o tipo 0 e dinheiro), sem repetir descricao: primeiro as de
    /// tb_fechamento_recebimento, depois as dos pagamentos de venda
    /// (tb_venda_financeiro) e as das movimentacoes SUPRIMENTO e SANGRIA.
    /// Havendo abertura com fundo de caixa e nenhuma forma tipo 0, entra a
    /// forma de dinheiro do cadastro (FormaDinheiroAsync), ou "DINHEIRO" se a
    /// filial nao tem forma de dinheiro cadastrada.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">O fechamento do caixa (janela da conferencia).</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string Descricao, int Tipo)>> FormasFechamentoCegoAsync(
        int codUsuario, DateTime abertura, DateTime fechamento,
        CancellationToken ct = default)
    {
        // The order of appends decides which type wins for a description that repeats. Receipts
        // come first, then sale payments, then SUPRIMENTO, then SANGRIA. The first occurrence is
        // kept.
        var formas = new List<(string Descricao, int Tipo)>();
        // This is assigned inside the connection block and read after it closes. That is why it is
        // declared out here.
        int temAbertura;
        // This is a block-scoped using rather than a using declaration. The connection is returned
        // before FormaDinheiroAsync opens its own one further down.
        await using (var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false))
        {
            var recebimento = await conexao.QueryAsync<(string Descricao, int Tipo)>(
                new CommandDefinition(
                """
                select coalesce(f.des_forma, ''), coalesce(f.tpo_forma, 0)::int
                from tb_fechamento_recebimento r
                inner join tb_financeiro_forma_pagamento f
                  on r.cod_forma_pagamento = f.cod_forma
                 and r.cod_empresa = f.cod_empresa
                 and r.cod_loja = f.cod_loja
                where r.cod_empresa = @codEmpresa and r.cod_loja = @codLoja
                  and r.num_caixa = @numCaixa and r.cod_usuario_cadastro = @codUsuario
                """ + Janela("r.dta_cadastro", fechamento) + """
                group by f.des_forma, f.tpo_forma
                order by f.des_forma
                """,
                Parametros(codUsuario, abertura, fechamento), cancellationToken: ct)).ConfigureAwait(false);
            Acrescentar(formas, recebimento);

            // Acrescenta as formas dos pagamentos de venda (mesma junta do
            // VendasAsync).
            var venda = await conexao.QueryAsync<(string Descricao, int Tipo)>(
                new CommandDefinition(
                """
                select coalesce(f.des_forma, ''), coalesce(f.tpo_forma, 0)::int
                from tb_financeiro_forma_pagamento f
                inner join tb_venda_financeiro pg
                  on pg.cod_forma_pagamento = f.cod_forma
                 and pg.cod_empresa = f.cod_empresa
                 and pg.cod_loja = f.cod_loja
                inner join tb_venda
                  on pg.cod_venda = tb_venda.cod_venda
                 and cast(pg.dta_venda as date) = cast(tb_venda.dta_venda as date)
                 and pg.cod_empresa = tb_venda.cod_empresa
                 and pg.cod_loja = tb_venda.cod_loja
                where tb_venda.flg_cancelado = false
                  and pg.cod_empresa = @codEmpresa and pg.cod_loja = @codLoja
                  and pg.num_caixa = @numCaixa and pg.cod_usuario_cadastro = @codUsuario
                  and f.tpo_forma <> 8
                """ + Janela("pg.dta_cadastro", fechamento) + """
                group by f.des_forma, f.tpo_forma
                order by f.des_forma
                """,
                Parametros(codUsuario, abertura, fechamento), cancellationToken: ct)).ConfigureAwait(false);
            Acrescentar(formas, venda);

            // The two record types run as separate queries in this fixed order. SUPRIMENTO forms
            // therefore take precedence over SANGRIA forms with the same description.
            foreach (var tipo in new[] { "SUPRIMENTO", "SANGRIA" })
            {
                // The left join keeps movements without a payment form. They come back with an
                // empty description, and Acrescentar then drops them.
                var movimentos = await conexao.QueryAsync<(string Descricao, int Tipo)>(
                    new CommandDefinition(
                    """
                    select coalesce(f.des_forma, ''), coalesce(f.tpo_forma, 0)::int
                    from tb_movimento_caixa m
                    left join tb_financeiro_forma_pagamento f
                      on m.cod_forma_pagamento = f.cod_forma
                     and m.cod_empresa = f.cod_empresa
                     and m.cod_loja = f.cod_loja
                    where m.cod_empresa = @codEmpresa and m.cod_loja = @codLoja
                      and m.num_caixa = @numCaixa and m.cod_usuario_cadastro = @codUsuario
                      and m.tpo_registro = @tipoRegistro
                    """ + Janela("m.dta_movimentacao", fechamento) + """
                    group by f.des_forma, f.tpo_forma
                    order by f.des_forma
                    """,
                    new
                    {
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        numCaixa = _numCaixa,
                        codUsuario,
                        abertura,
                        fechamento,
                        tipoRegistro = tipo
                    },
                    cancellationToken: ct)).ConfigureAwait(false);
                Acrescentar(formas, movimentos);
            }

            // Any ABERTURA row in the window counts, whatever its value. A count of 0 skips the
            // fallback cash form.
            temAbertura = await conexao.ExecuteScalarAsync<int>(new CommandDefinition(
                """
                select count(*)::int
                from tb_movimento_caixa
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and num_caixa = @numCaixa and cod_usuario_cadastro = @codUsuario
                  and tpo_registro = 'ABERTURA'
                """ + Janela("dta_movimentacao", fechamento),
                Parametros(codUsuario, abertura, fechamento),
                cancellationToken: ct)).ConfigureAwait(false);
        }
        // The fallback cash form is added only when an opening with a cash float exists in the
        // window and no collected form already has type 0. Otherwise the float would have no line
        // to be counted against in the blind count. It is appended last, after every deduplicated
        // form.
        if (temAbertura > 0 &&
            !formas.Exists(f => f.Tipo == 0))
        {
            // This opens a second connection through FormaDinheiroAsync. It runs after the using
            // block above has already released the first one. Trim makes a description of spaces
            // only count as empty.
            var nomeDinheiro = (await FormaDinheiroAsync(ct).ConfigureAwait(false)).Trim();
            // An empty or blank registered name falls back to the fixed "DINHEIRO" label with type
            // 0. That way the cash line always has a non-empty description.
            formas.Add((nomeDinheiro.Length > 0 ? nomeDinheiro : "DINHEIRO", 0));
        }

        return formas;
    }

    /// <summary>
    /// Acrescenta as formas novas na lista, sem repetir descricao (sem caixa).
    /// </summary>
    /// <param name="formas">A lista de formas.</param>
    /// <param name="novas">As formas a acrescentar.</param>
    private static void Acrescentar(
        List<(string Descricao, int Tipo)> formas,
        IEnumerable<(string Descricao, int Tipo)> novas)
    {
        foreach (var (descricao, tipo) in novas)
        {
            // Trimming happens before the comparison and before storing. " PIX" and "pix "
            // therefore collapse into one entry, stored as the first trimmed spelling.
            var descricaoLimpa = descricao.Trim();
            // Empty descriptions are dropped. These come from coalesce on a missing form, or from
            // a description of only spaces.
            if (descricaoLimpa.Length == 0)
            {
                continue;
            }
            var existe = false;
            // This is a linear scan, so each add costs O(n). Acceptable for the small number of
            // payment forms per register.
            foreach (var f in formas)
            {
                // The match ignores case, ordinally. When a description repeats with a different
                // type, the type already in the list is kept, and the new type is discarded.
                if (string.Equals(f.Descricao, descricaoLimpa, StringComparison.OrdinalIgnoreCase))
                {
                    existe = true;
                    break;
                }
            }
            if (!existe)
            {
                // The stored type is whatever the query returned. coalesce in the queries turns a
                // null form type into 0, which the caller treats as cash.
                formas.Add((descricaoLimpa, tipo));
            }
        }
    }
    #endregion

    #region - GravarFechamentoCegoAsync -
    /// <summary>
    /// Grava os registros do fechamento cego numa transacao: uma linha por
    /// forma em tb_fechamento_cego com os valores conferido, da venda e do
    /// fechamento.
    /// </summary>
    /// <param name="codUsuario">O operador logado.</param>
    /// <param name="abertura">A abertura do caixa.</param>
    /// <param name="fechamento">A hora do fechamento.</param>
    /// <param name="linhas">Forma (descricao, tipo), fechamento (valor do
    /// conferido), venda e total (o esperado).</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task GravarFechamentoCegoAsync(int codUsuario,
        DateTime abertura, DateTime fechamento,
        IReadOnlyList<(string Descricao, int Tipo, decimal Fechamento,
            decimal Venda, decimal Total, decimal Diferenca)> linhas,
        CancellationToken ct = default)
    {
        // An empty list returns before opening a connection. No transaction is started and nothing
        // is written.
        if (linhas.Count == 0)
        {
            return;
        }
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // All lines go in one transaction. If any insert throws, disposal rolls back without
        // commit, so no partial blind count is left.
        await using var transacao = await conexao.BeginTransactionAsync(ct)
            .ConfigureAwait(false);
        foreach (var (desForma, tpoForma, valFechamento, valVenda, valTotal, valDiferenca) in linhas)
        {
            // cod_forma is always written as 0. Rows are identified by des_forma and tpo_forma
            // when read back. The parameter names below do not match the tuple names one to one,
            // so the column mapping is set here rather than by position.
            await conexao.ExecuteAsync(new CommandDefinition(
                """
                insert into tb_fechamento_cego
                  (des_forma, cod_forma, val_recebimento, val_venda, val_total,
                   val_fechamento, val_diferenca, tpo_forma, dta_abertura,
                   dta_fechamento, cod_usuario, cod_empresa, num_caixa)
                values
                  (@desForma, 0, @valRecebimento, @valVenda, @valTotal,
                   @valFechamento, @valDiferenca, @tpoForma, @abertura,
                   @fechamento, @codUsuario, @codEmpresa, @numCaixa)
                """,
                new
                {
                    desForma,
                    valRecebimento = valFechamento,
                    valVenda,
                    valTotal,
                    valFechamento = valDiferenca,
                    valDiferenca = valDiferenca - valTotal,
                    tpoForma,
                    abertura,
                    fechamento,
                    codUsuario,
                    codEmpresa = _codEmpresa,
                    numCaixa = _numCaixa
                },
                transaction: transacao, cancellationToken: ct)).ConfigureAwait(false);
        }
        // The commit comes only after every line is inserted. Cancellation before this point
        // leaves nothing stored.
        await transacao.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// As aberturas de caixa de um periodo: a hora de abertura, a hora do
    /// fechamento (o primeiro registro FECHAMENTO do mesmo caixa depois da
    /// abertura, ou nula com o caixa aberto) e o operador que abriu, pra
    /// escolher a reimpressao do fechamento cego.
    /// </summary>
    /// <param name="de">O primeiro dia, no dia inteiro (o filtro usa
    /// cast(dta_movimentacao as date)).</param>
    /// <param name="ate">O ultimo dia, no dia inteiro.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<AberturaParaReimpressao>>
        AberturasParaReimpressaoAsync(DateTime de, DateTime ate,
            CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // The fechamento column is a correlated subquery. It picks the earliest FECHAMENTO of the
        // same company, store and register strictly after this opening. That is not filtered by
        // operator, and it is null when none exists yet.
        var linhas = await conexao.QueryAsync<(DateTime Abertura, DateTime? Fechamento,
                int CodUsuario, string Login)>(
            new CommandDefinition(
            """
            select a.dta_movimentacao,
                   (select min(f.dta_movimentacao)
                    from tb_movimento_caixa f
                    where f.cod_empresa = a.cod_empresa
                      and f.cod_loja = a.cod_loja
                      and f.num_caixa = a.num_caixa
                      and f.tpo_registro = 'FECHAMENTO'
                      and f.dta_movimentacao > a.dta_movimentacao),
                   coalesce(a.cod_usuario_cadastro, 0)::int,
                   coalesce(u.des_email, '')
            from tb_movimento_caixa a
            left join tb_usuario u
              on a.cod_usuario_cadastro = u.id
             and a.cod_empresa = u.cod_empresa
            where a.cod_empresa = @codEmpresa and a.cod_loja = @codLoja
              and a.num_caixa = @numCaixa
              and a.tpo_registro = 'ABERTURA'
              and cast(a.dta_movimentacao as date) between cast(@de as date) and cast(@ate as date)
            order by a.dta_movimentacao
            """,
            new
            {
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                numCaixa = _numCaixa,
                de = de.Date,
                ate = ate.Date
            },
            cancellationToken: ct)).ConfigureAwait(false);
        // Login is trimmed here because the user column may hold padded text. A missing user
        // already arrives as an empty string via coalesce.
        var aberturas = new List<AberturaParaReimpressao>();
        foreach (var (abertura, fechamento, codUsuario, login) in linhas)
        {
            aberturas.Add(new AberturaParaReimpressao(
                abertura, fechamento, codUsuario, login.Trim()));
        }
        return aberturas;
    }

    /// <summary>
    /// Os registros do fechamento cego gravados pro mesmo caixa, operador e
    /// horarios, na ordem de gravacao. Os horarios sao comparados ate o
    /// segundo.
    /// </summary>
    /// <param name="codUsuario">O operador do caixa.</param>
    /// <param name="abertura">A hora de abertura do caixa.</param>
    /// <param name="fechamento">A hora de fechamento do caixa.</param>
    /// <param name="ct">Token de cancelamento.</param>
    public async Task<IReadOnlyList<(string Descricao, int Tipo, decimal Fechamento,
        decimal Venda, decimal Total, decimal Diferenca)>>
        FechamentoCegoGravadoAsync(int codUsuario, DateTime abertura,
            DateTime fechamento, CancellationToken ct = default)
    {
        // Timestamps are truncated to the second on both sides. Values stored with fractional
        // seconds still match the opening and closing shown to the user.
        await using var conexao = await _fabrica.AbrirAsync(ct)
            .ConfigureAwait(false);
        // The columns are read back into the same tuple shape that GravarFechamentoCegoAsync
        // receives. val_recebimento fills Fechamento and val_fechamento fills Diferenca, the
        // reverse of the write mapping.
        var linhas = await conexao.QueryAsync<(string Descricao, int Tipo,
                decimal Fechamento, decimal Venda, decimal Total, decimal Diferenca)>(
            new CommandDefinition(
            """
            select coalesce(des_forma, ''),
                   coalesce(tpo_forma, 0)::int,
                   coalesce(val_recebimento, 0)::numeric,
                   coalesce(val_venda, 0)::numeric,
                   coalesce(val_total, 0)::numeric,
                   coalesce(val_fechamento, 0)::numeric
            from tb_fechamento_cego
            where cod_empresa = @codEmpresa
              and cod_usuario = @codUsuario
              and date_trunc('second', dta_abertura::timestamp) = date_trunc('second', @abertura::timestamp)
              and date_trunc('second', dta_fechamento::timestamp) = date_trunc('second', @fechamento::timestamp)
              and num_caixa = @numCaixa
            order by id
            """,
            new
            {
                codEmpresa = _codEmpresa,
                codUsuario,
                abertura,
                fechamento,
                numCaixa = _numCaixa
            },
            cancellationToken: ct)).ConfigureAwait(false);
        return linhas.ToList();
    }
    #endregion

    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly int _numCaixa;
}

/// <summary>
/// Uma abertura de caixa pra reimpressao do fechamento cego.
/// </summary>
/// <param name="Abertura">A hora de abertura.</param>
/// <param name="Fechamento">A hora do fechamento (o proximo registro de
/// fechamento do mesmo caixa), ou nula com o caixa ainda aberto.</param>
/// <param name="CodUsuario">O operador que abriu o caixa.</param>
/// <param name="Usuario">O login do operador.</param>
public sealed partial record AberturaParaReimpressao
{
    /// <summary>
    /// O rotulo da opcao de reimpressao: a abertura e o fechamento, ou
    /// "- obrigatorio" com o caixa ainda aberto.
    /// </summary>
    /// <param name="fechamento">O fechamento do caixa, quando fechado.</param>
    public string Rotulo(DateTime? fechamento)
    {
        // The parameter decides the label, not the record's own Fechamento. A null value yields
        // the "- obrigatorio" suffix.
        if (fechamento == null)
        {
            // "G" formats with the current culture, so the label text varies by machine locale.
            return Abertura.ToString("G") + " - obrigatorio";
        }
        return Abertura.ToString("G") + " - " + fechamento.Value.ToString("G");
    }
}
