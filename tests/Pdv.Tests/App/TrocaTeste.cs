/*
 * Exercises the exchange (F9). The first test makes an NFC-e cash sale, sends it to the ERP
 * through the cashier-sales window and imports it as the origin by coupon and date. It then sets
 * the client and reason, confirms with F3 and checks the stored voucher and the printed ticket.
 * The second test checks adding an item by typed code.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>A troca (F9) como o caixa a faz: a venda de origem importada do ERP, o cliente, o motivo e o vale impresso.</summary>
[Collection(nameof(InicioTeste))]
public sealed class TrocaTeste
{
    [AvaloniaFact]
    public async Task TrocaDaVendaDeOrigemComVale()
    {
        // The cash is opened by hand after the printer is configured, the reverse of the order
        // AbrirAsync uses.
        await using var s = await SessaoDeTeste.AbrirAsync(abrirCaixa: false);
        await s.ConfigurarImpressoraAsync();
        await s.AbrirCaixaAsync();
        // Products 1 and 2, paid with R$ 40,00 in cash and concluded as NFC-e with F9.
        await s.VenderAsync("40,00", Key.F9, "1", "2");
        // As vendas do caixa (F10) mandam ao ERP a venda pendente, de onde a troca a importa.
        var vendas = await s.TeclarEEsperarAsync<VendasCaixaWindow>(s.Principal, Key.F10);
        // The sale only reaches the ERP while the F10 window is open; the exchange imports it from
        // there.
        await AppDeTeste.EsperarAsync(() => s.Erp.Estado.Copia("vendas").Count == 1);
        s.Teclar(vendas, Key.Escape);
        await AppDeTeste.EsperarAsync(() => !vendas.IsVisible && s.Tela.InteracaoVendaHabilitada);

        var troca = await s.TeclarEEsperarAsync<TrocaWindow>(s.Principal, Key.F9);
        var vm = Assert.IsType<TrocaViewModel>(troca.DataContext);
        var origem = await s.TeclarEEsperarAsync<VendaOrigemWindow>(troca, Key.F2);
        SessaoDeTeste.Digitar(origem, "CampoCupom", "1");
        // Today's date, because the sale was just made.
        SessaoDeTeste.Digitar(origem, "CampoData", DateTime.Today.ToString("dd/MM/yyyy"));
        s.Teclar(origem, Key.Enter);
        // Both sold items must come back from the import.
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado && vm.Itens.Count == 2);
        await s.EscolherClienteAsync(troca, "MARIA");
        SessaoDeTeste.Digitar(troca, "CampoMotivo", "TAMANHO ERRADO");
        s.Teclar(troca, Key.F3);

        await AppDeTeste.EsperarAsync(() => !troca.IsVisible);
        Assert.Equal("Troca registrada.", s.Tela.Mensagem);
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        var (vale, valor, cliente) = await db.QuerySingleAsync<(long, decimal, long)>(
            "select num_cupom, val_cupom, cod_cliente from tb_comprovante_troca where des_motivo = 'TAMANHO ERRADO'");
        // 32.89 is the origin sale's value, and client 2 is the MARIA chosen above.
        Assert.Equal((32.89m, 2L), (valor, cliente));
        var ticket = s.Impresso()[^1];
        // The voucher number follows ESC/POS control bytes in the ticket, so the expected text
        // includes them.
        foreach (var texto in new[] { "COMPROVANTE DE TROCA", $"Voucher:   \u001bE\0{vale}", "CUPOM 1", "MARIA DA SILVA",
                     "ARROZ TIPO 1 5KG", "FEIJAO CARIOCA 1KG", "R$ 32,89", "TAMANHO ERRADO" })
            Assert.Contains(texto, ticket);
    }

    /// <summary>O código lido: o Tab (sem produto no combo) prepara pelo código; o Enter inclui.</summary>
    [AvaloniaFact]
    public async Task CodigoDigitadoPreparaNoTabEIncluiNoEnter()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        var troca = await s.TeclarEEsperarAsync<TrocaWindow>(s.Principal, Key.F9);
        var vm = Assert.IsType<TrocaViewModel>(troca.DataContext);
        SessaoDeTeste.Digitar(troca, "CampoCodigoEntrada", "1");
        // Tab with only a code typed prepares product 1 as the entry product without adding it.
        s.Teclar(troca, Key.Tab);
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado && vm.ProdutoEntrada is not null);
        SessaoDeTeste.Digitar(troca, "CampoCodigoEntrada", "2");
        // Enter with code 2 adds an item; the item that lands is FEIJAO, code 2, not the product
        // prepared on Tab.
        s.Teclar(troca, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado && vm.Itens.Count == 1);
        Assert.Equal("FEIJAO CARIOCA 1KG", vm.Itens[0].Descricao);
    }
}
