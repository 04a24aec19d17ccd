/*
 * Reads store data from tb_loja through Dapper, over a connection that FabricaConexao opens for
 * each public call and that the call disposes when it finishes. The lookup by company alone first
 * resolves the store id, then hands the still-open connection to the private overload that runs
 * the projection query. The header query joins city and state with inner joins, so it can return
 * null where the other lookups still find the store. The two single-column reads return an empty,
 * trimmed string when the row or the column is missing.
 */
using System.Data.Common;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>Leitura dos dados da loja na tb_loja.</summary>
public sealed class LojaRepositorio
{
    private const string Sql = """
        select
            cod_empresa::int                        as CodEmpresa,
            coalesce(des_razao_social, '')          as RazaoSocial,
            coalesce(num_cnpj, '')                  as Cnpj,
            coalesce(des_sigla, '')                 as Uf,
            coalesce(tpo_ramo_atividade, 0)::int    as TpoRamoAtividade
        from tb_loja
        left join tb_cidade on tb_loja.cod_cidade = tb_cidade.cod_cidade
        left join tb_estado on tb_cidade.cod_estado = tb_estado.cod_estado
        where tb_loja.cod_empresa = @codEmpresa
        """;

    private readonly FabricaConexao _fabrica;

    public LojaRepositorio(FabricaConexao fabrica)
    {
        // Rejecting null here means every method can call AbrirAsync without a null check.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
    }

    public async Task<LojaLinha?> BuscarAsync(int codEmpresa, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Grouping by company with count(*) = 1 yields an id only when the company has exactly one
        // store row. No rows produce no group, and two rows are dropped by the having clause, so
        // both give null. For example, a company with store ids 3 and 8 gets null, not 3.
        var codLoja = await conexao.ExecuteScalarAsync<int?>(new CommandDefinition("""
            select min(id)::int
            from tb_loja
            where cod_empresa = @codEmpresa
            group by cod_empresa
            having count(*) = 1
            """, new { codEmpresa }, cancellationToken: ct)).ConfigureAwait(false);

        // Null therefore means zero or several stores. The same connection is reused, so the
        // second query runs before the await using disposes it.
        return codLoja is null ? null : await BuscarAsync(conexao, codEmpresa, codLoja.Value, ct).ConfigureAwait(false);
    }

    public async Task<LojaLinha?> BuscarAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await BuscarAsync(conexao, codEmpresa, codLoja, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller owns the connection and disposes it. The left joins keep a store that has no city
    /// or state, with Uf coming back as an empty string. QueryFirstOrDefaultAsync returns null when
    /// no row matches both company and id.
    /// </summary>
    private static async Task<LojaLinha?> BuscarAsync(NpgsqlConnection conexao, int codEmpresa, int codLoja, CancellationToken ct)
    {
        return await conexao.QueryFirstOrDefaultAsync<LojaLinha>(new CommandDefinition("""
            select
                cod_empresa::int                        as CodEmpresa,
                coalesce(des_razao_social, '')          as RazaoSocial,
                coalesce(num_cnpj, '')                  as Cnpj,
                coalesce(des_sigla, '')                 as Uf,
                coalesce(tpo_ramo_atividade, 0)::int    as TpoRamoAtividade
            from tb_loja
            left join tb_cidade on tb_loja.cod_cidade = tb_cidade.cod_cidade
            left join tb_estado on tb_cidade.cod_estado = tb_estado.cod_estado
            where tb_loja.cod_empresa = @codEmpresa and tb_loja.id = @codLoja
            """, new { codEmpresa, codLoja }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Dados de cabeçalho da loja, por id da linha de loja.</summary>
    public async Task<CabecalhoLojaLinha?> BuscarCabecalhoAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Inner joins drop a store whose cod_cidade matches no city, or whose city has no state,
        // so the result is null even though the store row exists. Null juros and multa values
        // become 0 and are cast to numeric for the decimal fields.
        return await conexao.QueryFirstOrDefaultAsync<CabecalhoLojaLinha>(new CommandDefinition("""
            select
                coalesce(ep.des_razao_social, '')  as RazaoSocial,
                coalesce(ep.num_cnpj, '')          as Cnpj,
                coalesce(ep.des_endereco, '')      as Endereco,
                coalesce(ep.num_endereco, '')      as Numero,
                coalesce(ep.des_complemento, '')   as Complemento,
                coalesce(ep.des_bairro, '')        as Bairro,
                coalesce(ep.num_cep, '')           as Cep,
                coalesce(cd.des_cidade, '')        as Cidade,
                coalesce(e.des_sigla, '')          as Uf,
                coalesce(ep.des_fantasia, '')      as Fantasia,
                coalesce(ep.num_telefone, '')      as Telefone,
                coalesce(ep.num_cel, '')           as Celular,
                cast(coalesce(ep.val_juros_financeiro, 0) as numeric) as JurosFinanceiro,
                cast(coalesce(ep.val_multa_financeiro, 0) as numeric) as MultaFinanceiro
            from tb_loja ep
            inner join tb_cidade cd on cd.cod_cidade = ep.cod_cidade
            inner join tb_estado e on e.cod_estado = cd.cod_estado
            where ep.id = @codLoja and ep.cod_empresa = @codEmpresa
            """, new { codEmpresa, codLoja }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Inscrição estadual da loja.</summary>
    public async Task<string> InscricaoEstadualAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var valor = await conexao.ExecuteScalarAsync<string?>(new CommandDefinition("""
            select coalesce(num_insc_estadual, '')
            from tb_loja
            where id = @codLoja and cod_empresa = @codEmpresa
            """, new { codEmpresa, codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        // ExecuteScalarAsync gives null when no row matches, and coalesce covers a null column, so
        // both cases end as an empty string before trimming.
        return (valor ?? "").Trim();
    }

    /// <summary>E-mail da loja.</summary>
    public async Task<string> EmailAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var valor = await conexao.ExecuteScalarAsync<string?>(new CommandDefinition("""
            select coalesce(des_email, '')
            from tb_loja
            where id = @codLoja and cod_empresa = @codEmpresa
            """, new { codEmpresa, codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        // As with the state registration read, a missing row or a null e-mail both come back as an
        // empty string.
        return (valor ?? "").Trim();
    }
}

/// <summary>Projeção de tb_loja.</summary>
public sealed record LojaLinha(
    int CodEmpresa,
    string RazaoSocial,
    string Cnpj,
    string Uf,
    int TpoRamoAtividade);

/// <summary>Projeção dos dados de cabeçalho de tb_loja.</summary>
public sealed record CabecalhoLojaLinha(
    string RazaoSocial,
    string Cnpj,
    string Endereco,
    string Numero,
    string Complemento,
    string Bairro,
    string Cep,
    string Cidade,
    string Uf,
    string Fantasia = "",
    string Telefone = "",
    string Celular = "",
    decimal JurosFinanceiro = 0m,
    decimal MultaFinanceiro = 0m);
