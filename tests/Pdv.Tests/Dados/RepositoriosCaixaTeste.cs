/*
 * Checks the cash-register repositories against a test database seeded with one store (company 1,
 * store 10), user 20, customer 100 and two payment forms. The first test adds one full shift on
 * register 2 and reads every closing total back. The second test writes a blind closing and reads
 * it back. The last two run a receivable payment through the new and the old repositories, from
 * loading titles to marking the payment sent. Each test gets its own BancoDeTeste, which Dispose
 * releases.
 */
using Pdv.Dados.Repositorios;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Dados;

public class RepositoriosCaixaTeste : IDisposable
{
    /// <summary>
    /// Every row the tests insert is dated between these two instants (08:00 and 18:00 today), so
    /// the same pair is passed as the period to every query.
    /// </summary>
    private static readonly DateTime Abertura = DateTime.Today.AddHours(8);
    private static readonly DateTime Fechamento = DateTime.Today.AddHours(18);

    /// <summary>
    /// A new database per test instance, so rows seeded by one test never reach another.
    /// </summary>
    private readonly BancoDeTeste _banco = new();

    public RepositoriosCaixaTeste() => _banco.Executar("""
        insert into tb_loja (id, cod_empresa, flg_modulo_financeiro, tpo_modulo_financeiro_atual, val_juros_financeiro, val_multa_financeiro)
        values (10, 1, true, ' novo ', 1, 2);
        insert into tb_perfil_usuario (id, bolpdvrecebimento) values (5, true);
        insert into tb_usuario (id, cod_empresa, cod_loja, des_email) values (20, 1, 10, ' ana@loja.com ');
        insert into tb_pessoa (cod_pessoa, cod_empresa, cod_loja, cod_interno, des_nome, num_cpf, tpo_parceiro)
        values (100, 1, 10, 55, 'MARIA SILVA', '123.456.789-09', 'C');
        insert into tb_financeiro_forma_pagamento (cod_forma, cod_empresa, cod_loja, des_forma, tpo_forma)
        values (1, 1, 10, 'DINHEIRO', 0), (2, 1, 10, 'CARTAO', 2);
        """);

    public void Dispose() => _banco.Dispose();

