namespace Pdv.Dados.Repositorios;

using Dapper;
using Pdv.Dados.Conexao;

/// <summary>Uma operadora, bandeira ou tipo de transação de cartão (id + descrição).</summary>
public sealed record ItemCartao(long Id, string Descricao)
{
    /// <summary>A descrição — útil para exibir o item direto em combobox.</summary>
    public override string ToString()
        => Descricao;
}

/// <summary>Uma linha da tabela de taxa: de acordo com a parcela, a taxa cobrada e em quantos dias o valor cai.</summary>
public sealed record ParcelaTaxaCartao(long Id, int QtdParcela, decimal PerTaxa, int QtdDiasParaReceber)
{
    /// <summary>Descrição da parcela — útil para exibir a tabela de parcelas em combobox ou grid.</summary>
    public override string ToString()
        => $"{QtdParcela}x  ·  taxa {PerTaxa:0.00}%  ·  recebe em {QtdDiasParaReceber} dia(s)";
}

/// <summary>
/// Consulta do rol de taxas de cartão (operadora, bandeira e tipo de transação) da empresa/loja do terminal.
/// </summary>
public sealed class TaxaCartaoRepositorio
{
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;

    /// <param name="codEmpresa">Código da empresa do terminal (vem do chamador).</param>
    /// <param name="codLoja">Código da loja do terminal (vem do chamador).</param>
    public TaxaCartaoRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>Lista as operadoras de cartão cadastradas para a empresa/loja do terminal.</summary>
    public async Task<IReadOnlyList<ItemCartao>> OperadorasAsync(CancellationToken ct = default)
        => await ListarAsync("tb_operadora_cartao", ct).ConfigureAwait(false);

    /// <summary>Lista as bandeiras de cartão cadastradas para a empresa/loja do terminal.</summary>
    public async Task<IReadOnlyList<ItemCartao>> BandeirasAsync(CancellationToken ct = default)
        => await ListarAsync("tb_bandeira_cartao", ct).ConfigureAwait(false);

    /// <summary>
    /// Lista os tipos de transação disponíveis para uma operadora + bandeira, conforme o rol de taxas configurado.
    /// </summary>
    public async Task<IReadOnlyList<string>> TiposTransacaoAsync(long operadora, long bandeira, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // GROUP BY returns each transaction type once, even though the join yields one row per
        // installment item. The inner join means a type with no items for this company/store never
        // appears.
        const string sql = """
            select capa.tipo_transacao
            from tb_financeiro_cartao_taxa_capa capa
            inner join tb_financeiro_cartao_taxa_item item
               on capa.id = item.cod_financeiro_cartao_taxa_capa
            where item.cod_empresa = @codEmpresa and item.cod_loja = @codLoja
              and capa.operadora = @operadora and capa.bandeira = @bandeira
            group by capa.tipo_transacao
            order by capa.tipo_transacao
            """;

        // No matching rows gives an empty list, not null.
        var dados = await conexao.QueryAsync<string>(new CommandDefinition(
            sql, new { codEmpresa = _codEmpresa, codLoja = _codLoja, operadora, bandeira }, cancellationToken: ct)).ConfigureAwait(false);

        return dados.ToList();
    }

    /// <summary>
    /// Lista as parcelas (taxa + prazo em dias) da taxa selecionada — operadora + bandeira + tipo de transação.
    /// </summary>
    public async Task<IReadOnlyList<ParcelaTaxaCartao>> ParcelasAsync(long operadora, long bandeira, string tipoTransacao, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // The aliases and casts must match the ParcelaTaxaCartao constructor's names and its
        // int/decimal types, since Dapper builds the record through it. The COALESCE calls turn
        // null columns into 0 so the non-nullable parameters can still be filled.
        const string sql = """
            select item.id                                            as Id,
                   cast(coalesce(item.qtd_parcela, 0) as int)         as QtdParcela,
                   cast(coalesce(item.per_taxa, 0) as numeric)        as PerTaxa,
                   cast(coalesce(item.qtd_dias_para_receber, 0) as int) as QtdDiasParaReceber
            from tb_financeiro_cartao_taxa_capa capa
            inner join tb_financeiro_cartao_taxa_item item
               on capa.id = item.cod_financeiro_cartao_taxa_capa
            where item.cod_empresa = @codEmpresa and item.cod_loja = @codLoja
              and capa.operadora = @operadora and capa.bandeira = @bandeira
              and capa.tipo_transacao = @tipoTransacao
            order by item.qtd_parcela
            """;

        // Rows come back ordered by installment count, for example 1x, 2x, 3x, ready for display
        // in that order.
        var dados = await conexao.QueryAsync<ParcelaTaxaCartao>(new CommandDefinition(
            sql, new { codEmpresa = _codEmpresa, codLoja = _codLoja, operadora, bandeira, tipoTransacao }, cancellationToken: ct)).ConfigureAwait(false);

        // ToList yields a concrete list for the IReadOnlyList return before the connection is
        // disposed by await using.
        return dados.ToList();
    }

    /// <summary>Lista id + descrição de uma tabela de cartão auxiliar (operadora ou bandeira) da empresa/loja do terminal.</summary>
    private async Task<IReadOnlyList<ItemCartao>> ListarAsync(string tabela, CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // A table name can't be bound as a parameter, so it is interpolated; the two callers pass
        // fixed literal names. Sorting uses the raw column, so rows with no description fall
        // wherever the database places nulls, even though they display as empty.
        var sql = $"""
            select id, coalesce(des_descricao, '') as Descricao
            from {tabela}
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
            order by des_descricao
            """;

        var dados = await conexao.QueryAsync<ItemCartao>(new CommandDefinition(
            sql, new { codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);

        return dados.ToList();
    }
}
