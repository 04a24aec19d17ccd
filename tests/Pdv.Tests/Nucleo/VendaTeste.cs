/*
 * Covers the sale core against a test database. One test builds a cart from an exploded kit and a
 * scale label, spreads an overall discount and reads the saved sale back. Other tests cover the
 * non-fiscal query filter, the voucher counter of a two-digit caixa, and the mirroring of ERP
 * quotes, including a consignment settlement that races a concurrent write. Each test creates its
 * own BancoDeTeste and inserts only the tb_pdv, product or quote rows it needs, always for empresa
 * 1 and loja 1.
 */
using Dapper;
using Pdv.Nucleo.Venda;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Nucleo;

public sealed class VendaTeste
{
    [Fact]
    public async Task CarrinhoComKitPesadoEDescontoEGravadoELidoDeVolta()
    {
        using var banco = new BancoDeTeste();
        // Kit 10 lists carvão at 18 and sal at a composition price of 0, so sal must fall back to
        // its registered price of 6; picanha carries EAN 123 for the scale label.
        await using (var conexao = await banco.Fabrica.AbrirAsync())
            await conexao.ExecuteAsync("""
                insert into tb_pdv (cod_empresa, cod_loja, num_pdv, num_ultimo_cupom) values (1, 1, 1, 0);
                insert into tb_produto (cod_plu, cod_empresa, cod_loja, flg_status, cod_interno, cod_ean, des_produto, unidade, val_venda, flg_kit, flg_envia_balanca, tporegistro)
                values (10, 1, 1, true, 'KIT', '', 'Kit churrasco', 'UN', 30, true, false, 'P'),
                       (11, 1, 1, true, 'CARVAO', '', 'Carvao', 'UN', 20, false, false, 'P'),
                       (12, 1, 1, true, 'SAL', '', 'Sal grosso', 'UN', 6, false, false, 'P'),
                       (20, 1, 1, true, 'PICANHA', '123', 'Picanha', 'KG', 80, false, true, 'P');
                insert into tb_producao_kit_item (cod_empresa, cod_loja, cod_produto_capa, cod_plu, qtd_item, val_venda)
                values (1, 1, 10, 11, 1, 18), (1, 1, 10, 12, 2, 0);
                """);
        var produtos = new ProdutoVendaRepositorio(banco.Fabrica, 1, 1);
        var agora = DateTime.Now;
        var carrinho = new CarrinhoVenda();

        // Um kit digitado vira os componentes, com o preço da composição ou o do cadastro.
        var kit = await produtos.BuscarAutoAsync("KIT");
        // Each component's own record is looked up by the code ExplosaoKit gives and added in the
        // same order as the components.
        var componentes = await produtos.KitItensAsync(kit!.CodPlu);
        var cadastros = new List<ProdutoParaVenda?>();
        foreach (var componente in componentes)
            cadastros.Add(await produtos.BuscarAutoAsync(ExplosaoKit.CodigoDoComponente(componente)));
        // For one kit, Montar yields carvão 1 × 18 and sal 2 × 6, as the read-back assertion below
        // expects.
        foreach (var linha in ExplosaoKit.Montar(componentes, cadastros, 1, agora).Linhas)
            carrinho.Adicionar(Registrar(carrinho, linha.Produto, linha.Quantidade, linha.PrecoUnitario, agora));

        // Etiqueta de balança: código 0123, 1,250 kg.
        var codigo = "2001230012500";
        // The check digit is recomputed from the first 12 digits, so the label is a valid EAN-13
        // whatever last digit was written above.
        codigo = codigo[..12] + EtiquetaBalanca.Ean13Dv(codigo[..12]);
        var etiqueta = EtiquetaBalanca.Desmembrar("20CCCCPPPPPPD", codigo);
        // Leading zeros are trimmed so that code 0123 matches the EAN 123 stored for picanha.
        var pesado = await produtos.BuscarPorEanAsync(etiqueta.Codigo.TrimStart('0'));
        // The label gives 1.25 kg at 80, so this item totals 100.
        var valores = PrecificacaoItem.AplicarEtiqueta(etiqueta, pesado!, agora, 1);
        carrinho.Adicionar(Registrar(carrinho, pesado!, valores.Qtd, valores.PrecoUnitario, agora));

        // Before the discount the cart totals 18 + 12 + 100 = 130; the overall discount of 13 is
        // spread over the items, leaving 117.
        carrinho.RatearDescontoAcrescimoGeral(13m, 0m);
        Assert.Equal(130m - 13m, carrinho.TotalCupom);

        var dinheiro = new FormaIncluida { CodForma = 1, DesForma = "DINHEIRO", TpoForma = 0, ValRecebido = 117m, DtaVencimento = agora };
        // The cash received equals the net total, so no change is due.
        var venda = new VendaParaGravar("", "", carrinho.TotalDescontoVenda, 0m, carrinho.TotalCupom, null, null,
            117m, 0m, carrinho.Itens, [dinheiro]);
        var gravada = await new VendaRepositorio(banco.Fabrica, 1, 1, 1, 1).GravarAsync(venda);

        // Reading back through VendasCaixaRepositorio checks that the header, the lines and the
        // discount survive the round trip, and that the item totals still add up to 117 after the
        // split.
        var lida = await new VendasCaixaRepositorio(banco.Fabrica, 1, 1, 1, 1).DetalharAsync(gravada.CodVenda);
        // This is the first receipt of PDV 1 because its counter starts at 0.
        Assert.Equal(1, gravada.NumCupom);
        Assert.Equal(117m, lida!.Resumo.Total);
        Assert.Equal(13m, lida.Resumo.Desconto);
        Assert.Equal(
            [("CARVAO", 1m, 18m), ("SAL", 2m, 6m), ("PICANHA", 1.25m, 80m)],
            lida.Itens.Select(i => (i.CodInterno, i.Quantidade, i.ValorUnitario)));
        Assert.Equal(117m, lida.Itens.Sum(i => i.Total));
    }

