/*
 * Reads the active products flagged for sending to the scale for one company and store, and
 * records on the PDV row when the scale was last loaded. Each method opens its own connection from
 * the factory and disposes it on return, so the two calls share no state.
 */
using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Linha do produto para a balanca.
/// </summary>
public sealed record ProdutoBalancaLinha(
    string CodEan,
    string DesProduto,
    string Unidade,
    int QtdDiasValidade,
    decimal ValVenda,
    decimal ValVendaPromocao,
    DateTime? DtaInicioPromocao,
    DateTime? DtaFimPromocao);

/// <summary>
/// Le produtos para a balanca (tb_produto WHERE flg_envia_balanca). Ordenado por descricao.
/// </summary>
public sealed class BalancaRepositorio
{
    private readonly FabricaConexao _fabrica;

    public BalancaRepositorio(FabricaConexao fabrica) => _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));

    /// <summary>
    /// Coalesce turns null text into "" and null numbers into 0, so the non-nullable record fields
    /// never get null; only the promotion dates can. Aliases match the record's parameter names,
    /// which is how Dapper maps each column.
    /// </summary>
    private const string SqlProdutos = @"select
    coalesce(cod_ean, '')                       as CodEan,
    coalesce(des_produto, '')                   as DesProduto,
    coalesce(unidade, '')                       as Unidade,
    coalesce(qtd_dias_validade, 0)::int         as QtdDiasValidade,
    coalesce(val_venda, 0)::numeric             as ValVenda,
    coalesce(val_venda_promocao, 0)::numeric    as ValVendaPromocao,
    dta_inicio_promocao                         as DtaInicioPromocao,
    dta_fim_promocao                            as DtaFimPromocao
from tb_produto
where cod_empresa = @codEmpresa
  and cod_loja = @codLoja
  and flg_envia_balanca = true
  and flg_status = true
order by des_produto";

    public async Task<IReadOnlyList<ProdutoBalancaLinha>> ListarAsync(int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Buffered reads every row before returning, so the results survive the connection being
        // disposed at the end of the method.
        var linhas = await conexao.QueryAsync<ProdutoBalancaLinha>(new CommandDefinition(
            SqlProdutos,
            new { codEmpresa, codLoja },
            flags: CommandFlags.Buffered,
            cancellationToken: ct)).ConfigureAwait(false);
        return linhas.ToList();
    }

    public async Task MarcarCargaAsync(int codEmpresa, int codLoja, int numPdv, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // DateTime.Now is the local time of the machine running this code, not of the database
        // server. If no PDV row matches, nothing is updated and no error is raised.
        await conexao.ExecuteAsync(new CommandDefinition(
            @"update tb_pdv set dta_ultima_carga_balanca = @agora
where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numPdv",
            new { agora = DateTime.Now, codEmpresa, codLoja, numPdv },
            cancellationToken: ct)).ConfigureAwait(false);
    }
}
