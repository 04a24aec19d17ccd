/*
 * Stores, per grid name, which columns one company's cash register shows, in estado_colunas_grid,
 * with each query filtered by the company code and register number fixed at construction. LerAsync
 * returns a case-insensitive map from column name to visibility, and SalvarAsync replaces a grid's
 * saved columns wholesale in one transaction.
 */
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Uma coluna do grid: nome, posicao, visivel.
/// </summary>
public sealed record ColunaGrid(string NomeColuna, bool Visivel, int Indice);

/// <summary>
/// estado_colunas_grid e' LOCAL POR MAQUINA — cada caixa lembra das suas
/// proprias colunas — entao a chave sempre leva (cod_empresa, num_caixa).
/// Nunca misturar maquinas.
/// </summary>
public sealed class EstadoGridRepositorio
{
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Fixed for the instance's life; with the grid name they scope the read, the delete and each
    /// insert, so one instance serves one company and register.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _numCaixa;

    public EstadoGridRepositorio(FabricaConexao fabrica, int codEmpresa, int numCaixa)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _numCaixa = numCaixa;
    }

    /// <summary>
    /// Visivel nulo no banco e' assumido como visivel.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, bool>> LerAsync(string nomeGrid, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Dapper fills the value tuple by column position, not name, so nome_coluna must stay
        // first and the coalesced visibility second.
        var linhas = await conexao.QueryAsync<(string NomeColuna, bool Visivel)>(
            new CommandDefinition("""
                select nome_coluna, coalesce(visivel, true)
                from estado_colunas_grid
                where nome_grid = @nomeGrid and num_caixa = @numCaixa and cod_empresa = @codEmpresa
                """,
                new { nomeGrid, numCaixa = _numCaixa, codEmpresa = _codEmpresa },
                cancellationToken: ct)).ConfigureAwait(false);

        // Lookups ignore case, so two saved names differing only by case make ToDictionary throw
        // ArgumentException; no saved rows yields an empty dictionary.
        return linhas.ToDictionary(l => l.NomeColuna, l => l.Visivel, StringComparer.OrdinalIgnoreCase);
    }

    public async Task SalvarAsync(string nomeGrid, IReadOnlyList<ColunaGrid> colunas, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // If an insert fails or ct is cancelled before CommitAsync, disposing tx uncommitted rolls
        // back the delete too, keeping the previous column set.
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Delete + insert.
        await conexao.ExecuteAsync(
            new CommandDefinition("""
                delete from estado_colunas_grid
                where nome_grid = @nomeGrid and num_caixa = @numCaixa and cod_empresa = @codEmpresa
                """,
                new { nomeGrid, numCaixa = _numCaixa, codEmpresa = _codEmpresa },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

        // One INSERT per column; an empty list leaves the grid with no saved rows. Width is always
        // stored as 0.
        foreach (var coluna in colunas)
        {
            await conexao.ExecuteAsync(
                new CommandDefinition("""
                    insert into estado_colunas_grid
                      (nome_grid, nome_coluna, indice, visivel, largura, num_caixa, cod_empresa)
                    values
                      (@nomeGrid, @nomeColuna, @indice, @visivel, 0, @numCaixa, @codEmpresa)
                    """,
                    new
                    {
                        nomeGrid,
                        nomeColuna = coluna.NomeColuna,
                        indice = coluna.Indice,
                        visivel = coluna.Visivel,
                        numCaixa = _numCaixa,
                        codEmpresa = _codEmpresa
                    },
                    transaction: tx,
                    cancellationToken: ct)).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }
}