    [Fact]
    public async Task FiltroNaoFiscalDeixaDeForaAVendaComNfe()
    {
        using var banco = new BancoDeTeste();
        banco.Executar("insert into tb_pdv (cod_empresa, cod_loja, num_pdv, num_ultimo_cupom) values (1, 1, 1, 0)");
        var vendas = new VendaRepositorio(banco.Fabrica, 1, 1, 1, 1);
        var agora = DateTime.Now;
        var dinheiro = new FormaIncluida { CodForma = 1, DesForma = "DINHEIRO", TpoForma = 0, ValRecebido = 10m, DtaVencimento = agora };
        // Both sales are identical; only the second is later flagged as NF-e directly in the
        // table.
        var comum = await vendas.GravarAsync(new VendaParaGravar("", "", 0m, 0m, 10m, null, null, 10m, 0m, [], [dinheiro]));
        var nfe = await vendas.GravarAsync(new VendaParaGravar("", "", 0m, 0m, 10m, null, null, 10m, 0m, [], [dinheiro]));
        banco.Executar($"update tb_venda set flg_nfe = true where cod_venda = {nfe.CodVenda}");

        // A venda com NF-e é do filtro NF-e, não do não fiscal.
        var pagina = await new VendasCaixaRepositorio(banco.Fabrica, 1, 1, 1, 1).ConsultarAsync(new ConsultaVendasCaixa(
            agora.AddDays(-1), agora.AddDays(1), null, SituacaoVendaCaixa.Todas, EnvioVendaCaixa.Todos, TipoVendaCaixa.NaoFiscal, 1, 50));
        Assert.Equal([comum.CodVenda], pagina.Itens.Select(v => v.CodVenda));
    }

    [Fact]
    public async Task VoucherDeCaixaComDoisDigitosSegueOContador()
    {
        using var banco = new BancoDeTeste();
        banco.Executar("insert into tb_pdv (cod_empresa, cod_loja, num_pdv, num_ultimo_cupom_troca) values (1, 1, 12, 121)");

        // O caixa 12 já emitiu o 121: o cashback e o vale presente seguem 122, 123.
        var vendas = new VendaRepositorio(banco.Fabrica, 1, 1, 12, 1);
        // The cashback voucher takes the next value after num_ultimo_cupom_troca.
        Assert.Equal(122, await vendas.ProximoVoucherCashbackAsync());
        Assert.Equal("123", Pdv.Nucleo.Caixa.ValePresente.GerarNumero(12, 122));
    }

