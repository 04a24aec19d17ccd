/*
 * Drives the SiTef and PayGo providers over simulated native libraries, with TelaTefDeTeste
 * answering menus and fields and recording what it was shown. Each test gets its own temp folder
 * for the log, the SiTef work folder and the JornalTef journal, and Dispose deletes it. The tests
 * follow the capture sequence: charge, check what the operator saw and what the transaction was
 * filled with, then confirm or undo. Along the way they watch the library's pending list and the
 * journal's open and archived entries.
 */
using Xunit;
using Pdv.Tef;
using Pdv.Tef.Bibliotecas;
using Pdv.Tef.PayGo;
using Pdv.Tef.SiTef;

namespace Pdv.Tests.Tef;

/// <summary>As capturas do SiTef e do PayGo sobre as bibliotecas simuladas, pelas costuras que o código já tem.</summary>
public sealed class TefBibliotecasTeste : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so no two tests share a folder or a journal.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("tef-lib-").FullName;
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public void Dispose() => Directory.Delete(_pasta, true);

    /// <summary>
    /// TpoTef 4 is the value FabricaTef maps to SiTef, as FabricaEscolheOProvedorDaConfiguracao
    /// asserts.
    /// </summary>
    private static readonly ConfiguracaoTef ConfigSiTef = new()
    {
        ModeloTef = 1, TpoTef = 4, NumCaixa = 7, IpServidorTef = "127.0.0.1",
        NumeroLojaTef = "AB12CD34", CnpjEstabelecimento = "12.345.678/0001-90",
    };

    /// <summary>
    /// The line factory always returns the same LinhaCliSiTef, so every call on the provider shares
    /// one simulated library state. The journal is passed in so a test can reopen the same folder
    /// with another instance.
    /// </summary>
    private SiTefProvider SiTef(CliSiTefSimulada lib, JornalTef jornal)
    {
        var log = new LogTef(Path.Combine(_pasta, "log"));
        var linha = new LinhaCliSiTef(lib, Path.Combine(_pasta, "sitef"), log);
        return new SiTefProvider(ConfigSiTef, log, () => linha, null, jornal);
    }

    [Fact]
    public async Task SiTefCobraPeloMenuEPeloCampoEConfirma()
    {
        var lib = new CliSiTefSimulada();
        var jornal = new JornalTef(_pasta);
        var tef = SiTef(lib, jornal);
        // The operator answers the menu with 1 and types 4321; the asserts below show the
        // installments, brand and masked digits that come back.
        var tela = new TelaTefDeTeste(opcao: 1, digitado: "4321");
        var transacao = TefNuvemTeste.Transacao(ProvedorTef.SiTef, TipoCobrancaTef.Credito, 40.00m);

        var cobranca = await tef.CobrarAsync(transacao, jornal, tela, Ct);

        Assert.True(cobranca.Aprovada, cobranca.Mensagem);
        Assert.Equal(["menu: A vista|Parcelado", "campo: Ultimos 4 digitos do cartao"], tela.Vistos);
        Assert.Equal(3, transacao.ParcelasAprovadas);
        Assert.Equal("VISA", transacao.Bandeira);
        Assert.Contains("****4321", transacao.ViaCliente);
        // Before confirmation the library holds one pending transaction, and ConfirmarAsync clears
        // it.
        Assert.Single(lib.Pendentes);
        Assert.True((await tef.ConfirmarAsync(transacao, Ct)).Ok);
        Assert.Empty(lib.Pendentes);
    }

    [Fact]
    public async Task JornalRecuperaACobrancaInterrompidaAntesDaConfirmacao()
    {
        var lib = new CliSiTefSimulada();
        var transacao = TefNuvemTeste.Transacao(ProvedorTef.SiTef, TipoCobrancaTef.Debito, 15.00m);
        // The charge is approved but never confirmed, leaving it pending in the library and open
        // in the journal on disk.
        Assert.True((await SiTef(lib, new JornalTef(_pasta)).CobrarAsync(transacao, new JornalTef(_pasta), new TelaTefDeTeste(digitado: "1234"), Ct)).Aprovada);

        // O PDV caiu antes do Finaliza: na volta, outro jornal e outra linha sobre a mesma biblioteca.
        var jornal = new JornalTef(_pasta);
        // A new JornalTef on the same folder still finds the open entry, so the journal persists
        // across instances.
        var aberta = Assert.Single((await jornal.ListarAbertasAsync(1, 1, Ct)).Transacoes);
        var tef = SiTef(lib, jornal);
        Assert.Equal(EstadoTransacaoTef.Aprovada, aberta.Estado);
        // Recovery order: query the state, undo at the library, then conclude as Desfeita.
        // ConcluirAsync returns null when the conclusion is accepted.
        Assert.Equal(SituacaoTef.Aprovada, await tef.ConsultarAsync(aberta, jornal, Ct));
        Assert.True((await tef.DesfazerAsync(aberta, new TelaTefDeTeste(), Ct)).Ok);
        Assert.Null(await jornal.ConcluirAsync(aberta, DesfechoTef.Desfeita, Ct));

        Assert.Empty(lib.Pendentes);
        Assert.Empty((await jornal.ListarAbertasAsync(1, 1, Ct)).Transacoes);
    }

    [Fact]
    public async Task JornalNaoReabreNemRegravaATransacaoJaArquivada()
    {
        var jornal = new JornalTef(_pasta);
        var antiga = TefNuvemTeste.Transacao(ProvedorTef.SiTef, TipoCobrancaTef.Debito, 15.00m);
        // After this write, the listed copy, lida, is concluded as VinculadaVenda, which moves it
        // out of the open list.
        await jornal.GravarAsync(antiga, Ct);
        var lida = Assert.Single((await jornal.ListarAbertasAsync(1, 1, Ct)).Transacoes);
        Assert.Null(await jornal.ConcluirAsync(lida, DesfechoTef.VinculadaVenda, Ct));

        // A cópia de antes da conclusão não volta aos pendentes nem troca o desfecho arquivado.
        await Assert.ThrowsAsync<InvalidOperationException>(() => jornal.GravarAsync(antiga, Ct));
        // Concluding the stale copy returns a non-null value and leaves the archived outcome as
        // VinculadaVenda.
        Assert.NotNull(await jornal.ConcluirAsync(antiga, DesfechoTef.Desfeita, Ct));
        Assert.Empty((await jornal.ListarAbertasAsync(1, 1, Ct)).Transacoes);
        Assert.Equal(DesfechoTef.VinculadaVenda, Assert.Single(await jornal.ListarHistoricoAsync(1, 1, 1, Ct)).Desfecho);
    }

    [Fact]
    public async Task PayGoCapturaPelaLinhaPgWebEConfirma()
    {
        var lib = new PgWebLibSimulada();
        using var linha = new LinhaPgWeb(lib, _pasta, new LogTef(_pasta), TimeSpan.FromMilliseconds(1));
        var tela = new TelaTefDeTeste(opcao: 1, digitado: "3");
        // ParametrosDaVenda turns the configuration, charge type and amount into the library's
        // parameters; the ! asserts that it returns them for a credit charge.
        var parametros = PayGoProvider.ParametrosDaVenda(new ConfiguracaoTef { ModeloTef = 1 }, TipoCobrancaTef.Credito, 60.00m)!;

        var resultado = await linha.ExecutarTransacaoAsync(33, parametros, tela);

        Assert.True(resultado.Aprovada, resultado.Mensagem);
        Assert.Equal(["menu: A VISTA|PARCELADO", "campo: QUANTIDADE DE PARCELAS"], tela.Vistos);
        var transacao = TefNuvemTeste.Transacao(ProvedorTef.PayGo, TipoCobrancaTef.Credito, 60.00m);
        // PreencherAprovada copies the approved amount and installments from the line's result
        // into the transaction. It also stores the request number under ChaveReqNum, which the
        // check below uses.
        PayGoProvider.PreencherAprovada(transacao, resultado, false);
        Assert.Equal((60.00m, 3), (transacao.ValorAprovado, transacao.ParcelasAprovadas));
        Assert.True((await linha.ConfirmarAsync(289, PayGoProvider.Chaves(transacao))).Aprovada);
        // The simulated library records each confirmation by request number, and the 289 passed to
        // ConfirmarAsync must arrive unchanged.
        Assert.Equal(289u, lib.Confirmacoes[transacao.DadosProvedor[PayGoProvider.ChaveReqNum]]);
    }
}
