using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.AspNetCore.Builder;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Configuracao;
using Pdv.Nucleo.Atalhos;
using Pdv.Nucleo.Licenca;
using Pdv.Nucleo.Login;
using Pdv.Stubs;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>O começo do PDV põe os endereços de fora (SEFAZ, TEF, CEP) do processo: corre sozinho.</summary>
[CollectionDefinition(nameof(InicioTeste), DisableParallelization = true)]
public sealed class ColecaoDoInicio;

/// <summary>
/// O começo do PDV como o App o monta: a primeira janela, o login contra o ERP de mentira e, atrás da
/// licença (que o ERP de mentira sempre recusa), a sessão do caixa montada como o Entrou a monta.
/// </summary>
[Collection(nameof(InicioTeste))]
public sealed class InicioTeste : IAsyncDisposable
{
    private const string Email = "caixa@mercadinho.example";
    private const string Senha = "1234";

    private readonly BancoDeTeste _banco = new(migrar: false);
    private readonly DirectoryInfo _pasta = Directory.CreateTempSubdirectory("pdv-inicio");
    private readonly ClassicDesktopStyleApplicationLifetime _desktop = new();
    private WebApplication? _erp;

    public async ValueTask DisposeAsync()
    {
        _desktop.MainWindow?.Close();
        if (_erp is not null) await _erp.DisposeAsync();
        _banco.Dispose();
        _pasta.Delete(true);
        foreach (var marcador in new[] { ArquivoMarcadores.EscopoMaquina(1), ArquivoMarcadores.EscopoUsuario(1) })
            if (File.Exists(marcador.Caminho)) File.Delete(marcador.Caminho);
    }

    /// <summary>O appsettings.Local.json do caixa apontando para o banco do teste e para o ERP de mentira.</summary>
    private async Task ConfigurarAsync()
    {
        var (erp, endereco) = await Servidor.IniciarAsync();
        _erp = erp;
        var banco = _banco.Configuracao.Banco;
        await File.WriteAllTextAsync(Path.Combine(_pasta.FullName, ConfiguracaoPdv.NomeArquivo), JsonSerializer.Serialize(new
        {
            Banco = new { banco.Host, banco.Porta, banco.Nome, banco.Usuario, banco.Senha },
            Api = new { Endereco = endereco, TimeoutMs = 30000 },
        }));
    }

    private async Task<(LoginWindow Janela, LoginViewModel Vm)> EntrarAsync(string senha)
    {
        await ConfigurarAsync();
        var login = Assert.IsType<LoginWindow>(Pdv.App.App.MontarJanelaInicial(_desktop, _pasta.FullName));
        _desktop.MainWindow = login;
        login.Show();
        login.FindControl<TextBox>("CampoEmail")!.Text = Email;
        login.FindControl<TextBox>("CampoSenha")!.Text = senha;
        var vm = Assert.IsType<LoginViewModel>(login.DataContext);
        await vm.EntrarCommand.ExecuteAsync(null);
        return (login, vm);
    }

    [AvaloniaFact]
    public async Task SenhaErradaERecusadaNoLogin()
    {
        var (login, vm) = await EntrarAsync("errada");

        Assert.Equal(PoliticaLogin.MsgCredencialInvalida, vm.Mensagem);
        Assert.True(login.IsVisible);
        Assert.Same(login, _desktop.MainWindow);
    }

    [AvaloniaFact]
    public async Task LicencaRecusadaPeloErpEAvisadaEFechaOLogin()
    {
        var (login, _) = await EntrarAsync(Senha);

        await AppDeTeste.EsperarAsync(() => login.OwnedWindows.OfType<AvisoWindow>().Any());
        var aviso = login.OwnedWindows.OfType<AvisoWindow>().Single();
        Assert.Equal(PoliticaLogin.MsgSistemaBloqueado, aviso.FindControl<TextBlock>("Mensagem")!.Text);
        aviso.Close();
        await AppDeTeste.EsperarAsync(() => !login.IsVisible);
        Assert.Same(login, _desktop.MainWindow);
    }

    [AvaloniaFact]
    public void SemConfiguracaoAbreAJanelaDeErro()
    {
        var janela = Assert.IsType<JanelaDeErro>(Pdv.App.App.MontarJanelaInicial(_desktop, _pasta.FullName));

        Assert.Contains(ConfiguracaoPdv.NomeArquivo, janela.FindControl<TextBlock>("TextoDoErro")!.Text);
    }

    /// <summary>Atrás da licença: a sessão e a janela principal como o Entrou as monta, abrindo na venda.</summary>
    [AvaloniaFact]
    public async Task SessaoDoCaixaAbreNaTelaDeVenda()
    {
        await using var s = await SessaoDeTeste.AbrirAsync(abrirCaixa: false);

        Assert.Same(s.Tela, s.Principal.DataContext);
        Assert.Equal(("CAIXA 1", Email), (s.Tela.Caixa, s.Tela.Operador));
        Assert.False(s.Sessao.Venda.FalhouAoPreparar);
        Assert.Contains(s.Tela.Botoes, b => b.Acao == AcaoPdv.Finalizar && !b.NaoImplementado);
        Assert.Same(s.Principal.FindControl<TextBox>("CampoCodigo"), s.Principal.FocusManager?.GetFocusedElement());

        // F2 chega à venda: com o caixa ainda fechado, ela não finaliza e diz por quê.
        s.Teclar(s.Principal, Key.F2);
        await AppDeTeste.EsperarAsync(() => s.Tela.MensagemEhErro);
        Assert.StartsWith("O caixa está fechado", s.Tela.Mensagem);
    }
}
