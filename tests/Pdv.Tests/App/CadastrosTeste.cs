using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Repositorios;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>O cadastro de cliente (F1) e a configuração do caixa (toque no caixa) como o caixa os usa.</summary>
[Collection(nameof(InicioTeste))]
public sealed class CadastrosTeste
{
    [AvaloniaFact]
    public async Task ClienteCadastradoComEnderecoPeloCep()
    {
        await using var s = await SessaoDeTeste.AbrirAsync(abrirCaixa: false);
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);
        SessaoDeTeste.Clicar(funcoes, "Cadastro cliente");
        var lista = await s.JanelaAsync<ListaClientesWindow>();
        SessaoDeTeste.Clicar(lista, "NOVO CLIENTE");
        var cadastro = await s.JanelaAsync<CadClienteWindow>();
        var vm = Assert.IsType<CadClienteViewModel>(cadastro.DataContext);

        // Enter no CEP busca o endereço e leva ao número; Enter no número confirma.
        SessaoDeTeste.Digitar(cadastro, "CampoNome", "JOSE DOS SANTOS");
        Escrever(cadastro, "CPF / CNPJ", "52998224725");
        Escrever(cadastro, "CEP", "01001000");
        s.Teclar(cadastro, Key.Enter);
        await AppDeTeste.EsperarAsync(() => vm.CidadeSelecionada is not null);
        Assert.Equal(("Praça da Sé", "Sé", "SAO PAULO/SP"),
            (Campo(cadastro, "ENDEREÇO").Text, Campo(cadastro, "BAIRRO").Text, cadastro.FindControl<AutoCompleteBox>("CampoCidade")!.Text));
        cadastro.KeyTextInput("45");
        s.Teclar(cadastro, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !cadastro.IsVisible);

