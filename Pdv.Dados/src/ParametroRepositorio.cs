using System.Linq;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// A identidade do terminal: a empresa, a loja e o número do próprio PDV.
/// </summary>
public readonly record struct IdentidadeTerminal(int CodEmpresa, int CodLoja, int NumPdv);

/// <summary>
/// Lê a configuração do PDV: os parâmetros gerais da loja, a do próprio terminal e a da máquina.
/// </summary>
/// <remarks>
/// Só lê. Os dados saem como <see cref="ParametrosPdv"/> — um mapa coluna a coluna.
/// Depende só do <see cref="Pdv.Dados.Conexao.FabricaConexao"/>: quem usa monta a fábrica.
/// </remarks>
public sealed class ParametroRepositorio
{
    /// <summary>
    /// Os parâmetros que valem para a loja inteira, independentemente do terminal.
    /// </summary>
    private const string SqlParametros = """
        select *
        from tb_pdv_parametros_gerais
        where cod_empresa = @codEmpresa
          and cod_loja    = @codLoja
        order by id
        """;

    /// <summary>
    /// A configuração do próprio terminal, pelo número dele na loja.
    /// </summary>
    private const string SqlConfigPdv = """
        select *
        from tb_pdv
        where num_pdv     = @numPdv
          and cod_empresa = @codEmpresa
          and cod_loja    = @codLoja
        order by num_pdv
        """;

    /// <summary>
    /// A configuração da máquina — do software, e não do PDV ou da loja. Uma linha só.
    /// </summary>
    private const string SqlConfigMaquina = """
        select * from tb_pdv_config
        """;

    /// <summary>
    /// fabrica. Atribuído por <see cref="ParametroRepositorio.ParametroRepositorio"/>.
    /// </summary>
    private readonly Pdv.Dados.Conexao.FabricaConexao _fabrica;

    /// <summary>
    /// terminal. Atribuído por <see cref="ParametroRepositorio.ParametroRepositorio"/>.
    /// </summary>
    private readonly IdentidadeTerminal _terminal;

    /// <summary>
    /// The terminal identity is a value copied once; every query this instance runs uses these
    /// codes.
    /// </summary>
    public ParametroRepositorio(Pdv.Dados.Conexao.FabricaConexao fabrica, IdentidadeTerminal terminal)
    {
        // Only the factory is checked; an all-default identity is allowed and ends in
        // ParametrosNaoEncontradosException.
        _fabrica = fabrica ?? throw new System.ArgumentNullException(nameof(fabrica));
        _terminal = terminal;
    }

    /// <summary>
    /// Os parâmetros gerais da loja do terminal.
    /// </summary>
    /// <exception cref="ParametrosNaoEncontradosException">Nenhum registro para a loja.</exception>
    /// <exception cref="ParametrosAmbiguosException">Mais de um registro para a mesma loja.</exception>
    public System.Threading.Tasks.Task<ParametrosPdv> ObterParametrosAsync(System.Threading.CancellationToken ct = default)
        => UmaLinhaAsync(SqlParametros,
            new { codEmpresa = _terminal.CodEmpresa, codLoja = _terminal.CodLoja },
            tabela: "tb_pdv_parametros_gerais",
            numPdv: null,
            ct: ct);

    /// <summary>
    /// A configuração do próprio terminal.
    /// </summary>
    /// <exception cref="ParametrosNaoEncontradosException">Este <c>num_pdv</c> não existe na loja.</exception>
    /// <exception cref="ParametrosAmbiguosException">Mais de um registro com o mesmo <c>num_pdv</c>.</exception>
    public System.Threading.Tasks.Task<ParametrosPdv> ObterConfigPdvAsync(System.Threading.CancellationToken ct = default)
        => UmaLinhaAsync(SqlConfigPdv,
            new { numPdv = _terminal.NumPdv, codEmpresa = _terminal.CodEmpresa, codLoja = _terminal.CodLoja },
            tabela: "tb_pdv",
            numPdv: _terminal.NumPdv,
            ct: ct);

