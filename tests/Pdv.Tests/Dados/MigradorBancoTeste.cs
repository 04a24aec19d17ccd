/*
 * Checks MigradorBanco on an unmigrated test database. A first run applies the schema and a second
 * finds nothing to do. A database that does not exist yields a failed result carrying a message
 * instead of an exception.
 */
using Dapper;
using Pdv.Dados.Conexao;
using Pdv.Dados.Migracao;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Dados;

public class MigradorBancoTeste
{
    [Fact]
    public async Task BancoVazioRecebeOEsquemaUmaVezSo()
    {
        using var banco = new BancoDeTeste(migrar: false);
        var migrador = new MigradorBanco(banco.Fabrica);

        Assert.Equal(MigradorBanco.Desfecho.Atualizado, migrador.Atualizar().Desfecho);
        Assert.Equal(MigradorBanco.Desfecho.EmDia, migrador.Atualizar().Desfecho);

        await using var conexao = await banco.Fabrica.AbrirAsync();
        // The applied blocks are recorded in tb_pdv_migracao; the table count then checks the
        // whole schema left by those blocks.
        Assert.Equal(new[] { 1, 213, 265 }, await conexao.QueryAsync<int>("select num_bloco from tb_pdv_migracao order by 1"));
        Assert.Equal(58, await conexao.ExecuteScalarAsync<int>(
            "select count(*)::int from information_schema.tables where table_schema = current_schema()"));
    }

    [Fact]
    public void BancoInalcancavelFalhaComMensagem()
    {
        using var banco = new BancoDeTeste(migrar: false);
        // Same server settings, pointing at a database name that is never created.
        var semBanco = banco.Configuracao with { Banco = banco.Configuracao.Banco with { Nome = banco.Nome + "_ausente" } };

        var resultado = new MigradorBanco(new FabricaConexao(semBanco)).Atualizar();

        Assert.Equal(MigradorBanco.Desfecho.Falhou, resultado.Desfecho);
        Assert.Contains("_ausente", resultado.Mensagem);
    }
}
