/*
 * Reads and writes customer, city, seller and till records through Dapper, with PostgreSQL
 * functions such as regexp_replace, translate and nextval in the SQL. The customer search, seller
 * list, last-voucher lookup and voucher write are filtered by the company and store codes given at
 * construction. Every public method that reaches the database opens its own connection from the
 * factory, disposes it on exit and copies the rows into a list before returning. The searches
 * build LIKE patterns in C# and add optional SQL clauses only when the filter has something for
 * them to match. The voucher write inserts the voucher and updates the till's last voucher number
 * inside one transaction.
 */
using Dapper;
using Pdv.Dados.Conexao;

namespace Pdv.Dados.Repositorios;

/// <summary>Consulta de pessoas por nome/CPF/telefone (tela "Procurar Cliente", Seção 5).</summary>
public sealed class ClienteRepositorio
{
    /// <summary>
    /// Opens one new connection per method call; the repository keeps no connection between calls.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Company and store codes restrict the person, seller and till queries; they are not
    /// validated, so a wrong pair simply returns no rows.
    /// </summary>
    private readonly int _codEmpresa;
    private readonly int _codLoja;

    /// <summary>
    /// Only the factory is checked for null; the codes are taken as given.
    /// </summary>
    public ClienteRepositorio(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
    }

    /// <summary>
    /// Person search. The filter must not be null because Trim is called on it. Spaces become
    /// wildcards, so "joao silva" yields "%JOAO%SILVA%" and matches "JOAO DA SILVA". The words must
    /// still appear in the typed order.
    /// </summary>
    public async Task<IReadOnlyList<PessoaLinha>> BuscarPessoasAsync(
        string filtro, bool soClientes = false, CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // a busca tolera separador de CPF (._-) e parênteses de telefone: casamos também
        // pela versão so-dígitos, que é o que o operador lê no documento/telefone.
        var like = "%" + filtro.Trim().ToUpperInvariant().Replace(' ', '%') + "%";
        // The digits-only pattern always goes to Dapper as a parameter, but the SQL uses it only
        // when casaTelefone is added, that is, when at least one digit was typed.
        var digitos = BuscaDeCliente.SoDigitos(filtro);
        var likeDigitos = "%" + digitos + "%";
        // o cadastro também aceita CNPJ digitado sem máscara: nos dois formatos.
        var docNormalizado = BuscaDeCliente.Documento(filtro);
        var likeDocumento = "%" + docNormalizado + "%";
        // The stored num_cpf is upper-cased and every character outside 0-9 and A-Z is removed
        // before the comparison. A value saved as "123.456.789-09" is therefore compared as
        // "12345678909". An empty normalized document adds no clause.
        var casaCpf = docNormalizado.Length > 0
            ? """or regexp_replace(upper(coalesce(p.num_cpf, '')), '[^0-9A-Z]', '', 'g') like @likeDocumento"""
            : "";
        // telefone: mesma normalização do CPF, para achar o número formatado
        // digitando só os dígitos.
        var casaTelefone = digitos.Length > 0
            ? """
              or regexp_replace(coalesce(p.num_telefone, ''), '[^0-9]', '', 'g') like @likeDigitos
              or regexp_replace(coalesce(p.num_celular, ''), '[^0-9]', '', 'g') like @likeDigitos
              """
            : "";
        // só clientes: cliente (C) ou fornecedor-cliente (FN).
        var filtroTpoParceiro = soClientes ? "and p.tpo_parceiro in ('C', 'FN')" : "";
        // Only the three fixed fragments are interpolated into the SQL text; every value derived
        // from the filter is sent as a parameter. The left joins keep people with no city or
        // state, and their Cidade and Uf come back as empty strings.
        var cmd = new CommandDefinition(
            $"""
            select p.cod_pessoa                as CodPessoa,
                   coalesce(p.cod_interno, 0)  as CodInterno,
                   coalesce(p.des_nome, '')    as Nome,
                   coalesce(p.des_fantasia, '') as Fantasia,
                   coalesce(p.num_cpf, '')     as Cpf,
                   trim(coalesce(p.des_endereco, '') || ' ' || coalesce(p.num_endereco, '')) as Endereco,
                   coalesce(p.des_complemento, '') as Complemento,
                   coalesce(p.des_bairro, '')  as Bairro,
                   coalesce(p.num_cep, '')     as Cep,
                   coalesce(c.des_cidade, '')  as Cidade,
                   coalesce(e.des_sigla, '')   as Uf,
                   coalesce(p.des_observacao, '') as Observacao,
                   coalesce(p.tpo_pessoa, 'F') as TpoPessoa
            from tb_pessoa p
            left join tb_cidade c on p.cod_cidade = c.cod_cidade
            left join tb_estado e on c.cod_estado = e.cod_estado
            where p.cod_empresa = @codEmpresa and p.cod_loja = @codLoja
              {filtroTpoParceiro}
              and (upper(p.des_nome) like @like
                   or upper(p.num_cpf) like @like
                   or upper(p.des_fantasia) like @like
                   or upper(p.num_telefone) like @like
                   or upper(p.num_celular) like @like
                   or cast(p.cod_interno as text) like @like
                   {casaCpf}
                   {casaTelefone})
            order by p.des_nome
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, like, likeDigitos, likeDocumento },
            cancellationToken: ct);
        // ToList reads all rows before the connection is disposed by the await using.
        var linhas = await conexao.QueryAsync<PessoaLinha>(cmd).ConfigureAwait(false);
        return linhas.ToList();
    }

    /// <summary>
    /// Cadastro completo da pessoa para a edição: documentos, endereço (cidade por extenso
    /// e UF), e-mail, contato, telefones fixo/celular, nascimento e observação.
    /// </summary>
    public async Task<PessoaCompleta?> BuscarPessoaCompletaAsync(long codPessoa, CancellationToken ct = default)
    {
        // Looks up the person by primary key alone, without the company and store filter. It
        // returns null when no row matches.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Nascimento is the only column without coalesce, so a missing birth date reaches the
        // caller as null rather than a placeholder value.
        var cmd = new CommandDefinition(
            """
            select p.cod_pessoa                    as CodPessoa,
                   coalesce(p.cod_interno, 0)      as CodInterno,
                   coalesce(p.des_nome, '')        as Nome,
                   coalesce(p.des_fantasia, '')    as Fantasia,
                   coalesce(p.num_cpf, '')         as Cpf,
                   coalesce(p.num_rg, '')          as Rg,
                   coalesce(p.tpo_pessoa, 'F')     as TpoPessoa,
                   coalesce(p.num_cep, '')         as Cep,
                   coalesce(p.des_endereco, '')    as Endereco,
                   coalesce(p.num_endereco, '')    as NumeroEndereco,
                   coalesce(p.des_complemento, '') as Complemento,
                   coalesce(p.des_bairro, '')      as Bairro,
                   cast(coalesce(p.cod_cidade, 0) as bigint) as CodCidade,
                   coalesce(c.des_cidade, '')      as CidadeNome,
                   coalesce(e.des_sigla, '')       as CidadeUf,
                   coalesce(p.des_email, '')       as Email,
                   coalesce(p.des_contato, '')     as Contato,
                   coalesce(p.num_telefone, '')    as Telefone,
                   coalesce(p.num_celular, '')     as Celular,
                   cast(p.dta_nascimento as timestamp) as Nascimento,
                   coalesce(p.des_observacao, '')  as Observacao
            from tb_pessoa p
            left join tb_cidade c on p.cod_cidade = c.cod_cidade
            left join tb_estado e on c.cod_estado = e.cod_estado
            where p.cod_pessoa = @codPessoa
            """,
            new { codPessoa },
            cancellationToken: ct);
        return await conexao.QueryFirstOrDefaultAsync<PessoaCompleta>(cmd).ConfigureAwait(false);
    }

    /// <summary>Cidades por nome — para o sugestivo do endereço do cliente.</summary>
    public async Task<IReadOnlyList<CidadeLinha>> BuscarCidadesAsync(string filtro, CancellationToken ct = default)
    {
        // The comparison strips accents on both sides. translate removes them from the stored
        // name, and SemAcentos removes them from the filter. For example, "são paulo" becomes "SÃO
        // PAULO", then the pattern "%SAO PAULO%". Unlike the person search, spaces stay literal.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // acento-tolerante: "São" acha "SAO"; busca por trecho do nome.
        var cmd = new CommandDefinition(
            """
            select cast(c.cod_cidade as bigint) as CodCidade,
                   coalesce(c.des_cidade, '')   as Nome,
                   coalesce(e.des_sigla, '')    as Uf
            from tb_cidade c
            left join tb_estado e on c.cod_estado = e.cod_estado
            where translate(upper(c.des_cidade),
                            'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇÑ',
                            'AAAAAEEEEIIIIOOOOOUUUUCN') like @like
            order by c.des_cidade
            """,
            new { like = "%" + SemAcentos(filtro.Trim().ToUpperInvariant()) + "%" },
            cancellationToken: ct);
        // The rows are copied into a list while the connection is still open.
        var linhas = await conexao.QueryAsync<CidadeLinha>(cmd).ConfigureAwait(false);
        return linhas.ToList();
    }

    /// <summary>
    /// Cidades com o código-IBGE (tb_cidade.cod_ibge): mesma busca acento-tolerante de
    /// BuscarCidadesAsync. O IBGE vem nulo quando a cidade não o tem.
    /// </summary>
    public async Task<IReadOnlyList<CidadeIbgeLinha>> BuscarCidadesComIbgeAsync(
        string filtro, CancellationToken ct = default)
    {
        // Uses the same accent handling and LIKE pattern as BuscarCidadesAsync. The filter must
        // not be null.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // nullif turns a stored 0 into null, so CodIbge is null whether the column was null or
        // zero. Ordering by UF after the name keeps cities with the same name in a fixed order.
        var cmd = new CommandDefinition(
            """
            select cast(c.cod_cidade as bigint)           as CodCidade,
                   coalesce(c.des_cidade, '')             as Nome,
                   coalesce(e.des_sigla, '')              as Uf,
                   nullif(cast(c.cod_ibge as integer), 0) as CodIbge
            from tb_cidade c
            left join tb_estado e on c.cod_estado = e.cod_estado
            where translate(upper(c.des_cidade),
                            'ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇÑ',
                            'AAAAAEEEEIIIIOOOOOUUUUCN') like @like
            order by c.des_cidade, e.des_sigla
            """,
            new { like = "%" + SemAcentos(filtro.Trim().ToUpperInvariant()) + "%" },
            cancellationToken: ct);
        // The rows are copied into a list before the connection is disposed.
        var linhas = await conexao.QueryAsync<CidadeIbgeLinha>(cmd).ConfigureAwait(false);
        return linhas.ToList();
    }

    /// <summary>
    /// Cidades pelo código-IBGE (tb_cidade.cod_ibge). Um mesmo IBGE pode casar com mais
    /// de um registro; as cidades saem na ordem estável (UF, nome, código), para que quem
    /// usa o primeiro registro receba sempre o mesmo. Vazio quando o IBGE não casa ou não
    /// é positivo.
    /// </summary>
    public async Task<IReadOnlyList<CidadeIbgeLinha>> BuscarCidadesPorIbgeAsync(
        int ibge, CancellationToken ct = default)
    {
        // Zero or negative codes return an empty list without opening a connection.
        if (ibge <= 0)
        {
            return [];
        }

        // A connection is opened only for positive codes.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // The third sort key, cod_cidade, breaks ties between rows with the same UF and name, so
        // the first row is the same on every call.
        var cmd = new CommandDefinition(
            """
            select cast(c.cod_cidade as bigint)           as CodCidade,
                   coalesce(c.des_cidade, '')             as Nome,
                   coalesce(e.des_sigla, '')              as Uf,
                   nullif(cast(c.cod_ibge as integer), 0) as CodIbge
            from tb_cidade c
            left join tb_estado e on c.cod_estado = e.cod_estado
            where c.cod_ibge = @ibge
            order by e.des_sigla, c.des_cidade, c.cod_cidade
            """,
            new { ibge },
            cancellationToken: ct);
        // Yields an empty list when no city has that code.
        var linhas = await conexao.QueryAsync<CidadeIbgeLinha>(cmd).ConfigureAwait(false);
        return linhas.ToList();
    }

    /// <summary>
    /// Texto sem acento ("SÃO" vira "SAO"), para casar a busca do sugestivo com a grafia
    /// da base sem acento.
    /// </summary>
    private static string SemAcentos(string texto)
    {
        // Canonical decomposition splits accented letters into a base letter plus combining marks.
        // "Ã" becomes "A" followed by a combining tilde, and "Ç" becomes "C" followed by a
        // combining cedilla.
        var decomposto = texto.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(decomposto.Length);
        foreach (var ch in decomposto)
        {
            // Only NonSpacingMark characters are dropped, so the base letters, spaces and
            // punctuation remain.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }

        // Recomposition to FormC rejoins any marks left over from other categories, so the result
        // has the usual composed form.
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Lists the sellers of the configured company and store, ordered by name. Null names come back
    /// as empty strings.
    /// </summary>
    public async Task<IReadOnlyList<VendedorLinha>> VendedoresAsync(CancellationToken ct = default)
    {
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var cmd = new CommandDefinition(
            """
            select cod_vendedor as CodVendedor, coalesce(des_nome, '') as Nome
            from tb_vendedor
            where cod_empresa = @codEmpresa and cod_loja = @codLoja
            order by des_nome
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja },
            cancellationToken: ct);
        var linhas = await conexao.QueryAsync<VendedorLinha>(cmd).ConfigureAwait(false);
        return linhas.ToList();
    }

    /// <summary>
    /// Último cupom de troca do caixa (Seção 5.7): TB_PDV.NUM_ULTIMO_CUPOM_TROCA.
    /// Devolve 0 quando o PDV não achou.
    /// </summary>
    public async Task<long> UltimoCupomTrocaAsync(int numCaixa, CancellationToken ct = default)
    {
        // Reads the till row for this company, store and till number.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        var cmd = new CommandDefinition(
            """
            select num_ultimo_cupom_troca from tb_pdv
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
            """,
            new { codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa },
            cancellationToken: ct);
        // A long? target lets a missing row or a null column both arrive as null, which the next
        // line turns into 0.
        var ultimo = await conexao.ExecuteScalarAsync<long?>(cmd).ConfigureAwait(false);
        return ultimo ?? 0;
    }

    /// <summary>
    /// Vale-presente: grava o comprovante de troca (sem cliente, não quitado) com o número
    /// do cupom e registra esse número como o último cupom de troca do caixa, tudo na
    /// mesma transação.
    /// </summary>
    public async Task RegistrarValePresenteAsync(
        int numCaixa, long numCupom, decimal valor, string motivo, int codUsuario,
        CancellationToken ct = default)
    {
        // The connection must stay open for the transaction started on the next line.
        await using var conexao = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // If any step throws before the commit, the await using disposes the transaction
        // uncommitted, and the insert is rolled back with it.
        await using var tx = await conexao.BeginTransactionAsync(ct).ConfigureAwait(false);
        // The id comes from the sequence. A single DateTime.Now value, in local time, fills both
        // the created and altered dates. The same user code fills both user columns. The voucher
        // is stored unpaid (bolquitado false) with customer code 0.
        var cmd = new CommandDefinition(
            """
            insert into tb_comprovante_troca
              (id, dta_cadastro, dta_alteracao, num_caixa, num_cupom,
               cod_usuario_alteracao, cod_usuario_cadastro, cod_empresa, cod_loja,
               bolquitado, cod_cliente, des_motivo, val_cupom)
            values
              (nextval('tb_comprovante_troca_seq'), @agora, @agora, @numCaixa, @numCupom,
               @codUsuario, @codUsuario, @codEmpresa, @codLoja,
               false, 0, @motivo, @valor)
            """,
            new
            {
                agora = DateTime.Now,
                numCaixa,
                numCupom,
                codUsuario,
                codEmpresa = _codEmpresa,
                codLoja = _codLoja,
                motivo,
                valor
            },
            transaction: tx,
            cancellationToken: ct);
        await conexao.ExecuteAsync(cmd).ConfigureAwait(false);

        // Runs on the same transaction, so the new last number becomes visible only together with
        // the voucher. The affected-row count is not checked; if the till row is missing, the
        // voucher is still committed.
        var atualizaPdv = new CommandDefinition(
            """
            update tb_pdv set num_ultimo_cupom_troca = @numCupom
            where cod_empresa = @codEmpresa and cod_loja = @codLoja and num_pdv = @numCaixa
            """,
            new { numCupom, codEmpresa = _codEmpresa, codLoja = _codLoja, numCaixa },
            transaction: tx,
            cancellationToken: ct);
        await conexao.ExecuteAsync(atualizaPdv).ConfigureAwait(false);

        // The commit runs only after both commands have succeeded.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }
}
