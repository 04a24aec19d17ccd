using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Migracao;

/// <summary>
/// Leva o banco, vazio ou antigo, ao esquema atual: os blocos numerados de <c>Blocos/</c>, cada um
/// aplicado uma única vez, na ordem, e registrado em <c>tb_pdv_migracao</c>.
/// </summary>
public sealed class MigradorBanco
{
    public enum Desfecho { EmDia, Atualizado, Falhou }

    public sealed record Resultado(Desfecho Desfecho, string Mensagem);

    private const string SqlTabelaDosBlocos = """
        create table if not exists tb_pdv_migracao (
            num_bloco integer primary key,
            dta_aplicacao timestamp not null default now()
        )
        """;

    private readonly FabricaConexao _fabrica;

    public MigradorBanco(FabricaConexao fabrica) => _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));

    public Resultado Atualizar()
    {
        try
        {
            using var conexao = _fabrica.Abrir();
            conexao.Execute(SqlTabelaDosBlocos);
            var aplicados = conexao.Query<int>("select num_bloco from tb_pdv_migracao").ToHashSet();
            var novos = 0;
            foreach (var (numero, sql) in Blocos())
            {
                if (aplicados.Contains(numero)) continue;
                // The block and its record commit together, so a failed block is tried again next start.
                using var transacao = conexao.BeginTransaction();
                conexao.Execute(sql, transaction: transacao);
                conexao.Execute("insert into tb_pdv_migracao (num_bloco) values (@numero)", new { numero }, transacao);
                transacao.Commit();
                novos++;
            }
            return novos == 0
                ? new Resultado(Desfecho.EmDia, "O banco de dados já está atualizado.")
                : new Resultado(Desfecho.Atualizado, $"{novos} bloco(s) aplicado(s) ao banco de dados.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new Resultado(Desfecho.Falhou, "Não foi possível preparar o banco de dados: " + ex.Message);
        }
    }

    /// <summary>Os blocos embutidos (Blocos/NNNN.sql), em ordem de número.</summary>
    private static IEnumerable<(int Numero, string Sql)> Blocos()
    {
        var assembly = typeof(MigradorBanco).Assembly;
        return assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("Blocos.", StringComparison.Ordinal))
            .Select(n =>
            {
                using var leitor = new StreamReader(assembly.GetManifestResourceStream(n)!);
                return (int.Parse(n.Split('.')[1]), leitor.ReadToEnd());
            })
            .OrderBy(b => b.Item1);
    }
}
