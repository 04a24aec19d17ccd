/*
 * Runs the cloud card-terminal providers against a local server. ServidorTefNuvem starts that
 * server once per test class and points FabricaTef.EnderecoNuvem at its /tef route. The tests
 * cover a SuperTef charge through confirmation, query and refund, and a SmartTef decline. They
 * also cover a SmartTef payment left without an outcome, which the journal keeps open until a
 * query resolves it, and how FabricaTef picks a provider. Transacao is shared with
 * TefBibliotecasTeste.
 */
using Xunit;
using Pdv.Tef;
using Pdv.Tef.SmartTef;

namespace Pdv.Tests.Tef;

/// <summary>O stand-in das maquininhas na nuvem, no ar para a classe, com os provedores apontados para ele.</summary>
public sealed class ServidorTefNuvem : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync has started the server.
    /// </summary>
    public Microsoft.AspNetCore.Builder.WebApplication? App { get; private set; }
    public string Endereco { get; private set; } = "";

    public async ValueTask InitializeAsync()
    {
        (App, var endereco) = await Pdv.Stubs.Servidor.IniciarAsync();
        Endereco = endereco + "/tef";
        // EnderecoNuvem is static, so every provider the factory creates in this class's tests
        // talks to this server.
        FabricaTef.EnderecoNuvem = Endereco;
    }

    public async ValueTask DisposeAsync()
    {
        // Skips disposal when App was never set.
        if (App is not null) await App.DisposeAsync();
    }
}

public sealed class TefNuvemTeste(ServidorTefNuvem servidor) : IClassFixture<ServidorTefNuvem>, IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("tef-nuvem-").FullName;
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public void Dispose() => Directory.Delete(_pasta, true);

    /// <summary>
    /// CodEmpresa 1 and CodLoja 1 match the ListarAbertasAsync(1, 1) calls used to find open
    /// entries.
    /// </summary>
    internal static TransacaoTef Transacao(ProvedorTef provedor, TipoCobrancaTef tipo, decimal valor) => new()
    {
        Id = Guid.NewGuid(), Provedor = provedor, CodEmpresa = 1, CodLoja = 1, NumCaixa = 7,
        CriadaEm = DateTimeOffset.Now, Tipo = tipo, Valor = valor,
    };

    /// <summary>
    /// SmartTef is built directly against the server's /smarttef route, with limite passed last.
    /// The indeterminate-payment test passes zero here.
    /// </summary>
    private SmartTefProvider SmartTef(TimeSpan limite) =>
        new(new ConfiguracaoTef { ModeloTef = 1, TpoTef = 1, SmartTokenLoja = "loja-1" }, new LogTef(_pasta),
            servidor.Endereco + "/smarttef", null, TimeSpan.FromMilliseconds(5), limite);

    [Fact]
    public async Task CobrancaNaNuvemAprovadaConfirmadaEDepoisEstornada()
    {
        var config = new ConfiguracaoTef { ModeloTef = 1, TpoTef = 2, SuperTefClienteChave = "chave-1" };
        // The ! asserts that TpoTef 2 yields a provider, which the factory test shows to be
        // SuperTef.
        var tef = FabricaTef.Criar(config, new LogTef(_pasta))!;
        var jornal = new JornalTef(_pasta);
        var transacao = Transacao(ProvedorTef.SuperTef, TipoCobrancaTef.Credito, 25.00m);

        var cobranca = await tef.CobrarAsync(transacao, jornal, new TelaTefDeTeste(), Ct);

        Assert.True(cobranca.Aprovada, cobranca.Mensagem);
        Assert.StartsWith("supertef-", transacao.PaymentId);
        Assert.Equal(25.00m, transacao.ValorAprovado);
        Assert.NotEmpty(transacao.Nsu);
        Assert.True((await tef.ConfirmarAsync(transacao, Ct)).Ok);
        Assert.Equal(SituacaoTef.Aprovada, await tef.ConsultarAsync(transacao, jornal, Ct));
        // After the refund a query reports Negada, so the server's status follows the refund.
        Assert.True((await tef.EstornarPorIdAsync(transacao, new TelaTefDeTeste(), Ct)).Ok);
        Assert.Equal(SituacaoTef.Negada, await tef.ConsultarAsync(transacao, jornal, Ct));
    }

    [Fact]
    public async Task CobrancaRecusadaPelaMaquininha()
    {
        var transacao = Transacao(ProvedorTef.SmartTef, TipoCobrancaTef.Debito, 10.99m);

        var cobranca = await SmartTef(TimeSpan.FromSeconds(10)).CobrarAsync(transacao, new JornalTef(_pasta), new TelaTefDeTeste(), Ct);

        Assert.Equal(SituacaoTef.Negada, cobranca.Situacao);
        Assert.Contains("negada", cobranca.Mensagem, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task PagamentoSemDesfechoFicaNoJornalEAConsultaResolve()
    {
        // A zero limit makes the charge end without an outcome.
        var tef = SmartTef(TimeSpan.Zero);
        var jornal = new JornalTef(_pasta);
        var transacao = Transacao(ProvedorTef.SmartTef, TipoCobrancaTef.Pix, 30.00m);

        var cobranca = await tef.CobrarAsync(transacao, jornal, new TelaTefDeTeste(), Ct);

        Assert.Equal(SituacaoTef.Indeterminada, cobranca.Situacao);
        // The undecided payment stays open in the journal under its PaymentId, so a later query
        // can settle it as Aprovada.
        var aberta = Assert.Single((await jornal.ListarAbertasAsync(1, 1, Ct)).Transacoes);
        Assert.Equal(transacao.PaymentId, aberta.PaymentId);
        Assert.Equal(SituacaoTef.Aprovada, await tef.ConsultarAsync(aberta, jornal, Ct));
    }

    [Fact]
    public void FabricaEscolheOProvedorDaConfiguracao()
    {
        ConfiguracaoTef Config(int tpo, string token = "") => new()
        {
            ModeloTef = 1, TpoTef = tpo, SmartTokenLoja = token, NumCaixa = 7,
            IpServidorTef = "127.0.0.1", NumeroLojaTef = "AB12CD34", CnpjEstabelecimento = "12.345.678/0001-90",
        };
        var log = new LogTef(_pasta);
        ProvedorTef? Provedor(ConfiguracaoTef config) => FabricaTef.Criar(config, log)?.Provedor;

        Assert.Equal(ProvedorTef.SmartTef, Provedor(Config(1)));
        Assert.Equal(ProvedorTef.SuperTef, Provedor(Config(2)));
        Assert.Equal(ProvedorTef.VotiTef, Provedor(Config(3)));
        Assert.Equal(ProvedorTef.SiTef, Provedor(Config(4)));
        Assert.Equal(ProvedorTef.MercadoPago, Provedor(Config(5)));
        // With TpoTef 0 the token decides: SmartTef when one is set, PayGo when it is empty.
        // ModeloTef 0 yields no provider even with TpoTef 1.
        Assert.Equal(ProvedorTef.SmartTef, Provedor(Config(0, "token")));
        Assert.Equal(ProvedorTef.PayGo, Provedor(Config(0)));
        Assert.Null(Provedor(Config(1) with { ModeloTef = 0 }));
    }
}
