/*
 * Tests the register's F10 sales list against sales completed earlier in the same session.
 * AbrirComVendasAsync configures the printer, opens the register and finishes one NFC-e sale per
 * code. AbrirVendasAsync then opens the list and waits until pending sales were sent and the list
 * was filled. Actions are driven by mouse clicks translated into window coordinates and by keys.
 * Printouts are checked through the session's record of printed text, counted before each action.
 */
using System.Xml;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Stubs;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>As vendas do caixa (F10) como o caixa as usa: pesquisa, prévia, ações da linha e cancelamento.</summary>
[Collection(nameof(InicioTeste))]
public sealed class VendasCaixaTeste
{
    [AvaloniaFact]
    public async Task PesquisaEPreviaPeloEnterNaLinha()
    {
        // Codes 1 and 2 give two sales, numbered 1 and 2 in that order.
        await using var s = await AbrirComVendasAsync("1", "2");
        var (vendas, vm) = await AbrirVendasAsync(s);
        Assert.Equal(2, vm.Vendas.Count);

        SessaoDeTeste.Digitar(vendas, "CampoBusca", "2");
        s.Teclar(vendas, Key.Enter);
        // Searching "2" leaves only the second sale, the one with the 7,99 item.
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado && vm.Vendas.Count == 1);
        ClicarNaLinha(vendas);
        // Enter opens the preview only once a row has been clicked and so selected.
        var previa = await s.TeclarEEsperarAsync<PreviewCupomWindow>(vendas, Key.Enter);

