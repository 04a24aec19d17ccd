/*
 * Reads and writes two encrypted license markers, the last online validation and a date watermark,
 * which are kept in three places: the company's tb_loja row, a machine-scope file and a user-scope
 * file. Reading takes the database pair and both files and passes all three to
 * ConsolidadorMarcadores.Consolidar, which returns one result. Writing encrypts each value once
 * with CofreLicenca for the company code and stores the same two blobs in every place. Each
 * outcome is reported separately in GravacaoMarcadores, and an NpgsqlException never escapes
 * either path.
 */
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Nucleo.Licenca;

public sealed class RepositorioLicenca
{
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly ArquivoMarcadores _arquivoMaquina;
    private readonly ArquivoMarcadores _arquivoUsuario;

    /// <summary>
    /// The order by puts rows with at least one marker first, because false sorts before true, and
    /// then breaks ties by lowest id. So limit 1 returns a row that has data if the company has
    /// any.
    /// </summary>
    internal const string SqlLer = @"select lic_last_online, lic_hwm
from tb_loja
where cod_empresa = @codEmpresa
order by (lic_last_online is null and lic_hwm is null), id
limit 1";

    /// <summary>
    /// Matches on cod_empresa only, so every store row of the company receives the same blobs.
    /// </summary>
    internal const string SqlAtualizar = @"update tb_loja
set lic_last_online = @ultimaValidacao,
    lic_hwm         = @marcaDagua
where cod_empresa = @codEmpresa";

    /// <summary>
    /// On an id conflict, the row is overwritten only if it belongs to this company. Otherwise the
    /// where clause filters it out, no row is affected, and GravarNoBancoAsync returns false.
    /// </summary>
    internal const string SqlInserir = @"insert into tb_loja
    (id, cod_empresa, des_email, des_razao_social, num_cnpj, tpo_regime,
     lic_last_online, lic_hwm)
values
    (@codLoja, @codEmpresa, '', '', '', 0, @ultimaValidacao, @marcaDagua)
on conflict (id) do update
   set lic_last_online = excluded.lic_last_online,
       lic_hwm         = excluded.lic_hwm
 where tb_loja.cod_empresa = @codEmpresa";

    public RepositorioLicenca(
        FabricaConexao fabrica,
        int codEmpresa,
        int codLoja = 0)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        // With the default 0, a company that has no tb_loja row can never get one from this class;
        // the write just reports false.
        _codLoja = codLoja;
        _arquivoMaquina = ArquivoMarcadores.EscopoMaquina(codEmpresa);
        _arquivoUsuario = ArquivoMarcadores.EscopoUsuario(codEmpresa);
    }

    public async Task<MarcadoresLicenca> LerAsync(CancellationToken ct = default)
    {
        var doBanco = await LerDoBancoAsync(ct).ConfigureAwait(false);

        return ConsolidadorMarcadores.Consolidar(
            _codEmpresa,
            doBanco,
            _arquivoMaquina.Ler(),
            _arquivoUsuario.Ler());
    }

    public Task<GravacaoMarcadores> GravarValidacaoOnlineAsync(
        DateTime ultimaValidacao,
        DateOnly marcaDagua,
        CancellationToken ct = default)
        => GravarAsync(ultimaValidacao, marcaDagua, ct);

    /// <summary>
    /// The DateOnly becomes midnight of that day, so a marker written here carries no time of day.
    /// </summary>
    public Task<GravacaoMarcadores> GravarMarcadoresAsync(
        MarcadoresLicenca marcadores,
        CancellationToken ct = default)
        => GravarAsync(
            marcadores.UltimaValidacaoOnline.ToDateTime(TimeOnly.MinValue),
            marcadores.MarcaDagua,
            ct);

    private async Task<GravacaoMarcadores> GravarAsync(
        DateTime ultimaValidacao,
        DateOnly marcaDagua,
        CancellationToken ct)
    {
        var blobUltima = CofreLicenca.Cifrar(
            FormatoDataLicenca.EscreverUltimaValidacao(ultimaValidacao), _codEmpresa);

        var blobMarca = CofreLicenca.Cifrar(
            FormatoDataLicenca.EscreverMarcaDagua(marcaDagua), _codEmpresa);

        var gravouBanco = await GravarNoBancoAsync(blobUltima, blobMarca, ct)
            .ConfigureAwait(false);

        // The files are written even when the database write returned false, and neither file
        // depends on the other, so local markers stay current offline.
        var gravouMaquina = _arquivoMaquina.Gravar(blobUltima, blobMarca);
        var gravouUsuario = _arquivoUsuario.Gravar(blobUltima, blobMarca);

        return new GravacaoMarcadores(
            gravouBanco,
            gravouMaquina,
            gravouUsuario,
            _arquivoMaquina.Caminho,
            _arquivoUsuario.Caminho);
    }

    private async Task<FonteMarcadores> LerDoBancoAsync(CancellationToken ct)
    {
        try
        {
            await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

            var linha = await conexao
                .QueryFirstOrDefaultAsync<(string? LastOnline, string? Hwm)>(
                    new CommandDefinition(
                        SqlLer,
                        new { codEmpresa = _codEmpresa },
                        cancellationToken: ct))
                .ConfigureAwait(false);

            return new FonteMarcadores(linha.LastOnline, linha.Hwm);
        }
        catch (NpgsqlException)
        {
            // Sem banco acessível: fonte vazia. O consolidador decide com base
            // nos arquivos locais.
            return new FonteMarcadores(null, null);
        }
    }

    private async Task<bool> GravarNoBancoAsync(string blobUltima, string blobMarca, CancellationToken ct)
    {
        try
        {
            await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

            var parametros = new
            {
                ultimaValidacao = blobUltima,
                marcaDagua      = blobMarca,
                codEmpresa      = _codEmpresa,
                codLoja         = _codLoja,
            };

            var atualizadas = await conexao.ExecuteAsync(
                    new CommandDefinition(SqlAtualizar, parametros, cancellationToken: ct))
                .ConfigureAwait(false);

            // Insert is tried only after the update touched nothing, which keeps an existing row's
            // other columns intact.
            if (atualizadas > 0)
                return true;

            // Nenhuma linha existia. Só cria se houver código de loja.
            if (_codLoja <= 0)
                return false;

            var inseridas = await conexao.ExecuteAsync(
                    new CommandDefinition(SqlInserir, parametros, cancellationToken: ct))
                .ConfigureAwait(false);

            return inseridas > 0;
        }
        catch (NpgsqlException)
        {
            // A database failure counts only as a failed database write. The file writes in
            // GravarAsync still run afterwards.
            return false;
        }
    }
}
