using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Sync.Api;

/// <summary>
/// Uma trava por empresa e loja em volta da outbox, no próprio banco (advisory lock do
/// PostgreSQL numa conexão só dela): dois envios da mesma loja nunca correm juntos, nem de
/// processos diferentes.
/// </summary>
public static class TravaOutboxTenant
{
    /// <summary>Roda a ação com a trava; ocupada, devolve <paramref name="valorSeOcupada"/> — ou espera por ela, com <paramref name="aguardar"/>.</summary>
    public static async Task<T> ExecutarAsync<T>(FabricaConexao fabrica, int codEmpresa, int codLoja, Func<Task<T>> acao,
        T valorSeOcupada, CancellationToken ct = default, bool aguardar = false)
    {
        ArgumentNullException.ThrowIfNull(acao);
        await using var conexao = await fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var chave = new { codEmpresa, codLoja };
        if (aguardar)
            await conexao.ExecuteAsync(new CommandDefinition("select pg_advisory_lock(@codEmpresa, @codLoja)", chave, cancellationToken: ct)).ConfigureAwait(false);
        else if (!await conexao.ExecuteScalarAsync<bool>(new CommandDefinition(
                     "select pg_try_advisory_lock(@codEmpresa, @codLoja)", chave, cancellationToken: ct)).ConfigureAwait(false))
            return valorSeOcupada;
        try
        {
            return await acao().ConfigureAwait(false);
        }
        finally
        {
            await conexao.ExecuteAsync("select pg_advisory_unlock(@codEmpresa, @codLoja)", chave).ConfigureAwait(false);
        }
    }

    /// <summary>Uma tentativa só: nulo quando a trava está com outro envio.</summary>
    public static Task<T?> TentarExecutarAsync<T>(FabricaConexao fabrica, int codEmpresa, int codLoja, Func<Task<T?>> acao,
        CancellationToken ct = default) where T : class
        => ExecutarAsync(fabrica, codEmpresa, codLoja, acao, null, ct);
}

/// <summary>Textos comparados como o ERP os guarda.</summary>
public static class TextoApi
{
    /// <summary>Nulo vale vazio, as pontas saem e as quebras de linha ficam todas iguais.</summary>
    public static string ComoOErpCompara(string? texto) => (texto ?? "").Trim().ReplaceLineEndings("\n");
}
