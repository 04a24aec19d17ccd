/*
 * Drives the title receipt screens of the headless app against the fake ERP. The two receipt tests
 * follow the same path: configure the printer, go F1 then F5, pick the client MARIA, mark every
 * title, print the statement with F5, then settle in cash with F3. They then check the notice, the
 * receipt and the ERP records. They differ only in the store's financial module, and so in the
 * window and confirmation types. The shared helpers rely on print order: the statement is the
 * first printout and the receipt the second.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>O recebimento de títulos (F1 → F5) nos dois financeiros, com extrato e recibo, e a consulta de saldo.</summary>
[Collection(nameof(InicioTeste))]
public sealed class RecebimentoTeste
{
    /// <summary>
    /// Used to parse the on-screen total, written with a decimal comma, back into a decimal;
    /// "12,30" parses as 12.30.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    [AvaloniaFact]
    public async Task RecebimentoNoFinanceiroNovo()
    {
        // The seed runs before the load and sets every store to the new financial module, which is
        // why RecebimentoWindow is the type expected.
        await using var s = await SessaoDeTeste.AbrirAsync(semear: erp => erp.Estado.Alterar(
            "lojas", _ => true, l => l["tpoModuloFinanceiroAtual"] = "NOVO"));
        var janela = await AbrirComClienteAsync<RecebimentoWindow>(s);
        var vm = Assert.IsType<RecebimentoViewModel>(janela.DataContext);
        // The titles load asynchronously after the client is chosen, so the count and the busy
        // flag are awaited together.
        await AppDeTeste.EsperarAsync(() => vm.Titulos.Count == 2 && !vm.Ocupado);
        Assert.Equal("2 título(s) em aberto.", vm.Aviso);

        SessaoDeTeste.Clicar(janela, "Marcar todos");
        var total = vm.TotalSelecionadoTexto;
        await ExtratoAsync(s, janela, () => vm.Ocupado, "Valor Liquido:    " + total);
        await QuitarEmDinheiroAsync<ConfirmaTituloWindow>(s, janela, () => vm.Ocupado);

        Assert.Equal($"Recebimento de R$ {total} registrado.", vm.Aviso);
        // Index 1 is the receipt, because Impresso orders files by creation time and the statement
        // took index 0.
        Assert.Contains("MARIA DA SILVA", s.Impresso()[1]);
        Assert.All(s.Erp.Estado.Copia("contasReceber"), t => Assert.True((bool)t["flgQuitado"]!));
        // The sum of all receipt records must equal the marked total; a partial settlement would
        // fail this.
        Assert.Equal(decimal.Parse(total, PtBr), s.Erp.Estado.Copia("recebimentos").Sum(r => (decimal)r["valRecebido"]!));
    }

    [AvaloniaFact]
    public async Task RecebimentoNoFinanceiroAntigo()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        var janela = await AbrirComClienteAsync<RecebimentoAntigoWindow>(s);
        var vm = Assert.IsType<RecebimentoAntigoViewModel>(janela.DataContext);
        // The old screen only searches titles on Enter after the client is chosen.
        s.Teclar(janela, Key.Enter);
        await AppDeTeste.EsperarAsync(() => vm.Titulos.Count == 2 && !vm.Ocupado);
        Assert.Equal("2 título(s) em aberto.", vm.Aviso);

        SessaoDeTeste.Clicar(janela, "Marcar todos");
        var total = vm.TotalSelecionadoTexto;
        await ExtratoAsync(s, janela, () => vm.Ocupado, "Valor Liquido:    " + total);
        await QuitarEmDinheiroAsync<ConfirmaTituloAntigoWindow>(s, janela, () => vm.Ocupado);

        Assert.Equal($"Recebimento de R$ {total} registrado no lote 1. Sincronizado com o ERP.", vm.Aviso);
        Assert.Contains("MARIA DA SILVA", s.Impresso()[1]);
        // Every title must be settled and carry lot 1, the lot named in the notice.
        Assert.All(s.Erp.Estado.Copia("titulos"), t => Assert.True((bool)t["flgQuitado"]! && (int)t["numLote"]! == 1));
    }

    [AvaloniaFact]
    public async Task ConsultaDeSaldo()
    {
        // No cash opening here, so the printer is configured directly instead of through
        // AbrirComClienteAsync.
        await using var s = await SessaoDeTeste.AbrirAsync(abrirCaixa: false);
        await s.ConfigurarImpressoraAsync();
        // O saldo vem do ERP na hora: o que ele mudou depois da carga é o que a tela mostra.
        s.Erp.Estado.Alterar("clientes", c => (int)c["idCliente"]! == 2, c => c["valSaldoCreditoAtual"] = 321.5m);
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);
        SessaoDeTeste.Clicar(funcoes, "Consulta saldo");
        var janela = await s.JanelaAsync<ConsultaSaldoWindow>();
        var vm = Assert.IsType<ConsultaSaldoViewModel>(janela.DataContext);
        await s.EscolherClienteAsync(janela, "MARIA");
        await AppDeTeste.EsperarAsync(() => vm.TemSaldoCarregado);
        // The 321.5 set in the ERP must appear as "321,50", which shows the value was fetched
        // after the load.
        Assert.Equal(("321,50", "0,00"), (vm.SaldoLiberadoTexto, vm.HaverTexto));

        s.Teclar(janela, Key.Enter);
        // Nothing else was printed in this test, so the balance slip is printout 0.
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == 1);
        Assert.Contains("CONSULTA DE SALDO", s.Impresso()[0]);
        Assert.Contains("R$ 321,50", s.Impresso()[0]);
    }

    /// <summary>Com a térmica configurada, F1 → F5 e a cliente MARIA escolhida.</summary>
    private static async Task<T> AbrirComClienteAsync<T>(SessaoDeTeste s) where T : Window
    {
        await s.ConfigurarImpressoraAsync();
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);
        var janela = await s.TeclarEEsperarAsync<T>(funcoes, Key.F5);
        await s.EscolherClienteAsync(janela, "MARIA");
        return janela;
    }

    /// <summary>F5: o extrato dos títulos da tela sai na impressora.</summary>
    private static async Task ExtratoAsync(SessaoDeTeste s, Window janela, Func<bool> ocupado, string total)
    {
        s.Teclar(janela, Key.F5);
        // Waiting for the busy flag too keeps the next key from being dropped by a still busy
        // screen.
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == 1 && !ocupado());
        Assert.Contains("Extrato Financeiro do Cliente", s.Impresso()[0]);
        Assert.Contains("NOME: MARIA DA SILVA", s.Impresso()[0]);
        Assert.Contains(total, s.Impresso()[0]);
    }

    /// <summary>F3; na confirmação, "DIN" e Enter escolhem o dinheiro, e Enter confirma o valor (o total); sai o recibo.</summary>
    private static async Task QuitarEmDinheiroAsync<T>(SessaoDeTeste s, Window janela, Func<bool> ocupado) where T : Window
    {
        // Only a confirmation window that was not open before the F3 is accepted.
        var confirma = await s.TeclarEEsperarAsync<T>(janela, Key.F3);
        var forma = confirma.FindControl<AutoCompleteBox>("CampoForma")!;
        confirma.KeyTextInput("DIN");
        // Lets the autocomplete filter "DIN" before Enter, so Enter has an item to choose.
        Dispatcher.UIThread.RunJobs();
        s.Teclar(confirma, Key.Enter);
        await AppDeTeste.EsperarAsync(() => forma.SelectedItem is not null);
        // The first Enter chose the payment form; this one confirms the proposed value.
        s.Teclar(confirma, Key.Enter);
        // Two printouts in total means the statement and the receipt.
        await AppDeTeste.EsperarAsync(() => !confirma.IsVisible && s.Impresso().Length == 2 && !ocupado());
    }
}
