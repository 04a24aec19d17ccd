using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;

namespace Pdv.Nucleo.Caixa;

/// <summary>
/// Estado e marcos do caixa. Tudo em <c>tb_movimento_caixa</c>: a retirada de
/// dinheiro e <c>TPO_REGISTRO = 'SANGRIA'</c>, com o sinal na consulta, nao
/// na tabela.
/// </summary>
/// <remarks>
/// <para><b>Caixa fechado e caixa nunca aberto dao a mesma resposta.</b></para>
/// </remarks>
public sealed class CaixaRepositorio
{
    /// <summary>
    /// All five values are fixed at construction, so every query and insert is scoped to one
    /// company, store, till and user.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    private readonly int _codEmpresa;
    private readonly int _codLoja;
    private readonly int _numCaixa;
    private readonly int _codUsuario;

    /// <summary>
    /// Only ABERTURA and FECHAMENTO rows decide the state; sales, SANGRIA and other entries are
    /// ignored here even if newer.
    /// </summary>
    private const string SqlEstado = """
        select dta_movimentacao, tpo_registro, cod_usuario_cadastro
        from tb_movimento_caixa
        where cod_empresa = @codEmpresa
          and cod_loja    = @codLoja
          and num_caixa   = @numCaixa
          and (tpo_registro = 'ABERTURA' or tpo_registro = 'FECHAMENTO')
        order by dta_movimentacao desc
        limit 1
        """;

    private const string SqlInserir = """
        insert into tb_movimento_caixa
          (id, flg_enviado, dta_cadastro, dta_alteracao, des_motivo,
           dta_movimentacao, num_caixa, tpo_registro, val_total,
           cod_usuario_alteracao, cod_usuario_cadastro,
           cod_empresa, cod_forma_pagamento, cod_loja)
        values
          (nextval('tb_mov_caixa_seq'), false, @agora, @agora, @motivo,
           @agora, @numCaixa, @tipo, @valor,
           @codUsuario, @codUsuario,
           @codEmpresa, @codFormaPagamento, @codLoja)
        returning id
        """;

    /// <summary>
    /// The window starts at the latest ABERTURA of this till, whoever opened it, while the rows
    /// summed are only this user's; with no ABERTURA, a.dta is null and both parts return nothing.
    /// </summary>
    private const string SqlSaldoPorForma = """
        with abertura as (
            select max(dta_movimentacao) as dta
            from tb_movimento_caixa
            where cod_empresa = @codEmpresa
              and cod_loja    = @codLoja
              and num_caixa   = @numCaixa
              and tpo_registro = 'ABERTURA'
        ),
        movimentos as (
            select m.cod_forma_pagamento as forma,
                   sum(case when m.tpo_registro = 'SANGRIA'
                            then -coalesce(m.val_total, 0)
                            else  coalesce(m.val_total, 0) end) as valor
            from tb_movimento_caixa m
            cross join abertura a
            where a.dta is not null
              and m.cod_empresa = @codEmpresa
              and m.cod_loja    = @codLoja
              and m.num_caixa   = @numCaixa
              and m.cod_usuario_cadastro = @codUsuario
              and m.cod_forma_pagamento is not null
              and m.dta_movimentacao >= a.dta
            group by m.cod_forma_pagamento
        ),
        vendas as (
            select vf.cod_forma_pagamento as forma,
                   sum(coalesce(vf.val_pagamento, 0) - coalesce(vf.val_troco, 0)) as valor
            from tb_venda_financeiro vf
            inner join tb_financeiro_forma_pagamento f
                on  f.cod_forma   = vf.cod_forma_pagamento
                and f.cod_empresa = vf.cod_empresa
            inner join tb_venda v
                on  v.cod_venda = vf.cod_venda
                and cast(vf.dta_venda as date) = cast(v.dta_venda as date)
            cross join abertura a
            where a.dta is not null
              and v.flg_cancelado = false
              and vf.cod_empresa = @codEmpresa
              and vf.cod_loja    = @codLoja
              and vf.num_caixa   = @numCaixa
              and vf.cod_usuario_cadastro = @codUsuario
              and vf.dta_cadastro >= a.dta
            group by vf.cod_forma_pagamento
        )
        select forma as Forma, sum(valor) as Valor
        from (select forma, valor from movimentos
              union all
              select forma, valor from vendas) tudo
        group by forma
        """;

    public CaixaRepositorio(
        FabricaConexao fabrica,
        int codEmpresa, int codLoja, int numCaixa, int codUsuario)
    {
        // A missing factory fails here, at construction, rather than at the first query.
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
    }

