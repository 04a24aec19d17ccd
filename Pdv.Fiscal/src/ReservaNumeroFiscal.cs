using Dapper;
using Npgsql;

using Pdv.Dados.Conexao;

using System.Data;
using System.Data.Common;
using System.Security.Cryptography;

namespace Pdv.Fiscal;

/// <summary>
/// A reserva devolvida por <see cref="ConfiguracaoFiscalRepositorio.ReservarAsync"/>: a
/// conexão dedicada guarda o lock de sessão do Postgres de
/// <see cref="ConfiguracaoFiscalRepositorio.ChaveReserva"/> durante toda a emissão.
/// <c>ConfirmarAsync</c> grava o próximo número; <c>DisposeAsync</c> libera o lock e fecha
/// a conexão.
/// </summary>
public sealed class ReservaNumeroFiscal : IAsyncDisposable
{
    private readonly ConfiguracaoFiscalRepositorio _repositorio;
    private readonly NpgsqlConnection _conexao;
    /// <summary>
    /// The flag is 0 while the reservation is valid and 1 after the first DisposeAsync. Interlocked
    /// makes the release happen only once, even when Dispose is called concurrently.
    /// </summary>
    private int _liberada;

    internal ReservaNumeroFiscal(
        ConfiguracaoFiscalRepositorio repositorio,
        NpgsqlConnection conexao,
        ConfiguracaoFiscal configuracao)
    {
        _repositorio = repositorio;
        _conexao = conexao;
        Configuracao = configuracao;
    }

    public ConfiguracaoFiscal Configuracao { get; }

    /// <summary>
    /// Grava o próximo número a partir do número usado, ainda sob o lock; o
    /// <c>DisposeAsync</c> seguinte libera.
    /// </summary>
    public Task ConfirmarAsync(long numeroUsado, CancellationToken ct = default)
    {
        // After dispose the lock has already been released, so writing the number could race with
        // another emission. That write is refused.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _liberada) != 0, this);
        return _repositorio.GravarProximoNumeroAsync(_conexao, numeroUsado, ct);
    }

    public async ValueTask DisposeAsync()
    {
        // A repeated call returns without touching a connection that has already been closed.
        if (Interlocked.Exchange(ref _liberada, 1) != 0)
            return;
        try
        {
            // An unlock is only tried on an open connection. A broken one has no statement to run
            // and goes straight to Dispose, and a dropped session already loses the lock on the
            // server.
            if (_conexao.FullState.HasFlag(System.Data.ConnectionState.Open))
                try
                {
                    if (!await _repositorio.LiberarReservaAsync(_conexao).ConfigureAwait(false))
                        NpgsqlConnection.ClearPool(_conexao);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // sem conseguir liberar, descarta o pool para não reaproveitar a sessão com o lock.
                    NpgsqlConnection.ClearPool(_conexao);
                }
        }
        finally
        {
            // Dispose always runs, even if the release throws OutOfMemoryException, so the
            // connection is not left open.
            await _conexao.DisposeAsync().ConfigureAwait(false);
        }
    }
}
