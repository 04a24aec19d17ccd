using System.Text.Json;
using Dapper;
using Npgsql;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

// Repositorio do login. Aqui fica o que o login precisa da tb_usuario e da
// tb_loja: achar o usuario pelo e-mail, gravar o usuario que chegou do
// /usuarios/login, e ler/gravar da tb_loja o que controla o acesso ao
// terminal (cancelada, bloqueada, inadimplente).
//
// Delphi: gravarLoginUnico e buscarLoginUnico em ULogin.pas, e o que o
// Configuracoes usa do UEstacaoExt (cancelada, bloqueada).
public sealed class UsuarioRepositorio
{
    private readonly FabricaConexao _fabrica;

    /// <summary>
    /// Every method opens its own connection from this factory and disposes it before returning, so
    /// the repository holds no open connection between calls.
    /// </summary>
    public UsuarioRepositorio(FabricaConexao fabrica)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
    }

    // Casa o conjunto que o Delphi grava na tb_usuario no login unico
    // (ULogin.pas:417-439).  A chave e' o id que a API manda, nao o e-mail:
    // a API pode reusar um id que antes era de outra pessoa, e ai o e-mail
    // velho ainda esta' la'.  Sem apagar esse e-mail o insert bateria na
    // unique de des_email e o login falharia assim que trocassem dois
    // usuarios.
    //
    // Repetida em toda sincronizacao do login: a tb_usuario e' toda da API,
    // nao guarda nada proprio deste sistema.
    internal const string SqlApagarHomonimo = @"
delete from tb_usuario
where upper(des_email) = upper(@Email)
  and id <> @Id";

    // Grava o usuario que chegou da API, desde que exista a empresa (o FK
    // cod_empresa da tb_usuario bloquearia a linha) e a senha venha no MD5
    // de 32 caracteres que o login do PDV sabe conferir.
    internal const string SqlGravarDoLogin = @"
insert into tb_usuario
    (id, des_nome, des_senha, des_email,
     cod_empresa, cod_perfil_usuario, flg_status, cod_loja)
values
    (@Id, @Nome, @SenhaMd5, @Email,
     @CodEmpresa, @CodPerfilUsuario, @Ativo, @CodLoja)
on conflict (id) do update set
    des_nome           = excluded.des_nome,
    des_senha          = excluded.des_senha,
    des_email          = excluded.des_email,
    cod_empresa        = excluded.cod_empresa,
    cod_perfil_usuario = excluded.cod_perfil_usuario,
    flg_status         = excluded.flg_status,
    cod_loja           = excluded.cod_loja";

    // Sem o filtro de cod_empresa: o e-mail tem indice unico na tb_usuario
    // (tb_usuario_email_key), entao tem no maximo um. Se achar mais de um, e'
    // inconsistencia de base e o login recusa.
    //
    // O inner join com a tb_loja faz com que usuario sem loja vinculada nao
    // exista para o PDV.
    //
    // limit 2 porque a unique de des_email pode ter sido deduplicada por mudar
    // de caixa no PostgreSQL, e so' pode haver dois e-mails iguais a menos que
    // se diferenciem por maiuscula/minuscula. Se voltar 2, a conta e'
    // inconsistente e o login recusa do mesmo jeito.
    //
    // Os cast ::int/::bigint: as colunas sao bigint e o registro le AsInteger
    // (32 bits). Sem o cast Dapper estoura ao mapear Int64 em Int32.
    private const string SqlPorEmail = @"