    /// <summary>
    /// A configuração da máquina — do software, e não da loja nem do terminal.
    /// </summary>
    /// <exception cref="ParametrosNaoEncontradosException">A tabela não tem nenhuma linha.</exception>
    /// <exception cref="ParametrosAmbiguosException">A tabela tem mais de uma.</exception>
    public System.Threading.Tasks.Task<ParametrosPdv> ObterConfigMaquinaAsync(System.Threading.CancellationToken ct = default)
        => UmaLinhaAsync(SqlConfigMaquina,
            new { },
            tabela: "tb_pdv_config",
            numPdv: null,
            ct: ct);

    /// <summary>
    /// O número do caixa da máquina.
    /// </summary>
    /// <remarks>
    /// É a coluna <c>num_caixa</c> de <c>tb_pdv_config</c>; 0 quando falta.
    /// Não é o <c>num_pdv</c> do terminal.
    /// </remarks>
    public async System.Threading.Tasks.Task<int> ObterNumeroCaixaAsync(System.Threading.CancellationToken ct = default)
    {
        // Goes through the single-row check, so a missing or duplicated machine row throws instead
        // of returning 0.
        var config = await ObterConfigMaquinaAsync(ct).ConfigureAwait(false);
        // 0 is the value when the column is missing or its value is not recognized.
        return config.Inteiro("num_caixa");
    }

    /// <summary>
    /// The single place that enforces the exactly-one-row rule for all three configuration reads.
    /// </summary>
    private async System.Threading.Tasks.Task<ParametrosPdv> UmaLinhaAsync
    (
        string sql,
        object parametros,
        string tabela,
        int? numPdv,
        System.Threading.CancellationToken ct
    )
    {
        // Cancellation is forwarded to both the open and the query.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // The rows are materialized so they can be counted and read after the enumeration ends.
        var linhas = (await Dapper.SqlMapper.QueryAsync
        (
            conexao,
            new Dapper.CommandDefinition(sql, parametros, cancellationToken: ct)
        ).ConfigureAwait(false)).ToList();

        // An empty result is an error, never a default configuration.
        if (linhas.Count == 0)
        {
            // numPdv is null for the store-wide and machine reads, since those tables are not
            // keyed by terminal.
            throw new ParametrosNaoEncontradosException(tabela, _terminal.CodEmpresa, _terminal.CodLoja, numPdv);
        }

        // Duplicates are refused rather than picking the first row; the order by only makes the
        // reported ids stable.
        if (linhas.Count > 1)
        {
            // The ids of every duplicate are reported so each row can be located.
            throw new ParametrosAmbiguosException(tabela, _terminal.CodEmpresa, _terminal.CodLoja, numPdv, IdsDe(linhas));
        }

        // Copied into a dictionary so the result no longer depends on the Dapper row object.
        return new ParametrosPdv(ParaDicionario(linhas[0]));
    }

    /// <summary>
    /// Os identificadores das linhas repetidas.
    /// </summary>
    /// <remarks>
    /// As linhas do Dapper chegam como <c>IDictionary&lt;string, object&gt;</c>; lê-se a coluna
    /// <c>id</c> de cada uma, e <c>"?"</c> quando ela falta ou é nula.
    /// </remarks>
    private static System.Collections.Generic.IReadOnlyList<string> IdsDe(System.Collections.Generic.IEnumerable<dynamic> linhas)
    {
        // A cast per row; a row that is not a dictionary would throw here.
        return linhas
            .Select(l => (System.Collections.Generic.IDictionary<string, object>)l)
            .Select(d => d.TryGetValue("id", out var id) ? id?.ToString() ?? "?" : "?")
            .ToList();
    }

    /// <summary>
    /// A linha <see cref="dynamic"/> como dicionário sem distinção de caixa, com as chaves em minúsculas.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> ParaDicionario(dynamic linha)
    {
        // Keys are lowered and the lookup also ignores case, so "NUM_CAIXA" and "num_caixa" reach
        // the same value.
        var resultado = new System.Collections.Generic.Dictionary<string, object>(
            System.StringComparer.OrdinalIgnoreCase);

        // Dapper's dynamic rows implement IDictionary<string, object>, which allows enumerating
        // every column without knowing the schema.
        foreach (System.Collections.Generic.KeyValuePair<string, object> par
                 in (System.Collections.Generic.IDictionary<string, object>)linha)
        {
            // When two column names differ only in case, the later one overwrites the earlier.
            resultado[par.Key.ToLowerInvariant()] = par.Value;
        }

        return resultado;
    }
}
