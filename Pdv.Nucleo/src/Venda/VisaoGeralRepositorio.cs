using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Lê do banco os pagamentos e os descontos de um caixa que a visão geral soma (<see cref="VisaoGeral.Montar"/>).
/// </summary>
public sealed class VisaoGeralRepositorio
{
    // The document follows the sale type: 'V' (or none) without NF-e has no fiscal document,
    // NFC-e, SAT and NF-e are fiscal, anything else (an exchange 'T') is another document.
    private const string SqlPagamentos = """
        select f.dta_venda as Dia,
               extract(hour from f.dta_cadastro)::int as Hora,
               f.flg_cancelado as Cancelada,
               case when upper(coalesce(f.tpo_venda, 'V')) = 'V' and coalesce(v.flg_nfe, false) then 2
                    when upper(coalesce(f.tpo_venda, 'V')) = 'V' then 1
                    when upper(f.tpo_venda) in ('NFCE', 'SAT') then 2
                    else 0 end as Documento,
               coalesce(f.val_pagamento, 0) - coalesce(f.val_troco, 0) as Valor
        from tb_venda_financeiro f
        left join tb_venda v on v.cod_venda = f.cod_venda
        where f.cod_empresa = @codEmpresa and f.cod_loja = @codLoja and f.num_caixa = @numCaixa
          and f.dta_venda >= @inicio and f.dta_venda < @fim
        """;

    private const string SqlDescontos = """
        select extract(month from v.dta_venda)::int as Mes, sum(coalesce(v.val_desconto, 0)) as Valor
        from tb_venda v
        where v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja and v.num_caixa = @numCaixa
          and v.dta_venda >= @inicioDoAno and v.dta_venda < @fim
          and not coalesce(v.flg_cancelado, false)
        group by extract(month from v.dta_venda)
        """;

    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly int _numCaixa;

    public VisaoGeralRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja, int numCaixa)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
    }

    /// <summary>Lê o ano de <paramref name="hoje"/> (e o começo do gráfico das horas) e monta a visão geral.</summary>
    public async Task<DadosVisaoGeral> CarregarAsync(DateTime hoje, CancellationToken ct = default)
    {
        var inicio = VisaoGeral.InicioDaLeitura(hoje);
        var fim = VisaoGeral.FimDoAno(hoje).AddDays(1);
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var pagamentos = await conexao.QueryAsync<(DateTime Dia, int? Hora, bool? Cancelada, int Documento, decimal Valor)>(
            new CommandDefinition(SqlPagamentos,
                new { codEmpresa = (long)_codEmpresa, codLoja = (long)_codLoja, numCaixa = _numCaixa, inicio, fim },
                cancellationToken: ct)).ConfigureAwait(false);
        var descontos = await conexao.QueryAsync<(int Mes, decimal Valor)>(
            new CommandDefinition(SqlDescontos,
                new { codEmpresa = (long)_codEmpresa, codLoja = (long)_codLoja, numCaixa = _numCaixa,
                      inicioDoAno = VisaoGeral.InicioDoAno(hoje), fim },
                cancellationToken: ct)).ConfigureAwait(false);
        return VisaoGeral.Montar(hoje,
            pagamentos.Select(p => new PagamentoDaVisaoGeral(p.Dia, p.Hora, p.Cancelada, (DocumentoDaVisaoGeral)p.Documento, p.Valor)),
            descontos.Select(d => new DescontoDoMes(d.Mes, d.Valor)));
    }
}
