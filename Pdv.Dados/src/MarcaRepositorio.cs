using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Acesso bruto a marca (identidade visual) da <c>tb_loja</c>.
/// </summary>
/// <remarks>
/// Toda coluna da marca é conferida em <c>information_schema</c> antes de ser referenciada; coluna ausente
/// lê como <c>null</c>. Filtros e códigos são parâmetros Dapper, e a única construção dinâmica é a
/// projeção de colunas, feita sobre uma lista FIXA desta classe.
/// </remarks>
public sealed class MarcaRepositorio
{
    private readonly FabricaConexao _fabrica;

    /// <summary>
    /// Fixed list of branding columns read by the lookups; order matches the MarcaLinha constructor
    /// after the reseller code.
    /// </summary>
    private static readonly string[] Colunas =
    [
        "cor_primaria",
        "cor_secundaria",
        "cor_logo",
        "logo_topbar",
        "logo_icone",
        "logo_cadastro"
    ];

    /// <summary>
    /// The write path also needs the change date column, so it is checked together with the
    /// branding columns.
    /// </summary>
    private static readonly string[] ColunasDaGravacao = [.. Colunas, "dta_alteracao_marca"];

    private const string SqlColunasExistentes = """
        select column_name
        from information_schema.columns
        where table_schema = current_schema()
          and table_name = @tabela
          and column_name = any(@colunas)
        """;

    internal const string SqlLerCache = """
        select
            dta_alteracao_marca          as DtaAlteracao,
            (logo_cadastro is not null)  as TemLogoCadastro
        from tb_loja
        where cod_empresa = @codEmpresa
          and id = @codLoja
        limit 1
        """;

    /// <summary>
    /// On conflict the existing cod_revenda is kept unless it is 0 or null; then the incoming value
    /// wins, and a null incoming value falls back to the old one. The where clause turns a row
    /// owned by another company into zero affected rows, which GravarAsync treats as a failure and
    /// rolls back. Inserts fill required columns with empty text and 0.
    /// </summary>
    internal const string SqlGravar = """
        insert into tb_loja
            (id, cod_empresa, des_email, des_razao_social, num_cnpj, tpo_regime,
             cod_revenda, cor_primaria, cor_secundaria, cor_logo,
             dta_alteracao_marca)
        values
            (@CodLoja, @CodEmpresa, '', '', '', 0,
             @CodRevenda, @CorPrimaria, @CorSecundaria, @CorLogo,
             @DtaAlteracao)
        on conflict (id) do update set
            cod_revenda         = coalesce(nullif(tb_loja.cod_revenda, 0), excluded.cod_revenda, tb_loja.cod_revenda),
            cor_primaria        = excluded.cor_primaria,
            cor_secundaria      = excluded.cor_secundaria,
            cor_logo            = excluded.cor_logo,
            dta_alteracao_marca = excluded.dta_alteracao_marca
        where tb_loja.cod_empresa = @CodEmpresa
        """;

    internal const string SqlGravarLogosPequenas = """
        update tb_loja
           set logo_topbar = @LogoTopbar,
               logo_icone  = @LogoIcone
         where id = @CodLoja
           and cod_empresa = @CodEmpresa
        """;

    internal const string SqlGravarLogoCadastro = """
        update tb_loja
           set logo_cadastro = @LogoCadastro
         where id = @CodLoja
           and cod_empresa = @CodEmpresa
        """;

    private const string SqlSomenteRevenda = """
        select cod_revenda::int as CodRevenda
        from tb_loja
        where cod_empresa = @codEmpresa
          and id = @codLoja
        """;

    /// <summary>
    /// Only stores with cod_revenda = 0 are cleared, and only when at least one branding column is
    /// still set, so a second call affects no rows and returns false.
    /// </summary>
    internal const string SqlDescartarMarcaDeClienteDireto = """
        update tb_loja
           set cor_primaria        = null,
               cor_secundaria      = null,
               cor_logo            = null,
               logo_topbar         = null,
               logo_icone          = null,
               logo_cadastro       = null,
               dta_alteracao_marca = null
         where id = @CodLoja
           and cod_empresa = @CodEmpresa
           and cod_revenda = 0
           and (cor_primaria is not null or cor_secundaria is not null or cor_logo is not null
                or logo_topbar is not null or logo_icone is not null or logo_cadastro is not null
                or dta_alteracao_marca is not null)
        """;

