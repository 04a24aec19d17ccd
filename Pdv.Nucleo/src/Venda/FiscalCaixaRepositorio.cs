/*
 * Looks up cashier operators in tb_fiscal_caixa, always restricted to the company and store given
 * at construction. Each method opens its own connection from the factory and disposes of it when
 * the query finishes. The two full lookups add their own filter to the shared select and map the
 * row into FiscalCaixa, returning null when no row matches. NomeAsync runs a separate query that
 * returns only the trimmed name.
 */
namespace Pdv.Nucleo.Venda;

using Dapper;

using Npgsql;

using Pdv.Dados.Conexao;

/// <summary>Consulta a operadora do caixa da loja, por código e senha ou pelo cartão.</summary>
public sealed class FiscalCaixaRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja)
{
    private readonly FabricaConexao _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
    private readonly int _codEmpresa = codEmpresa;
    private readonly int _codLoja = codLoja;

    /// <summary>
    /// Null columns fall back to false for flags, an empty string for the name and 0 for the
    /// maximum discount percentage. The where clause is left open so callers can append "and ..."
    /// conditions.
    /// </summary>
    private const string Colunas = """
        select cod_fiscal                                          as CodFiscal,
               coalesce(des_nome, '')                              as Nome,
               coalesce(flg_cancela_venda, false)                  as FlgCancelaVenda,
               coalesce(flg_desconto_cupom, false)                 as FlgDescontoCupom,
               cast(coalesce(val_perc_maximo_desconto, 0) as numeric) as ValPercMaximoDesconto,
               coalesce(flg_imprime_fechamento, false)             as FlgImprimeFechamento,
               coalesce(flg_sangria, false)                        as FlgSangria,
               coalesce(flg_abrir_gaveta, false)                   as FlgAbrirGaveta
        from tb_fiscal_caixa
        where cod_empresa = @codEmpresa and cod_loja = @codLoja
        """;

    public async Task<FiscalCaixa?> BuscarAsync(long codInterno, long senha, CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Both the internal code and the password must match. A wrong password returns null just
        // as an unknown code does, so callers cannot tell the two cases apart.
        return await conexao.QueryFirstOrDefaultAsync<FiscalCaixa?>(new CommandDefinition(
            Colunas + " and cod_interno = @codInterno and senha = @senha limit 1",
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, codInterno, senha },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<string?> NomeAsync(long codInterno, CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // The result is null when no row matches. A matching row with a null name returns an empty
        // string because of the coalesce and trim.
        return await conexao.ExecuteScalarAsync<string?>(new CommandDefinition("""
            select trim(coalesce(des_nome, ''))
            from tb_fiscal_caixa
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
              and cod_interno = @codInterno
            limit 1
            """, new { codEmpresa = _codEmpresa, codLoja = _codLoja, codInterno },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>O leitor de crachá devolve o código de barras do cartão.</summary>
    public async Task<FiscalCaixa?> BuscarPorCartaoAsync(string cartao, CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Only the card barcode is checked here, with no password. If several rows share a
        // barcode, limit 1 without an order by returns any one of them.
        return await conexao.QueryFirstOrDefaultAsync<FiscalCaixa?>(new CommandDefinition(
            Colunas + " and cod_barra_cartao = @cartao limit 1",
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, cartao },
            cancellationToken: ct)).ConfigureAwait(false);
    }
}
