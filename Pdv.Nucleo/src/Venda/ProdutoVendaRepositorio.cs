/*
 * Reads products, fiscal rules, kit parts, price tiers and stock for the sale screen from
 * PostgreSQL through Dapper. Product queries are built by appending filter and ordering fragments
 * to one shared column list, scoped to the company and store given to the constructor. Code
 * lookups normalize the typed code and match one column exactly. Text searches build LIKE
 * patterns. The paged table search runs a count and a page in one round trip inside a
 * repeatable-read transaction. Each public method opens and disposes its own connection, so calls
 * can run in any order.
 */
namespace Pdv.Nucleo.Venda;

using System.Text;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

/// <summary>
/// Acesso ao catálogo e fiscal para a venda.
/// A busca no campo de código tenta, nessa ordem, EAN, código interno e marca,
/// e a descrição vira filtro de lista.
/// </summary>
public sealed class ProdutoVendaRepositorio
{
    /// <summary>
    /// Shared select list and base where clause for every product query. It ends on the store
    /// condition with no trailing newline, so each appended fragment must begin with whitespace;
    /// the fragments below get theirs from a leading blank line. Coalesce gives every column except
    /// the promotion dates a non-null default, and the numeric casts keep money and quantity
    /// columns mapped as decimal.
    /// </summary>
    private const string ColunasProduto = """
        select p.cod_plu                                  as CodPlu,
               coalesce(p.codpai, 0)                      as CodPai,
               coalesce(p.cod_interno, '')                as CodInterno,
               coalesce(p.cod_ean, '')                    as CodEan,
               coalesce(p.des_produto, '')                as Descricao,
               coalesce(p.unidade, '')                    as Unidade,
               cast(coalesce(p.val_venda, 0) as numeric)          as ValVenda,
               cast(coalesce(p.val_venda_dois, 0) as numeric)     as ValVendaDois,
               cast(coalesce(p.val_venda_promocao, 0) as numeric) as ValVendaPromocao,
               p.dta_inicio_promocao                      as InicioPromocao,
               p.dta_fim_promocao                         as FimPromocao,
               cast(coalesce(p.val_custo, 0) as numeric)  as ValCusto,
               coalesce(p.flg_kit, false)                 as FlgKit,
               coalesce(p.flg_envia_balanca, false)       as FlgEnviaBalanca,
               coalesce(p.flg_exibe_dialog_informar_descricao_produto, false) as FlgDialogDescricao,
               coalesce(p.tporegistro, '')                as TpoRegistro,
               coalesce(p.cod_imposto, 0)                 as CodImposto,
               coalesce(p.cod_ncm, 0)                     as CodNcm,
               coalesce(p.ncm, '')                        as Ncm,
               coalesce(p.cod_cest, 0)                    as CodCest,
               coalesce(p.cest, '')                       as Cest,
               coalesce(p.flg_derivado_combustivel, false) as FlgDerivadoCombustivel,
               coalesce(p.cod_tabela_anp, 0)              as CodTabelaAnp,
               coalesce(p.des_tamanho, '')                as DesTamanho,
               coalesce(p.des_cor, '')                    as DesCor,
               coalesce(p.des_marca, '')                  as DesMarca,
               cast(coalesce(p.qtd_estoque_atual, 0) as numeric) as QtdEstoqueAtual,
               coalesce(p.cod_secao, 0)                   as CodSecao,
               coalesce(p.des_secao, '')                  as DesSecao
        from tb_produto p
        where p.cod_empresa = @codEmpresa
          and p.flg_status = true
          and p.cod_loja = @codLoja
        """;

