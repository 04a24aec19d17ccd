/*
 * Covers the uploads. A sale goes up once; a resend after the register lost the first answer
 * counts as sent and keeps the ERP id; a withdrawal and an exchange voucher both reach the ERP.
 * The internal helpers build a one-item cart, save it as a sale and read its send state, and they
 * are meant for reuse.
 */
using Dapper;
using Pdv.Nucleo.Caixa;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;
using Xunit;

namespace Pdv.Tests.Sync;

/// <summary>O que o caixa gravou sobe pelo ServicoEnvioPendentes, como o sincronizador o chama.</summary>
[Collection(nameof(ErpDeTeste))]
public sealed class EnvioPendentesTeste
{
    [Fact]
    public async Task VendaSobeUmaVezSoEORepetidoDoErpContaComoEnviado()
    {
        await using var erp = await ErpDeTeste.IniciarAsync();
        await erp.CarregarTudoAsync();
        // Two units of the 24.90 product make the 49.80 total checked on the ERP side.
        var codVenda = await GravarVendaAsync(erp, "7891000000014", 2);

        Assert.Equal(1, (await erp.Envio().EnviarAsync()).VendasEnviadas);
        // The second call finds nothing pending, because the first call already marked the sale as
        // sent.
        Assert.Equal(0, (await erp.Envio().EnviarAsync()).VendasEnviadas);
        var noErp = Assert.Single(erp.Estado.Copia("vendas"));
        Assert.Equal(49.80m, (decimal)noErp["valTotal"]!);

        // A resposta do primeiro envio se perdeu: o ERP diz "já registrada" e a venda fica enviada.
        erp.Banco.Executar("update tb_venda set flg_enviado = false, cod_venda_origem = 0 where cod_venda = @codVenda", new { codVenda });
        // With flg_enviado reset and cod_venda_origem at 0, the sale looks as if it was never
        // sent. The ERP still holds only one sale, and the register stores the same ERP id as the
        // first time.
        var resumo = await erp.Envio().EnviarAsync();
        Assert.Equal((1, 0), (resumo.VendasEnviadas, resumo.Falhas));
        Assert.Single(erp.Estado.Copia("vendas"));
        Assert.Equal((true, (long)noErp["idVenda"]!), await LerEnvioAsync(erp, codVenda));
    }

    [Fact]
    public async Task SangriaEComprovanteDeTrocaSobemEOErpDevolveOComprovante()
    {
        await using var erp = await ErpDeTeste.IniciarAsync();
        await erp.CarregarTudoAsync();
        // A 50.00 withdrawal and a one-item exchange worth 8.49 are both recorded before a single
        // send.
        await new CaixaRepositorio(erp.Banco.Fabrica, 1, 1, 1, 1).RegistrarAsync("SANGRIA", 50m, "RETIRADA PARA O COFRE", 1);
        var troca = await new TrocaRepositorio(erp.Banco.Fabrica, 1, 1, 1, 1).RegistrarAsync(new TrocaParaRegistrar(
            TipoOperacaoTroca.Troca, "PRODUTO COM DEFEITO", [new ItemDevolucao(2, "FEIJAO CARIOCA 1KG", 1, 8.49m, 8.49m, 8.49m)]));

        var resumo = await erp.Envio().EnviarAsync();

        Assert.Equal(0, resumo.Falhas);
        Assert.Contains(erp.Estado.Copia("movimentoCaixa"), m => (string)m["tpoRegistro"]! == "SANGRIA" && (decimal)m["valTotal"]! == 50m);
        // The voucher is looked up on the ERP by its coupon number and must show 8.49, not yet
        // settled.
        var voucher = await new ServicoTroca(erp.Api).ConsultarAsync(troca.NumCupomTroca.ToString());
        Assert.Equal((8.49m, false), (voucher!.ValCupom, voucher.Quitado));
        await using var db = await erp.Banco.Fabrica.AbrirAsync();
        // bool_and is true only when every voucher row has flg_enviado set.
        Assert.True(await db.ExecuteScalarAsync<bool>("select bool_and(flg_enviado) from tb_comprovante_troca"));
    }

    internal static async Task<(IReadOnlyList<ItemVenda> Itens, FormaIncluida Dinheiro)> CarrinhoAsync(ErpDeTeste erp, string codigo, decimal qtd)
    {
        // The product is found by the code given, here a barcode; the ! relies on the full load
        // having brought it in.
        var produto = (await new ProdutoVendaRepositorio(erp.Banco.Fabrica, 1, 1).BuscarAutoAsync(codigo))!;
        var agora = DateTime.Now;
        var fiscal = await new ProdutoVendaRepositorio(erp.Banco.Fabrica, 1, 1).FiscalDoItemAsync(produto.CodImposto, "SP", false, 0);
        var carrinho = new CarrinhoVenda();
        // ProximaSeq numbers the item before it is added, and the total uses no discount.
        carrinho.Adicionar(ItemVenda.Registrar(carrinho.ProximaSeq, produto, qtd, produto.ValVenda, 0m, TipoDesconto.Valor,
            PrecificacaoItem.TotalDoItem(qtd, produto.ValVenda, 0m, TipoDesconto.Valor),
            PrecificacaoItem.PromocaoVigente(produto, agora), fiscal));
        // The money received equals the cart total, so the sale has no change.
        return (carrinho.Itens, new FormaIncluida { CodForma = 1, DesForma = "DINHEIRO", TpoForma = 0, ValRecebido = carrinho.TotalCupom, DtaVencimento = agora });
    }

    internal static async Task<long> GravarVendaAsync(ErpDeTeste erp, string codigo, decimal qtd, DadosNfeVenda? nfe = null)
    {
        var (itens, dinheiro) = await CarrinhoAsync(erp, codigo, qtd);
        var total = dinheiro.ValRecebido;
        var venda = new VendaParaGravar("", "", 0m, 0m, total, nfe is null ? null : 2, null, total, 0m, itens, [dinheiro], Nfe: nfe);
        return (await new VendaRepositorio(erp.Banco.Fabrica, 1, 1, 1, 1).GravarAsync(venda)).CodVenda;
    }

    internal static async Task<(bool Enviado, long IdErp)> LerEnvioAsync(ErpDeTeste erp, long codVenda)
    {
        await using var db = await erp.Banco.Fabrica.AbrirAsync();
        // cod_venda_origem is cast to bigint so that it maps onto the long in the tuple.
        return await db.QuerySingleAsync<(bool, long)>(
            "select flg_enviado, cast(cod_venda_origem as bigint) from tb_venda where cod_venda = @codVenda", new { codVenda });
    }
}
