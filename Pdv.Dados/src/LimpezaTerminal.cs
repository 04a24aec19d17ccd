using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>Resultado da tentativa de limpeza da base de uma empresa.</summary>
public readonly record struct ResultadoLimpeza(int CodEmpresa, bool Removida, int PendenciasEncontradas)
{
    /// <summary>True quando a base foi preservada por ainda haver pendência de envio.</summary>
    public bool Preservada => !Removida;
}

/// <summary>
/// Na troca de empresa do mesmo terminal, apaga os cadastros locais (parâmetros gerais,
/// PDV e loja) de cada outra empresa cadastrada no terminal, mantendo apenas a empresa atual.
///
/// Regra: antes de apagar uma empresa, verifica pendência de envio (linhas de movimento
/// com flg_enviado false). Com pendência preserva a base e retorna o número de
/// pendências; sem pendência apaga os cadastros. Havendo pendência, tentarEnviarPendencias
/// (quando informado) é invocado primeiro para zerar a fila antes da decisão.
/// </summary>
public sealed class LimpezaTerminal
{
    private readonly FabricaConexao _fabrica;

    public LimpezaTerminal(FabricaConexao fabrica)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
    }

    /// <summary>
    /// Tabelas de cadastro apagadas da empresa (parâmetros gerais, PDV e loja).
    /// Ordem filho→pai para respeitar chaves estrangeiras.
    /// </summary>
    private static readonly string[] TabelasDeCadastro =
    [
        "tb_pdv_parametros_gerais",
        "tb_pdv",
        "tb_loja",
    ];

    /// <summary>
    /// Tabelas de movimento que carregam flg_enviado e precisam seguir para o master.
    /// </summary>
    private static readonly string[] TabelasDeMovimento =
    [
        "tb_venda",
        "tb_movimento_caixa",
        "tb_pre_venda",
        "tb_consignado_capa",
        "tb_comprovante_troca",
        "tb_financeiro_titulo_recebido",
        "tb_financeiro_titulo_recebido_new",
        "tb_haver_cliente",
        "tb_os",
    ];

    /// <summary>
    /// Limpa TODAS as empresas do terminal exceto a atual.
    /// </summary>
    public async Task<IReadOnlyList<ResultadoLimpeza>> LimparOutrasEmpresasAsync(
        int codEmpresaAtual,
        Func<int, CancellationToken, Task>? tentarEnviarPendencias = null,
        CancellationToken ct = default)
    {
        // A zero or negative current company returns no results and deletes nothing, so an unset
        // company can never cause every company to be removed.
        if (codEmpresaAtual <= 0) return Array.Empty<ResultadoLimpeza>();

        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Companies are found through tb_loja, so a company with rows only in other tables is
        // never listed or cleaned.
        var empresas = (await conexao.QueryAsync<int>(
            new CommandDefinition(
                "select distinct cod_empresa::int from tb_loja where cod_empresa <> @atual",
                new { atual = codEmpresaAtual },
                cancellationToken: ct)).ConfigureAwait(false)).ToList();

        var resultados = new List<ResultadoLimpeza>();

        foreach (var empresa in empresas)
        {
            // 1) Conta as pendências de envio da empresa antes de qualquer decisão.
            var pendencias = await ContarPendenciasAsync(conexao, empresa, ct).ConfigureAwait(false);
            // The send callback is called only when something is pending, and the rows are then
            // counted again. A partial send still preserves the company if any row stays unsent.
            if (pendencias > 0 && tentarEnviarPendencias is not null)
            {
                // A failed send is swallowed so the loop carries on with the next company.
                // Cancellation is rethrown so the whole cleanup stops.
                try { await tentarEnviarPendencias(empresa, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { /* sem rede: segue com as pendências */ }
                pendencias = await ContarPendenciasAsync(conexao, empresa, ct).ConfigureAwait(false); // recontar após tentativa
            }

            // With any pending row the registration data stays, so unsent sales and cash movements
            // keep their store and terminal rows.
            if (pendencias > 0)
            {
                resultados.Add(new ResultadoLimpeza(empresa, Removida: false, PendenciasEncontradas: pendencias));
                continue;
            }

            // 2) Sem pendência → apaga os cadastros da empresa. Transação para ficar íntegro.
            await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var tabela in TabelasDeCadastro)
            {
                // The table name is interpolated from the fixed array, never from input. Only the
                // company code is a parameter.
                await conexao.ExecuteAsync(
                    new CommandDefinition(
                        $"delete from {tabela} where cod_empresa = @empresa",
                        new { empresa },
                        transaction: tx,
                        cancellationToken: ct)).ConfigureAwait(false);
            }

            // The result is recorded only after the commit, so Removida true means the three
            // deletes were all persisted.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            resultados.Add(new ResultadoLimpeza(empresa, Removida: true, PendenciasEncontradas: 0));
        }

        return resultados;
    }

    /// <summary>
    /// Conta linhas de movimento da empresa que ainda não foram enviadas ao master.
    /// Tabelas ainda não criadas neste terminal simplesmente não contribuem — a contagem
    /// consulta information_schema para evitar erro de tabela inexistente.
    /// </summary>
    public async Task<int> ContarPendenciasAsync(int codEmpresa, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await ContarPendenciasAsync(conexao, codEmpresa, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shares the caller's connection so counting inside the cleanup loop needs no extra connection
    /// per company.
    /// </summary>
    private static async Task<int> ContarPendenciasAsync(
        Npgsql.NpgsqlConnection conexao, int codEmpresa, CancellationToken ct)
    {
        var total = 0;
        foreach (var tabela in TabelasDeMovimento)
        {
            // Descarta tabelas de movimento que ainda não existem no schema atual.
            var existe = await conexao.ExecuteScalarAsync<bool>(
                new CommandDefinition(
                    """
                    select exists (
                        select 1 from information_schema.tables
                        where table_schema = current_schema() and table_name = @t)
                    """,
                    new { t = tabela },
                    cancellationToken: ct)).ConfigureAwait(false);
            if (!existe) continue;

            // Rows with a null flg_enviado count as pending. A table that exists but has no rows
            // for the company adds 0.
            var n = await conexao.ExecuteScalarAsync<int>(
                new CommandDefinition(
                    $"""
                    select count(*)::int from {tabela}
                    where cod_empresa = @empresa
                      and coalesce(flg_enviado, false) = false
                    """,
                    new { empresa = codEmpresa },
                    cancellationToken: ct)).ConfigureAwait(false);
            total += n;
        }
        return total;
    }
}