    private const string FiltroTabelaProduto = """

          and (
                @semFiltro
             or (@plu is not null and p.cod_plu = @plu)
             or cast(p.cod_plu as text) like @like escape '\'
             or p.cod_ean like @like escape '\'
             or translate(upper(coalesce(p.cod_interno, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
             or translate(upper(coalesce(p.des_produto, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
             or translate(upper(coalesce(p.des_marca, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
             or translate(upper(coalesce(p.des_secao, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
             or translate(upper(coalesce(p.des_tamanho, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
             or translate(upper(coalesce(p.des_cor, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
             or (@precoVenda is not null and (
                    cast(coalesce(p.val_venda, 0) as numeric) = @precoVenda
                 or cast(coalesce(p.val_venda_dois, 0) as numeric) = @precoVenda
                 or (
                        coalesce(p.val_venda_promocao, 0) > 0
                    and coalesce(p.dta_inicio_promocao::date, date '-infinity') <= current_date
                    and coalesce(p.dta_fim_promocao::date, date '-infinity') >= current_date
                    and cast(p.val_venda_promocao as numeric) = @precoVenda
                 )
             ))
          )
        """;

    /// <summary>
    /// Relevance rank for the table search, from most to least relevant. 0 is no filter or exact
    /// PLU, 1 exact EAN, 2 exact internal code, 3 exact text in any description column, 4 price
    /// match, 5 prefix match and 6 any other substring hit. Ties sort by uppercase description and
    /// then PLU, which keeps page boundaries stable. Example: for filter 123, PLU 123 ranks 0, EAN
    /// 1234 ranks 5 and EAN 91234 ranks 6.
    /// </summary>
    private const string OrdemTabelaProduto = """

        order by case
                   when @semFiltro then 0
                   when @plu is not null and p.cod_plu = @plu then 0
                   when p.cod_ean = @exato then 1
                   when translate(upper(coalesce(p.cod_interno, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') = @exato then 2
                   when translate(upper(coalesce(p.des_produto, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') = @exato
                     or translate(upper(coalesce(p.des_marca, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') = @exato
                     or translate(upper(coalesce(p.des_secao, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') = @exato
                     or translate(upper(coalesce(p.des_tamanho, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') = @exato
                     or translate(upper(coalesce(p.des_cor, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') = @exato then 3
                   when @precoVenda is not null and (
                          cast(coalesce(p.val_venda, 0) as numeric) = @precoVenda
                       or cast(coalesce(p.val_venda_dois, 0) as numeric) = @precoVenda
                       or (
                              coalesce(p.val_venda_promocao, 0) > 0
                          and coalesce(p.dta_inicio_promocao::date, date '-infinity') <= current_date
                          and coalesce(p.dta_fim_promocao::date, date '-infinity') >= current_date
                          and cast(p.val_venda_promocao as numeric) = @precoVenda
                       )
                     ) then 4
                   when cast(p.cod_plu as text) like @prefixo escape '\'
                     or p.cod_ean like @prefixo escape '\'
                      or translate(upper(coalesce(p.cod_interno, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @prefixo escape '\'
                      or translate(upper(coalesce(p.des_produto, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @prefixo escape '\'
                      or translate(upper(coalesce(p.des_marca, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @prefixo escape '\'
                      or translate(upper(coalesce(p.des_secao, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @prefixo escape '\'
                      or translate(upper(coalesce(p.des_tamanho, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @prefixo escape '\'
                      or translate(upper(coalesce(p.des_cor, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @prefixo escape '\' then 5
                   else 6
                 end,
                 upper(p.des_produto), p.cod_plu
        """;

    /// <summary>
    /// Description filter for BuscarPorDescricaoAsync. It has no ESCAPE clause and no accent
    /// folding, so % and _ in the user's text keep their LIKE meaning, and accented letters must
    /// match as stored.
    /// </summary>
    private const string FiltroItemDescricao = """

          and (upper(p.des_produto) like @like or upper(p.des_marca) like @like)
        """;

    /// <summary>
    /// Same as the plain description filter, plus EAN and internal code, which are compared as
    /// stored rather than uppercased.
    /// </summary>
    private const string FiltroItemDescricaoECodigos = """

          and (upper(p.des_produto) like @like or upper(p.des_marca) like @like
               or p.cod_ean like @like or p.cod_interno like @like)
        """;

    /// <summary>
    /// Rows whose uppercase description starts with the typed text come first, because true sorts
    /// before false in descending order. The rest follow alphabetically by the stored description.
    /// </summary>
    private const string OrdemItemDescricao = """

        order by upper(p.des_produto) like @prefixo desc, p.des_produto asc
        """;

