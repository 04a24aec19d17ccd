/*
 * Finds the sale code for a card (TEF) payment reference by running a fixed chain of lookups on
 * one connection and returning the first positive result. The lookups go in this order: the sale
 * code itself, the NFC-e key text, the series and number that ChaveNfeDoTef.Ler reads from that
 * key, the stored payment id, and finally the authorization code, day and amount. Every query is
 * limited to the company and store given at construction. The method returns null when no lookup
 * matches, or when the reference lacks what the last lookups need.
 */
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Repositório de leitura de COD_VENDA a partir de tb_venda e tb_venda_financeiro.
/// </summary>
public sealed class TefVendaRepositorio : IBuscaVendaTef
{
    /// <summary>
    /// Opens a new connection for each lookup call; the repository does not hold a connection
    /// between calls.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Company and store filter every query; they are stored as given, with no range check.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;

    public TefVendaRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        // A null factory fails here at construction instead of on the first lookup.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>
    /// Each step runs only when its part of the reference is filled in, and a step that finds
    /// nothing falls through to the next. The caller's token is passed to every query.
    /// </summary>
    public async Task<long?> AcharVendaAsync(ReferenciaVendaTef referencia, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(referencia);

        // All queries below share this one connection, which is disposed asynchronously when the
        // method returns.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // (a) pelo código da venda.
        if (referencia.CodVenda > 0)
        {
            // This only confirms that the code exists in this company and store; a code from
            // another store finds nothing and the search falls through.
            var porCodigo = await conexao.ExecuteScalarAsync<long?>(
                new CommandDefinition(
                    """
                    select cod_venda from tb_venda
                    where cod_empresa = @codEmpresa and cod_loja = @codLoja
                      and cod_venda = @codVenda
                    limit 1
                    """,
                    new { codEmpresa = _codEmpresa, codLoja = _codLoja, codVenda = referencia.CodVenda },
                    cancellationToken: ct)).ConfigureAwait(false);
            // A null or non-positive scalar counts as not found. The later steps use the same
            // check.
            if (porCodigo is { } encontradoPorCodigo && encontradoPorCodigo > 0)
            {
                return encontradoPorCodigo;
            }
        }

        // A null key becomes empty and surrounding whitespace is trimmed. The result is still
        // passed to ChaveNfeDoTef.Ler below even when empty, and only a non-null result from Ler
        // runs that query.
        var chaveNfce = (referencia.ChaveNfce ?? "").Trim();
        if (chaveNfce.Length > 0)
        {
            // Matches the stored key exactly; when several sales share it, ordering by cod_venda
            // returns the lowest code.
            var porChave = await conexao.ExecuteScalarAsync<long?>(
                new CommandDefinition(
                    """
                    select cod_venda from tb_venda
                    where cod_empresa = @codEmpresa and cod_loja = @codLoja
                      and des_chave_nfce = @chave
                    order by cod_venda
                    limit 1
                    """,
                    new { codEmpresa = _codEmpresa, codLoja = _codLoja, chave = chaveNfce },
                    cancellationToken: ct)).ConfigureAwait(false);
            if (porChave is { } encontradoPorChave && encontradoPorChave > 0)
            {
                return encontradoPorChave;
            }
        }

        // (b) série e número extraídos da chave de acesso.
        var chaveAcesso = ChaveNfeDoTef.Ler(chaveNfce);
        // Only sales whose flg_nfe is true are matched by series and number, because coalesce
        // turns a null flag into false.
        if (chaveAcesso is not null)
        {
            var porChaveAcesso = await conexao.ExecuteScalarAsync<long?>(
                new CommandDefinition(
                    """
                    select cod_venda from tb_venda
                    where cod_empresa = @codEmpresa and cod_loja = @codLoja
                      and coalesce(flg_nfe, false)
                      and num_serie = @serie
                      and num_nf = @numNf
                    order by cod_venda
                    limit 1
                    """,
                    new
                    {
                        codEmpresa = _codEmpresa,
                        codLoja = _codLoja,
                        serie = chaveAcesso.Serie,
                        numNf = chaveAcesso.NumNf,
                    },
                    cancellationToken: ct)).ConfigureAwait(false);
            if (porChaveAcesso is { } encontradoPorChaveAcesso && encontradoPorChaveAcesso > 0)
            {
                return encontradoPorChaveAcesso;
            }
        }

        // (c) pelo identificador do pagamento gravado na linha de TEF.
        var paymentId = (referencia.PaymentId ?? "").Trim();
        // Searches the financial lines rather than tb_venda, returning the lowest sale code that
        // carries this payment id.
        if (paymentId.Length > 0)
        {
            var porPaymentId = await conexao.ExecuteScalarAsync<long?>(
                new CommandDefinition(
                    """
                    select cod_venda from tb_venda_financeiro
                    where cod_empresa = @codEmpresa and cod_loja = @codLoja
                      and smarttef_payment_id = @paymentId
                    order by cod_venda
                    limit 1
                    """,
                    new { codEmpresa = _codEmpresa, codLoja = _codLoja, paymentId },
                    cancellationToken: ct)).ConfigureAwait(false);
            if (porPaymentId is { } encontradoPorPaymentId && encontradoPorPaymentId > 0)
            {
                return encontradoPorPaymentId;
            }
        }

        // (d) último recurso: autorização + dia + valor.
        var transacao = (referencia.NumTransacao ?? "").Trim();
        // The last two queries need a transaction code, a day and a positive amount. Without all
        // three the method returns null and runs no more queries.
        if (transacao.Length == 0 || referencia.Dia is null || referencia.Valor <= 0)
        {
            return null;
        }

        // The code is cut to its first 128 characters before it is compared, so a 130-character
        // value is matched by its first 128.
        if (transacao.Length > 128)
        {
            transacao = transacao[..128];
        }

        // The window runs from midnight of the day before to midnight of the day after, inclusive.
        // A day D at 14:30 searches from D-1 00:00 to D+1 00:00.
        var dia = referencia.Dia.Value;
        // Sums the matching lines of each sale and accepts a total within half a cent of the
        // amount. For example, lines of 30.00 and 20.00 match 50.00. When several sales match, the
        // highest code wins.
        var porNsu = await conexao.ExecuteScalarAsync<long?>(
            new CommandDefinition(
                """
                select cod_venda from tb_venda_financeiro
                where cod_empresa = @codEmpresa and cod_loja = @codLoja
                  and num_caixa = @numCaixa
                  and tpo_forma = @tpoForma
                  and cod_autorizacao_cartao = @numTransacao
                  and dta_venda between @inicio and @fim
                group by cod_venda
                having abs(cast(sum(val_pagamento) as numeric) - @valor) < 0.005
                order by cod_venda desc
                limit 1
                """,
                new
                {
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    numCaixa = referencia.NumCaixa,
                    tpoForma = referencia.TpoForma,
                    numTransacao = transacao,
                    inicio = dia.Date.AddDays(-1),
                    fim = dia.Date.AddDays(1),
                    valor = referencia.Valor,
                },
                cancellationToken: ct)).ConfigureAwait(false);
        // When no single sale matches, the search moves on to a pair of sales that together hold
        // the amount.
        if (porNsu is { } encontradoPorNsu && encontradoPorNsu > 0)
        {
            return encontradoPorNsu;
        }

        // Pairs sale n with sale s, whose coupon number is one higher. They qualify when both have
        // the same cod_os, or when tb_os links them, one holding the negated os code and the other
        // its origin. n's cod_os must be nonzero. If n's lines total 40.00 and s's lines total
        // 60.00, a reference of 100.00 returns n's code. The scalar is returned as is, without the
        // positive check.
        return await conexao.ExecuteScalarAsync<long?>(
            new CommandDefinition(
                """
                with linhas as (
                    select vf.cod_venda, sum(vf.val_pagamento) as valor
                    from tb_venda_financeiro vf
                    where vf.cod_empresa = @codEmpresa and vf.cod_loja = @codLoja
                      and vf.num_caixa = @numCaixa
                      and vf.tpo_forma = @tpoForma
                      and vf.cod_autorizacao_cartao = @numTransacao
                      and vf.dta_venda between @inicio and @fim
                    group by vf.cod_venda
                )
                select n.cod_venda
                from linhas ln
                join tb_venda n
                  on n.cod_venda = ln.cod_venda
                 and n.cod_empresa = @codEmpresa and n.cod_loja = @codLoja
                join tb_venda s
                  on s.cod_empresa = n.cod_empresa and s.cod_loja = n.cod_loja
                 and s.num_cupom = n.num_cupom + 1
                 and (s.cod_os = n.cod_os
                      or exists (
                          select 1
                          from tb_os o
                          where o.cod_empresa = n.cod_empresa
                            and o.cod_loja = n.cod_loja
                            and coalesce(o.cod_os_origem, 0) > 0
                            and ((n.cod_os = -o.cod_os and s.cod_os = o.cod_os_origem)
                                 or (n.cod_os = o.cod_os_origem and s.cod_os = -o.cod_os))))
                join linhas ls on ls.cod_venda = s.cod_venda
                where coalesce(n.cod_os, 0) <> 0
                  and abs(cast(ln.valor + ls.valor as numeric) - @valor) < 0.005
                order by n.cod_venda desc
                limit 1
                """,
                new
                {
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    numCaixa = referencia.NumCaixa,
                    tpoForma = referencia.TpoForma,
                    numTransacao = transacao,
                    inicio = dia.Date.AddDays(-1),
                    fim = dia.Date.AddDays(1),
                    valor = referencia.Valor,
                },
                cancellationToken: ct)).ConfigureAwait(false);
    }
}
