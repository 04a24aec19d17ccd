/*
 * Tests the data repositories against a real migrated database of its own. Each test seeds the
 * rows it needs with raw SQL through BancoDeTeste.Executar, calls the repository, and checks the
 * result. Some tests also use the row count of an update with a matching where clause to prove a
 * write happened.
 */
using Dapper;
using Pdv.Dados.Repositorios;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Dados;

public class RepositoriosCadastroTeste : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a freshly migrated database,
    /// dropped in Dispose.
    /// </summary>
    private readonly BancoDeTeste _banco = new();

    public void Dispose() => _banco.Dispose();

    /// <summary>
    /// The state and city inserts skip conflicts so several stores can be seeded in one test. The
    /// store's id is codLoja, and the state registration has surrounding spaces so trimming can be
    /// checked.
    /// </summary>
    private void SemearLoja(int codEmpresa = 1, int codLoja = 10) => _banco.Executar("""
        insert into tb_estado (cod_estado, des_sigla) values (35, 'SP') on conflict do nothing;
        insert into tb_cidade (cod_cidade, cod_estado, cod_ibge, des_cidade) values (3550308, 35, 3550308, 'SÃO PAULO') on conflict do nothing;
        insert into tb_loja (id, cod_empresa, des_razao_social, num_cnpj, tpo_regime, cod_cidade, des_fantasia,
                             num_insc_estadual, des_email, tpo_ramo_atividade, val_juros_financeiro)
        values (@codLoja, @codEmpresa, 'Loja Teste Ltda', '12345678000199', 1, 3550308, 'Loja Teste',
                ' 111222333 ', 'loja@teste', 2, 1.5)
        """, new { codEmpresa, codLoja });

    [Fact]
    public async Task ConfiguracaoDaMaquinaGravaELe()
    {
        var repositorio = new ConfigMaquinaRepositorio(_banco.Fabrica);

        await repositorio.GravarAsync(new ConfigMaquina { NumCaixa = 3, Impressora1 = "EPSON", LarguraBobina = 480 });
        await repositorio.GravarAsync(new ConfigMaquina { NumCaixa = 4, Impressora1 = "BEMA", LarguraBobina = 480 });

        var lida = repositorio.Ler();
        Assert.Equal((4, "BEMA", 480), (lida.NumCaixa, lida.Impressora1, lida.LarguraBobina));
        // An update touching exactly one row shows the second save replaced the configuration
        // instead of adding a row.
        Assert.Equal(1, _banco.Executar("update tb_pdv_config set num_caixa = num_caixa"));
    }

    [Fact]
    public async Task EstadoDaGradeSubstituiAsColunasDoCaixa()
    {
        var repositorio = new EstadoGridRepositorio(_banco.Fabrica, 1, 2);

        await repositorio.SalvarAsync("itens", [new ColunaGrid("Codigo", true, 0), new ColunaGrid("Preco", false, 1)]);
        // The second save replaces the whole column set, so Codigo disappears.
        await repositorio.SalvarAsync("itens", [new ColunaGrid("Preco", true, 0)]);

        Assert.Equal(new Dictionary<string, bool> { ["Preco"] = true }, await repositorio.LerAsync("itens"));
    }

    [Fact]
    public async Task LoginGravaLojaPerfilEUsuarioELeDeVolta()
    {
        var usuarios = new UsuarioRepositorio(_banco.Fabrica);
        var perfis = new PerfilUsuarioRepositorio(_banco.Fabrica);

        Assert.True(await usuarios.GravarContratoDaLojaAsync(new ContratoParaGravar(1, 10, false, true, false, "TR-licenca", "31/12/2030", 7)));
        await perfis.GravarDoLoginAsync(new PerfilParaGravar(5, "Caixa", 1, 10, true, true, false, false, true, true, true, true, true, true, true, true, false));
        await usuarios.GravarDoLoginAsync(new UsuarioParaGravar(20, "Ana", "ana@loja.com", new string('a', 32), 1, 10, 5, true));
        // Same e-mail in another case under a new id: the old row goes away.
        await usuarios.GravarDoLoginAsync(new UsuarioParaGravar(21, "Ana", "ANA@loja.com", new string('b', 32), 1, 10, 5, true));

        // Surrounding spaces and mixed case still find the user by e-mail.
        var usuario = await usuarios.BuscarPorEmailAsync(" ana@LOJA.com ");
        // The licence type comes back as "TR", the part of "TR-licenca" before the hyphen.
        Assert.Equal((21, 1, 10, 5, 7, true, true, "TR"), (usuario.Id, usuario.CodEmpresa, usuario.CodLoja,
            usuario.CodPerfilUsuario, usuario.CodRevenda, usuario.FlgBloqueado, usuario.FlgStatus, usuario.DesTipoLicenca));
        // The id replaced by the same e-mail no longer exists.
        Assert.Null(await usuarios.BuscarEmailPorIdAsync(20));
        Assert.True((await usuarios.BuscarSituacaoLojaAsync(1, 10)).Bloqueada);
        Assert.True(await perfis.ExisteAsync(5));
        Assert.True(await perfis.AdministradorAsync(5));
        Assert.True(await perfis.PdvVisaoGeralAsync(5));
    }

    [Fact]
    public async Task LojaLeIdentificacaoECabecalho()
    {
        SemearLoja();
        var repositorio = new LojaRepositorio(_banco.Fabrica);

        Assert.Equal(new LojaLinha(1, "Loja Teste Ltda", "12345678000199", "SP", 2), await repositorio.BuscarAsync(1));
        var cabecalho = await repositorio.BuscarCabecalhoAsync(1, 10);
        Assert.Equal(("SÃO PAULO", "Loja Teste", 1.5m), (cabecalho!.Cidade, cabecalho.Fantasia, cabecalho.JurosFinanceiro));
        // The state registration comes back without the spaces seeded around it.
        Assert.Equal("111222333", await repositorio.InscricaoEstadualAsync(1, 10));
        Assert.Equal("loja@teste", await repositorio.EmailAsync(1, 10));
    }

    [Fact]
    public async Task MarcaDaRevendaGravaLeEDescarta()
    {
        var repositorio = new MarcaRepositorio(_banco.Fabrica);

        Assert.True(await repositorio.GravarAsync(1, 10, new MarcaParaGravar(7, "#112233", "#445566", "#778899", "2030-01-01",
            true, "topo", "icone", true, "cadastro")));

        // Buscar returns the colours and images, while the date string and the flag are read
        // through LerCacheAsync.
        Assert.Equal(new MarcaLinha(7, "#112233", "#445566", "#778899", "topo", "icone", "cadastro"), repositorio.Buscar(1));
        Assert.Equal(new CacheDaMarca("2030-01-01", true), await repositorio.LerCacheAsync(1, 10));
        _banco.Executar("update tb_loja set cod_revenda = 0");
        // With cod_revenda set to 0, discarding succeeds and the primary colour reads back null.
        Assert.True(await repositorio.DescartarMarcaDeClienteDiretoAsync(1, 10));
        Assert.Null((await repositorio.BuscarAsync(1, 10))!.CorPrimaria);
    }

    [Fact]
    public async Task ParametrosDoTerminalExigemUmaLinhaSo()
    {
        _banco.Executar("""
            insert into tb_pdv (cod_empresa, cod_loja, num_pdv, flg_status, num_ultimo_cupom_nfce, tpo_pdv) values (1, 10, 2, true, 41, 'NFCE');
            insert into tb_pdv_parametros_gerais (cod_empresa, cod_loja, flg_exige_cartao_fiscal, obs_cupom) values (1, 10, true, 'Volte sempre');
            insert into tb_pdv_config (num_caixa) values (2);
            """);
        // The terminal is identified by company 1, store 10 and register 2, matching the seeded
        // rows.
        var parametros = new ParametroRepositorio(_banco.Fabrica, new IdentidadeTerminal(1, 10, 2));

        Assert.True((await parametros.ObterParametrosAsync()).Flag("flg_exige_cartao_fiscal"));
        Assert.Equal(41, (await parametros.ObterConfigPdvAsync()).Inteiro("num_ultimo_cupom_nfce"));
        Assert.Equal(2, await parametros.ObterNumeroCaixaAsync());
        Assert.Equal(new PdvCadastrado(2, true, 41, "NFCE"), Assert.Single(await new PdvRepositorio(_banco.Fabrica).ListarAsync(1, 10)));

        _banco.Executar("insert into tb_pdv_parametros_gerais (cod_empresa, cod_loja) values (1, 10)");
        // A second parameters row for the same store makes the read ambiguous; the exception lists
        // both ids.
        Assert.Equal(2, (await Assert.ThrowsAsync<ParametrosAmbiguosException>(() => parametros.ObterParametrosAsync())).Ids.Count);
        // Register 9 has no tb_pdv row, so its configuration is not found.
        await Assert.ThrowsAsync<ParametrosNaoEncontradosException>(
            () => new ParametroRepositorio(_banco.Fabrica, new IdentidadeTerminal(1, 10, 9)).ObterConfigPdvAsync());
    }

    [Fact]
    public async Task BalancaListaOsProdutosEMarcaACarga()
    {
        _banco.Executar("""
            insert into tb_pdv (cod_empresa, cod_loja, num_pdv) values (1, 10, 2);
            insert into tb_produto (cod_plu, cod_empresa, cod_loja, cod_ean, des_produto, unidade, qtd_dias_validade, val_venda, flg_envia_balanca, flg_status)
            values (1, 1, 10, '2000001', 'QUEIJO', 'KG', 5, 39.9, true, true), (2, 1, 10, '2000002', 'ARROZ', 'UN', 0, 5, false, true);
            """);
        var repositorio = new BalancaRepositorio(_banco.Fabrica);

        // Only the product flagged for the scale is listed.
        var produto = Assert.Single(await repositorio.ListarAsync(1, 10));
        Assert.Equal(("QUEIJO", 5, 39.9m), (produto.DesProduto, produto.QtdDiasValidade, produto.ValVenda));
        await repositorio.MarcarCargaAsync(1, 10, 2);
        // The update matches one row only if MarcarCargaAsync filled dta_ultima_carga_balanca.
        Assert.Equal(1, _banco.Executar("update tb_pdv set flg_status = true where dta_ultima_carga_balanca is not null"));
    }

    [Fact]
    public async Task ClientesCidadesVendedoresEValePresente()
    {
        SemearLoja();
        _banco.Executar("""
            insert into tb_pessoa (cod_pessoa, cod_empresa, cod_loja, cod_interno, des_nome, num_cpf, num_celular, cod_cidade, tpo_parceiro, dta_nascimento)
            values (100, 1, 10, 55, 'MARIA SILVA', '123.456.789-09', '(11) 98888-7777', 3550308, 'C', '1990-05-01');
            insert into tb_vendedor (cod_vendedor, cod_empresa, cod_loja, des_nome) values (3, 1, 10, 'JOAO');
            insert into tb_pdv (cod_empresa, cod_loja, num_pdv, num_ultimo_cupom_troca) values (1, 10, 2, 8);
            """);
        var repositorio = new ClienteRepositorio(_banco.Fabrica, 1, 10);

        // A phone fragment finds the person when the search is restricted to clients.
        Assert.Equal(100, Assert.Single(await repositorio.BuscarPessoasAsync("98888-7777", soClientes: true)).CodPessoa);
        var pessoa = await repositorio.BuscarPessoaCompletaAsync(100);
        Assert.Equal(("SÃO PAULO", "SP", new DateTime(1990, 5, 1)), (pessoa!.CidadeNome, pessoa.CidadeUf, pessoa.Nascimento));
        // The unaccented lower-case search still matches the accented upper-case city name.
        Assert.Equal(3550308, Assert.Single(await repositorio.BuscarCidadesAsync("sao paulo")).CodCidade);
        Assert.Equal(3550308, Assert.Single(await repositorio.BuscarCidadesPorIbgeAsync(3550308)).CodIbge);
        Assert.Equal(new VendedorLinha(3, "JOAO"), Assert.Single(await repositorio.VendedoresAsync()));

        await repositorio.RegistrarValePresenteAsync(2, 9, 25m, "Vale presente", 20);
        // Registering voucher 9 on register 2 moves the last exchange coupon from the seeded 8 to
        // 9.
        Assert.Equal(9, await repositorio.UltimoCupomTrocaAsync(2));
        // The update matching one row proves the voucher row was written with value 25 and number
        // '9'.
        Assert.Equal(1, _banco.Executar("update tb_comprovante_troca set bolquitado = false where val_cupom = 25 and num_cupom = '9'"));
    }

    [Fact]
    public async Task FormasDePagamentoETaxasDeCartao()
    {
        _banco.Executar("""
            insert into tb_cidade (cod_cidade, des_cidade) values (1, ' CAMPINAS ');
            insert into tb_financeiro_forma_pagamento (cod_forma, cod_empresa, cod_loja, des_forma, tpo_forma, qtd_dias_vencer, cod_cidade, chave_pix)
            values (1, 1, 10, 'DINHEIRO', 1, 0, null, null), (2, 1, 10, 'PIX', 17, 0, 1, 'chave');
            insert into tb_operadora_cartao (id, des_descricao, cod_empresa, cod_loja) values (4, 'REDE', 1, 10);
            insert into tb_bandeira_cartao (id, des_descricao, cod_empresa, cod_loja) values (6, 'VISA', 1, 10);
            insert into tb_financeiro_cartao_taxa_capa (id, operadora, bandeira, tipo_transacao) values (8, 4, 6, 'CREDITO');
            insert into tb_financeiro_cartao_taxa_item (id, cod_empresa, cod_loja, cod_financeiro_cartao_taxa_capa, qtd_parcela, per_taxa, qtd_dias_para_receber)
            values (9, 1, 10, 8, 2, 3.5, 30);
            """);
        var formas = new FormaPagamentoRepositorio(_banco.Fabrica, 1, 10);
        var taxas = new TaxaCartaoRepositorio(_banco.Fabrica, 1, 10);

        Assert.Equal(["DINHEIRO", "PIX"], (await formas.ListarAsync()).Select(f => f.DesForma));
        // The PIX form's city comes back trimmed from the padded name seeded for city 1.
        Assert.Equal("CAMPINAS", await formas.NomeCidadeAsync((await formas.ListarAsync())[1].CodCidadePix));
        Assert.Equal(new ItemCartao(4, "REDE"), Assert.Single(await taxas.OperadorasAsync()));
        Assert.Equal(new ItemCartao(6, "VISA"), Assert.Single(await taxas.BandeirasAsync()));
        // Operator and brand narrow the transaction types, and operator, brand and type narrow the
        // instalment rates.
        Assert.Equal("CREDITO", Assert.Single(await taxas.TiposTransacaoAsync(4, 6)));
        Assert.Equal(new ParcelaTaxaCartao(9, 2, 3.5m, 30), Assert.Single(await taxas.ParcelasAsync(4, 6, "CREDITO")));
    }

    [Fact]
    public async Task NotificacaoLeContatosOperadorEFiscal()
    {
        _banco.Executar("""
            insert into tb_configuracao_notificacao (id, cod_empresa, cod_loja, num_cel_notificacao, des_nome_notificacao, flg_notifica_fechamento, flg_desconto)
            values (1, 1, 10, '11999990000', 'Chefe', true, true);
            insert into tb_usuario (id, cod_empresa, cod_loja, des_nome, des_email) values (20, 1, 10, 'Ana', 'ana@loja.com');
            insert into tb_fiscal_caixa (cod_fiscal, cod_empresa, cod_loja, des_nome) values (4, 1, 10, 'Fiscal Beto');
            """);
        var repositorio = new NotificacaoRepositorio(_banco.Fabrica, 1, 10);

        Assert.Equal(new ContatoNotificacao("11999990000", "Chefe", true), Assert.Single(await repositorio.ContatosAsync()));
        // The contact seeded with flg_desconto true is the one returned for the actions list.
        Assert.True(Assert.Single(await repositorio.ContatosDosAtosAsync()).Desconto);
        Assert.Equal(new OperadorNotificacao("Ana", "ana@loja.com"), await repositorio.OperadorAsync(20));
        Assert.Equal("Fiscal Beto", await repositorio.FiscalAsync(4));
    }

    [Fact]
    public async Task LimpezaApagaSoEmpresasSemPendencia()
    {
        SemearLoja(1, 10);
        SemearLoja(2, 20);
        SemearLoja(3, 30);
        _banco.Executar("insert into tb_movimento_caixa (id, cod_empresa, cod_loja, flg_enviado) values (1, 3, 30, false)");

        // Cleaning keeps company 1 and tries every other company found.
        var resultados = await new LimpezaTerminal(_banco.Fabrica).LimparOutrasEmpresasAsync(1);

        // Company 2 has nothing pending and is removed. Company 3 is kept because of its one
        // unsent cash movement.
        Assert.Equal([new ResultadoLimpeza(2, true, 0), new ResultadoLimpeza(3, false, 1)], resultados.OrderBy(r => r.CodEmpresa));
        await using var conexao = await _banco.Fabrica.AbrirAsync();
        // Only the stores of companies 1 and 3 remain.
        Assert.Equal([1, 3], await conexao.QueryAsync<int>("select cod_empresa::int from tb_loja order by 1"));
    }
}