    /// <summary>
    /// Each public method takes a fresh connection from this factory and disposes it before
    /// returning.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;

    public ProdutoVendaRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        // A null factory fails at construction. The two codes are stored as given, without range
        // checks.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>Busca por EAN, código interno ou marca, nessa ordem.</summary>
    public async Task<ProdutoParaVenda?> BuscarAutoAsync(string codigo, CancellationToken ct = default)
    {
        // The code is normalized once. Each ?? runs the next lookup only when the previous one
        // returned null, so this costs up to three queries, each on its own connection. Example: "
        // 00789" becomes "789" and is tried as EAN, then as internal code, then against the
        // uppercased brand. The brand step matches regardless of case because the code is
        // uppercased too.
        var limpo = SemZerosAEsquerda(codigo);
        return await BuscarPorAsync("p.cod_ean", limpo, ct).ConfigureAwait(false)
            ?? await BuscarPorAsync("p.cod_interno", limpo, ct).ConfigureAwait(false)
            ?? await BuscarPorAsync("upper(p.des_marca)", limpo, ct).ConfigureAwait(false);
    }

    /// <summary>Existe algum produto da loja com este EAN?</summary>
    public async Task<bool> ExisteEanExatoAsync(string ean, CancellationToken ct = default)
        => await BuscarPorAsync("p.cod_ean", SemZerosAEsquerda(ean), ct).ConfigureAwait(false) is not null;

    /// <summary>
    /// Exact equality after leading zeros are stripped, so a stored EAN that keeps its leading
    /// zeros is not found by a nonzero input.
    /// </summary>
    public Task<ProdutoParaVenda?> BuscarPorEanAsync(string codigo, CancellationToken ct = default)
        => BuscarPorAsync("p.cod_ean", SemZerosAEsquerda(codigo), ct);

    public Task<ProdutoParaVenda?> BuscarPorInternoAsync(string codigo, CancellationToken ct = default)
        => BuscarPorAsync("p.cod_interno", SemZerosAEsquerda(codigo), ct);

    public Task<ProdutoParaVenda?> BuscarPorMarcaAsync(string codigo, CancellationToken ct = default)
        => BuscarPorAsync("upper(p.des_marca)", SemZerosAEsquerda(codigo), ct);