        var noErp = s.Erp.Estado.Copia("clientes").Single(c => (string?)c["desNome"] == "JOSE DOS SANTOS");
        Assert.Equal(("52998224725", "01001000", "Praça da Sé", "45", "Sé", 1),
            ((string?)noErp["numCPF"], (string?)noErp["numCep"], (string?)noErp["desEndereco"], (string?)noErp["numEndereco"],
                (string?)noErp["desBairro"], (int)noErp["cidade"]!));
        // A carga que segue o cadastro o traz ao banco do caixa, e a lista já o mostra.
        await AppDeTeste.EsperarAsync(() => lista.DataContext is ListaClientesViewModel l && l.Linhas.Any(c => c.Pessoa.Nome == "JOSE DOS SANTOS"));
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        Assert.Equal(("Praça da Sé", "45", 1L), await db.QuerySingleAsync<(string, string, long)>(
            "select des_endereco, num_endereco, cod_cidade::bigint from tb_pessoa where des_nome = 'JOSE DOS SANTOS'"));
    }

    [AvaloniaFact]
    public async Task ConfiguracaoGravadaRelidaETrocaDeCaixa()
    {
        // O caixa 2 da loja passa a ser um PDV comum (na semente é mobile, que não se escolhe para o terminal).
        await using var s = await SessaoDeTeste.AbrirAsync(abrirCaixa: false, semear: erp => erp.Estado.Alterar("pdv",
            p => (int)p["numPdv"]! == 2, p => { p["tipoPdv"] = "PDV"; p["tpoPdv"] = "PDV"; }));
        await s.ConfigurarImpressoraAsync();

        // Na aba IMPRESSORAS a impressora 1 passa de Termica a Laser (↑); Enter fora de campo de texto grava.
        var cfg = await AbrirConfiguracaoAsync(s);
        SessaoDeTeste.Clicar(cfg, "IMPRESSORAS");
        var impressora1 = cfg.GetVisualDescendants().OfType<ComboBox>().First(c => c.IsEffectivelyVisible);
        Assert.Equal("Termica", impressora1.SelectedItem);
        impressora1.Focus();
        s.Teclar(cfg, Key.Up);
        s.Teclar(cfg, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !cfg.IsVisible);

        // Reaberta, mostra o que foi gravado; SELECIONAR CAIXA lista os caixas do ERP e o 2 é escolhido.
        cfg = await AbrirConfiguracaoAsync(s);
        SessaoDeTeste.Clicar(cfg, "IMPRESSORAS");
        Assert.Equal("Laser", cfg.GetVisualDescendants().OfType<ComboBox>().First(c => c.IsEffectivelyVisible).SelectedItem);
        SessaoDeTeste.Clicar(cfg, "CAIXA");
        SessaoDeTeste.Clicar(cfg, "SELECIONAR CAIXA");
        var selecao = await s.JanelaAsync<SelecionarCaixaWindow>();
        await AppDeTeste.EsperarAsync(() => selecao.DataContext is SelecionarCaixaViewModel { Carregando: false, Caixas.Count: 2 });
        var linha = selecao.GetVisualDescendants().OfType<ListBoxItem>().Single(i => i.DataContext is CaixaEscolhivel { NumPdv: 2 });
        var meio = linha.TranslatePoint(new Point(linha.Bounds.Width / 2, linha.Bounds.Height / 2), selecao)!.Value;
        selecao.MouseDown(meio, MouseButton.Left);
        selecao.MouseUp(meio, MouseButton.Left);
        SessaoDeTeste.Clicar(selecao, "CONFIRMAR");
        await AppDeTeste.EsperarAsync(() => !selecao.IsVisible);
        Assert.Equal("2", Assert.IsType<ConfiguracaoViewModel>(cfg.DataContext).NumCaixa);

        // Gravado o caixa 2, a sessão é refeita nele sobre a mesma tela.
        var antes = s.Tela;
        SessaoDeTeste.Clicar(cfg, "CONFIRMAR (ENTER)");
        await AppDeTeste.EsperarAsync(() => !cfg.IsVisible && s.Principal.DataContext is VendaViewModel { ProcessandoTrocaCaixa: false } t && t != antes);
        var tela = (VendaViewModel)s.Principal.DataContext!;
        s.Principal.PararSessao?.Invoke();
        Assert.Equal(("CAIXA 2", "Caixa 2 aplicado."), (tela.Caixa, tela.Mensagem));
        var gravada = await new ConfigMaquinaRepositorio(s.Erp.Banco.Fabrica).LerAsync();
        Assert.Equal((2, "Laser"), (gravada.NumCaixa, gravada.Impressora1));
    }

    [Fact]
    public void TrocaDeCaixaComVendaEmAndamentoERecusadaMesmoComFiscalPendenteNoDestino() =>
        Assert.Equal(Pdv.App.PoliticaTrocaCaixa.VendaEmAndamento, Pdv.App.PoliticaTrocaCaixa.MotivoParaRecusar(new(
            false, true, false, false, false, false, FiscalPendenteDoDestino: true, false, CarrinhoComItens: true, 0)));

    /// <summary>
    /// Um toque no número do caixa, no alto da tela de venda, abre a configuração. O toque dado enquanto a anterior
    /// ainda termina (depois de fechada a janela) não conta: o caixa toca de novo.
    /// </summary>
    private static async Task<ConfiguracaoWindow> AbrirConfiguracaoAsync(SessaoDeTeste s)
    {
        var limite = DateTime.UtcNow.AddSeconds(30);
        while (!s.Abertas().OfType<ConfiguracaoWindow>().Any())
        {
            Assert.True(DateTime.UtcNow < limite, "A configuração não abriu.");
            SessaoDeTeste.Clicar(s.Principal, "Configuração do caixa");
            await Task.Delay(100);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        return s.Abertas().OfType<ConfiguracaoWindow>().Single();
    }

    /// <summary>O campo de texto sob o rótulo (os do cadastro de cliente não têm nome).</summary>
    private static TextBox Campo(Window janela, string rotulo) => janela.GetVisualDescendants().OfType<StackPanel>()
        .First(p => p.Children.OfType<TextBlock>().Any(t => t.Text == rotulo)).Children.OfType<TextBox>().Single();

    private static void Escrever(Window janela, string rotulo, string texto)
    {
        Campo(janela, rotulo).Focus();
        janela.KeyTextInput(texto);
    }
}
