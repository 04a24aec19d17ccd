/*
 * Sends cash-drawer movements (supply, withdrawal, closing) to the ERP and then marks the local
 * PostgreSQL row as sent. EnviarAsync runs the send inside TravaOutboxTenant, keyed by company and
 * store, and only a closing waits for it. EnviarSemTravaAsync builds and posts the JSON body.
 * MarcarEnviadoAsync updates tb_movimento_caixa only after the ERP answers Ok, so a false result
 * leaves the row unmarked.
 */
using Npgsql;
using Pdv.Dados.Conexao;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace Pdv.Sync.Api;

/// <summary>Envia suprimento, sangria e fecho de caixa ao ERP.</summary>
public sealed class ServicoMovimentoCaixa
{
    private readonly ClienteApi _api;
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Timeout for the POST to the movimentoCaixa route.
    /// </summary>
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(20);

    public ServicoMovimentoCaixa(ClienteApi api, FabricaConexao fabrica)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
    }

    /// <param name="idLocal">Linha do PG; usada pra marcar enviado.</param>
    /// <param name="tipoParaOErp">SUPRIMENTO, SANGRIA ou FECHAMENTO.</param>
    /// <param name="motivo"><c>des_motivo</c> enviado ao ERP.</param>
    /// <param name="codFormaPagamento">Enviado só quando maior que zero.</param>
    public Task<bool> EnviarAsync(long idLocal, string tipoParaOErp, string motivo, decimal valor, int numCaixa,
                                  int codEmpresa, int codLoja, int codUsuario, int? codFormaPagamento,
                                  CancellationToken ct = default)
        => TravaOutboxTenant.ExecutarAsync(_fabrica, codEmpresa, codLoja,
               () => EnviarSemTravaAsync(idLocal, tipoParaOErp, motivo, valor, numCaixa,
                   codEmpresa, codLoja, codUsuario, codFormaPagamento, ct),
               false, ct, aguardar: DeveAguardarTrava(tipoParaOErp));

    /// <summary>Só o fechamento espera pela trava.</summary>
    internal static bool DeveAguardarTrava(string tipoParaOErp)
        => string.Equals(tipoParaOErp?.Trim(), "FECHAMENTO", StringComparison.OrdinalIgnoreCase);

    private async Task<bool> EnviarSemTravaAsync(long idLocal, string tipoParaOErp, string motivo, decimal valor,
                                                  int numCaixa, int codEmpresa, int codLoja, int codUsuario,
                                                  int? codFormaPagamento, CancellationToken ct)
    {
        // One local timestamp fills dtaMovimentacao, dtaCadastro and dataAlteracao, so all three
        // match. The invariant culture keeps the format fixed whatever the machine's settings, and
        // seconds are dropped.
        var agora = DateTime.Now.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
        // valTotal uses decimal.Round with its default to-even midpoint rule, so 10.125 is sent as
        // 10.12 and 10.135 as 10.14.
        var corpo = new Dictionary<string, object?>
        {
            ["numCaixa"] = numCaixa,
            ["tpoRegistro"] = tipoParaOErp, // SUPRIMENTO | SANGRIA | FECHAMENTO
            ["des_motivo"] = motivo,
            ["dtaMovimentacao"] = agora,
            ["valTotal"] = decimal.Round(valor, 2),
            ["empresa"] = codEmpresa,
            ["loja"] = codLoja,
            ["dtaCadastro"] = agora,
            ["dataAlteracao"] = agora,
            ["codUserCadastro"] = codUsuario,
            ["codUserAlteracao"] = codUsuario,
        };
        // A null, zero or negative payment-form code leaves the key out of the body entirely.
        if (codFormaPagamento.HasValue && codFormaPagamento.Value > 0) corpo["codFormaPagamento"] = codFormaPagamento.Value;

        var resp = await _api.PostarAsync("/api/v1/auth/movimentoCaixa", corpo, Limite, ct).ConfigureAwait(false);
        // On a failed POST the local row is left untouched with flg_enviado unchanged, and the
        // caller only sees false.
        if (!resp.Ok) return false;
        await MarcarEnviadoAsync(idLocal, ct).ConfigureAwait(false);
        return true;
    }

    private async Task MarcarEnviadoAsync(long idLocal, CancellationToken ct)
    {
        // Opens a fresh connection for each call and disposes of it afterwards. An id with no
        // matching row updates nothing and raises no error.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // dta_alteracao takes a new DateTime.Now, so it can differ slightly from the timestamps
        // sent in the body.
        const string sql = "update tb_movimento_caixa set flg_enviado = true, dta_alteracao = @agora where id = @id";
        await conexao.ExecuteAsync(new CommandDefinition(
            sql, new { id = idLocal, agora = DateTime.Now }, cancellationToken: ct)).ConfigureAwait(false);
    }
}