    [Fact]
    public async Task FechamentoSomaOTurnoDoOperador()
    {
        // The shift for user 20 on register 2: an opening of 100, a withdrawal of 30 an hour
        // later, and a closing at 18:00. One sale of 45 was paid with 50 cash and gave 5 change.
        // There is also an exchange voucher of 12 and a card receipt of 80.
        _banco.Executar("""
            insert into tb_movimento_caixa (id, cod_empresa, cod_loja, num_caixa, cod_usuario_cadastro, tpo_registro, des_motivo, val_total, cod_forma_pagamento, dta_movimentacao)
            values (1, 1, 10, 2, 20, 'ABERTURA', 'FUNDO', 100, 1, @abertura),
                   (2, 1, 10, 2, 20, 'SANGRIA', 'BANCO', 30, 1, @abertura + interval '1 hour'),
                   (3, 1, 10, 2, 20, 'FECHAMENTO', '', 0, 1, @fechamento);
            insert into tb_vendedor (cod_vendedor, cod_empresa, cod_loja, des_nome) values (3, 1, 10, 'JOAO');
            insert into tb_produto (cod_plu, cod_empresa, cod_loja, des_produto) values (7, 1, 10, 'CAFE');
            insert into tb_venda (cod_venda, cod_empresa, cod_loja, num_caixa, cod_usuario_cadastro, cod_vendedor, flg_cancelado, val_troco, val_total, dta_venda, dta_cadastro)
            values (50, 1, 10, 2, 20, 3, false, 5, 45, @abertura + interval '2 hour', @abertura + interval '2 hour');
            insert into tb_venda_item (cod_item, cod_venda, cod_empresa, cod_loja, num_caixa, cod_produto, qtd_item, subtotal, val_desconto, val_desconto_venda, dta_cadastro)
            values (1, 50, 1, 10, 2, 7, 3, 45, 1, 2, @abertura + interval '2 hour');
            insert into tb_venda_financeiro (cod_pagamento, cod_venda, cod_empresa, cod_loja, num_caixa, cod_usuario_cadastro, cod_forma_pagamento, val_pagamento, val_troco, dta_venda, dta_cadastro)
            values (1, 50, 1, 10, 2, 20, 1, 50, 5, @abertura + interval '2 hour', @abertura + interval '2 hour');
            insert into tb_comprovante_troca (id, cod_empresa, cod_loja, num_caixa, cod_usuario_cadastro, num_cupom, val_cupom, dta_cadastro)
            values (1, 1, 10, 2, 20, '77', 12, @abertura + interval '3 hour');
            insert into tb_fechamento_recebimento (id, cod_empresa, cod_loja, num_caixa, cod_usuario_cadastro, cod_forma_pagamento, val_recebido, val_troco, dta_cadastro)
            values (1, 1, 10, 2, 20, 2, 80, 0, @abertura + interval '4 hour');
            """, new { abertura = Abertura, fechamento = Fechamento });
        // Built with the same 1, 10 and 2 that the seeded rows carry in cod_empresa, cod_loja and
        // num_caixa, so all the rows above fall inside its scope.
        var repositorio = new FechamentoRepositorio(_banco.Fabrica, 1, 10, 2);

        Assert.Equal("DINHEIRO", await repositorio.FormaDinheiroAsync());
        // Only the tb_fechamento_recebimento row (form 2, value 80) shows up here, not the cash
        // sale.
        Assert.Equal([("CARTAO", 80m)], await repositorio.RecebimentosAsync(20, Abertura, Fechamento));
        Assert.Equal(5m, await repositorio.TrocoAsync(20, Abertura, Fechamento));
        // The cash line pairs the form's name with its tpo_forma (0) and the 50 paid, not the 45
        // sale total.
        Assert.Equal([("DINHEIRO", 0L, 50m)], await repositorio.VendasAsync(20, Abertura, Fechamento));
        // The opening row's des_motivo "FUNDO" and value 100 come back as the cash fund.
        Assert.Equal([("FUNDO", 100m)], await repositorio.FundoDeCaixaAsync(20, Abertura, Fechamento));
        var sangria = Assert.Single(await repositorio.MovimentosAsync("SANGRIA", 20, Abertura, Fechamento));
        Assert.Equal(("DINHEIRO", 30m), (sangria.FormaPagamento, sangria.Total));
        Assert.Equal([("77", 12m)], await repositorio.TrocasAsync(20, Abertura, Fechamento));
        Assert.Equal(5m, await repositorio.DescontoAsync(20, Abertura, Fechamento));
        Assert.Equal(1, await repositorio.QtdVendasAsync(20, Abertura, Fechamento));
        Assert.Equal([("JOAO", 45m)], await repositorio.VendedoresAsync(20, Abertura, Fechamento));
        Assert.Equal([("CAFE", 3m, 45m)], await repositorio.ProdutosVendidosAsync(20, Abertura, Fechamento));
        // Both registered forms are listed with their tpo_forma, CARTAO (2) before DINHEIRO (0).
        Assert.Equal([("CARTAO", 2), ("DINHEIRO", 0)], await repositorio.FormasFechamentoCegoAsync(20, Abertura, Fechamento));
        // The single opening is returned with its own date, the closing date, the user and the
        // trimmed email of user 20.
        Assert.Equal(new AberturaParaReimpressao(Abertura, Fechamento, 20, "ana@loja.com"),
            Assert.Single(await repositorio.AberturasParaReimpressaoAsync(Abertura, Fechamento)));
    }