    /// <summary>
    /// Returns every matching row with no page limit. The filter must not be null, because Trim is
    /// called on it.
    /// </summary>
    public async Task<IReadOnlyList<ProdutoParaVenda>> BuscarPorDescricaoAsync(
        string filtro, bool incluirCodigos = false, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Spaces become %, so "arroz tipo" gives "%ARROZ%TIPO%", which matches both words in that
        // order with anything between them. Repeated spaces give %% and behave the same as a
        // single %.
        var like = "%" + filtro.Trim().ToUpperInvariant().Replace(' ', '%') + "%";
        // The prefix keeps inner spaces literally ("ARROZ TIPO%") and is used only for ordering,
        // not for filtering.
        var prefixo = filtro.Trim().ToUpperInvariant() + "%";
        var itens = await conexao.QueryAsync<ProdutoParaVenda>(new CommandDefinition(
            SqlBuscaPorDescricao(incluirCodigos),
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, like, prefixo },
            cancellationToken: ct)).ConfigureAwait(false);
        return itens.ToList();
    }

    /// <summary>
    /// Joins the base columns, one of the two description filters and the shared prefix ordering.
    /// Only incluirCodigos changes the text.
    /// </summary>
    internal static string SqlBuscaPorDescricao(bool incluirCodigos)
        => ColunasProduto + (incluirCodigos ? FiltroItemDescricaoECodigos : FiltroItemDescricao) + OrdemItemDescricao;

    public async Task<PaginaProdutos> PesquisarTabelaAsync(ConsultaTabelaProduto consulta, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(consulta);

        // Pages start at 1. A zero or negative page becomes 1.
        var pagina = Math.Max(1, consulta.Pagina);
        // A size of zero or less falls back to 50, and any result is clamped to 1..100. Example: 0
        // gives 50, -3 gives 50 and 500 gives 100.
        var tamanho = Math.Clamp(consulta.TamanhoPagina <= 0 ? 50 : consulta.TamanhoPagina, 1, 100);
        // Null becomes empty. Accents are removed before uppercasing so the filter lines up with
        // the translate/upper folding done in SQL.
        var filtro = RemoverAcentos((consulta.Filtro ?? "").Trim()).ToUpperInvariant();
        // An empty filter turns off every predicate and gives every row rank 0, so the result is a
        // plain alphabetical listing.
        var semFiltro = filtro.Length == 0;
        // The escaped text feeds the LIKE patterns. With no filter both patterns are a bare %,
        // which the SQL never reaches because @semFiltro short-circuits first.
        var escaped = EscaparParaLike(filtro);
        var like = semFiltro ? "%" : $"%{escaped}%";
        var prefixo = semFiltro ? "%" : $"{escaped}%";
        // Only a filter made entirely of an integer enables the exact PLU match, and "00123"
        // parses to 123. A plain integer such as "123" also parses as a price, so such rows can
        // match by PLU, code text and price at once.
        var plu = long.TryParse(filtro, out var codigoPlu) ? codigoPlu : (long?)null;
        var precoVenda = TentarLerPreco(filtro);
        // The product is computed in long, so a very large page number cannot overflow int before
        // the offset reaches SQL.
        var offset = (long)(pagina - 1) * tamanho;

        // Two statements in one command: the count, then the page. The count repeats the table
        // filter word for word so the total agrees with the filtered rows. The "\n" separates the
        // ";" from the column list, because raw literals carry no trailing newline.
        const string sqlTotal = """
            select cast(count(*) as int)
            from tb_produto p
            where p.cod_empresa = @codEmpresa
              and p.flg_status = true
              and p.cod_loja = @codLoja
              and (
                    @semFiltro
                 or (@plu is not null and p.cod_plu = @plu)
                 or cast(p.cod_plu as text) like @like escape '\'
                 or p.cod_ean like @like escape '\'
                 or translate(upper(coalesce(p.cod_interno, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
                 or translate(upper(coalesce(p.des_produto, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
                 or translate(upper(coalesce(p.des_marca, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
                 or translate(upper(coalesce(p.des_secao, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
                 or translate(upper(coalesce(p.des_tamanho, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
                 or translate(upper(coalesce(p.des_cor, '')), 'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ', 'AAAAAEEEEIIIIOOOOOUUUUC') like @like escape '\'
                 or (@precoVenda is not null and (
                        cast(coalesce(p.val_venda, 0) as numeric) = @precoVenda
                     or cast(coalesce(p.val_venda_dois, 0) as numeric) = @precoVenda
                     or (
                            coalesce(p.val_venda_promocao, 0) > 0
                        and coalesce(p.dta_inicio_promocao::date, date '-infinity') <= current_date
                        and coalesce(p.dta_fim_promocao::date, date '-infinity') >= current_date
                        and cast(p.val_venda_promocao as numeric) = @precoVenda
                     )
                 ))
              );
            """ + "\n" + ColunasProduto + FiltroTabelaProduto + OrdemTabelaProduto + """

            limit @tamanho offset @offset
            """;

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Repeatable read makes both statements see one snapshot. Without it, rows changed between
        // the count and the page could leave the total out of step with the items.
        await using var transacao = await conexao.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);

        int total;
        List<ProdutoParaVenda> itens;
        // Both statements share one parameter object. exato carries the unescaped filter for the
        // equality tests in the ranking, while like and prefixo carry the escaped patterns.
        using (var resultado = await conexao.QueryMultipleAsync(new CommandDefinition(sqlTotal,
            new
            {
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                semFiltro,
                exato = filtro,
                like,
                prefixo,
                plu,
                precoVenda,
                tamanho,
                offset
            },
            transacao, cancellationToken: ct)).ConfigureAwait(false))
        {
            // Results must be read in statement order, so the single count row comes first and the
            // page rows second.
            total = await resultado.ReadSingleAsync<int>().ConfigureAwait(false);
            itens = (await resultado.ReadAsync<ProdutoParaVenda>().ConfigureAwait(false)).AsList();
        }

        // Commit ends the read-only transaction before the connection is disposed.
        await transacao.CommitAsync(ct).ConfigureAwait(false);

        // The page and size passed back are the normalized values, not the raw request values.
        return new PaginaProdutos(itens, total, pagina, tamanho);
    }

    /// <summary>
    /// Carrega as categorias favoritas e todos os produtos marcados para lista rápida da
    /// loja na mesma conexão/transação.
    /// </summary>
    public async Task<CatalogoFavoritos> BuscarFavoritosAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // One repeatable-read snapshot keeps the product list and the per-section counts
        // consistent with each other.
        await using var tx = await conexao.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);

        // Products flagged for the quick list, grouped by section name, with a null or blank name
        // shown under the fixed fallback label. Within a section they sort by description and then
        // PLU.
        const string sqlProdutos = ColunasProduto + """

              and coalesce(p.flg_exibe_lista_rapida_pdv, false) = true
            order by coalesce(nullif(trim(p.des_secao), ''), 'SEM DEPARTAMENTO'),
                     p.des_produto, p.cod_plu
            """;

        var produtos = (await conexao.QueryAsync<ProdutoParaVenda>(new CommandDefinition(
            sqlProdutos,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja },
            transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false)).AsList();

        // One row per section code, where a null code becomes 0, and per matching image row. The
        // left join keeps sections with no image and returns Imagem as null. The description is
        // the largest trimmed name in the group, with the same fallback label used by the product
        // query.
        const string sqlSecoes = """
            select coalesce(p.cod_secao, 0) as CodSecao,
                   coalesce(nullif(max(trim(p.des_secao)), ''), 'SEM DEPARTAMENTO') as Descricao,
                   cast(count(*) as int) as QuantidadeProdutos,
                   si.imagem as Imagem
            from tb_produto p
            left join tb_secao_imagem si
              on si.cod_secao = coalesce(p.cod_secao, 0)
             and si.cod_empresa = @codEmpresa
             and si.cod_loja = @codLoja
            where p.cod_empresa = @codEmpresa
              and p.cod_loja = @codLoja
              and p.flg_status = true
              and coalesce(p.flg_exibe_lista_rapida_pdv, false) = true
            group by coalesce(p.cod_secao, 0), si.imagem
            order by coalesce(nullif(max(trim(p.des_secao)), ''), 'SEM DEPARTAMENTO')
            """;

        var secoes = (await conexao.QueryAsync<SecaoFavorita>(new CommandDefinition(
            sqlSecoes,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja },
            transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false)).AsList();

        // Both queries have finished, so the commit only closes the read-only transaction.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return new CatalogoFavoritos(secoes, produtos);
    }

    /// <summary>Confirma se o favorito ainda é vendável.</summary>
    public async Task<ProdutoParaVenda?> BuscarFavoritoPorPluAsync(long codPlu, CancellationToken ct = default)
    {
        // Returns null when the PLU is inactive, belongs to another company or store, or is no
        // longer flagged for the quick list.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        const string sql = ColunasProduto + """

              and p.cod_plu = @codPlu
              and coalesce(p.flg_exibe_lista_rapida_pdv, false) = true
            """;
        return await conexao.QueryFirstOrDefaultAsync<ProdutoParaVenda>(new CommandDefinition(
            sql, new { codEmpresa = _codEmpresa, codLoja = _codLoja, codPlu }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolve PLUs salvos na Comanda. Ao contrário da lista rápida, a Comanda
    /// pode conter qualquer produto ativo; aqui não filtramos por favorito.
    /// </summary>
    public async Task<ProdutoParaVenda?> BuscarAtivoPorPluAsync(long codPlu, CancellationToken ct = default)
    {
        // A zero or negative PLU returns null without opening a connection.
        if (codPlu <= 0) return null;
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The leading "\n" is needed because the column list ends without whitespace.
        const string sql = ColunasProduto + "\n  and p.cod_plu = @codPlu";
        return await conexao.QueryFirstOrDefaultAsync<ProdutoParaVenda>(new CommandDefinition(
            sql, new { codEmpresa = _codEmpresa, codLoja = _codLoja, codPlu }, cancellationToken: ct)).ConfigureAwait(false);
    }

    private async Task<ProdutoParaVenda?> BuscarPorAsync(string coluna, string codigo, CancellationToken ct)
    {
        // SemZerosAEsquerda turns empty or whitespace-only input into "", so this skips the query.
        if (codigo.Length == 0) return null;

        // A coluna entra direto no SQL, mas só com um de três valores fixos: nunca vem do usuário.
        var sql = ColunasProduto + $"\n  and {coluna} = @codigo";

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // When several rows match, the query does not decide which one QueryFirstOrDefault
        // returns.
        return await conexao.QueryFirstOrDefaultAsync<ProdutoParaVenda>(new CommandDefinition(
            sql, new { codEmpresa = _codEmpresa, codLoja = _codLoja, codigo }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Trims, uppercases and strips leading zeros. An all-zero code becomes "0" so it is not
    /// confused with empty input. Examples: " 00789 " gives "789", "000" gives "0", "abc" gives
    /// "ABC", and "" stays "". A null input throws.
    /// </summary>
    private static string SemZerosAEsquerda(string codigo)
    {
        var normalizado = codigo.Trim().ToUpperInvariant();
        var sem = normalizado.TrimStart('0');
        return sem.Length == 0 && normalizado.Length > 0 ? "0" : sem;
    }

    /// <summary>Escapa %, \ e _ para serem usados num LIKE com ESCAPE '\' e troca espaços entre termos por %.</summary>
    private static string EscaparParaLike(string filtro)
    {
        // Leading whitespace is dropped, because the flag is set only once something has been
        // written. A run of whitespace between terms becomes a single %, and trailing whitespace
        // is discarded because the % is emitted only before a following character. Example: " A
        // B_ " gives "A%B\_".
        var sb = new StringBuilder(filtro.Length);
        var espacoPendente = false;
        foreach (var c in filtro)
        {
            if (char.IsWhiteSpace(c)) { espacoPendente = sb.Length > 0; continue; }
            if (espacoPendente) { sb.Append('%'); espacoPendente = false; }
            if (c is '%' or '_' or '\\') sb.Append('\\');
            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Strips diacritics by decomposing to FormD, dropping nonspacing marks and recomposing to
    /// FormC. Example: "AÇÃO" gives "ACAO".
    /// </summary>
    private static string RemoverAcentos(string texto)
    {
        if (texto.Length == 0)
        {
            return texto;
        }

        var decomposto = texto.Normalize(NormalizationForm.FormD);
        var semAcentos = new StringBuilder(decomposto.Length);
        foreach (var caractere in decomposto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(caractere) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                semAcentos.Append(caractere);
            }
        }

        return semAcentos.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The decimal separator is whichever of ',' or '.' appears last. Examples: "1.234,56" picks
    /// pt-BR and gives 1234.56, "1,234.56" picks invariant and gives 1234.56, "12,5" gives 12.5,
    /// and "12" has neither separator, so both indexes are -1 and invariant gives 12. Text that is
    /// not a number returns null.
    /// </summary>
    private static decimal? TentarLerPreco(string filtro)
    {
        if (filtro.Length == 0) return null;

        var ultimaVirgula = filtro.LastIndexOf(',');
        var ultimoPonto = filtro.LastIndexOf('.');
        var cultura = ultimaVirgula > ultimoPonto
            ? System.Globalization.CultureInfo.GetCultureInfo("pt-BR")
            : System.Globalization.CultureInfo.InvariantCulture;

        return decimal.TryParse(
            filtro,
            System.Globalization.NumberStyles.Number,
            cultura,
            out var preco)
            ? preco
            : null;
    }

    /// <summary>Impostos padrão do item: CST, origem, tipos de cálculo, PIS, COFINS, IBS/CBS/IS e ICMS por UF.</summary>
    public async Task<FiscalDoItem> FiscalDoItemAsync(
        long codImposto, string uf, bool combustivel, long codTabelaAnp, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Picks the default tax item with the lowest id for the given tax header. Dapper maps
        // value tuples by position, so the select list must keep the same column order as the
        // tuple. The nullable tuple is null when no row exists.
        var item = await conexao.QueryFirstOrDefaultAsync<(
                long Id, string CodCfop, int CstIcms, int Origem,
                int TpoCalcIcms, int TpoCalcIcmsSt, int CodPisSt, decimal AliqPis,
                int CodCofinsSt, decimal AliqCofins,
                decimal AliqIbsEstadual, decimal AliqIbsMunicipal, decimal AliqCbs, decimal AliqIs,
                string NumCst, string NumClassTrib, decimal PercReducao, string CodBeneficioFiscal)?>(new CommandDefinition("""
            select i.id,
                   cast(coalesce(i.cod_cfop_dentro, 0) as text),
                   cast(coalesce(i.cod_icms_situacao_tributaria, 0) as int),
                   cast(coalesce(i.cod_origem_produto, 0) as int),
                   cast(coalesce(i.tpo_calculo_icms, 0) as int),
                   cast(coalesce(i.tpo_calculo_icms_st, 0) as int),
                   cast(coalesce(i.cod_pis_situacao_tributaria, 0) as int),
                   cast(coalesce(i.val_aliq_pis, 0) as numeric),
                   cast(coalesce(i.cod_cofins_situacao_tributaria, 0) as int),
                   cast(coalesce(i.val_aliq_cofins, 0) as numeric),
                   cast(coalesce(i.val_aliq_ibs_estadual, 0) as numeric),
                   cast(coalesce(i.val_aliq_ibs_municipal, 0) as numeric),
                   cast(coalesce(i.val_aliq_cbs, 0) as numeric),
                   cast(coalesce(i.val_aliq_is, 0) as numeric),
                   coalesce(i.num_cst, ''),
                   coalesce(i.num_class_trib, ''),
                   cast(coalesce(i.perc_reducao_aliquota, 0) as numeric),
                   coalesce(i.cod_beneficio_fiscal, '')
            from tb_imposto_item i
            where i.impostocapa = @codImposto
              and i.cod_empresa = @codEmpresa and i.cod_loja = @codLoja
              and i.flg_padrao = true
            order by i.id
            limit 1
            """, new { codImposto, codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);

        // Without a default item, the UF and ANP lookups are skipped and the empty result is
        // returned.
        if (item is null) return FiscalDoItem.Vazio;

        // ICMS rates for this item and the trimmed UF. A missing row leaves all three values as 0
        // in the result. A null uf throws on Trim.
        var icmsUf = await conexao.QueryFirstOrDefaultAsync<(decimal Aliq, decimal Reducao, decimal ReducaoSt)?>(new CommandDefinition("""
            select cast(coalesce(icms_aliq_interna, 0) as numeric),
                   cast(coalesce(icms_perc_reducao, 0) as numeric),
                   cast(coalesce(icms_st_perc_reducao, 0) as numeric)
            from tb_imposto_item_icms_uf
            where impostoitem = @id
              and cod_empresa = @codEmpresa and cod_loja = @codLoja and uf = @uf
            order by id
            limit 1
            """, new { id = item.Value.Id, codEmpresa = _codEmpresa, codLoja = _codLoja, uf = uf.Trim() }, cancellationToken: ct)).ConfigureAwait(false);

        var codigoAnp = "";
        var descricaoAnp = "";
        // The ANP lookup runs only for fuel items with a positive table id. Otherwise both ANP
        // fields stay empty.
        if (combustivel && codTabelaAnp > 0)
        {
            var anp = await conexao.QueryFirstOrDefaultAsync<(string Codigo, string Descricao)?>(new CommandDefinition(
                "select coalesce(codigo_anp, ''), coalesce(descricao_anp, '') from tb_anp where id = @id",
                new { id = codTabelaAnp }, cancellationToken: ct)).ConfigureAwait(false);
            if (anp is not null)
            {
                // Codes are trimmed, and one specific ANP code is swapped for a fixed other code
                // before use.
                codigoAnp = anp.Value.Codigo.Trim() == "210203001" ? "210203002" : anp.Value.Codigo.Trim();
                descricaoAnp = anp.Value.Descricao.Trim();
            }
        }

        // Positional constructor, so the argument order must match FiscalDoItem. The first value
        // is the requested tax header, not the item id.
        return new FiscalDoItem(
            codImposto,
            item.Value.CodCfop,
            item.Value.CstIcms,
            item.Value.Origem,
            icmsUf?.Aliq ?? 0m,
            icmsUf?.Reducao ?? 0m,
            icmsUf?.ReducaoSt ?? 0m,
            item.Value.TpoCalcIcms,
            item.Value.TpoCalcIcmsSt,
            item.Value.CodPisSt,
            item.Value.AliqPis,
            item.Value.CodCofinsSt,
            item.Value.AliqCofins,
            item.Value.AliqIbsEstadual,
            item.Value.AliqIbsMunicipal,
            item.Value.AliqCbs,
            item.Value.AliqIs,
            item.Value.NumCst,
            item.Value.NumClassTrib,
            item.Value.PercReducao,
            item.Value.CodBeneficioFiscal,
            codigoAnp,
            descricaoAnp);
    }

    /// <summary>Componentes de um kit fabricado (tb_producao_kit_item).</summary>
    public async Task<IReadOnlyList<ComponenteKit>> KitItensAsync(long codProdutoCapa, CancellationToken ct = default)
    {
        // Lists each component with its kit-specific price and quantity, joined to the product for
        // EAN and internal code, in no fixed order.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        const string sql = """
            select coalesce(p.cod_ean, '')     as CodEan,
                   coalesce(p.cod_interno, '') as CodInterno,
                   cast(coalesce(k.val_venda, 0) as numeric) as ValVenda,
                   cast(coalesce(k.qtd_item, 0) as numeric)  as QtdItem
            from tb_producao_kit_item k
            inner join tb_produto p on k.cod_plu = p.cod_plu
            where k.cod_empresa = @codEmpresa
              and k.cod_loja = @codLoja
              and k.cod_produto_capa = @codProdutoCapa
            """;

        var itens = await conexao.QueryAsync<ComponenteKit>(new CommandDefinition(
            sql, new { codEmpresa = _codEmpresa, codLoja = _codLoja, codProdutoCapa }, cancellationToken: ct)).ConfigureAwait(false);
        return itens.ToList();
    }

    /// <summary>Faixas de preço por quantidade cadastradas para um PLU.</summary>
    public async Task<IReadOnlyList<FaixaPrecoQtd>> FaixasPrecoQuantidadeAsync(
        long codProduto, CancellationToken ct = default)
    {
        // Tiers come sorted by minimum quantity, ascending.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        const string sql = """
            select cast(coalesce(qtd_preco_quantidade, 0) as numeric) as QtdMinima,
                   cast(coalesce(val_preco_quantidade, 0) as numeric) as ValPreco
            from tb_preco_quantidade
            where produto = @codProduto
              and cod_empresa = @codEmpresa and cod_loja = @codLoja
            order by qtd_preco_quantidade
            """;

        var itens = await conexao.QueryAsync<FaixaPrecoQtd>(new CommandDefinition(
            sql, new { codProduto, codEmpresa = _codEmpresa, codLoja = _codLoja }, cancellationToken: ct)).ConfigureAwait(false);
        return itens.ToList();
    }

    /// <summary>Estoque local do produto.</summary>
    public async Task<decimal> EstoqueLocalAsync(long codPlu, CancellationToken ct = default)
    {
        // Looked up by PLU alone. With no matching row the nullable scalar is null and the result
        // is 0.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "select cast(coalesce(qtd_estoque_atual, 0) as numeric) from tb_produto where cod_plu = @codPlu",
            new { codPlu }, cancellationToken: ct)).ConfigureAwait(false) ?? 0m;
    }

    /// <summary>Grava a quantidade em estoque local do produto.</summary>
    public async Task AtualizarEstoqueLocalAsync(long codPlu, decimal qtd, CancellationToken ct = default)
    {
        // Writes an absolute quantity, not a change. A PLU with no row updates nothing, and the
        // affected-row count is not checked.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        await conexao.ExecuteAsync(new CommandDefinition(
            "update tb_produto set qtd_estoque_atual = @qtd where cod_plu = @codPlu",
            new { qtd, codPlu }, cancellationToken: ct)).ConfigureAwait(false);
    }
}