    [Fact]
    public async Task ReenvioDoErpSemItensTrocaOsPagamentosDoEspelho()
    {
        using var banco = new BancoDeTeste();
        var repo = new OrcamentoRepositorio(banco.Fabrica, 1, 1, 1, 1);
        var dinheiro = new PagamentoOrcamento(1, "DINHEIRO", 0, 30m, DateTime.Today, 0, 1, 0, 0m);
        var documento = new OrcamentoEspelho(77, 5, 1, DateTime.Today, null, 0, 0, "", "", 0m, 0m, 30m, false, [], [dinheiro]);
        // The first mirror stores the quote with a single cash payment of 30.
        await repo.EspelharAsync(documento);

        // O ERP reenvia o documento já enviado com o pagamento mudado e sem a lista de itens.
        var cod = await repo.EspelharAsync(documento with { Itens = null!, Formas = [dinheiro with { ValPagamento = 20m }] });

        // After the resend only the 20 payment remains, so payments are replaced rather than
        // added, even though the item list came as null.
        await using var conexao = await banco.Fabrica.AbrirAsync();
        Assert.Equal([20m], await conexao.QueryAsync<decimal>(
            "select val_pagamento from tb_pre_venda_financeiro where cod_venda = @cod", new { cod }));
    }

    [Fact]
    public async Task BaixaDoConsignadoLidaAntesDeOutraGravarNaoApagaAsDevolucoesDela()
    {
        using var banco = new BancoDeTeste();
        var repo = new OrcamentoRepositorio(banco.Fabrica, 1, 1, 1, 1, "C");
        var camisa = new ItemOrcamentoEspelho(1, 10, 5m, 10m, 0m, 0m, 0m, 0m, 50m, "CAMISA", false, "Em Aberto");
        var cod = await repo.EspelharAsync(new OrcamentoEspelho(77, 5, 1, DateTime.Today, null, 0, 0, "", "", 0m, 0m, 50m, false, [camisa]));

        // Outra baixa trava a capa e devolve 1 camisa; esta lê antes dela gravar (fatura 3, devolve 2).
        await using var outra = await banco.Fabrica.AbrirAsync();
        // This transaction locks the quote header with FOR UPDATE and holds the lock until commit.
        await using var tx = await outra.BeginTransactionAsync();
        await outra.ExecuteAsync("select 1 from tb_pre_venda where cod_venda = @cod for update", new { cod }, tx);
        // The settlement is started without being awaited so that it can block on that lock.
        var esta = repo.AplicarBaixaConsignadoAsync(cod, [new BaixaItemConsignado(1, 3m)]);
        // Polls every 20 ms until some session in this database waits on a lock, or until the
        // settlement has already finished, so the competing write lands only after the settlement
        // has read its quantities.
        await using (var olhar = await banco.Fabrica.AbrirAsync())
            while (!esta.IsCompleted && await olhar.ExecuteScalarAsync<long>(
                       "select count(*) from pg_stat_activity where datname = current_database() and wait_event_type = 'Lock'") == 0)
                await Task.Delay(20);
        // The competing settlement returns 1 shirt and commits, which releases the lock.
        await outra.ExecuteAsync("update tb_pre_venda_item set qtd_devolvido_condicional = 1 where cod_venda = @cod", new { cod }, tx);
        await tx.CommitAsync();

        // The blocked settlement must fail with InvalidOperationException, and the committed
        // return of 1 must remain in place.
        await Assert.ThrowsAsync<InvalidOperationException>(() => esta);
        Assert.Equal(1m, await outra.ExecuteScalarAsync<decimal>(
            "select qtd_devolvido_condicional from tb_pre_venda_item where cod_venda = @cod", new { cod }));
    }

    /// <summary>
    /// Registers a cart line at the cart's next sequence with no item discount, a total computed by
    /// PrecificacaoItem, the promotion in force at agora and empty fiscal data.
    /// </summary>
    private static ItemVenda Registrar(CarrinhoVenda carrinho, ProdutoParaVenda produto, decimal qtd, decimal preco, DateTime agora) =>
        ItemVenda.Registrar(carrinho.ProximaSeq, produto, qtd, preco, 0m, TipoDesconto.Valor,
            PrecificacaoItem.TotalDoItem(qtd, preco, 0m, TipoDesconto.Valor),
            PrecificacaoItem.PromocaoVigente(produto, agora), FiscalDoItem.Vazio);
}