    public MarcaRepositorio(FabricaConexao fabrica)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
    }

    // -----------------------------------------------------------------
    // Marca (aparência)
    // -----------------------------------------------------------------

    /// <summary>
    /// A marca da empresa quando ela tem uma única loja; <c>null</c> caso contrário.
    /// </summary>
    public async Task<MarcaLinha?> BuscarAsync(int codEmpresa, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var codLoja = await LojaUnicaAsync(conexao, codEmpresa, ct).ConfigureAwait(false);
        return codLoja.HasValue
            ? await BuscarAsync(conexao, codEmpresa, codLoja.Value, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// A marca de uma loja específica.
    /// </summary>
    public async Task<MarcaLinha?> BuscarAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await BuscarAsync(conexao, codEmpresa, codLoja, ct).ConfigureAwait(false);
    }

    private static async Task<MarcaLinha?> BuscarAsync(
        NpgsqlConnection conexao,
        int codEmpresa,
        int codLoja,
        CancellationToken ct)
    {
        // Colunas que existem de fato.
        var existentes = (await conexao.QueryAsync<string>(
                new CommandDefinition(SqlColunasExistentes, new { tabela = "tb_loja", colunas = Colunas }, cancellationToken: ct))
            .ConfigureAwait(false))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // With none of the branding columns present the table predates branding, so only the
        // reseller code is read and every colour and logo comes back null.
        if (existentes.Count == 0)
        {
            return await SomenteRevendaAsync(conexao, codEmpresa, codLoja, ct).ConfigureAwait(false);
        }

        // Missing columns are projected as null::text under the same alias, so the MarcaLinha
        // mapping always sees all six properties. Column names come only from the fixed Colunas
        // list, never from input.
        var projetadas = string.Join(",\n    ", Colunas.Select(c =>
            existentes.Contains(c) ? $"{c} as {ParaPropriedade(c)}" : $"null::text as {ParaPropriedade(c)}"));

        var sql = $"""
            select
                cod_revenda::int as CodRevenda,
                {projetadas}
            from tb_loja
            where cod_empresa = @codEmpresa
              and id = @codLoja
            """;

        return await conexao.QueryFirstOrDefaultAsync<MarcaLinha>(
                new CommandDefinition(sql, new { codEmpresa, codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>Variante síncrona de <see cref="BuscarAsync(int, CancellationToken)"/>.</summary>
    public MarcaLinha? Buscar(int codEmpresa)
    {
        using var conexao = _fabrica.Abrir();
        var codLoja = LojaUnica(conexao, codEmpresa);
        return !codLoja.HasValue ? null : Buscar(conexao, codEmpresa, codLoja.Value);
    }

    public MarcaLinha? Buscar(int codEmpresa, int codLoja)
    {
        using var conexao = _fabrica.Abrir();
        return Buscar(conexao, codEmpresa, codLoja);
    }

    private static MarcaLinha? Buscar(NpgsqlConnection conexao, int codEmpresa, int codLoja)
    {
        var existentes = conexao.Query<string>(SqlColunasExistentes,
                new { tabela = "tb_loja", colunas = Colunas })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (existentes.Count == 0)
        {
            var somenteRevenda = conexao.QueryFirstOrDefault<ApenasRevenda>(
                SqlSomenteRevenda,
                new { codEmpresa, codLoja });
            // A missing row gives null; an existing row gives its reseller code with all branding
            // fields null.
            return somenteRevenda is null ? null : new MarcaLinha(somenteRevenda.CodRevenda, null, null, null, null, null, null);
        }

        var projetadas = MontarProjecao(existentes);
        var sql = $"""
            select
                cod_revenda::int as CodRevenda,
                {projetadas}
            from tb_loja
            where cod_empresa = @codEmpresa
              and id = @codLoja
            """;
        return conexao.QueryFirstOrDefault<MarcaLinha>(sql, new { codEmpresa, codLoja });
    }

    private static async Task<MarcaLinha?> SomenteRevendaAsync(
        NpgsqlConnection conexao,
        int codEmpresa,
        int codLoja,
        CancellationToken ct)
    {
        var somenteRevenda = await conexao.QueryFirstOrDefaultAsync<ApenasRevenda>(
                new CommandDefinition(SqlSomenteRevenda, new { codEmpresa, codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);
        // A missing row gives null; an existing row gives its reseller code with all branding
        // fields null.
        return somenteRevenda is null ? null : new MarcaLinha(somenteRevenda.CodRevenda, null, null, null, null, null, null);
    }

    /// <summary>
    /// Yields the store id only when the company has exactly one store; with zero or several stores
    /// the query returns no row and the result is null.
    /// </summary>
    private static async Task<int?> LojaUnicaAsync(NpgsqlConnection conexao, int codEmpresa, CancellationToken ct)
    {
        return await conexao.ExecuteScalarAsync<int?>(
                new CommandDefinition("""
                    select min(id)::int
                    from tb_loja
                    where cod_empresa = @codEmpresa
                    group by cod_empresa
                    having count(*) = 1
                    """,
                    new { codEmpresa }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    private static int? LojaUnica(NpgsqlConnection conexao, int codEmpresa)
    {
        return conexao.ExecuteScalar<int?>("""
            select min(id)::int
            from tb_loja
            where cod_empresa = @codEmpresa
            group by cod_empresa
            having count(*) = 1
            """, new { codEmpresa });
    }

    // -----------------------------------------------------------------
    // Cache da marca
    // -----------------------------------------------------------------

    /// <summary>
    /// A data da última alteração da marca desta loja e se ela já tem logo de cadastro.
    /// </summary>
    public async Task<CacheDaMarca> LerCacheAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Older databases without the branding columns read as no cache date and no registration
        // logo rather than failing.
        if (!await TemAsColunasAsync(conexao, ct).ConfigureAwait(false))
        {
            return new CacheDaMarca(null, false);
        }

        var linha = await conexao.QueryFirstOrDefaultAsync<CacheDaMarca>(
                new CommandDefinition(SqlLerCache, new { codEmpresa, codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);

        // A store that does not exist for this company reads the same as one with no cache.
        return linha ?? new CacheDaMarca(null, false);
    }

    /// <summary>
    /// Grava a marca e, quando pedido, os logos pequenos (<c>logo_topbar</c> e <c>logo_icone</c>) e o
    /// logo de cadastro, tudo numa única transação.
    /// </summary>
    /// <param name="codEmpresa">Código da empresa.</param>
    /// <param name="codLoja">Código da loja.</param>
    /// <param name="marca">Valores já normalizados pela regra. Texto vazio limpa a coluna.</param>
    /// <param name="ct">Token de cancelamento opcional.</param>
    /// <returns>
    /// <c>true</c> se gravou; <c>false</c> se os códigos são inválidos, a linha não bate (loja de outra
    /// empresa) ou o banco ainda não tem todas as colunas da marca.
    /// </returns>
    public async Task<bool> GravarAsync(int codEmpresa, int codLoja, MarcaParaGravar marca, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(marca);
        // Non-positive codes are rejected before opening a connection.
        if (codEmpresa <= 0 || codLoja <= 0)
        {
            return false;
        }

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        if (!await TemAsColunasAsync(conexao, ct).ConfigureAwait(false))
        {
            return false;
        }

        await using var transacao = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        var linhas = await conexao.ExecuteAsync(
            new CommandDefinition(SqlGravar, new
            {
                codEmpresa,
                codLoja,
                codRevenda = marca.CodRevenda > 0 ? marca.CodRevenda : (int?)null,
                corPrimaria = Texto(marca.CorPrimaria),
                corSecundaria = Texto(marca.CorSecundaria),
                corLogo = Texto(marca.CorLogo),
                dtaAlteracao = Texto(marca.DtaAlteracao)
            }, transaction: transacao, cancellationToken: ct)).ConfigureAwait(false);

        // Zero rows means the id belongs to another company; rolling back here keeps the logo
        // updates below from running against a row this company does not own.
        if (linhas == 0)
        {
            await transacao.RollbackAsync(ct).ConfigureAwait(false);
            return false;
        }

        // Logo updates are optional so a save of colours alone leaves existing logos untouched.
        if (marca.GravarLogosPequenas)
        {
            await conexao.ExecuteAsync(
                new CommandDefinition(SqlGravarLogosPequenas, new
                {
                    codEmpresa,
                    codLoja,
                    logoTopbar = Texto(marca.LogoTopbar),
                    logoIcone = Texto(marca.LogoIcone)
                }, transaction: transacao, cancellationToken: ct)).ConfigureAwait(false);
        }

        // Logo de cadastro na mesma transação da cor e dos logos pequenos.
        if (marca.GravarLogoCadastro)
        {
            await conexao.ExecuteAsync(
                new CommandDefinition(SqlGravarLogoCadastro, new
                {
                    codEmpresa,
                    codLoja,
                    logoCadastro = Texto(marca.LogoCadastro)
                }, transaction: transacao, cancellationToken: ct)).ConfigureAwait(false);
        }

        // Colour, small logos and registration logo are committed together or not at all.
        await transacao.CommitAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Limpa as colunas da marca de uma loja de cliente direto (revenda 0).
    /// </summary>
    /// <param name="codEmpresa">Código da empresa.</param>
    /// <param name="codLoja">Código da loja.</param>
    /// <param name="ct">Token de cancelamento opcional.</param>
    /// <returns>
    /// <c>true</c> se havia o que descartar e a linha foi zerada; <c>false</c> se a linha já estava
    /// limpa, não bate (loja inexistente para esta empresa ou com revenda) ou o banco ainda não tem as colunas.
    /// </returns>
    public async Task<bool> DescartarMarcaDeClienteDiretoAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        // Non-positive codes are rejected before opening a connection.
        if (codEmpresa <= 0 || codLoja <= 0)
        {
            return false;
        }

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        if (!await TemAsColunasAsync(conexao, ct).ConfigureAwait(false))
        {
            return false;
        }

        var linhas = await conexao.ExecuteAsync(
            new CommandDefinition(SqlDescartarMarcaDeClienteDireto, new { codEmpresa, codLoja }, cancellationToken: ct))
            .ConfigureAwait(false);

        return linhas > 0;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null so the column is cleared; other values are stored
    /// trimmed, e.g. "  #FFF " becomes "#FFF".
    /// </summary>
    private static string? Texto(string? valor) => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();

    /// <summary>
    /// Se todas as colunas da gravação da marca existem em <c>tb_loja</c>.
    /// </summary>
    private static async Task<bool> TemAsColunasAsync(NpgsqlConnection conexao, CancellationToken ct)
    {
        var existentes = await conexao.QueryAsync<string>(
            new CommandDefinition(SqlColunasExistentes, new { tabela = "tb_loja", colunas = ColunasDaGravacao }, cancellationToken: ct))
            .ConfigureAwait(false);
        // Counts names returned by information_schema against the expected list; all seven
        // columns, the date included, must exist or writing and cache reads are refused.
        return existentes.Count() == ColunasDaGravacao.Length;
    }

    /// <summary>Constrói a lista de projeção a partir dos nomes de coluna EXISTENTES e da lista fixa.</summary>
    private static string MontarProjecao(ISet<string> existentes) => string.Join(", ",
        Colunas.Select(c => existentes.Contains(c) ? $"{c} as {ParaPropriedade(c)}" : $"null::text as {ParaPropriedade(c)}"));

    /// <summary><c>cor_primaria</c> → <c>CorPrimaria</c>.</summary>
    private static string ParaPropriedade(string coluna) => string.Concat(
        coluna.Split('_').Select(p => char.ToUpperInvariant(p[0]) + p[1..]));

    /// <summary>
    /// CodRevenda is nullable because the stored value may be null.
    /// </summary>
    private sealed record ApenasRevenda(int? CodRevenda);
}
