/*
 * Reads the payment methods of one company and store, and looks up city names, through the
 * injected connection factory. Each method opens its own connection, runs one Dapper query and
 * disposes the connection before returning. The only state shared between calls is the company and
 * store codes fixed at construction.
 */
using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

public sealed class FormaPagamentoRepositorio
{
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;

    public FormaPagamentoRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        // Rejecting a null factory here lets every later call open connections without checking.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    public async Task<IReadOnlyList<FormaPagamento>> ListarAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Each nullable column is coalesced so the record never receives null: a missing type
        // becomes 7, a missing due-day count -1 and the percentages 0. The aliases must match the
        // record's parameter names for Dapper to map them.
        const string sql = """
            select cod_forma                                  as CodForma,
                   coalesce(des_forma, '')                    as DesForma,
                   coalesce(tpo_forma, 7)                     as TpoForma,
                   coalesce(flg_bloqueia_troco, false)        as FlgBloqueiaTroco,
                   coalesce(flg_obriga_informar_cliente, false) as FlgObrigaInformarCliente,
                   coalesce(imprime_recibo, false)            as ImprimeRecibo,
                   coalesce(qtd_dias_vencer, -1)              as QtdDiasVencer,
                   cast(coalesce(per_desconto, 0) as numeric) as PerDesconto,
                   cast(coalesce(per_acrescimo, 0) as numeric) as PerAcrescimo,
                   cast(coalesce(cod_cidade, 0) as bigint)    as CodCidadePix,
                   coalesce(chave_pix, '')                    as ChavePix,
                   coalesce(nome_beneficiario, '')            as NomeBeneficiario,
                   coalesce(flg_obriga_informar_taxa_cartao, false) as FlgObrigaInformarTaxaCartao
            from tb_financeiro_forma_pagamento
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
            order by des_forma
            """;

        var linhas = await conexao.QueryAsync<FormaPagamento>(
            new CommandDefinition(sql, new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);

        // Materialising the rows keeps the list usable after the connection is disposed; no rows
        // gives an empty list.
        return linhas.ToList();
    }

    /// <summary>Nome da cidade (DesCidade) a partir do código. Vazio se não achar.</summary>
    public async Task<string> NomeCidadeAsync(long codCidade, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        const string sql = "select trim(coalesce(des_cidade, '')) from tb_cidade where cod_cidade = @codCidade";

        var nome = await conexao.ExecuteScalarAsync<string?>(
            new CommandDefinition(sql, new { codCidade }, cancellationToken: ct))
            .ConfigureAwait(false);

        // When no city matches, the scalar comes back null and is returned as an empty string.
        return nome ?? "";
    }
}
