/*
 * Opens PostgreSQL connections through Npgsql from the connection string built by the
 * configuration. The string is read once, in the constructor. Each call returns a new, already
 * open connection, and the caller owns it and must dispose it.
 */
using Npgsql;
using Pdv.Dados.Configuracao;

namespace Pdv.Dados.Conexao;

/// <summary>
/// Abre as conexões com o banco do PDV: cada chamada devolve uma conexão nova, já aberta.
/// </summary>
public sealed class FabricaConexao
{
    private readonly string _stringConexao;

    public FabricaConexao(ConfiguracaoPdv config)
    {
        ArgumentNullException.ThrowIfNull(config);
        _stringConexao = config.Banco.StringConexao;
    }

    public async Task<NpgsqlConnection> AbrirAsync(CancellationToken ct = default)
    {
        var conexao = new NpgsqlConnection(_stringConexao);
        try
        {
            await conexao.OpenAsync(ct).ConfigureAwait(false);
            return conexao;
        }
        catch
        {
            // If opening fails, the connection is disposed here before the exception is rethrown,
            // so nothing leaks. AbrirAsync and Abrir follow the same pattern.
            await conexao.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public NpgsqlConnection Abrir()
    {
        var conexao = new NpgsqlConnection(_stringConexao);
        try
        {
            conexao.Open();
            return conexao;
        }
        catch
        {
            conexao.Dispose();
            throw;
        }
    }
}
