/*
 * Checks authentication against the test ERP. Listing registers fails without a token, the right
 * MD5 password gets a token, and a wrong one is refused. The full login flow ends when the ERP
 * denies the license or reports an overdue bill. The marker files that the login writes are
 * deleted at the end.
 */
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Licenca;
using Pdv.Nucleo.Login;
using Pdv.Sync.Api;
using Xunit;

namespace Pdv.Tests.Sync;

[Collection(nameof(ErpDeTeste))]
public sealed class LoginErpTeste
{
    [Fact]
    public async Task EntraComASenhaCertaERecusaAErrada()
    {
        // entrar: false leaves the client without a token, which is why the first listing fails.
        await using var erp = await ErpDeTeste.IniciarAsync(entrar: false);
        var autenticacao = new ServicoAutenticacao(erp.Api);

        Assert.False((await new ServicoPdv(erp.Api).ListarAsync()).Ok);
        var certa = await autenticacao.AutenticarAsync(ErpDeTeste.Email, ErpDeTeste.SenhaMd5);
        Assert.Equal(ResultadoAutenticacao.Ok, certa.Resultado);
        // The loopback ERP is not reported as the official server.
        Assert.False(certa.ServidorOficial);
        Assert.Equal(ResultadoAutenticacao.CredencialInvalida,
            (await autenticacao.AutenticarAsync(ErpDeTeste.Email, HashSenha.Md5("errada"))).Resultado);

        erp.Api.Token = certa.Token;
        // Once the token is set, the ERP lists registers 1 and 2, in that order.
        Assert.Equal(new[] { 1, 2 }, (await new ServicoPdv(erp.Api).ListarAsync()).Caixas.Select(c => c.NumPdv));
    }

    /// <summary>
    /// O login como a tela o faz, com as respostas do ERP: a licença sempre recusada; a cobrança em atraso, que o
    /// login só consulta depois da licença, vai pela regra do login sobre a resposta do ERP.
    /// </summary>
    [Fact]
    public async Task LicencaRecusadaEFaturaEmAtrasoEncerramOLogin()
    {
        await using var erp = await ErpDeTeste.IniciarAsync();
        var fabrica = erp.Banco.Fabrica;
        var login = new ServicoLogin(fabrica, new UsuarioRepositorio(fabrica), new PerfilUsuarioRepositorio(fabrica));
        // The plain password goes in together with the ERP lookups as delegates, so the login
        // calls the user, profile, license and billing services in its own order.
        Task<VereditoLogin> Entrar() => login.EntrarAsync(ErpDeTeste.Email, "1234", ResultadoAutenticacao.Ok,
            new ServicoUsuarioApi(erp.Api).BuscarPorCredencialAsync, new ServicoPerfilApi(erp.Api).BuscarPorIdAsync,
            erp.Api.HostOficial, erp.Api.DataDoServidor,
            new ServicoLicencaApi(erp.Api).BuscarAsync, new ServicoSituacaoFinanceiraApi(erp.Api).BuscarAsync);
        try
        {
            var recusado = await Entrar();
            Assert.Equal((AcaoLogin.Encerrar, PoliticaLogin.MsgSistemaBloqueado), (recusado.Acao, recusado.Mensagem));

            var cobranca = await new ServicoSituacaoFinanceiraApi(erp.Api).BuscarAsync();
            // The billing answer is applied to a verdict that would let the user in, and that
            // verdict turns into Encerrar with the suspension message.
            var emAtraso = PoliticaLogin.AplicarSituacaoFinanceira(
                new VereditoLogin(AcaoLogin.Entrar, "", "", null!, false), cobranca.Situacao);
            Assert.Equal(AcaoLogin.Encerrar, emAtraso.Acao);
            Assert.StartsWith("ACESSO SUSPENSO", emAtraso.Mensagem);
        }
        finally
        {
            // The login leaves machine and user marker files for id 1; deleting them in finally
            // keeps them from affecting later tests.
            File.Delete(ArquivoMarcadores.EscopoMaquina(1).Caminho);
            File.Delete(ArquivoMarcadores.EscopoUsuario(1).Caminho);
        }
    }
}
