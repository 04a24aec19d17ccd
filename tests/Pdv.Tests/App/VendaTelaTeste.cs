/*
 * Drives the sale screen headlessly through SessaoDeTeste by typing keys and text into real
 * windows. Each action is then checked on two sides: the rows the screen's view model exposes, and
 * the rows the session's ERP database holds. Every test opens its own session with await using, so
 * one test's database and windows do not carry into the next. Waits go through
 * AppDeTeste.EsperarAsync on a condition because the screen finishes its work asynchronously. Most
 * waits include InteracaoVendaHabilitada so the next keystroke is not sent while input is still
 * blocked. The private helpers at the end edit grid cells, answer confirmations and query the
 * session's database.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dapper;
using Pdv.App.Views;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>A tela de venda como o caixa a usa: a entrada, a grade, as esperas, o cupom, as listas, o cliente e a saída.</summary>
[Collection(nameof(InicioTeste))]
public sealed class VendaTelaTeste
{
    [AvaloniaFact]
    public async Task ItensPorCodigoBarrasEtiquetaDeBalancaEKit()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        // Código interno, EAN (em promoção), etiqueta 2+00003+0+01500 (1,5 kg de banana) e o kit (entram os componentes).
        foreach (var codigo in new[] { "1", "7891000000021", "2000030015003", "5" }) await s.RegistrarAsync(codigo);

        // The kit code adds two rows, so four codes give five rows. Its components come in at
        // 22,00 and 8,00 instead of the standalone 24,90 and 7,99. The scale label yields quantity
        // 1,500 at the kilo price.
        Assert.Equal(["ARROZ TIPO 1 5KG|1,000|24,90", "FEIJAO CARIOCA 1KG|1,000|7,99", "BANANA PRATA KG|1,500|6,99",
            "ARROZ TIPO 1 5KG|1,000|22,00", "FEIJAO CARIOCA 1KG|1,000|8,00"],
            s.Tela.Linhas.Select(l => $"{l.Descricao}|{l.Quantidade}|{l.ValorUnitario}"));
        // Ordering by seq checks the stored order too: the kit's rows keep their components' own
        // codes 1 and 2.
        Assert.Equal([1L, 2, 3, 1, 2], await ConsultarAsync<long>(s, "select cod_plu from tb_venda_temp order by seq"));
    }

    [AvaloniaFact]
    public async Task BuscaPelaDescricao()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        var campo = s.Principal.FindControl<AutoCompleteBox>("CampoDescricao")!;
        // Focus first so the typed text reaches the autocomplete box rather than whatever held
        // focus.
        campo.Focus();
        s.Principal.KeyTextInput("REFRI");
        // Suggestions open asynchronously; pressing Down before the drop-down is open would have
        // no list to move in.
        await AppDeTeste.EsperarAsync(() => campo.IsDropDownOpen);
        s.Teclar(s.Principal, Key.Down);
        s.Teclar(s.Principal, Key.Enter);

        // Waiting on both the count and InteracaoVendaHabilitada keeps the asserts from reading a
        // row whose registration is still running.
        await AppDeTeste.EsperarAsync(() => s.Tela.Linhas.Count == 1 && s.Tela.InteracaoVendaHabilitada);
        Assert.Equal("REFRIGERANTE COLA 2L", s.Tela.Linhas[0].Descricao);
        // The chosen suggestion is stored under its product code 4, the same code typed in other
        // tests.
        Assert.Equal([4L], await ConsultarAsync<long>(s, "select cod_plu from tb_venda_temp"));
    }

    [AvaloniaFact]
    public async Task QuantidadeEDescontoNaGrade()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        await s.RegistrarAsync("1");
        await s.RegistrarAsync("4");

        // Each edit waits for the grid to replace the row (see EditarCelulaAsync), so the second
        // edit on row 0 works on the refreshed row.
        await EditarCelulaAsync(s, 0, "quantidadeItem", "3");
        await EditarCelulaAsync(s, 0, "descontoItem", "1,00");
        // A faixa do refrigerante (3 unidades a 8,99) vira o desconto da linha, que a grade não deixa mudar.
        await EditarCelulaAsync(s, 1, "quantidadeItem", "3");

        // Row 0: 3 × (24,90 − 1,00) = 71,70, so the typed discount counts per unit. Row 1: 3 ×
        // 8,99 = 26,97, with the band's 1,00 shown as its discount.
        Assert.Equal(["3,000|1,00|71,70", "3,000|1,00|26,97"],
            s.Tela.Linhas.Select(l => $"{l.Quantidade}|{l.Desconto}|{l.ValorTotal}"));
        Assert.Equal("Desconto da faixa de preço por quantidade.", s.Tela.Linhas[1].DicaDesconto);
        // The database holds quantity 3 and unit discount 1 for both rows, including the band
        // discount that was never typed.
        Assert.Equal(["3.000|1.00", "3.000|1.00"], (await ConsultarAsync<(decimal, decimal)>(s,
            "select qtd, val_desconto_item from tb_venda_temp order by seq")).Select(l => $"{l.Item1:0.000}|{l.Item2:0.00}"));
    }

    /// <summary>O desconto digitado na entrada segue a regra da grade: o produto com faixa só tem o da faixa.</summary>
    [AvaloniaFact]
    public async Task DescontoDigitadoNaEntrada()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        foreach (var codigo in new[] { "1", "4" })
        {
            SessaoDeTeste.Digitar(s.Principal, "CampoCodigo", codigo);
            // Tab leaves the code field and loads the product; its description is awaited before
            // the discount is typed.
            s.Teclar(s.Principal, Key.Tab);
            await AppDeTeste.EsperarAsync(() => s.Tela.DescricaoAtual.Length > 0);
            SessaoDeTeste.Digitar(s.Principal, "CampoDesconto", "1,50");
            s.Teclar(s.Principal, Key.Enter);
            await AppDeTeste.EsperarAsync(() => s.Tela.InteracaoVendaHabilitada);
        }

        // Only the rice row is committed, at 24,90 − 1,50 = 23,40. The soda with the typed
        // discount is refused.
        Assert.Equal(["ARROZ TIPO 1 5KG|1,50|23,40"], s.Tela.Linhas.Select(l => $"{l.Descricao}|{l.Desconto}|{l.ValorTotal}"));
        Assert.Equal("Desconto da faixa de preço por quantidade.", s.Tela.Mensagem);
        // The refused soda stays as the current product on the entry line, without becoming a grid
        // row.
        Assert.Equal("REFRIGERANTE COLA 2L", s.Tela.DescricaoAtual);
        // A single temp row shows the refused entry left nothing in the database.
        Assert.Equal([1.50m], await ConsultarAsync<decimal>(s, "select val_desconto_item from tb_venda_temp"));
    }

    [AvaloniaFact]
    public async Task VendaEmEsperaGuardadaRetomadaEApagada()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        await s.RegistrarAsync("1");
        // With items on screen, F6 stores the sale on hold and clears the grid.
        s.Teclar(s.Principal, Key.F6);
        await AppDeTeste.EsperarAsync(() => s.Tela.Mensagem == "Venda guardada em espera.");
        Assert.Empty(s.Tela.Linhas);

        // With the grid empty, the same F6 opens the list of held sales instead.
        var esperas = await s.TeclarEEsperarAsync<VendasEmEsperaWindow>(s.Principal, Key.F6);
        // Atual being set means a held sale is selected; only then does F6 inside the list resume
        // it.
        await AppDeTeste.EsperarAsync(() => esperas.DataContext is Pdv.App.ViewModels.VendasEmEsperaViewModel { Atual: not null });
        s.Teclar(esperas, Key.F6);
        await AppDeTeste.EsperarAsync(() => s.Tela.Linhas.Count == 1 && s.Tela.InteracaoVendaHabilitada);
        // Resuming removes the sale from tb_venda_espera rather than copying it.
        Assert.Equal(0L, await ContarAsync(s, "tb_venda_espera"));

        // The sale is held again so there is something to delete.
        s.Teclar(s.Principal, Key.F6);
        await AppDeTeste.EsperarAsync(() => s.Tela.Linhas.Count == 0);
        esperas = await s.TeclarEEsperarAsync<VendasEmEsperaWindow>(s.Principal, Key.F6);
        await AppDeTeste.EsperarAsync(() => esperas.DataContext is Pdv.App.ViewModels.VendasEmEsperaViewModel { Atual: not null });
        // F5 in the list asks to delete; the question carries the held total 24,90, and fiscal
        // authorization follows the confirmation.
        s.Teclar(esperas, Key.F5);
        Assert.StartsWith("Apagar a venda em espera de 24,90", await ConfirmarAsync(s));
        await s.AutorizarFiscalAsync();
        // Atual null with Ocupado false shows the deletion finished and the list is now empty.
        await AppDeTeste.EsperarAsync(() => esperas.DataContext is Pdv.App.ViewModels.VendasEmEsperaViewModel { Atual: null, Ocupado: false });
        s.Teclar(esperas, Key.Escape);

        Assert.Equal(0L, await ContarAsync(s, "tb_venda_espera"));
        // The deleted sale does not return to the screen after the list closes.
        Assert.Empty(s.Tela.Linhas);
    }

    [AvaloniaFact]
    public async Task CancelamentoDoCupom()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        await s.RegistrarAsync("1");
        // F8 cancels the open coupon only after the confirmation and a fiscal authorization.
        s.Teclar(s.Principal, Key.F8);
        Assert.Equal("Cancelar o cupom em digitação?", await ConfirmarAsync(s));
        await s.AutorizarFiscalAsync();

        await AppDeTeste.EsperarAsync(() => s.Tela.Mensagem == "Cupom cancelado.");
        Assert.Empty(s.Tela.Linhas);
        Assert.Equal(0L, await ContarAsync(s, "tb_venda_temp"));
        // The cancelled coupon is audited with its value 24,90.
        Assert.Equal([24.90m], await ConsultarAsync<decimal>(s, "select valor from tb_pdv_auditoria where des_obs = 'CUPOM CANCELADO'"));
    }

    /// <summary>F11 pelos favoritos (Enter na busca) e F12 pela tabela (↓ e Enter na lista); F2 leva ao cupom.</summary>
    [AvaloniaFact]
    public async Task FavoritosETabelaDeProdutosParaOCupom()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        var favoritos = await s.TeclarEEsperarAsync<ProdutosFavoritosWindow>(s.Principal, Key.F11);
        SessaoDeTeste.Digitar(favoritos, "CampoBusca", "ARROZ");
        s.Teclar(favoritos, Key.Enter);
        s.Teclar(favoritos, Key.F2);
        await AppDeTeste.EsperarAsync(() => s.Tela.Linhas.Count == 1 && s.Tela.InteracaoVendaHabilitada);

        var tabela = await s.TeclarEEsperarAsync<TabelaProdutosWindow>(s.Principal, Key.F12);
        SessaoDeTeste.Digitar(tabela, "CampoBusca", "REFRI");
        s.Teclar(tabela, Key.Down);
        var lista = tabela.FindControl<ListBox>("ListaProdutos")!;
        // Down moves focus into the result list. Waiting until the first container has focus makes
        // Enter pick that product rather than act on the search box.
        await AppDeTeste.EsperarAsync(() => lista.ContainerFromIndex(0)?.IsFocused == true);
        s.Teclar(tabela, Key.Enter);
        s.Teclar(tabela, Key.F2);
        await AppDeTeste.EsperarAsync(() => s.Tela.Linhas.Count == 2 && s.Tela.InteracaoVendaHabilitada);

        Assert.Equal(["ARROZ TIPO 1 5KG", "REFRIGERANTE COLA 2L"], s.Tela.Linhas.Select(l => l.Descricao));
        Assert.Equal([1L, 4], await ConsultarAsync<long>(s, "select cod_plu from tb_venda_temp order by seq"));
    }

    /// <summary>Ctrl+F, "MARIA", ↓ e Enter escolhem a cliente; o percentual de fidelidade da carga vai aos itens.</summary>
    [AvaloniaFact]
    public async Task ClienteFidelidadePeloTeclado()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        await s.RegistrarAsync("4");
        var janela = await s.TeclarEEsperarAsync<ClienteFidelidadeWindow>(s.Principal, Key.F, RawInputModifiers.Control);
        var campo = janela.FindControl<AutoCompleteBox>("CampoCliente")!;
        // The window focuses its field after opening; text typed before that would go elsewhere.
        await AppDeTeste.EsperarAsync(() => campo.IsKeyboardFocusWithin);
        janela.KeyTextInput("MARIA");
        await AppDeTeste.EsperarAsync(() => campo.IsDropDownOpen);
        s.Teclar(janela, Key.Down);
        s.Teclar(janela, Key.Enter);
        // The first Enter takes the highlighted suggestion; the second one leads to the
        // confirmation read below.
        s.Teclar(janela, Key.Enter);
        Assert.Equal("O desconto de fidelidade muda o total do cupom. Confirmar?", await ConfirmarAsync(s));

        await AppDeTeste.EsperarAsync(() => s.Tela.ChipClienteFidelidadeTexto == "MARIA DA SILVA · 5,00% DESC" && s.Tela.InteracaoVendaHabilitada);
        // 0,50 + 9,49 gives the soda's 9,99. Five percent of it is 0,4995, shown as 0,50, leaving
        // 9,49.
        Assert.Equal("0,50|9,49", $"{s.Tela.Linhas[0].Desconto}|{s.Tela.Linhas[0].ValorTotal}");
        Assert.Equal([0.50m], await ConsultarAsync<decimal>(s, "select val_desconto_item from tb_venda_temp"));
    }

    /// <summary>Com a foto baixada pela carga, a linha mostra a miniatura e o duplo clique abre a foto grande.</summary>
    [AvaloniaFact]
    public async Task FotoDoProdutoNoDuploClique()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        await s.RegistrarAsync("1");
        Assert.True(s.Tela.Linhas[0].TemFoto);

        // Targets the description text inside the item list. The click goes 5 units from its left
        // edge at mid-height, translated into window coordinates.
        var descricao = s.Principal.FindControl<ListBox>("ListaItens")!.GetVisualDescendants().OfType<TextBlock>()
            .First(t => t.Text == "ARROZ TIPO 1 5KG");
        var ponto = descricao.TranslatePoint(new Point(5, descricao.Bounds.Height / 2), s.Principal)!.Value;
        // Two press-and-release pairs at the same point form the double click.
        for (var i = 0; i < 2; i++)
        {
            s.Principal.MouseDown(ponto, MouseButton.Left);
            s.Principal.MouseUp(ponto, MouseButton.Left);
        }
        // Runs the dispatcher work queued by the clicks so the preview card is updated before it
        // is checked.
        Dispatcher.UIThread.RunJobs();

        Assert.True(s.Principal.FindControl<Border>("CartaoFotoPreview")!.IsVisible);
        Assert.NotNull(s.Principal.FindControl<Image>("FotoPreview")!.Source);
        Assert.Equal("ARROZ TIPO 1 5KG", s.Principal.FindControl<TextBlock>("NomePreview")!.Text);
    }

    /// <summary>O cadastro de veículo e a importação de OS da oficina desenham os campos na altura do formulário.</summary>
    [AvaloniaFact]
    public async Task JanelasDaOficinaComOsCamposDoFormulario()
    {
        // Before the session opens, every store row (the predicate is always true) gets
        // tpoRamoAtividade 2. With that value, F5 opens the service order window.
        await using var s = await SessaoDeTeste.AbrirAsync(semear: erp => erp.Estado.Alterar("lojas", _ => true, l => l["tpoRamoAtividade"] = 2));
        var os = await s.TeclarEEsperarAsync<OrdemServicoWindow>(s.Principal, Key.F5);
        // The click below targets a window that has become active.
        await AppDeTeste.EsperarAsync(() => os.IsActive);

        SessaoDeTeste.Clicar(os, "Cadastrar veículo");
        var veiculo = await s.JanelaAsync<CadVeiculoWindow>();
        AssertCamposNaAlturaDoFormulario(veiculo);
        s.Teclar(veiculo, Key.Escape);
        // The vehicle window must be hidden before F2, or the key would go to it instead of the
        // service order window.
        await AppDeTeste.EsperarAsync(() => !veiculo.IsVisible);

        var importar = await s.TeclarEEsperarAsync<ImportarOrdemServicoWindow>(os, Key.F2);
        AssertCamposNaAlturaDoFormulario(importar);
    }

    [AvaloniaFact]
    public async Task SairVoltaAoLogin()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        SessaoDeTeste.Clicar(s.Principal, "SAIR");
        Assert.StartsWith("Sair e voltar para a tela de acesso?", await ConfirmarAsync(s));

        // Both conditions are needed: the flag for the return to login and the main window
        // actually hidden.
        await AppDeTeste.EsperarAsync(() => s.VoltouAoLogin && !s.Principal.IsVisible);
    }

    /// <summary>Digita na célula da linha e confirma com Enter, esperando a grade refazer.</summary>
    private static async Task EditarCelulaAsync(SessaoDeTeste s, int linha, string classe, string texto)
    {
        // Keeps the current row object. The wait compares references, so it ends only when the
        // screen replaces the row.
        var antes = s.Tela.Linhas[linha];
        // ElementAt(linha) relies on the TextBoxes with this class appearing once per row, in
        // visual order.
        var celula = s.Principal.FindControl<ListBox>("ListaItens")!.GetVisualDescendants().OfType<TextBox>()
            .Where(t => t.Classes.Contains(classe)).ElementAt(linha);
        celula.Focus();
        // Selecting all makes the typed text replace the cell's value instead of being appended to
        // it.
        celula.SelectAll();
        s.Principal.KeyTextInput(texto);
        s.Teclar(s.Principal, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !ReferenceEquals(s.Tela.Linhas[linha], antes) && s.Tela.InteracaoVendaHabilitada);
    }

    /// <summary>Enter na confirmação que abrir; devolve a pergunta.</summary>
    private static async Task<string> ConfirmarAsync(SessaoDeTeste s)
    {
        var confirmacao = await s.JanelaAsync<ConfirmacaoWindow>();
        // The question is read before Enter because the dialog closes afterwards; a null text
        // becomes an empty string.
        var texto = confirmacao.FindControl<TextBlock>("Mensagem")!.Text ?? "";
        s.Teclar(confirmacao, Key.Enter);
        // Waiting for the dialog to close keeps the caller's next keys away from it.
        await AppDeTeste.EsperarAsync(() => !confirmacao.IsVisible);
        return texto;
    }

    private static void AssertCamposNaAlturaDoFormulario(Window janela)
    {
        var campos = janela.GetVisualDescendants().OfType<Control>()
            .Where(c => c.Classes.Contains("campo") && c.IsEffectivelyVisible).ToList();
        // NotEmpty keeps the height check from passing when no visible control has the campo
        // class; Assert.All then demands exactly 38 for each one.
        Assert.NotEmpty(campos);
        Assert.All(campos, c => Assert.Equal(38, c.Bounds.Height));
    }

    /// <summary>
    /// The table name is concatenated into the SQL, so callers pass only literal names. Single
    /// expects the one row a count returns.
    /// </summary>
    private static async Task<long> ContarAsync(SessaoDeTeste s, string tabela) =>
        (await ConsultarAsync<long>(s, "select count(*) from " + tabela)).Single();

    /// <summary>
    /// Each query opens and disposes its own connection from the session's ERP database factory.
    /// Dapper maps each row to T, a value tuple when two columns come back.
    /// </summary>
    private static async Task<List<T>> ConsultarAsync<T>(SessaoDeTeste s, string sql)
    {
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        return (await db.QueryAsync<T>(sql)).ToList();
    }
}
