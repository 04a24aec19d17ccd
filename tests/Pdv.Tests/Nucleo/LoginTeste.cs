/*
 * Runs ServicoLogin against a test database, with API answers supplied as delegates. Online logins
 * check how the user and contract flags decide the verdict. Offline logins check how the stored
 * license markers block access when there is no network. Each instance uses a random company
 * number so its marker files are separate from other tests, and Dispose deletes both files.
 */
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Licenca;
using Pdv.Nucleo.Login;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Nucleo;

/// <summary>O login pelo ServicoLogin, no banco do teste; a licença fica com os marcadores desta empresa.</summary>
public sealed class LoginTeste : IDisposable
{
    private const string Email = "caixa@loja.test";
    private readonly BancoDeTeste _banco = new();
    /// <summary>
    /// A random company in 100000–899999 keeps the machine and user marker files of parallel or
    /// earlier runs apart.
    /// </summary>
    private readonly int _empresa = Random.Shared.Next(100_000, 900_000);
    private readonly ServicoLogin _servico;

    public LoginTeste() =>
        _servico = new ServicoLogin(_banco.Fabrica, new UsuarioRepositorio(_banco.Fabrica), new PerfilUsuarioRepositorio(_banco.Fabrica));

    public void Dispose()
    {
        File.Delete(ArquivoMarcadores.EscopoMaquina(_empresa).Caminho);
        File.Delete(ArquivoMarcadores.EscopoUsuario(_empresa).Caminho);
        _banco.Dispose();
    }

    /// <summary>
    /// Authenticates as Ok and answers the user and license calls from the delegates, so each flag
    /// can be set to fail alone.
    /// </summary>
    private Task<VereditoLogin> OnlineAsync(bool ativo = true, bool cancelada = false, bool bloqueada = false,
        bool inadimplente = false, string tipo = "", string vencimentoTrial = "") =>
        _servico.EntrarAsync(Email, "senha", ResultadoAutenticacao.Ok,
            buscarNaApi: (email, md5, ct) => Task.FromResult(new UsuarioDaApi(7, "Caixa", email, _empresa, 1, 0, ativo)),
            buscarLicencaNaApi: ct => Task.FromResult(new ConsultaLicenca(new LicencaDaApi(
                cancelada, bloqueada, false, inadimplente, tipo, vencimentoTrial, _empresa, 1, null))));

    /// <summary>
    /// Reports a network failure and passes no API delegates, so the verdict rests only on local
    /// data and markers.
    /// </summary>
    private Task<VereditoLogin> OfflineAsync(string senha) =>
        _servico.EntrarAsync(Email, senha, ResultadoAutenticacao.FalhaDeRede);

    [Fact]
    public async Task DecideOAcessoPeloCadastroEPeloContrato()
    {
        Assert.Equal(PoliticaLogin.MsgUsuarioInativo, (await OnlineAsync(ativo: false)).Mensagem);
        Assert.Equal((AcaoLogin.Encerrar, PoliticaLogin.MsgContratoCancelado), Par(await OnlineAsync(cancelada: true)));
        Assert.Equal((AcaoLogin.Encerrar, PoliticaLogin.MsgSistemaBloqueado), Par(await OnlineAsync(bloqueada: true)));
        // A trial whose due date is 01/01/2020 is already past, so the session is ended.
        Assert.Equal((AcaoLogin.Encerrar, PoliticaLogin.MsgTrialExpirado), Par(await OnlineAsync(tipo: "T", vencimentoTrial: "01/01/2020")));
    }

    [Theory]
    [InlineData(0, 0, true, "Dados de licenca inconsistentes")]
    [InlineData(0, 2, false, "Relogio do sistema inconsistente")]
    [InlineData(-7, 0, false, "ha 7 dias")]
    public async Task GuardaDaLicencaTravaSemRede(int diasDaUltimaValidacao, int diasDaMarcaDagua, bool adulterado, string motivo)
    {
        // A prior online login for this company, run before the markers are written and the login
        // is tried offline.
        await OnlineAsync(bloqueada: true);
        // Case 1 has valid dates but a tampered machine file. Case 2 has the watermark two days
        // ahead of today, which the service reads as a wrong clock. Case 3 has the last validation
        // seven days back.
        await GravarMarcadoresAsync(diasDaUltimaValidacao, diasDaMarcaDagua);
        if (adulterado)
            ArquivoMarcadores.EscopoMaquina(_empresa).Gravar("adulterado", "adulterado");

        var veredito = await OfflineAsync("senha");

        Assert.Equal(AcaoLogin.Recusar, veredito.Acao);
        Assert.Contains(motivo, veredito.Mensagem);
    }

    private Task GravarMarcadoresAsync(int diasDaUltimaValidacao, int diasDaMarcaDagua)
    {
        var hoje = DateOnly.FromDateTime(DateTime.Now);
        // Writes the markers through the repository for this test's company and store 1, with the
        // two dates offset from today.
        return new RepositorioLicenca(_banco.Fabrica, _empresa, 1).GravarMarcadoresAsync(
            new MarcadoresLicenca(true, false, hoje.AddDays(diasDaUltimaValidacao), hoje.AddDays(diasDaMarcaDagua)));
    }

    private static (AcaoLogin, string) Par(VereditoLogin veredito) => (veredito.Acao, veredito.Mensagem);
}
