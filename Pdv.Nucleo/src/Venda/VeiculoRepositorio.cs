/*
 * Reads and saves workshop vehicles in tb_veiculo through Dapper over Npgsql. Each method opens
 * its own connection from the factory and disposes of it before returning. Every read and the
 * duplicate check are limited to the company and store passed to the constructor. Reads turn null
 * columns into empty strings or zero and map them by alias onto the positional VeiculoOficina
 * record. Saving is an upsert keyed on the ERP's id, and it stores the record's Descricao text in
 * the same row.
 */
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Um veículo de um cliente da oficina: placa, marca, modelo, cor, ano, chassi e km.
/// A descrição junta placa, marca e modelo.
/// </summary>
public sealed record VeiculoOficina(
    long Id,
    long CodProprietario,
    string Placa,
    string Marca,
    string Modelo,
    string Cor,
    string AnoModelo,
    string Chassi,
    decimal Km)
{
    /// <summary>
    /// For example, plate ABC1D23, make FIAT and model UNO give "ABC1D23 | FIAT | UNO".
    /// GravarCadastradoAsync saves this as descricao_concatenado, while BuscarAsync rebuilds the
    /// same layout in SQL from the separate columns.
    /// </summary>
    public string Descricao => $"{Placa} | {Marca} | {Modelo}";
}

/// <summary>
/// Acesso aos veículos (tb_veiculo) da empresa e loja.
/// O id é o do ERP (tb_veiculo sem identity); aqui recebemos o que o ERP devolve.
/// </summary>
public sealed class VeiculoRepositorio
{
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Used as a filter by every read and the duplicate check, and written as the row's company on
    /// save.
    /// </summary>
    private readonly int _codEmpresa;
    /// <summary>
    /// Used the same way as the company code, for the store.
    /// </summary>
    private readonly int _codLoja;

    private const string Colunas = """
        cast(v.id as bigint)                                as Id,
        cast(coalesce(v.cod_proprietario, 0) as bigint)     as CodProprietario,
        coalesce(v.des_placa, '')                           as Placa,
        coalesce(v.des_marca, '')                           as Marca,
        coalesce(v.des_modelo, '')                          as Modelo,
        coalesce(v.des_cor, '')                             as Cor,
        coalesce(v.ano_modelo, '')                          as AnoModelo,
        coalesce(v.des_chassi, '')                          as Chassi,
        cast(coalesce(v.km, 0) as numeric)                  as Km
        """;