select
    -- Colunas sao bigint no banco; o Delphi le com AsInteger (32 bits).
    -- O cast mantem a paridade e evita long espalhado pelo codigo.
    u.id::int                           as Id,
    u.des_email                         as DesEmail,
    coalesce(u.des_senha, '')           as DesSenha,
    u.cod_empresa::int                  as CodEmpresa,
    coalesce(u.cod_loja, 0)::int        as CodLoja,
    coalesce(u.cod_perfil_usuario, 0)::int   as CodPerfilUsuario,
    coalesce(l.cod_revenda, 0)::int          as CodRevenda,
    coalesce(l.flg_cancelado, false)    as FlgCancelado,
    coalesce(l.flg_bloqueado, false)    as FlgBloqueado,
    coalesce(l.flg_inadimplente, false) as FlgInadimplente,
    -- flg_status e' NULL nas bases antigas (coluna criada no bloco 213 com
    -- default true): NULL ali significa ativo, nao inativo.
    coalesce(u.flg_status, true)        as FlgStatus,
    -- Periodo de teste, gravado pelo ultimo login online (C# ou Delphi).
    -- So' de registro: o trial NAO e' cobrado pelo cache, nem offline nem
    -- com o /lojas fora, como no login offline do legado
    -- (ULogin.pas:523-551); ver PoliticaLogin.Decidir, passo 4 (28/09/2026).
    coalesce(l.des_tipo_licenca, '')     as DesTipoLicenca,
    coalesce(l.dta_vencimento_trial, '') as DtaVencimentoTrial
from tb_usuario u
inner join tb_loja l
  on u.cod_empresa = l.cod_empresa
 and u.cod_loja = l.id
where upper(u.des_email) = upper(@email)
limit 2";

    private const string SqlSituacaoLoja = @"
select
    coalesce(cod_revenda, 0)::int     as CodRevenda,
    coalesce(flg_cancelado, false)    as Cancelada,
    coalesce(flg_bloqueado, false)    as Bloqueada,
    coalesce(flg_inadimplente, false) as Inadimplente,
    coalesce(des_tipo_licenca, '')     as TipoLicenca,
    coalesce(dta_vencimento_trial, '') as VencimentoTrial
from tb_loja
where cod_empresa = @codEmpresa
  and id = @codLoja
limit 1";

    // Abaixo as colunas da tb_loja que estao no banco do PDV e nao estao no
    // dump do banco da API (enxugado. A API nao devolve essas regras:
    // des_rotulo_desconto, des_rotulo_desconto_item, flg_desconto_obrigatorio_pdv,
    // dta_implantacao e cod_cliente_ecf).
    //
    // tpo_regime: o banco tem NOT NULL nesta coluna, e o padrao do terminal e'
    // 0, igual ao que o Delphi grava no INSERT do login unico.
    //
    // num_cnpj e des_razao_social: NOT NULL no banco, e a API so devolve o
    // codigo da loja, nao dados cadastrais da empresa.
    //
    // Trava da empresa (cod_empresa): sem isso, um codigo de loja que colidisse
    // com o de outra empresa faria a linha saltar de empresa.  Linha de outra
    // empresa e' intocada.
    //
    // cod_revenda: TNumeric32 no Delphi, le com .AsInteger.  COALESCE: revenda
    // que nao veio no login nao apaga a que ja estava na base.
    internal const string SqlGravarContrato = @"
insert into tb_loja
    (id, cod_empresa, des_email, des_razao_social, num_cnpj, tpo_regime,
     flg_bloqueado, flg_cancelado, dta_vencimento_trial, des_tipo_licenca,
     flg_inadimplente, cod_revenda)
values
    (@CodLoja, @CodEmpresa, '', '', '', 0,
     @Bloqueada, @Cancelada, @VencimentoTrial, @TipoLicenca,
     @Inadimplente, @CodRevenda)
on conflict (id) do update set
    flg_bloqueado        = excluded.flg_bloqueado,
    flg_cancelado        = excluded.flg_cancelado,
    dta_vencimento_trial = excluded.dta_vencimento_trial,
    des_tipo_licenca     = excluded.des_tipo_licenca,
    flg_inadimplente     = excluded.flg_inadimplente,
    cod_revenda          = coalesce(excluded.cod_revenda, tb_loja.cod_revenda)
 where tb_loja.cod_empresa = @CodEmpresa";

    /// <summary>
    /// Acha o usuario pelo e-mail (ignora maiuscula/minuscula). Null se
    /// nao existe, se nao tem loja vinculada ou se o cadastro esta
    /// inconsistente (mais de um usuario com o mesmo e-mail).
    /// </summary>
    public async Task<UsuarioLinha> BuscarPorEmailAsync(
        string email, CancellationToken ct = default)
    {
        // Blank input returns null without opening a connection, the same result as an unknown
        // e-mail.
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        // The connection is disposed at the end of the method, even when the query throws or is
        // cancelled.
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The e-mail is trimmed so that spaces around it typed at the terminal do not stop a
        // match. Case is already ignored by the upper() in the query.
        var linhas = (await conexao.QueryAsync<UsuarioLinha>(new CommandDefinition(
            SqlPorEmail, new { email = email.Trim() }, cancellationToken: ct)).ConfigureAwait(false)).ToList();

        // Zero rows covers an unknown e-mail and a user whose store is missing from tb_loja,
        // because of the inner join. Two rows means the same e-mail differs only by case, so the
        // login refuses instead of picking one at random.
        return linhas.Count == 1 ? linhas[0] : null;
    }

    /// <summary>
    /// Grava o usuario que veio no login unico, para o proximo login
    /// servir do cache quando a API cair.  O Delphi faz esse insert dentro
    /// do proprio gravarLoginUnico, so depois da resposta da API
    /// (ULogin.pas:417-439).
    /// </summary>
    public async Task GravarDoLoginAsync(UsuarioParaGravar usuario, CancellationToken ct = default)
    {
        // The user record supplies the parameters for both statements, so it must carry Id and
        // Email as well as the other insert columns.
        ArgumentNullException.ThrowIfNull(usuario);

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Both statements run in one transaction so the delete of the old holder of the e-mail and
        // the upsert commit together. If the insert fails, the deleted row comes back and the
        // cache keeps its previous state.
        await using NpgsqlTransaction transacao = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);

        // O e-mail comparado ignora maiuscula/minuscula (upper nos dois
        // lados), mesmo criterio do BuscarPorEmailAsync: a API pode mudar a
        // caixa do e-mail sem trocar o id.
        await conexao.ExecuteAsync(new CommandDefinition(
            SqlApagarHomonimo, usuario, transaction: transacao, cancellationToken: ct)).ConfigureAwait(false);

        // This has to run after the delete. Otherwise the new e-mail can still belong to another
        // id and the unique index on des_email rejects the insert.
        await conexao.ExecuteAsync(new CommandDefinition(
            SqlGravarDoLogin, usuario, transaction: transacao, cancellationToken: ct)).ConfigureAwait(false);

        // If the commit is never reached, disposing the transaction rolls back the delete as well.
        await transacao.CommitAsync(ct).ConfigureAwait(false);
    }

    // E-mail atual de um usuario pelo id. Serve para resolver o nome que o
    // cna_senha_financeira guarda em cod_usuario_cadastro_alter: pelo id ate'
    // funciona na base, mas a API pode reusar o id para outra pessoa, e ai o
    // cna_senha do usuario antigo apontaria para a pessoa errada (ou para
    // ninguem). O e-mail, no MD5 em maiusculas, e' o que o Delphi grava e o que
    // o gerador e o confronto usam (UCadSenhaFinanceira.pas:800-804).
    public async Task<string> BuscarEmailPorIdAsync(
        long id, CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        const string sql = "select des_email from tb_usuario where id = @id";
        // Null when no user has this id. The id is unique, so at most one row matches.
        return await conexao.QueryFirstOrDefaultAsync<string>(
            new CommandDefinition(sql, new { id }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the contract flags of one store, filtered by company and store together, so a store
    /// code reused by another company is never returned.
    /// </summary>
    public async Task<SituacaoLoja> BuscarSituacaoLojaAsync(
        int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Null when the store is not in the local database. Callers must tell that apart from a
        // store whose flags are all false.
        return await conexao.QueryFirstOrDefaultAsync<SituacaoLoja>(new CommandDefinition(
            SqlSituacaoLoja, new { codEmpresa, codLoja }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Grava o contrato (cancelada, bloqueada) no cadastro da loja. Retorna
    /// se mexeu em alguma linha.
    /// </summary>
    public async Task<bool> GravarContratoDaLojaAsync(
        ContratoParaGravar contrato, CancellationToken ct = default)
    {
        // Only TipoLicenca and VencimentoTrial get adjusted below, and the copy made with "with"
        // leaves the caller's record unchanged.
        ArgumentNullException.ThrowIfNull(contrato);

        await using NpgsqlConnection conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);

        // dta_vencimento_trial e' varchar(15): a API Delphi manda null quando
        // nao ha regra de trial (OWebLicenca.pas:1122-1131 le campos que não
        // existem no json enviado pela API), e o C# manda string vazia. Null
        // na coluna daria violacao de NOT NULL (SQLSTATE 23502); vazio vira
        // "sem contagem", que e' o efeito que null() tem no Delphi
        // (ler_situacao_trial, ULogin.pas:432). Cortar antes: valor maior que o
        // limite derrubaria o login inteiro por causa de um texto de regra.
        var parametros = contrato with
        {
            TipoLicenca = Cortar(contrato.TipoLicenca, 2),
            VencimentoTrial = Cortar(contrato.VencimentoTrial, 15),
        };

        // With no transaction and a single statement, the upsert is atomic on its own. When the
        // existing id belongs to another cod_empresa, the where clause on the update skips it and
        // zero rows come back.
        int linhas = await conexao.ExecuteAsync(new CommandDefinition(
            SqlGravarContrato, parametros, cancellationToken: ct)).ConfigureAwait(false);
        // False means the store row exists under another company and was left untouched. It does
        // not mean the statement failed, because database errors surface as exceptions.
        return linhas > 0;
    }

    /// <summary>
    /// Limits the text to the width of the varchar column. The limits passed in are 2 for
    /// TipoLicenca and 15 for VencimentoTrial.
    /// </summary>
    private static string Cortar(string texto, int limite)
    {
        // Null becomes an empty string because the column is NOT NULL. Trimming happens before the
        // length test, so padding never uses up the limit.
        var t = (texto ?? "").Trim();
        // The cut is by UTF-16 characters, for example "abc" with limit 2 gives "ab". Text that
        // fits is kept whole.
        return t.Length > limite ? t[..limite] : t;
    }
}
