using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Configuracao;
using Pdv.Nucleo.Login;
using Pdv.Tests.Sync;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>
/// O caixa como o cliente o usa, atrás da licença: o ERP, a SEFAZ, o TEF e o CEP de mentira num servidor
/// só, um banco do teste, o login (que o ERP recusa pela licença, mas grava o perfil), a carga e a sessão
/// montada como o Entrou a monta, com a MainWindow na tela e o boot concluído.
/// </summary>
public sealed class SessaoDeTeste : IAsyncDisposable
{
    public const string Email = ErpDeTeste.Email;
    public const string Senha = "1234";

    private readonly DirectoryInfo _pasta = Directory.CreateTempSubdirectory("pdv-sessao");

    private SessaoDeTeste(ErpDeTeste erp) => Erp = erp;

    /// <summary>Os dados locais do PDV (jornais, NFC-e gravadas, logos) ficam numa pasta só deste processo de teste.</summary>
    [ModuleInitializer]
    internal static void DadosLocaisDoProcesso() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("pdv-testes-dados").FullName);

    public ErpDeTeste Erp { get; }
    public ClassicDesktopStyleApplicationLifetime Desktop { get; } = new();
    public MainWindow Principal { get; private set; } = null!;
    public SessaoCaixa Sessao { get; private set; } = null!;
    public VendaViewModel Tela => Sessao.Tela;
    public string Endereco => Erp.Endereco;
    /// <summary>Onde o PDV procura a SEFAZ: o servidor de mentira, ou (sefazForaDoAr) uma porta do loopback onde nada escuta.</summary>
    public string EnderecoSefaz { get; private set; } = "";
    /// <summary>A sessão chamou a volta ao login (o Sair concluído), que o App liga à tela de acesso nova.</summary>
    public bool VoltouAoLogin { get; private set; }
    /// <summary>A pasta onde o lp de mentira grava cada impressão.</summary>
    public DirectoryInfo Impressoes { get; } = Directory.CreateTempSubdirectory("pdv-lp-sessao");

    /// <summary>
    /// Monta a sessão; <paramref name="semear"/> mexe no ERP de mentira (chamada do próprio teste) antes da
    /// carga, e <paramref name="abrirCaixa"/> abre o caixa com R$ 100,00 por F1 → F1; com <paramref name="sefazForaDoAr"/>
    /// o endereço da SEFAZ aponta para uma porta fechada.
    /// </summary>
    public static async Task<SessaoDeTeste> AbrirAsync(bool abrirCaixa = true, Action<ErpDeTeste>? semear = null,
        bool sefazForaDoAr = false)
    {
        var erp = await ErpDeTeste.IniciarAsync();
        var s = new SessaoDeTeste(erp) { EnderecoSefaz = erp.Endereco };
        if (sefazForaDoAr)
        {
            var escuta = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            escuta.Start();
            s.EnderecoSefaz = "http://127.0.0.1:" + ((System.Net.IPEndPoint)escuta.LocalEndpoint).Port;
            escuta.Stop();
        }
        Pdv.Tests.Perifericos.ImpressaoTeste.ImprimirNoLpDeMentira(s.Impressoes);
        // Os jornais fiscal e do TEF (na LocalApplicationData, que é só deste processo) começam vazios.
        foreach (var jornal in new[] { Pdv.Tef.JornalTef.PastaPadrao, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolnoLio") })
            if (Directory.Exists(jornal)) Directory.Delete(jornal, true);
        semear?.Invoke(erp);
        await s.EntrarAsync();
        if (abrirCaixa) await s.AbrirCaixaAsync();
        return s;
    }

    private async Task EntrarAsync()
    {
        var banco = Erp.Banco.Configuracao.Banco;
        await File.WriteAllTextAsync(Path.Combine(_pasta.FullName, ConfiguracaoPdv.NomeArquivo), JsonSerializer.Serialize(new
        {
            Banco = new { banco.Host, banco.Porta, banco.Nome, banco.Usuario, banco.Senha },
            Api = new { Endereco, TimeoutMs = 30000 },
            WhatsAppIxbemex = new { Endereco = Endereco + "/whatsapp", ApiKey = "local" },
            Enderecos = new { Sefaz = EnderecoSefaz + "/sefaz", Cep = Endereco + "/cep", TefNuvem = Endereco + "/tef" },
        }));

        // O login de verdade: a licença recusa, mas o cadastro e o perfil do operador ficam gravados.
        var login = Assert.IsType<LoginWindow>(Pdv.App.App.MontarJanelaInicial(Desktop, _pasta.FullName));
        Desktop.MainWindow = login;
        login.Show();
        login.FindControl<TextBox>("CampoEmail")!.Text = Email;
        login.FindControl<TextBox>("CampoSenha")!.Text = Senha;
        await Assert.IsType<LoginViewModel>(login.DataContext).EntrarCommand.ExecuteAsync(null);
        await AppDeTeste.EsperarAsync(() => login.OwnedWindows.OfType<AvisoWindow>().Any());
        Assert.Equal(PoliticaLogin.MsgSistemaBloqueado,
            login.OwnedWindows.OfType<AvisoWindow>().Single().FindControl<TextBlock>("Mensagem")!.Text);
        login.OwnedWindows.OfType<AvisoWindow>().Single().Close();
        await AppDeTeste.EsperarAsync(() => !login.IsVisible);

        await Erp.CarregarTudoAsync();

        // Atrás da licença, como o Entrou monta a sessão.
        var usuario = new UsuarioLocal(1, Email, HashSenha.Md5(Senha), 1, 1, 1, 0, false, false, false, true);
        Principal = new MainWindow();
        Sessao = SessaoCaixa.Montar(Erp.Banco.Fabrica, Erp.Api, usuario, 1, Principal, Desktop,
            await SessaoCaixa.LerDadosDaTelaAsync(Erp.Banco.Fabrica, usuario, 1), null, () => VoltouAoLogin = true);
        Sessao.AplicarNa(Principal);
        Principal.Opened += Sessao.AoAbrirPrincipal;
        Desktop.MainWindow = Principal;
        Principal.Show();
        // A tecla que fechou a última janela do teste anterior não teve soltura: o teclado começa solto.
        foreach (var tecla in new[] { Key.Enter, Key.Escape })
            Principal.KeyRelease(tecla, RawInputModifiers.None, PhysicalKey.None, null);
        await AppDeTeste.EsperarAsync(() => Sessao.Boot is { IsCompleted: true });
        await Sessao.Boot!;
    }

    /// <summary>F1 → F1 e o fundo de troco digitado, como o caixa abre o turno.</summary>
    public async Task AbrirCaixaAsync(string valor = "100,00")
    {
        var funcoes = await TeclarEEsperarAsync<FuncoesCaixaWindow>(Principal, Key.F1);
        var valorCaixa = await TeclarEEsperarAsync<ValorCaixaWindow>(funcoes, Key.F1);
        Digitar(valorCaixa, "CampoValor", valor);
        Teclar(valorCaixa, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !valorCaixa.IsVisible);
        await FecharAvisoAsync("Caixa aberto");
        await AppDeTeste.EsperarAsync(() => funcoes.DataContext is FuncoesCaixaViewModel { Ocupado: false });
        Teclar(funcoes, Key.Escape);
        await AppDeTeste.EsperarAsync(() => !funcoes.IsVisible);
        Assert.False(Tela.CaixaFechado);
    }

    /// <summary>Registra os itens pelo código (Enter a cada um) e abre a finalização com F2.</summary>
    public async Task<FinalizacaoWindow> FinalizarAsync(params string[] codigos)
    {
        await RegistrarAsync(codigos);
        return await TeclarEEsperarAsync<FinalizacaoWindow>(Principal, Key.F2);
    }

    /// <summary>Registra os itens pelo código no cupom, Enter a cada um.</summary>
    public async Task RegistrarAsync(params string[] codigos)
    {
        foreach (var codigo in codigos)
        {
            var antes = Tela.Linhas.Count;
            Digitar(Principal, "CampoCodigo", codigo);
            Teclar(Principal, Key.Enter);
            // A venda segue ocupada (o rascunho) depois de a linha aparecer, e ocupada não aceita tecla.
            await AppDeTeste.EsperarAsync(() => Tela.Linhas.Count > antes && Tela.InteracaoVendaHabilitada);
        }
    }

    /// <summary>
    /// Uma venda como o caixa a faz: os itens pelo código, F2, o dinheiro recebido e a tecla que a conclui (F8 não
    /// fiscal, F9 NFC-e); espera a finalização fechada e a venda livre. Sem aviso no fim (a térmica configurada).
    /// </summary>
    public async Task VenderAsync(string dinheiro, Key concluir, params string[] codigos)
    {
        var fin = await FinalizarAsync(codigos);
        await IncluirFormaAsync(fin, "DINHEIRO", dinheiro);
        Teclar(fin, concluir);
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible && Tela.InteracaoVendaHabilitada);
    }

    /// <summary>A térmica desta máquina passa a ser a do lp de mentira.</summary>
    public Task ConfigurarImpressoraAsync() => new Pdv.Dados.Repositorios.ConfigMaquinaRepositorio(Erp.Banco.Fabrica)
        .GravarAsync(new Pdv.Dados.Repositorios.ConfigMaquina { NumCaixa = 1, Impressora1 = "Termica" });

    /// <summary>
    /// Na finalização, escolhe a forma pelo nome e inclui o valor com Enter; com <paramref name="esperar"/> espera o
    /// total pago mudar (o dinheiro soma na mesma linha), sem ele deixa a resposta (TEF, limite, aviso) ao teste.
    /// </summary>
    public async Task IncluirFormaAsync(FinalizacaoWindow fin, string forma, string valor, bool esperar = true)
    {
        var campo = fin.FindControl<AutoCompleteBox>("CampoForma")!;
        campo.Focus();
        fin.KeyTextInput(forma);
        Dispatcher.UIThread.RunJobs();
        await AppDeTeste.EsperarAsync(() => campo.SelectedItem is FormaAmigavel);
        Teclar(fin, Key.Enter);
        var vm = (FinalizacaoViewModel)fin.DataContext!;
        var pago = vm.TotalPagoTexto;
        Digitar(fin, "CampoValRecebido", valor);
        Teclar(fin, Key.Enter);
        if (esperar) await AppDeTeste.EsperarAsync(() => vm.TotalPagoTexto != pago);
    }

    /// <summary>Digita o nome no campo de cliente da janela e escolhe da lista com ↓ e Enter.</summary>
    public async Task EscolherClienteAsync(Window janela, string nome)
    {
        var campo = janela.GetVisualDescendants().OfType<AutoCompleteBox>().First(c => c.Name == "CampoCliente");
        campo.Focus();
        janela.KeyTextInput(nome);
        Dispatcher.UIThread.RunJobs();
        await AppDeTeste.EsperarAsync(() => campo.IsDropDownOpen && campo.ItemsSource?.Cast<object>().Any() == true);
        Teclar(janela, Key.Down);
        Teclar(janela, Key.Enter);
        await AppDeTeste.EsperarAsync(() => campo.SelectedItem is not null && !campo.IsDropDownOpen);
    }

    /// <summary>O fiscal de caixa da semente (código 1, senha 4321) autoriza na janela que pediu.</summary>
    public async Task AutorizarFiscalAsync(FiscalCaixaWindow? fiscal = null)
    {
        fiscal ??= await JanelaAsync<FiscalCaixaWindow>();
        Digitar(fiscal, "CampoCodigo", "1");
        Teclar(fiscal, Key.Enter);
        Digitar(fiscal, "CampoSenha", "4321");
        Teclar(fiscal, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !fiscal.IsVisible);
    }

    /// <summary>Espera o aviso, confere o começo do texto e o fecha com Esc; devolve o texto.</summary>
    public async Task<string> FecharAvisoAsync(string comeco)
    {
        var aviso = await JanelaAsync<AvisoWindow>();
        var texto = aviso.FindControl<TextBlock>("Mensagem")!.Text ?? "";
        Assert.StartsWith(comeco, texto);
        Teclar(aviso, Key.Escape);
        await AppDeTeste.EsperarAsync(() => !aviso.IsVisible);
        return texto;
    }

    /// <summary>Aperta e solta a tecla (a regra da tecla presa engole a repetição sem a soltura).</summary>
    public void Teclar(Window janela, Key tecla, RawInputModifiers mod = RawInputModifiers.None)
    {
        var fisica = Enum.TryParse<PhysicalKey>(tecla.ToString(), out var f) ? f : PhysicalKey.None;
        if (!janela.IsActive) janela.Activate();
        Dispatcher.UIThread.RunJobs();
        if (janela.FocusManager?.GetFocusedElement() is not Avalonia.Visual foco || TopLevel.GetTopLevel(foco) != janela)
        {
            // Fechado um diálogo, o headless deixa o teclado no botão da janela que se foi; o sistema
            // mandaria a tecla à janela que voltou para a frente: é a ela que a tecla vai.
            foreach (var evento in new[] { InputElement.KeyDownEvent, InputElement.KeyUpEvent })
                janela.RaiseEvent(new KeyEventArgs
                {
                    RoutedEvent = evento, Key = tecla, PhysicalKey = fisica, KeyModifiers = (KeyModifiers)mod, Source = janela,
                });
            Dispatcher.UIThread.RunJobs();
            return;
        }
        janela.KeyPress(tecla, mod, fisica, null);
        Dispatcher.UIThread.RunJobs();
        // Janela fechada pela tecla: a soltura vai para a que ficou na frente (ou, se esta também fechou
        // enquanto a soltura corria a fila da interface, para a que ficou depois dela).
        try { (janela.IsVisible ? janela : Abertas().LastOrDefault())?.KeyRelease(tecla, mod, fisica, null); }
        catch (ObjectDisposedException) { Abertas().LastOrDefault()?.KeyRelease(tecla, mod, fisica, null); }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Escreve no campo como o teclado escreveria (foco e texto).</summary>
    public static TextBox Digitar(Window janela, string campo, string texto)
    {
        var caixa = janela.FindControl<TextBox>(campo) ?? janela.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == campo);
        caixa.Focus();
        caixa.Text = "";
        janela.KeyTextInput(texto);
        Dispatcher.UIThread.RunJobs();
        return caixa;
    }

    /// <summary>Clica com o mouse no botão da janela que mostra o texto, ou no controle que tem o texto por dica.</summary>
    public static void Clicar(Window janela, string texto)
    {
        // O que acabou de aparecer (uma faixa) só tem lugar na tela depois de um passo de layout.
        janela.UpdateLayout();
        var botao = janela.GetVisualDescendants().OfType<Control>().First(c => c.IsEffectivelyVisible && (ToolTip.GetTip(c) as string == texto
            || c is Button b && (b.Content as string == texto || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == texto))));
        var meio = Avalonia.VisualExtensions.TranslatePoint(botao, new Avalonia.Point(botao.Bounds.Width / 2, botao.Bounds.Height / 2), janela)!.Value;
        janela.MouseDown(meio, MouseButton.Left);
        janela.MouseUp(meio, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A janela do tipo pedido que estiver aberta (de qualquer dono), esperando que apareça.</summary>
    public async Task<T> JanelaAsync<T>(int segundos = 30) where T : Window
    {
        T? achada = null;
        await AppDeTeste.EsperarAsync(() => (achada = Abertas().OfType<T>().LastOrDefault()) is not null, segundos);
        return achada!;
    }

    public async Task<T> TeclarEEsperarAsync<T>(Window janela, Key tecla, RawInputModifiers mod = RawInputModifiers.None)
        where T : Window
    {
        var antes = Abertas().OfType<T>().ToHashSet();
        Teclar(janela, tecla, mod);
        T? nova = null;
        await AppDeTeste.EsperarAsync(() => (nova = Abertas().OfType<T>().FirstOrDefault(j => !antes.Contains(j))) is not null);
        return nova!;
    }

    /// <summary>Todas as janelas visíveis, as de cima por último.</summary>
    public IEnumerable<Window> Abertas()
    {
        static IEnumerable<Window> ComAsDeCima(Window w) => w.OwnedWindows.SelectMany(ComAsDeCima).Prepend(w);
        return Desktop.Windows.Append(Principal).Where(w => w is { Owner: null }).Distinct()
            .SelectMany(ComAsDeCima).Where(w => w.IsVisible);
    }

    /// <summary>As impressões que o lp de mentira recebeu, em texto (o ESC/POS lido como Latin-1).</summary>
    public string[] Impresso() => Impressoes.GetFiles().OrderBy(f => f.CreationTimeUtc)
        .Select(f => System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(f.FullName))).ToArray();

    /// <summary>Fecha o PDV e o abre de novo (login, carga, partida) no mesmo banco, com os jornais como ficaram.</summary>
    public async Task ReiniciarAsync()
    {
        await FecharAsync();
        await EntrarAsync();
    }

    private async Task FecharAsync()
    {
        foreach (var janela in Abertas().Reverse().ToList())
        {
            if (janela is MainWindow m) m.DispensarPerguntaDeFechar();
            janela.Close();
        }
        Dispatcher.UIThread.RunJobs();
        await Sessao.Sincronizador.EncerrarAsync(TimeSpan.FromSeconds(5), "teste");
    }

    public async ValueTask DisposeAsync()
    {
        await FecharAsync();
        await Erp.DisposeAsync();
        _pasta.Delete(true);
        Impressoes.Delete(true);
    }
}