        Assert.Equal("DANFE NFC-e", previa.FindControl<TextBlock>("Titulo")!.Text);
        var linhas = previa.FindControl<StackPanel>("Bobina")!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(linhas, t => t?.StartsWith("NFC-e nº 2 ") == true);
        Assert.Contains("    1 UN x 7,99                           7,99", linhas);
    }

    [AvaloniaFact]
    public async Task AcoesDaLinhaReimprimemDaoValeTrocaEDuplicam()
    {
        await using var s = await AbrirComVendasAsync("1");
        var (vendas, vm) = await AbrirVendasAsync(s);
        // The baseline makes each action below prove it added exactly one printout.
        var impressos = s.Impresso().Length;

        // O menu aberto numa linha ainda não escolhida fica aberto enquanto o detalhe carrega.
        ClicarNoItem(await AbrirAcoesAsync(vendas, vm), "REIMPRIMIR");
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == impressos + 1);
        Assert.Contains("DANFE NFC-e", s.Impresso()[^1]);
        Assert.Contains("1 UN x 24,90", s.Impresso()[^1]);

        await AbrirAcoesAsync(vendas, vm);
        // With the actions menu open, T leads to the gift voucher window, where F2 prints.
        s.Teclar(vendas, Key.T);
        s.Teclar(await s.JanelaAsync<CupomPresenteWindow>(), Key.F2);
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == impressos + 2);
        Assert.Contains("COMPROVANTE VALE TROCA", s.Impresso()[^1]);

        ClicarNoItem(await AbrirAcoesAsync(vendas, vm), "DUPLICAR");
        // Duplicating closes the list and loads the sale's single item into the sale screen.
        await AppDeTeste.EsperarAsync(() => !vendas.IsVisible && s.Tela.Linhas.Count == 1);
        Assert.StartsWith("Venda duplicada", s.Tela.Mensagem);
    }

    [AvaloniaFact]
    public async Task CancelamentoDaVendaComNfceNaSefaz()
    {
        await using var s = await AbrirComVendasAsync("1");
        var (vendas, vm) = await AbrirVendasAsync(s);

        ClicarNaLinha(vendas);
        // F10 inside the list cancels the selected sale. It first asks for fiscal authorization,
        // then for two confirmations, the first naming coupon 1.
        var fiscal = await s.TeclarEEsperarAsync<FiscalCaixaWindow>(vendas, Key.F10);
        await s.AutorizarFiscalAsync(fiscal);
        var certeza = await s.JanelaAsync<ConfirmacaoWindow>();
        Assert.Equal("Você tem certeza que deseja cancelar o cupom 1?", certeza.FindControl<TextBlock>("Mensagem")!.Text);
        s.Teclar(certeza, Key.Enter);
        s.Teclar(await s.JanelaAsync<ConfirmacaoWindow>(), Key.Enter);
        await s.FecharAvisoAsync("Venda cancelada com sucesso");

        await AppDeTeste.EsperarAsync(() => !vm.Ocupado && vm.Vendas.Count == 1);
        Assert.Equal("CANCELADA", vm.Vendas[0].SituacaoTexto);
        Assert.Contains("CANCELAMENTO DE CUPOM", s.Impresso()[^1]);
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        // Reads the NFC-e key stored with the sale and builds a status query for the fiscal
        // service stub.
        var chave = await db.QuerySingleAsync<string>("select des_chave_nfce from tb_venda");
        var consulta = new XmlDocument();
        consulta.LoadXml($"<consSitNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>2</tpAmb><chNFe>{chave}</chNFe></consSitNFe>");
        // Status 101 must come back for that key, so the cancellation reached the stub and not
        // only the local list.
        Assert.Contains("<cStat>101</cStat>", EstadoSefaz.De(s.Erp.App).Consultar(consulta.DocumentElement!));
    }

    /// <summary>A sessão com a térmica configurada e uma venda NFC-e (F9, em dinheiro) por código dado.</summary>
    private static async Task<SessaoDeTeste> AbrirComVendasAsync(params string[] codigos)
    {
        // The register stays closed at first so the printer is configured before it opens.
        var s = await SessaoDeTeste.AbrirAsync(abrirCaixa: false);
        await s.ConfigurarImpressoraAsync();
        await s.AbrirCaixaAsync();
        foreach (var codigo in codigos)
            await s.VenderAsync("50,00", Key.F9, codigo);
        return s;
    }

    /// <summary>F10; a tela manda as vendas pendentes ao ERP ao abrir e refaz a pesquisa.</summary>
    private static async Task<(VendasCaixaWindow, VendasCaixaViewModel)> AbrirVendasAsync(SessaoDeTeste s)
    {
        var vendas = await s.TeclarEEsperarAsync<VendasCaixaWindow>(s.Principal, Key.F10);
        var vm = Assert.IsType<VendasCaixaViewModel>(vendas.DataContext);
        // QtdPendentes 0 confirms the send to the ERP finished before the list is used.
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado && vm.Vendas.Count > 0 && vm.QtdPendentes == 0);
        return (vendas, vm);
    }

    /// <summary>Clica em AÇÕES ▾ da linha e espera o detalhe carregado (os itens se habilitam); o menu segue aberto.</summary>
    private static async Task<ContextMenu> AbrirAcoesAsync(VendasCaixaWindow vendas, VendasCaixaViewModel vm)
    {
        // The first wait keeps the click from landing during a reload; the second covers the
        // detail loaded by opening the menu.
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado);
        SessaoDeTeste.Clicar(vendas, "AÇÕES ▾");
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado);
        // Exactly one open context menu must exist, the one from the clicked button.
        return Assert.Single(vendas.GetVisualDescendants().OfType<ContextMenu>(), m => m.IsOpen);
    }

    private static void ClicarNaLinha(VendasCaixaWindow vendas) =>
        ClicarEm(vendas, vendas.GetVisualDescendants().OfType<ListBoxItem>().First().GetVisualDescendants().OfType<TextBlock>().First());

    private static void ClicarNoItem(ContextMenu menu, string rotulo) =>
        ClicarEm((Window)TopLevel.GetTopLevel(menu)!, menu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == rotulo));

    private static void ClicarEm(Window janela, Control alvo)
    {
        // Aims at the centre of the target, translated into the window's coordinates.
        var ponto = Avalonia.VisualExtensions.TranslatePoint(alvo, new Avalonia.Point(alvo.Bounds.Width / 2, alvo.Bounds.Height / 2), janela)!.Value;
        janela.MouseDown(ponto, MouseButton.Left);
        janela.MouseUp(ponto, MouseButton.Left);
        // Runs the jobs queued by the click before the caller checks the result.
        Dispatcher.UIThread.RunJobs();
    }
}