    [Fact]
    public async Task FechamentoCegoGravaELeDeVolta()
    {
        var repositorio = new FechamentoRepositorio(_banco.Fabrica, 1, 10, 2);

        // One row per form: the name, the form type and four amounts, which must come back in the
        // same order and values.
        await repositorio.GravarFechamentoCegoAsync(20, Abertura, Fechamento, [("DINHEIRO", 0, 150m, 120m, 20m, 140m)]);

        Assert.Equal([("DINHEIRO", 0, 150m, 120m, 20m, 140m)], await repositorio.FechamentoCegoGravadoAsync(20, Abertura, Fechamento));
    }

    [Fact]
    public async Task RecebimentoQuitaParcelasDoSnapshotEFicaPendenteDeEnvio()
    {
        var repositorio = new RecebimentoRepositorio(_banco.Fabrica, 1, 10, 2, 20);
        // ' novo ' from the constructor's seed comes back trimmed and upper-cased.
        Assert.Equal((true, "NOVO"), await repositorio.ModuloFinanceiroAsync());
        Assert.Equal((1m, 2m), await repositorio.JurosMultaAsync());
        Assert.True(await repositorio.PerfilPermiteAsync(5));
        // The search combines cod_interno 55 with a lower-case "maria", and it still finds 'MARIA
        // SILVA', so the name match ignores case.
        Assert.Equal(100, Assert.Single(await repositorio.BuscarClientesAsync(55, "maria")).CodPessoa);
        Assert.Equal("MARIA SILVA", (await repositorio.BuscarClientePorCodigoAsync(100))!.Nome);

        // The snapshot dates are strings in day-month-year form; "10-02-2024 00:00" must come back
        // as 10 February 2024.
        await repositorio.SubstituirSnapshotAsync([new TituloImportado
        {
            Id = 900, IdTituloCapa = 90, NumParcela = 1, QtdParcela = 2, TpoTitulo = "R", ValParcela = 80, ValRestante = 80,
            DtaEmissao = "01-01-2024", DtaVencimento = "10-02-2024 00:00", Empresa = 1, Loja = 10
        }]);
        // A due date in February 2024 is already past, so the title passes the overdue-only
        // filter.
        var titulo = Assert.Single(await repositorio.TitulosAbertosAsync(null, null, apenasVencidos: true));
        Assert.Equal((900L, 90L, new DateTime(2024, 2, 10), 80m), (titulo.Id, titulo.IdTituloCapa, titulo.DtaVencimento, titulo.ValRestante));

        // The lot number comes from the repository before the payment is built, and it is carried
        // inside QuitacaoCaixa.
        var lote = await repositorio.ProximoLoteAsync();
        var gravada = await repositorio.GravarQuitacaoAsync(new QuitacaoCaixa(lote, DateTime.Today, 1, "DINHEIRO", 100m, 20m, 100, "MARIA SILVA",
            [new ParteQuitada(900, 90, 1, titulo.DtaVencimento, 80m, 0m, 0m, 80m, 80m)]));

        var pendente = Assert.Single(await repositorio.PendentesDeEnvioAsync());
        // The pending row is the one id returned by the save, tied to title item 900, for 80 in
        // form 1.
        Assert.Equal((Assert.Single(gravada.Ids), 900L, 80m, 1), (pendente.Id, pendente.CodFinanceiroTituloItem, pendente.ValRecebido, pendente.CodFormaPagamento));
        await repositorio.MarcarQuitacaoEnviadaAsync(pendente.Id);
        Assert.Equal(0, await repositorio.QuitacoesNaoEnviadasAsync());
        // One row is updated, which shows the payment also wrote a single RECEBIMENTO cash
        // movement of 80. The update sets that row back to unsent.
        Assert.Equal(1, _banco.Executar("update tb_movimento_caixa set flg_enviado = false where tpo_registro = 'RECEBIMENTO' and val_total = 80"));
    }