    /// <summary>
    /// Only the factory is checked; the company and store codes are taken as given.
    /// </summary>
    public VeiculoRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        // A missing factory fails here rather than at the first query.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// Busca pelo concatenado (placa + marca + modelo): "%palavras%" com espaço virando %,
    /// ordenando com as placas que começam com o texto primeiro.
    public async Task<IReadOnlyList<VeiculoOficina>> BuscarAsync(
        string texto, long codProprietario = 0, CancellationToken ct = default)
    {
        // Trimming comes first so that edge spaces do not become wildcards. Uppercasing matches
        // the upper() on the SQL side. For example, "  abc 12 " becomes "ABC%12", which gives the
        // patterns "%ABC%12%" and "ABC%12%". A null or blank text gives "%%", which matches every
        // row in scope. A % or _ typed by the user passes through and acts as a wildcard.
        string chave = (texto ?? "").Trim().ToUpperInvariant().Replace(' ', '%');

        // await using closes the connection when the method exits, which happens after the rows
        // have been copied into the list.
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Passing a codProprietario of 0 or less turns off the owner filter. The first sort key is
        // a boolean sorted descending, so plates that start with the text come first. For example,
        // with "ABC", plate ABC1234 comes before plate XYZ9 whose model contains ABC. Ties are
        // then ordered by the uppercased plate and by id, which keeps the order repeatable.
        IEnumerable<VeiculoOficina> linhas = await conexao.QueryAsync<VeiculoOficina>(new CommandDefinition("""
            select cast(v.id as bigint)                                as Id,
            cast(coalesce(v.cod_proprietario, 0) as bigint)     as CodProprietario,
            coalesce(v.des_placa, '')                           as Placa,
            coalesce(v.des_marca, '')                           as Marca,
            coalesce(v.des_modelo, '')                          as Modelo,
            coalesce(v.des_cor, '')                             as Cor,
            coalesce(v.ano_modelo, '')                          as AnoModelo,
            coalesce(v.des_chassi, '')                          as Chassi,
            cast(coalesce(v.km, 0) as numeric)                  as Km
            from tb_veiculo v
            where v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
              and (@codProprietario <= 0 or v.cod_proprietario = @codProprietario)
              and upper(coalesce(v.des_placa, '') || ' | ' || coalesce(v.des_marca, '')
                        || ' | ' || coalesce(v.des_modelo, '')) like @like
            order by upper(coalesce(v.des_placa, '')) like @prefixo desc,
                     upper(coalesce(v.des_placa, '')), v.id
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja,
                  codProprietario, like = "%" + chave + "%", prefixo = chave + "%" }, cancellationToken: ct))
            .ConfigureAwait(false);
        // The rows are copied into a list so they can be returned as IReadOnlyList after the
        // connection is disposed.
        return linhas.ToList();
    }

    /// Lista os veículos ordenados pela placa; com proprietário, só os dele.
    public async Task<IReadOnlyList<VeiculoOficina>> ListarAsync(long codProprietario = 0,
        CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Uses the same company, store and optional owner filters as the search, but without a
        // text filter. Sorting is by the uppercased plate, so case does not change the order, and
        // id breaks ties.
        IEnumerable<VeiculoOficina> linhas = await conexao.QueryAsync<VeiculoOficina>(new CommandDefinition("""
            select cast(v.id as bigint)                                as Id,
            cast(coalesce(v.cod_proprietario, 0) as bigint)     as CodProprietario,
            coalesce(v.des_placa, '')                           as Placa,
            coalesce(v.des_marca, '')                           as Marca,
            coalesce(v.des_modelo, '')                          as Modelo,
            coalesce(v.des_cor, '')                             as Cor,
            coalesce(v.ano_modelo, '')                          as AnoModelo,
            coalesce(v.des_chassi, '')                          as Chassi,
            cast(coalesce(v.km, 0) as numeric)                  as Km
            from tb_veiculo v
            where v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
              and (@codProprietario <= 0 or v.cod_proprietario = @codProprietario)
            order by upper(coalesce(v.des_placa, '')), v.id
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, codProprietario },
            cancellationToken: ct)).ConfigureAwait(false);
        return linhas.ToList();
    }

    /// <summary>
    /// Returns null in two cases: when no row has this id inside the current company and store, and
    /// when the id is not positive.
    /// </summary>
    public async Task<VeiculoOficina> PorIdAsync(long id, CancellationToken ct = default)
    {
        // Returns early, without opening a connection, because ids come from the ERP and are
        // positive.
        if (id <= 0) return null;
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // QuerySingleOrDefault gives null when there is no row and throws if there is more than
        // one. The id is the upsert's conflict key, so at most one row matches.
        return await conexao.QuerySingleOrDefaultAsync<VeiculoOficina>(new CommandDefinition("""
            select cast(v.id as bigint)                                as Id,
            cast(coalesce(v.cod_proprietario, 0) as bigint)     as CodProprietario,
            coalesce(v.des_placa, '')                           as Placa,
            coalesce(v.des_marca, '')                           as Marca,
            coalesce(v.des_modelo, '')                          as Modelo,
            coalesce(v.des_cor, '')                             as Cor,
            coalesce(v.ano_modelo, '')                          as AnoModelo,
            coalesce(v.des_chassi, '')                          as Chassi,
            cast(coalesce(v.km, 0) as numeric)                  as Km
            from tb_veiculo v
            where v.id = @id and v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
            """, new { id, codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// Já existe este veículo (mesma placa) registrado para o proprietário?
    public async Task<bool> PlacaDoProprietarioExisteAsync(string placa, long codProprietario,
        CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Both sides are trimmed and uppercased, so " abc1234" matches a stored "ABC1234". A null
        // plate is sent as "", which matches rows whose plate is null or blank. Unlike in the
        // search, an owner of 0 is not a wildcard here: it matches only rows stored with
        // cod_proprietario 0. Rows whose owner is null never match.
        return await conexao.ExecuteScalarAsync<bool>(new CommandDefinition("""
            select exists (
                select 1 from tb_veiculo v
                where v.cod_empresa = @codEmpresa and v.cod_loja = @codLoja
                  and v.cod_proprietario = @codProprietario
                  and upper(trim(coalesce(v.des_placa, ''))) = upper(trim(@placa)))
            """, new { codEmpresa = _codEmpresa, codLoja = _codLoja, codProprietario, placa = placa ?? "" },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// Grava o cadastro. A chave é o id que o ERP devolveu (tb_veiculo não tem identity);
    /// repetir o mesmo id atualiza o registro.
    public async Task GravarCadastradoAsync(VeiculoOficina veiculo, int codUsuario, DateTime agora,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(veiculo);
        // tb_veiculo has no identity column, so the key must be the ERP's positive id. A bad id is
        // rejected before any connection is opened.
        if (veiculo.Id <= 0)
            throw new ArgumentException("O veículo precisa do código que o ERP devolveu.", nameof(veiculo));

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // On first insert, the registration and change dates are both set to agora, and both user
        // columns are set to codUsuario. On a later save with the same id, dta_cadastro and
        // cod_usuario_cadastro keep their first values while the other columns are replaced. Those
        // replaced columns include cod_empresa and cod_loja, so a row with that id from another
        // company or store is moved to this one.
        await conexao.ExecuteAsync(new CommandDefinition("""
            insert into tb_veiculo (id, cod_proprietario, des_placa, des_marca, des_modelo, des_cor,
                                    ano_modelo, des_chassi, km, cod_empresa, cod_loja,
                                    dta_cadastro, dta_alteracao, cod_usuario_cadastro,
                                    cod_usuario_alteracao, descricao_concatenado)
            values (@id, @codProprietario, @placa, @marca, @modelo, @cor,
                    @anoModelo, @chassi, @km, @codEmpresa, @codLoja,
                    @agora, @agora, @codUsuario,
                    @codUsuario, @descricao)
            on conflict (id) do update set
                cod_proprietario      = excluded.cod_proprietario,
                des_placa             = excluded.des_placa,
                des_marca             = excluded.des_marca,
                des_modelo            = excluded.des_modelo,
                des_cor               = excluded.des_cor,
                ano_modelo            = excluded.ano_modelo,
                des_chassi            = excluded.des_chassi,
                km                    = excluded.km,
                cod_empresa           = excluded.cod_empresa,
                cod_loja              = excluded.cod_loja,
                dta_alteracao         = excluded.dta_alteracao,
                cod_usuario_alteracao = excluded.cod_usuario_alteracao,
                descricao_concatenado = excluded.descricao_concatenado
            """, new
        {
            id = veiculo.Id,
            codProprietario = veiculo.CodProprietario,
            placa = veiculo.Placa,
            marca = veiculo.Marca,
            modelo = veiculo.Modelo,
            cor = veiculo.Cor,
            anoModelo = veiculo.AnoModelo,
            chassi = veiculo.Chassi,
            km = veiculo.Km,
            codEmpresa = (long)_codEmpresa,
            codLoja = (long)_codLoja,
            agora,
            codUsuario = (long)codUsuario,
            descricao = veiculo.Descricao
        }, cancellationToken: ct)).ConfigureAwait(false);
    }
}
