/*
 * Writes the profile permission flags captured at login into tb_perfil_usuario and reads
 * individual flags back, keyed by the profile id. GravarDoLoginAsync upserts a PerfilParaGravar,
 * and Dapper binds each of its properties to the @ parameter with the same name in
 * SqlGravarDoLogin. ExisteAsync, AdministradorAsync and PdvVisaoGeralAsync each run a single
 * scalar query against that same id. Every method opens and disposes its own connection from the
 * shared factory, so no call order is required between them.
 */
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Registro em tb_perfil_usuario capturado do login bem-sucedido. Cada flag
/// booleana corresponde a uma coluna bolXXX do banco.
/// </summary>
public sealed record PerfilParaGravar(
    int    Id,
    string Descricao,
    int    CodEmpresa,
    int    CodLoja,
    bool   Administrador,
    bool   Venda,
    bool   ContasPagar,
    bool   ContasReceber,
    bool   PdvVisaoGeral,
    bool   PdvVendas,
    bool   PdvPreVendas,
    bool   PdvConsignado,
    bool   PdvOrcamento,
    bool   PdvOrdemServico,
    bool   PdvRecebimento,
    bool   VendaEmEspera,
    bool   Pedido);

/// <summary>
/// Grava (upsert idempotente) os flags de perfil em tb_perfil_usuario no momento
/// do login. O PK é (id) — tb_usuario.cod_perfil.
/// O update de conflict mantém o registro sempre sincronizado com o servidor.
/// </summary>
public sealed class PerfilUsuarioRepositorio
{
    /// <summary>
    /// Only used to open connections; each public method owns the connection it opens and disposes
    /// it before returning.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    public PerfilUsuarioRepositorio(FabricaConexao fabrica) => _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));

    /// <summary>
    /// When the id already exists, every column except id is overwritten with the incoming values,
    /// so sending the same record twice leaves the row unchanged. Renaming a PerfilParaGravar
    /// member without renaming its @ parameter here breaks the binding for that column.
    /// </summary>
    internal const string SqlGravarDoLogin = """
        insert into tb_perfil_usuario
            (id, des_descricao, cod_empresa, cod_loja,
             boladministrador, bolvenda, bolcontas_pagar, bolcontas_receber,
             bolpdvvisaogeral, bolpdvvendas, bolpdvprevendas, bolpdvconsignado,
             bolpdvorcamento, bolpdvordemservico, bolpdvrecebimento,
             bolvendaemespera, bolpedido)
        values
            (@Id, @Descricao, @CodEmpresa, @CodLoja,
             @Administrador, @Venda, @ContasPagar, @ContasReceber,
             @PdvVisaoGeral, @PdvVendas, @PdvPreVendas, @PdvConsignado,
             @PdvOrcamento, @PdvOrdemServico, @PdvRecebimento,
             @VendaEmEspera, @Pedido)
        on conflict (id) do update set
            des_descricao      = excluded.des_descricao,
            cod_empresa        = excluded.cod_empresa,
            cod_loja           = excluded.cod_loja,
            boladministrador   = excluded.boladministrador,
            bolvenda           = excluded.bolvenda,
            bolcontas_pagar    = excluded.bolcontas_pagar,
            bolcontas_receber  = excluded.bolcontas_receber,
            bolpdvvisaogeral   = excluded.bolpdvvisaogeral,
            bolpdvvendas       = excluded.bolpdvvendas,
            bolpdvprevendas    = excluded.bolpdvprevendas,
            bolpdvconsignado   = excluded.bolpdvconsignado,
            bolpdvorcamento    = excluded.bolpdvorcamento,
            bolpdvordemservico = excluded.bolpdvordemservico,
            bolpdvrecebimento  = excluded.bolpdvrecebimento,
            bolvendaemespera   = excluded.bolvendaemespera,
            bolpedido          = excluded.bolpedido
        """;

    /// <summary>Existe registro em tb_perfil_usuario para o id?</summary>
    internal const string SqlExiste = "select exists(select 1 from tb_perfil_usuario where id = @id)";

    /// <summary>
    /// Callers pass the whole flag set at once; any flag left false in the record clears that
    /// permission on an existing row.
    /// </summary>
    public async Task GravarDoLoginAsync(PerfilParaGravar perfil, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(perfil);
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The upsert runs inside an explicit transaction, so it only persists once CommitAsync
        // succeeds.
        await using var transacao = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Passing the transaction is required because Npgsql rejects a command on a connection
        // that has an open transaction unless the command is enlisted in it.
        await conexao.ExecuteAsync(new CommandDefinition(SqlGravarDoLogin, perfil, transacao, cancellationToken: ct)).ConfigureAwait(false);
        // If the command throws, the commit is never reached and the write is not kept.
        await transacao.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Verifica se o cod_perfil (= tb_usuario.cod_perfil) tem registro em tb_perfil_usuario.
    /// </summary>
    public async Task<bool> ExisteAsync(int codPerfil, CancellationToken ct = default)
    {
        // Ids of zero or below return false without opening a connection; for example, codPerfil 0
        // yields false immediately.
        if (codPerfil <= 0) return false;
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        return await conexao.ExecuteScalarAsync<bool>(
            new CommandDefinition(SqlExiste, new { id = codPerfil }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Lê flag boladministrador do perfil.</summary>
    public async Task<bool> AdministradorAsync(int codPerfil, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The scalar is read as bool? so that a missing row and a null column both arrive as null
        // rather than failing the conversion.
        var v = await conexao.ExecuteScalarAsync<bool?>(
            new CommandDefinition("select boladministrador from tb_perfil_usuario where id = @id", new { id = codPerfil }, cancellationToken: ct)).ConfigureAwait(false);
        // Null maps to false, so an unknown profile is treated as having no administrator
        // permission.
        return v ?? false;
    }

    /// <summary>Lê flag bolpdvvisaogeral. True quando o perfil tem permissão de Visão Geral do PDV.</summary>
    public async Task<bool> PdvVisaoGeralAsync(int codPerfil, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var v = await conexao.ExecuteScalarAsync<bool?>(
            new CommandDefinition("select bolpdvvisaogeral from tb_perfil_usuario where id = @id", new { id = codPerfil }, cancellationToken: ct)).ConfigureAwait(false);
        // As in AdministradorAsync, a missing row or a null bolpdvvisaogeral both produce false.
        return v ?? false;
    }
}
