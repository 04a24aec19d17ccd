using System.Runtime.CompilerServices;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;
using Pdv.Dados.Configuracao;
using Pdv.Dados.Migracao;

namespace Pdv.Tests.Comum;

/// <summary>
/// Um banco só do teste: criado com nome único pelo papel do appsettings.Local.json do repositório,
/// migrado (salvo <c>migrar: false</c>) e apagado no Dispose.
/// </summary>
public sealed class BancoDeTeste : IDisposable
{
    private readonly ConfiguracaoPdv _principal;

    public string Nome { get; } = "pdv_teste_" + Guid.NewGuid().ToString("N")[..12];
    public ConfiguracaoPdv Configuracao { get; }
    public FabricaConexao Fabrica { get; }

    public BancoDeTeste(bool migrar = true)
    {
        _principal = ConfiguracaoPdv.CarregarProcurandoAcima(PastaDesteArquivo());
        NoPrincipal($"create database {Nome}");
        Configuracao = _principal with { Banco = _principal.Banco with { Nome = Nome } };
        Fabrica = new FabricaConexao(Configuracao);
        if (!migrar) return;
        var resultado = new MigradorBanco(Fabrica).Atualizar();
        if (resultado.Desfecho == MigradorBanco.Desfecho.Falhou)
            throw new InvalidOperationException(resultado.Mensagem);
    }

    /// <summary>
    /// Apaga o banco; um processo de outro papel (o autovacuum do servidor) que o esteja lendo não pode ser
    /// encerrado pelo papel do teste, então a tentativa se repete até ele sair.
    /// </summary>
    public void Dispose()
    {
        for (var tentativa = 1; ; tentativa++)
        {
            try
            {
                NoPrincipal($"drop database if exists {Nome} with (force)");
                return;
            }
            catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.InsufficientPrivilege && tentativa < 50)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>Roda SQL no banco do teste (para semear as tabelas que a carga do ERP preencheria).</summary>
    public int Executar(string sql, object? parametros = null)
    {
        using var conexao = Fabrica.Abrir();
        return conexao.Execute(sql, parametros);
    }

    private void NoPrincipal(string sql)
    {
        using var conexao = new NpgsqlConnection(_principal.Banco.StringConexao);
        conexao.Open();
        using var comando = new NpgsqlCommand(sql, conexao);
        comando.ExecuteNonQuery();
    }

    private static string PastaDesteArquivo([CallerFilePath] string arquivo = "") => Path.GetDirectoryName(arquivo)!;
}
