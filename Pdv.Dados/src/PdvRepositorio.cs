using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>Linha de tb_pdv para alimentar a tela de listagem pós-login.</summary>
/// <param name="NumPdv">Número do PDV dentro da loja (PK).</param>
/// <param name="Ativo">flg_status — true quando o PDV está ativo.</param>
/// <param name="UltimoCupomNfce">num_ultimo_cupom_nfce; 0 → nunca emitiu. Maior que 0 → caixa já em uso.</param>
/// <param name="TipoPdv">Tipo do PDV. Null quando o banco ainda não tem a coluna (ver nota em PdvRepositorio).</param>
public sealed record PdvCadastrado(
    int    NumPdv,
    bool   Ativo,
    int    UltimoCupomNfce,
    string? TipoPdv = null)
{
    /// <summary>True quando o TipoPdv marca o PDV como Mobile.</summary>
    public bool EhMobile =>
        TipoPdv?.Trim().Contains("MOBILE", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>True quando o caixa já tem histórico de venda.</summary>
    public bool JaEmUso => UltimoCupomNfce > 0;

    /// <summary>Texto descritivo amigável (número do caixa + observação de uso).</summary>
    public string Descricao => JaEmUso
        ? $"Caixa {NumPdv}  ·  em uso (último cupom {UltimoCupomNfce})"
        : $"Caixa {NumPdv}";
}

/// <summary>
/// Repositório da lista de PDVs cadastrados para uma loja. Lê
/// tb_pdv(cod_empresa, cod_loja, num_pdv, flg_status, num_ultimo_cupom_nfce).
///
/// A coluna tpo_pdv pode não existir em bancos antigos. O SELECT é resolvido
/// em runtime via information_schema.columns e omite tpo_pdv quando a coluna
/// não existe.
/// </summary>
public sealed class PdvRepositorio
{
    private readonly FabricaConexao _fabrica;

    public PdvRepositorio(FabricaConexao fabrica) => _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));

    /// <summary>
    /// Any returned row means the column exists. No row gives null, and the list query then omits
    /// tpo_pdv.
    /// </summary>
    private const string SqlColunaTipo = """
        select column_name
        from information_schema.columns
        where table_name = 'tb_pdv' and column_name = 'tpo_pdv'
        """;

    /// <summary>
    /// Columns keep the record constructor's names and types: the ::int casts match its int
    /// parameters, and null::text keeps TipoPdv present when tpo_pdv is absent, so one record fits
    /// both layouts.
    /// </summary>
    private static string MontarSql(bool temColunaTipo) => $"""
        select
            num_pdv::int                              as NumPdv,
            coalesce(flg_status, true)                as Ativo,
            coalesce(num_ultimo_cupom_nfce, 0)::int   as UltimoCupomNfce,
            {(temColunaTipo ? "tpo_pdv" : "null::text")}                       as TipoPdv
        from tb_pdv
        where cod_empresa = @codEmpresa
          and cod_loja    = @codLoja
        order by num_pdv
        """;

    public async Task<IReadOnlyList<PdvCadastrado>> ListarAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The check runs on every call, on the same connection as the list query, so each listing
        // uses the current table layout.
        var temColunaTipo = await conexao.ExecuteScalarAsync<string?>(
            new CommandDefinition(SqlColunaTipo, cancellationToken: ct)).ConfigureAwait(false) is not null;
        var linhas = await conexao.QueryAsync<PdvCadastrado>(
            new CommandDefinition(MontarSql(temColunaTipo), new { codEmpresa, codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        // The rows are read into a list before the connection is disposed. A store with no tills
        // gets an empty list, not null.
        return linhas.ToList();
    }
}