    [Fact]
    public async Task RecebimentoAntigoQuitaComResidualEHaverEListaOLote()
    {
        // Form 3 exists only in this test; the first cached title below refers to 3, and the
        // second refers to 99, which has no registered form.
        _banco.Executar("insert into tb_financeiro_forma_pagamento (cod_forma, cod_empresa, cod_loja, des_forma, tpo_forma) values (3, 1, 10, 'CREDIARIO', 1)");
        var repositorio = new RecebimentoAntigoRepositorio(_banco.Fabrica, 1, 10, 2, 20);
        // Two titles for customer 100, each for 90. They differ in parcel number, due date and the
        // 3 versus 99 value.
        await repositorio.SubstituirCacheAsync([
            new TituloDoErpAntigo(700, "VENDA 1", "R", 2, 1, "M", 100, null, null, new DateTime(2024, 1, 1), new DateTime(2024, 2, 1),
                0m, 90m, 0m, 0m, 90m, false, "", 1, 3, 1, 10),
            new TituloDoErpAntigo(701, "VENDA 2", "R", 2, 2, "M", 100, null, null, new DateTime(2024, 1, 1), new DateTime(2024, 3, 1),
                0m, 90m, 0m, 0m, 90m, false, "", 1, 99, 1, 10)]);

        // Only title 700 is listed, and the name comes from the seeded tb_pessoa row for customer
        // 100.
        var titulo = Assert.Single(await repositorio.TitulosAbertosAsync(100, null, null, apenasVencidos: true));
        Assert.Equal((700L, "MARIA SILVA", 2), (titulo.CodTitulo, titulo.DesNome, titulo.QtdMeses));
        // The title left out of the list above is counted here as hidden by its form, even with
        // the overdue filter off.
        Assert.Equal(1, await repositorio.OcultosPorFormaAsync(100, null, null, apenasVencidos: false));

        var lote = await repositorio.ProximoLoteAsync();
        // Of the 90 owed, 60 is paid, 30 goes to a new residual title with the note "resto", and
        // 10 goes to the customer's credit.
        var gravada = await repositorio.GravarQuitacaoAsync(new QuitacaoAntiga(lote, DateTime.Today, 1, 60m, 0m,
            [new QuitadoAntigo(titulo, 90m, 90m, 60m, "", "")], new ResidualAntigo(titulo, 30m, "resto"), new HaverDoRecebimento(100, 10m)));

        // Two unsent rows: the settled title 700 and the new residual title.
        Assert.Equal(2, await repositorio.QuitacoesNaoEnviadasAsync());
        var pendentes = await repositorio.PendentesDeEnvioAsync();
        // The settled title carries the 60 paid, the lot and register 2. The residual carries 0
        // and no lot or register.
        Assert.Equal([(700L, 60m, (long?)lote, (long?)2), (gravada.CodTituloResidual, 0m, null, null)],
            pendentes.Select(p => (p.CodTitulo, p.ValRecebido, p.NumLotePdv, p.NumCaixa)));
        Assert.Equal(700, Assert.Single(await repositorio.TitulosDoLoteAsync(lote)).CodTitulo);
        Assert.Equal((lote, 2L, 60m), Assert.Single(await repositorio.LotesRecebidosAsync(100, null, null)) is var l ? (l.NumLotePdv, l.NumCaixa, l.ValRecebido) : default);
        Assert.Equal(("DINHEIRO", 2L), Assert.Single(await repositorio.ItensDoLoteAsync(lote)) is var i ? (i.DesForma, i.NumCaixa) : default);

        // Marking the settled one sent and unmarking the residual leaves exactly one unsent
        // payment.
        await repositorio.MarcarEnviadoAsync(gravada.IdsQuitados[0]);
        await repositorio.DesmarcarEnviadoAsync(gravada.IdResidual);
        Assert.Equal(1, await repositorio.QuitacoesNaoEnviadasAsync());
        // One row is updated, which shows the save wrote a single SAIDA credit movement of 10. The
        // update sets that row back to unsent.
        Assert.Equal(1, _banco.Executar("update tb_haver_cliente set flg_enviado = false where des_tipo = 'SAIDA' and val_haver = 10"));
    }
}
