using Microsoft.AspNetCore.Builder;
using Pdv.Dados.Configuracao;
using Pdv.Stubs;
using Pdv.Sync.Api;
using Pdv.Sync.Carga;
using Pdv.Tests.Comum;
using Xunit;

namespace Pdv.Tests.Sync;

/// <summary>
/// O ERP de mentira no loopback, um banco só do teste e o cliente da API autenticado como o
/// operador da semente. Os testes do ERP correm em fila: as fotos do catálogo vão para uma pasta só.
/// </summary>
public sealed class ErpDeTeste : IAsyncDisposable
{
    public const string Email = "caixa@mercadinho.example";
    public const string SenhaMd5 = "81dc9bdb52d04dc20036dbd8313ed055"; // "1234"

    private ErpDeTeste(WebApplication app, string endereco)
    {
        App = app;
        Endereco = endereco;
        Api = new ClienteApi(new ApiConfig { Endereco = endereco, TimeoutMs = 30000 });
        ServicoCarga.PastaImagensProdutos = Path.Combine(Path.GetTempPath(), "pdv-teste-imagens");
    }

    public WebApplication App { get; }
    public string Endereco { get; }
    public EstadoErp Estado => EstadoErp.De(App);
    public ClienteApi Api { get; }
    public BancoDeTeste Banco { get; } = new();

    public static async Task<ErpDeTeste> IniciarAsync(bool entrar = true)
    {
        var (app, endereco) = await Servidor.IniciarAsync();
        var erp = new ErpDeTeste(app, endereco);
        if (entrar)
            erp.Api.Token = (await new ServicoAutenticacao(erp.Api).AutenticarAsync(Email, SenhaMd5)).Token;
        return erp;
    }

    public ServicoCarga Carga() => new(Api, Banco.Fabrica, 1, 1, 1);

    /// <summary>A carga de entrada do caixa: configuração, clientes e produtos.</summary>
    public async Task CarregarTudoAsync()
    {
        Assert.True((await Carga().CargaConfiguracaoAsync(new CredenciaisCarga(1, Email, SenhaMd5))).Ok);
        Assert.True((await Carga().CargaClienteAsync(false)).Ok);
        Assert.True((await Carga().CargaProdutoAsync(false)).Ok);
    }

    public ServicoEnvioPendentes Envio() => new(Api, Banco.Fabrica, 1, 1, 1);

    public async ValueTask DisposeAsync()
    {
        Api.Dispose();
        await App.DisposeAsync();
        Banco.Dispose();
    }
}

[CollectionDefinition(nameof(ErpDeTeste), DisableParallelization = true)]
public sealed class ColecaoErp;
