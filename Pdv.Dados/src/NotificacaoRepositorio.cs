using System.Linq;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Lê os dados de notificação (contatos avisados nos atos do caixa) e do operador.
/// </summary>
/// <remarks>
/// Filtrado por <c>cod_empresa</c> e <c>cod_loja</c>.
/// Depende só do <see cref="Pdv.Dados.Conexao.FabricaConexao"/> — montá-la é responsabilidade de
/// quem usa o repositório.
/// </remarks>
public sealed class NotificacaoRepositorio
{
    /// <summary>fabrica. Atribuído por <see cref="NotificacaoRepositorio.NotificacaoRepositorio"/>.</summary>
    private readonly Pdv.Dados.Conexao.FabricaConexao _fabrica;

    /// <summary>codEmpresa. Atribuído por <see cref="NotificacaoRepositorio.NotificacaoRepositorio"/>.</summary>
    private readonly int _codEmpresa;

    /// <summary>codLoja. Atribuído por <see cref="NotificacaoRepositorio.NotificacaoRepositorio"/>.</summary>
    private readonly int _codLoja;

    /// <summary>
    /// Holds only the connection factory and the company/store pair; every query below filters by
    /// that pair, so one instance serves exactly one store.
    /// </summary>
    public NotificacaoRepositorio
    (
        Pdv.Dados.Conexao.FabricaConexao fabrica,
        int codEmpresa,
        int codLoja
    )
    {
        // Fails at construction rather than on the first query; the two codes are taken as given,
        // and zero or negative values simply match no rows.
        _fabrica = fabrica ?? throw new System.ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>
    /// Os contatos cadastrados para notificação — todos, mesmo sem o "notifica fechamento"
    /// marcado (o filtro fica para quem consome, mantendo o repositório apto a mais telas).
    /// </summary>
    /// <remarks>
    /// Ordem por <c>id</c> para a mensagem sair na ordem em que os contatos foram cadastrados.
    /// </remarks>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ContatoNotificacao>> ContatosAsync
    (
        System.Threading.CancellationToken ct = default
    )
    {
        // Each coalesce keeps NULL columns from reaching the record: a contact with no name or
        // number comes back with empty text, and an unset flag comes back as false.
        const string sql = """
            select coalesce(num_cel_notificacao, '')        as Numero,
                   coalesce(des_nome_notificacao, '')       as Nome,
                   coalesce(flg_notifica_fechamento, false) as NotificaFechamento
            from tb_configuracao_notificacao
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
            order by id
            """;

        // One connection per call, disposed when the method ends, so the repository holds no
        // connection between calls.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Dapper maps by the column aliases, so the aliases in the SQL must match the
        // ContatoNotificacao member names.
        var contatos = await Dapper.SqlMapper.QueryAsync<ContatoNotificacao>
        (
            conexao,
            new Dapper.CommandDefinition
            (
                sql,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct
            )
        ).ConfigureAwait(false);

        // The list is built before the connection is disposed. No rows gives an empty list, not
        // null.
        return contatos.ToList();
    }

    /// <summary>
    /// O nome e o e-mail do operador a partir do código que o PDV mantém na venda corrente (<c>cod_operador</c>).
    /// </summary>
    /// <remarks>
    /// Filtra por id <em>e</em> empresa/loja: o código é único dentro da loja. Retorna
    /// <see langword="null"/> quando o operador não consta — o aviso segue sem o nome.
    /// </remarks>
    public async System.Threading.Tasks.Task<OperadorNotificacao?> OperadorAsync
    (
        long codUsuario,
        System.Threading.CancellationToken ct = default
    )
    {
        // The limit 1 guards against repeated ids in the store; the code is assumed unique, but a
        // duplicate will not throw.
        const string sql = """
            select coalesce(des_nome, '')  as Nome,
                   coalesce(des_email, '') as Email
            from tb_usuario
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and id = @codUsuario
            limit 1
            """;

        // Opened after the SQL is fixed, so cancellation before this point costs no connection.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // QueryFirstOrDefault returns null when no user matches. A user whose name and email are
        // both NULL still comes back as a record with empty strings.
        return await Dapper.SqlMapper.QueryFirstOrDefaultAsync<OperadorNotificacao?>
        (
            conexao,
            new Dapper.CommandDefinition
            (
                sql,
                new
                {
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    codUsuario,
                },
                cancellationToken: ct
            )
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Os contatos cadastrados para receber o aviso dos atos do caixa, com os quatro campos de opção.
    /// </summary>
    /// <remarks>
    /// Vive ao lado de <see cref="ContatosAsync"/> — a mesma tabela e o mesmo filtro por empresa/loja.
    /// Aqui não há outro filtro: quem consome decide a partir das opções de cada contato.
    /// </remarks>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ContatoAvisoAuditoria>>
        ContatosDosAtosAsync(System.Threading.CancellationToken ct = default)
    {
        // Reads the same rows in the same id order as ContatosAsync. The aliases must match the
        // ContatoAvisoAuditoria positional parameters, and unset options read as false.
        const string sql = """
            select coalesce(num_cel_notificacao, '')       as Numero,
                   coalesce(des_nome_notificacao, '')      as Nome,
                   coalesce(flg_notifica_abertura, false)  as NotificaAbertura,
                   coalesce(flg_cancelamento_item, false)  as CancelamentoItem,
                   coalesce(flg_cancelamento_cupom, false) as CancelamentoCupom,
                   coalesce(flg_desconto, false)           as Desconto
            from tb_configuracao_notificacao
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
            order by id
            """;

        // Same per-call connection pattern as the other queries.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // Dapper builds each record through its constructor, so the alias names and their order
        // must stay aligned with the record.
        var contatos = await Dapper.SqlMapper.QueryAsync<ContatoAvisoAuditoria>
        (
            conexao,
            new Dapper.CommandDefinition
            (
                sql,
                new { codEmpresa = _codEmpresa, codLoja = _codLoja },
                cancellationToken: ct
            )
        ).ConfigureAwait(false);

        // Materialized before disposal. A store with no contacts gives an empty list.
        return contatos.ToList();
    }

    /// <summary>
    /// O nome do fiscal de uma venda avulsa, a partir de <c>tb_venda_avulsa.cod_fiscal</c> e não do
    /// fiscal cadastrado no caixa.
    /// </summary>
    /// <remarks>
    /// O fiscal pode não ser o do caixa atual. Filtra por empresa e loja porque o código é único
    /// dentro da loja. Retorna <see langword="null"/> quando o fiscal não consta.
    /// </remarks>
    public async System.Threading.Tasks.Task<string?> FiscalAsync
    (
        long codFiscal,
        System.Threading.CancellationToken ct = default
    )
    {
        // The first column alone is read as a scalar, so no alias is needed. Coalesce makes an
        // existing fiscal with a NULL name come back as empty text, which is not the same as null.
        const string sql = """
            select coalesce(des_nome, '')
            from tb_fiscal_caixa
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and cod_fiscal = @codFiscal
            limit 1
            """;

        // Same per-call connection pattern as the other queries.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // ExecuteScalar returns null only when no row matches, which is how "not registered" is
        // told apart from "registered without a name".
        return await Dapper.SqlMapper.ExecuteScalarAsync<string?>
        (
            conexao,
            new Dapper.CommandDefinition
            (
                sql,
                new
                {
                    codEmpresa = _codEmpresa,
                    codLoja = _codLoja,
                    codFiscal,
                },
                cancellationToken: ct
            )
        ).ConfigureAwait(false);
    }
}
