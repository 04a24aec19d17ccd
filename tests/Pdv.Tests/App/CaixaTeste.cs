/*
 * Drives the cash-register functions reached by F1 through the headless windows of a
 * SessaoDeTeste. Each test then checks three things: the text sent to the printer, the rows in the
 * local database, and the records copied to the test ERP. Most tests first call
 * AbrirComImpressoraAsync, so one document has already been printed before the operation under
 * test. That is why the waits expect a printed count of 2 (3 after a reprint) and read the last
 * entry with [^1]. The opening float of 100 written when the register opens is the base for the
 * sangria limit and for the closing totals.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>As funções de caixa (F1) como o caixa as usa.</summary>
[Collection(nameof(InicioTeste))]
public sealed class CaixaTeste
{
    [AvaloniaFact]
    public async Task AberturaDoCaixaPeloF1()
    {
        // With its default arguments AbrirAsync leaves the register open, so this test only checks
        // the state that opening left behind.
        await using var s = await SessaoDeTeste.AbrirAsync();

        Assert.False(s.Tela.CaixaFechado);
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        // coalesce gives 0 instead of null when no movement was written, so a missing opening
        // shows up as a plain mismatch against 100.
        Assert.Equal(100m, await db.ExecuteScalarAsync<decimal>("select coalesce(sum(val_total), 0) from tb_movimento_caixa"));
    }

    [AvaloniaFact]
    public async Task SuprimentoPeloF2()
    {
        await using var s = await AbrirComImpressoraAsync();
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);

        // F2 in the functions window opens the amount window. ValorEMotivo then types the amount,
        // tabs to the reason and confirms with Enter.
        ValorEMotivo(s, await s.TeclarEEsperarAsync<ValorCaixaWindow>(funcoes, Key.F2), "50,00", "REFORCO DE TROCO");

        // The notice is matched by its opening text. ValePresente uses the same call and checks
        // the rest of the returned text.
        await s.FecharAvisoAsync("SUPRIMENTO: R$ 50");
        await ConferirMovimentoAsync(s, "SUPRIMENTO", 50m, "REFORCO DE TROCO", "COMPROVANTE SUPRIMENTO");
    }

    [AvaloniaFact]
    public async Task SangriaPeloF3ComOFiscal()
    {
        await using var s = await AbrirComImpressoraAsync(erp =>
            erp.Estado.Alterar("parametros", _ => true, p => p["flgExigeFiscalSangria"] = true));
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);

        // With flgExigeFiscalSangria set, F3 opens the supervisor window first. The amount window
        // only appears after AutorizarFiscalAsync.
        await s.AutorizarFiscalAsync(await s.TeclarEEsperarAsync<FiscalCaixaWindow>(funcoes, Key.F3));
        var valor = await s.JanelaAsync<ValorCaixaWindow>();
        // Mais do que a gaveta tem (o fundo de R$ 100,00) é recusado na própria tela.
        ValorEMotivo(s, valor, "500,00", "DEPOSITO");
        Assert.StartsWith("Não é permitido o valor da sangria maior", Assert.IsType<ValorCaixaViewModel>(valor.DataContext).Erro);
        // Only the amount is typed again. The DEPOSITO reason from the refused attempt stays in
        // place, as ConferirMovimentoAsync later confirms, so Enter alone confirms 30,00.
        SessaoDeTeste.Digitar(valor, "CampoValor", "30,00");
        s.Teclar(valor, Key.Enter);

        await s.FecharAvisoAsync("SANGRIA: R$ 30");
        await ConferirMovimentoAsync(s, "SANGRIA", 30m, "DEPOSITO", "COMPROVANTE SANGRIA");
    }

    [AvaloniaFact]
    public async Task GavetaPeloF6ComOFiscal()
    {
        await using var s = await AbrirComImpressoraAsync(erp =>
            erp.Estado.Alterar("parametros", _ => true, p => p["flgExigeFiscalAbrirGaveta"] = true));
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);

        await s.AutorizarFiscalAsync(await s.TeclarEEsperarAsync<FiscalCaixaWindow>(funcoes, Key.F6));

        await s.FecharAvisoAsync("Comando enviado à gaveta.");
        // The drawer command goes to the same printer as the receipts. It must be exactly the last
        // thing written, byte for byte.
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == 2);
        Assert.Equal("\x1Bp\0\x19\xFA", s.Impresso()[^1]);
    }

    [AvaloniaFact]
    public async Task FechamentoPeloF4ComContagemCegaERelatorio()
    {
        await using var s = await AbrirComImpressoraAsync(erp =>
            erp.Estado.Alterar("pdv", p => (int)p["numPdv"]! == 1, p => p["flgFechamentoCego"] = true));

        // flgFechamentoCego on PDV 1 makes the closing ask for the counted cash. Counting 90,00
        // against the system's 100 gives the difference of -10 that is checked in both the report
        // and tb_fechamento_cego.
        var relatorio = await FecharCaixaAsync(s, contagem: "90,00");

        Assert.True(s.Tela.CaixaFechado);
        Assert.Contains("FECHAMENTO DE CAIXA", relatorio);
        Assert.Contains("CONFERENCIA DO CAIXA", relatorio);
        // (?s) lets . cross line breaks, and .{0,8} allows up to eight characters of spacing or
        // line breaks between labels. For example, "DINHEIRO\nSistema   100,00" satisfies the
        // first part.
        Assert.Matches(@"(?s)DINHEIRO.{0,8}Sistema +100,00.{0,8}Contado +90,00.{0,8}Diferenca +-10,00", relatorio);
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        Assert.Equal((100m, 90m, -10m), await db.QuerySingleAsync<(decimal, decimal, decimal)>(
            "select val_total, val_fechamento, val_diferenca from tb_fechamento_cego where des_forma = 'DINHEIRO'"));
        Assert.Contains(s.Erp.Estado.Copia("movimentoCaixa"), m => (string?)m["tpoRegistro"] == "FECHAMENTO");
    }

    [AvaloniaFact]
    public async Task ReimpressaoDoFechamento()
    {
        await using var s = await AbrirComImpressoraAsync();
        // No blind count is expected here because flgFechamentoCego is not set, so
        // FecharCaixaAsync goes straight to the notice.
        var relatorio = await FecharCaixaAsync(s, contagem: null);
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);

        SessaoDeTeste.Clicar(funcoes, "Reimpressão fechamento");
        var janela = await s.JanelaAsync<ReimpressaoFechamentoWindow>();
        var hoje = DateTime.Today.ToString("dd/MM/yyyy");
        SessaoDeTeste.Digitar(janela, "CampoDataInicial", hoje);
        s.Teclar(janela, Key.Enter);
        SessaoDeTeste.Digitar(janela, "CampoDataFinal", hoje);
        s.Teclar(janela, Key.Enter);
        var vm = Assert.IsType<ReimpressaoFechamentoViewModel>(janela.DataContext);
        // F10 is pressed only after the search has listed exactly one closing and is no longer
        // busy.
        await AppDeTeste.EsperarAsync(() => vm.Linhas.Count == 1 && !vm.Ocupado);
        s.Teclar(janela, Key.F10);

        // The reprint is the third document: it comes after the earlier document and the closing
        // report.
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == 3);
        // O mesmo relatório; só a hora da impressão muda.
        static string SemAHora(string texto) => System.Text.RegularExpressions.Regex.Replace(texto, "Impressao:.*", "");
        // Without (?s), .* stops at the line break, so only the rest of the "Impressao:" line is
        // blanked. Every other line must match exactly.
        Assert.Equal(SemAHora(relatorio), SemAHora(s.Impresso()[^1]));
    }

    [AvaloniaFact]
    public async Task ValePresente()
    {
        await using var s = await AbrirComImpressoraAsync();
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);

        SessaoDeTeste.Clicar(funcoes, "Vale presente");
        var valor = await s.JanelaAsync<ValorCaixaWindow>();
        SessaoDeTeste.Digitar(valor, "CampoValor", "25,00");
        s.Teclar(valor, Key.Enter);

        // The voucher number is not known in advance, so the notice is checked by its start here
        // and by its end on the next line.
        var aviso = await s.FecharAvisoAsync("Vale presente Nº ");
        Assert.EndsWith("registrado: R$ 25,00.", aviso);
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == 2);
        Assert.Contains("COMPROVANTE VALE PRESENTE", s.Impresso()[^1]);
        Assert.Contains("R$ 25,00", s.Impresso()[^1]);
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        // QuerySingleAsync fails unless tb_comprovante_troca holds exactly one row.
        Assert.Equal(25m, await db.QuerySingleAsync<decimal>("select val_cupom from tb_comprovante_troca"));
    }

    [AvaloniaFact]
    public async Task VisaoGeralMostraAVendaNaSuaHora()
    {
        await using var s = await AbrirComImpressoraAsync(erp =>
            erp.Estado.Alterar("perfis", p => (int)p["id"]! == 1, p => p["bolPDVVisaoGeral"] = true));
        var fin = await s.FinalizarAsync("1", "2");
        await s.IncluirFormaAsync(fin, "DINHEIRO", "40,00");
        s.Teclar(fin, Key.F8);
        // The wait for the window to close, the lines to clear and sale interaction to be enabled
        // again makes sure the sale has finished before F1 is pressed. The sale total of 32,89 is
        // below the 40,00 paid in cash.
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible && s.Tela.Linhas.Count == 0 && s.Tela.InteracaoVendaHabilitada);
        var hora = DateTime.Now.Hour.ToString("00");
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);

        SessaoDeTeste.Clicar(funcoes, "Visão geral");
        var visao = await s.JanelaAsync<VisaoGeralWindow>();
        var vm = Assert.IsType<VisaoGeralViewModel>(visao.DataContext);
        await AppDeTeste.EsperarAsync(() => vm.MostraConteudo);

        var textos = visao.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("R$ 32,89", textos);
        Assert.Contains("TOTAL R$ 32,89", textos);
        // A barra da hora em que a venda foi feita, e só ela.
        Assert.Equal(hora, Assert.Single(vm.Horas, h => h.Proporcao > 0).Rotulo);
    }

    /// <summary>A sessão com o caixa aberto e a térmica (a do lp de mentira) configurada nesta máquina.</summary>
    private static async Task<SessaoDeTeste> AbrirComImpressoraAsync(Action<Pdv.Tests.Sync.ErpDeTeste>? semear = null)
    {
        // abrirCaixa is false so the printer can be configured before AbrirCaixaAsync opens the
        // register and prints.
        var s = await SessaoDeTeste.AbrirAsync(abrirCaixa: false, semear: semear);
        await s.ConfigurarImpressoraAsync();
        await s.AbrirCaixaAsync();
        return s;
    }

    private static void ValorEMotivo(SessaoDeTeste s, ValorCaixaWindow valor, string texto, string motivo)
    {
        // Digitar fills CampoValor, Tab moves focus to the reason field, KeyTextInput types into
        // whatever has focus, and Enter confirms.
        SessaoDeTeste.Digitar(valor, "CampoValor", texto);
        s.Teclar(valor, Key.Tab);
        valor.KeyTextInput(motivo);
        s.Teclar(valor, Key.Enter);
    }

    /// <summary>O movimento gravado, enviado ao ERP e o comprovante impresso.</summary>
    private static async Task ConferirMovimentoAsync(SessaoDeTeste s, string tipo, decimal valor, string motivo, string comprovante)
    {
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == 2);
        Assert.Contains(comprovante, s.Impresso()[^1]);
        // N2 follows the current culture, and the Replace makes the decimal sign a comma either
        // way. For example, 50m gives "R$ 50.00" or "R$ 50,00", and both become "R$ 50,00".
        Assert.Contains($"R$ {valor:N2}".Replace('.', ','), s.Impresso()[^1]);
        Assert.Contains(motivo, s.Impresso()[^1]);
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        // flg_enviado must be true, meaning the row is marked as sent. QuerySingleAsync also
        // requires exactly one movement of this type.
        Assert.Equal((tipo, valor, motivo, true), await db.QuerySingleAsync<(string, decimal, string, bool)>(
            "select tpo_registro, val_total, des_motivo, flg_enviado from tb_movimento_caixa where tpo_registro = @tipo", new { tipo }));
        // The movement under test must be the last one the ERP received. Its reason field is read
        // by the key des_motivo, as it stands.
        var enviado = s.Erp.Estado.Copia("movimentoCaixa").Last();
        Assert.Equal((tipo, valor, motivo), ((string)enviado["tpoRegistro"]!, (decimal)enviado["valTotal"]!, (string)enviado["des_motivo"]!));
    }

    /// <summary>F1 → F4, confirma, conta a gaveta quando o fechamento cego pede; devolve o relatório impresso.</summary>
    private static async Task<string> FecharCaixaAsync(SessaoDeTeste s, string? contagem)
    {
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);
        // F4 opens the confirmation window, and Enter accepts it.
        s.Teclar(await s.TeclarEEsperarAsync<ConfirmacaoWindow>(funcoes, Key.F4), Key.Enter);
        if (contagem is not null)
        {
            var cego = await s.JanelaAsync<FechamentoCegoWindow>();
            // KeyTextInput goes to the focused control, so typing waits until focus is inside the
            // blind count window.
            await AppDeTeste.EsperarAsync(() => cego.IsKeyboardFocusWithin);
            cego.KeyTextInput(contagem);
            s.Teclar(cego, Key.F3);
        }
        await s.FecharAvisoAsync("Caixa fechado. Enviado ao ERP.");
        // Besides the report being printed, the wait also requires the functions window to have
        // closed before the report is returned.
        await AppDeTeste.EsperarAsync(() => s.Impresso().Length == 2 && !funcoes.IsVisible);
        return s.Impresso()[^1];
    }
}