    /// <summary>
    /// O ultimo marco de abertura ou fechamento deste caixa decide o estado, com o
    /// usuario de quem o registrou.
    /// </summary>
    public async Task<EstadoCaixa> ObterEstadoAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        (DateTime Em, string Tipo, long Usuario)? marco =
            await conexao.QueryFirstOrDefaultAsync<(DateTime, string, long)?>(
                new CommandDefinition(SqlEstado,
                    new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa = _numCaixa },
                    cancellationToken: ct)).ConfigureAwait(false);
        // No row at all and a latest FECHAMENTO both yield the same closed state with no time and
        // user 0.
        if (marco is null || marco.Value.Tipo == "FECHAMENTO")
            return new EstadoCaixa(false, null, 0);
        // The user code is read as bigint and narrowed to int; a value above int range would not
        // fit.
        return new EstadoCaixa(true, marco.Value.Em, (int)marco.Value.Usuario);
    }

    /// <summary>
    /// O aviso do caixa aberto em outro usuario, com o e-mail de quem esta com o caixa.
    /// Se o e-mail nao pode ser lido, o aviso sai sem ele, nunca quebra.
    /// </summary>
    public async Task<string> AvisoAbertoPorOutroUsuarioAsync(
        EstadoCaixa estado, CancellationToken ct = default)
    {
        string? email = null;
        try
        {
            // A new user repository is built on the same factory for each call, so this lookup
            // uses its own connection.
            email = await new UsuarioRepositorio(_fabrica)
                .BuscarEmailPorIdAsync(estado.CodUsuarioAbertura, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // O e-mail e so cortesia no aviso: falhar ao le-lo nao pode impedir o aviso.
        }

        // email stays null when the lookup failed, which makes the notice show the user code
        // instead.
        return estado.AvisoAbertoPorOutroUsuario(email);
    }

    /// <summary>
    /// Registra entrada, sangria ou a propria abertura/fechamento no diario do
    /// caixa. Valor na convencao de registro: sangria vai positivo e entra subtraindo.
    /// </summary>
    public async Task<long> RegistrarAsync(
        string tipo, decimal valor, string? motivo,
        int? codFormaPagamento = null, CancellationToken ct = default)
    {
        // Only an empty type is rejected; any other text is stored as given, and only 'SANGRIA'
        // changes sign in the balance.
        if (string.IsNullOrWhiteSpace(tipo))
            throw new ArgumentException("Tipo de movimento obrigatório.", nameof(tipo));

        return await InserirAsync(
            tipo, valor, motivo, codFormaPagamento, DateTime.Now, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// O insert de um movimento, com a mesma hora no cadastro, na alteracao e na
    /// movimentacao. Devolve o id gravado.
    /// </summary>
    private async Task<long> InserirAsync(
        string tipo, decimal valor, string? motivo,
        int? codFormaPagamento, DateTime agora, CancellationToken ct)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The insert returns the sequence id through RETURNING, read as a single scalar.
        return await conexao.ExecuteScalarAsync<long>(new CommandDefinition(SqlInserir, new
        {
            agora,
            motivo,
            numCaixa = _numCaixa,
            tipo,
            valor,
            codUsuario = _codUsuario,
            codEmpresa = _codEmpresa,
            codLoja = _codLoja,
            codFormaPagamento,
        }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Registra a abertura do caixa com o fundo de troco.
    /// </summary>
    public async Task<long> AbrirAsync(
        decimal fundoDeTroco, int? codFormaPagamento, CancellationToken ct = default)
    {
        return await RegistrarAsync(
            "ABERTURA", fundoDeTroco, "ABERTURA DE CAIXA",
            codFormaPagamento, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Fecha o caixa com um unico marco <c>FECHAMENTO</c> de valor zero. Devolve o
    /// id do movimento e a hora gravada, truncada a microssegundos como o banco a
    /// guarda, para quem imprime o fechamento usar a mesma hora.
    /// </summary>
    public async Task<(long IdMovimento, DateTime Agora)> FecharAsync(
        CancellationToken ct = default)
    {
        var agora = DateTime.Now;
        // A tick is 100 ns, so dropping the last digit keeps whole microseconds; e.g.
        // 638000000000001237 becomes 638000000000001230. The returned time then equals what the
        // timestamp column stores.
        agora = new DateTime(agora.Ticks - agora.Ticks % 10, agora.Kind);
        // Closing carries no payment method and value 0, so it adds nothing to any method's
        // balance.
        var idMovimento = await InserirAsync(
            "FECHAMENTO", 0m, "FECHAMENTO DE CAIXA",
            null, agora, ct).ConfigureAwait(false);
        return (idMovimento, agora);
    }

    /// <summary>
    /// Vendas e movimentos de cada forma de pagamento, desde a ultima abertura,
    /// do usuario deste caixa. As vendas nao canceladas entram pelo valor pago
    /// (<c>VAL_PAGAMENTO</c> menos <c>VAL_TROCO</c>); os movimentos com forma de
    /// pagamento entram pelo valor do lancamento, com a sangria subtraindo.
    /// Sem abertura, o resultado vem vazio.
    /// </summary>
    /// <returns>Forma de pagamento para o valor apurado nela.</returns>
    public async Task<IReadOnlyDictionary<int, decimal>> SaldoPorFormaAsync(
        CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var linhas = await conexao.QueryAsync<(int Forma, decimal Valor)>(
            new CommandDefinition(SqlSaldoPorForma, new
            {
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                numCaixa = _numCaixa,
                codUsuario = _codUsuario,
            }, cancellationToken: ct)).ConfigureAwait(false);
        var saldo = new Dictionary<int, decimal>();
        // The query already groups by method, so each key should arrive once; assigning by key
        // keeps the last value if not.
        foreach (var (forma, valor) in linhas)
            saldo[forma] = valor;
        return saldo;
    }
}
