/*
 * Covers fiscal documents emitted from finalization: NF-e through F10, NFC-e on a sale,
 * contingency while SEFAZ is unreachable, and recovery once it answers. Helpers read the fiscal
 * columns of tb_venda back through their own connection. EmitirNfeAsync walks the whole NF-e
 * dialog and returns the finalization window. Two tests put a server on the session's SEFAZ
 * address: one forwards requests but drops the replies, and the other is a new stub server.
 */
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Avalonia.Input;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>Os documentos fiscais da finalização como o caixa os emite: NFC-e, contingência, NF-e.</summary>
[Collection(nameof(InicioTeste))]
public sealed class FiscalTeste
{
    /// <summary>
    /// coalesce turns a missing status or protocol into an empty string, so the tuple never holds
    /// nulls. The query expects exactly one sale row.
    /// </summary>
    private static async Task<(bool Contingencia, string Status, string Protocolo)> NfceAsync(SessaoDeTeste s)
    {
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        return await db.QuerySingleAsync<(bool, string, string)>(
            "select flg_contigencia, coalesce(des_status_nfce, ''), coalesce(des_protocolo_nfce, '') from tb_venda");
    }

    /// <summary>F2 com MARIA DA SILVA, o total em dinheiro, F10 (NF-e), F9 na tela da NF-e e Enter na confirmação.</summary>
    private static async Task<FinalizacaoWindow> EmitirNfeAsync(SessaoDeTeste s)
    {
        await s.ConfigurarImpressoraAsync();
        var fin = await s.FinalizarAsync("1");
        await s.EscolherClienteAsync(fin, "MARIA");
        // The subtotal text itself is typed as the cash amount, so payment always matches the
        // total.
        await s.IncluirFormaAsync(fin, "DINHEIRO", ((FinalizacaoViewModel)fin.DataContext!).SubtotalTexto);
        var nfe = await s.TeclarEEsperarAsync<NfeWindow>(fin, Key.F10);
        // F9 is pressed only after PodeEmitir turns true.
        await AppDeTeste.EsperarAsync(() => ((NfeViewModel)nfe.DataContext!).PodeEmitir);
        var confirma = await s.TeclarEEsperarAsync<ConfirmacaoWindow>(nfe, Key.F9);
        s.Teclar(confirma, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !nfe.IsVisible);
        return fin;
    }

    /// <summary>
    /// QuerySingleOrDefault yields (false, 0) when there is no sale row, which the lost-reply test
    /// compares with default.
    /// </summary>
    private static async Task<(bool Nfe, long NumNf)> NfeGravadaAsync(SessaoDeTeste s)
    {
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        return await db.QuerySingleOrDefaultAsync<(bool, long)>("select flg_nfe, num_nf from tb_venda");
    }

    [AvaloniaFact]
    public async Task NfeDaFinalizacaoAutorizadaComODanfe()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();

        var fin = await EmitirNfeAsync(s);

        // EmitirNfeAsync only waits on the NF-e window, so this also waits for the finalization
        // window to close.
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible);
        Assert.Equal("NF-e 1 autorizada.", s.Tela.Mensagem);
        Assert.Equal((true, 1L), await NfeGravadaAsync(s));
        Assert.Contains("DANFE NF-e", s.Impresso().Last());
    }

    [AvaloniaFact]
    public async Task NfeSemRespostaDaSefazEConciliadaNaProximaPartida()
    {
        await using var s = await SessaoDeTeste.AbrirAsync(sefazForaDoAr: true);
        // A rede até a SEFAZ leva os pedidos, mas perde as respostas (menos a do status do serviço).
        var perde = true;
        var construtor = WebApplication.CreateBuilder(["--urls", s.EnderecoSefaz]);
        construtor.Logging.ClearProviders();
        await using var rede = construtor.Build();
        using var http = new HttpClient();
        // Each request is still forwarded to the session's endpoint and processed there. Only the
        // reply is cut, by aborting the connection, except on the service-status path.
        rede.Run(async c =>
        {
            using var resposta = await http.PostAsync(s.Endereco + c.Request.Path, new StreamContent(c.Request.Body));
            if (perde && !c.Request.Path.Value!.EndsWith("StatusServico4")) c.Abort();
            else await resposta.Content.CopyToAsync(c.Response.Body);
        });
        await rede.StartAsync();

        await EmitirNfeAsync(s);
        await s.FecharAvisoAsync("Situação da NF-e indeterminada");
        // With the reply lost, no sale row exists and the helper returns default.
        Assert.Equal(default, await NfeGravadaAsync(s));

        perde = false;
        // The restart happens after replies are flowing again, and the pending NF-e is recovered
        // during it.
        await s.ReiniciarAsync();

        Assert.StartsWith("Venda com NF-e nº 1 recuperada", s.Tela.Mensagem);
        Assert.Equal((true, 1L), await NfeGravadaAsync(s));
    }

    [AvaloniaFact]
    public async Task NfceAutorizadaPeloTransmitir()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();

        await s.ConfigurarImpressoraAsync();
        await s.VenderAsync("50,00", Key.F9, "1");

        // The sale must not be in contingency, must have status 100, and its protocol must appear
        // on the last printout.
        var (contingencia, status, protocolo) = await NfceAsync(s);
        Assert.Equal((false, "100"), (contingencia, status));
        Assert.Contains(protocolo, s.Impresso().Last());
    }

    [AvaloniaFact]
    public async Task SemSefazAVendaSaiEmContingenciaEEAutorizadaQuandoElaVolta()
    {
        await using var s = await SessaoDeTeste.AbrirAsync(sefazForaDoAr: true);

        await s.ConfigurarImpressoraAsync();
        await s.VenderAsync("50,00", Key.F9, "1");

        var (contingencia, _, protocolo) = await NfceAsync(s);
        Assert.Equal((true, ""), (contingencia, protocolo));
        Assert.Contains("CONTINGENCIA", s.Impresso().Last());
        // The main screen's contingency counter updates asynchronously, hence the wait instead of
        // a direct assert.
        await AppDeTeste.EsperarAsync(() => s.Tela.NfceEmContingencia == 1);

        // A SEFAZ volta no mesmo endereço; a faixa abre a lista e F3 envia as pendentes.
        await using var sefaz = Pdv.Stubs.Servidor.Montar(["--urls", s.EnderecoSefaz]);
        await sefaz.StartAsync();
        SessaoDeTeste.Clicar(s.Principal, s.Tela.TextoNfceContingencia);
        var lista = await s.JanelaAsync<ContingenciaWindow>();
        var vm = (ContingenciaViewModel)lista.DataContext!;
        Assert.Single(vm.Linhas);
        s.Teclar(lista, Key.F3);
        await AppDeTeste.EsperarAsync(() => vm.Aviso == "1 NFC-e autorizada.");
        s.Teclar(lista, Key.Escape);
        await AppDeTeste.EsperarAsync(() => s.Tela.NfceEmContingencia == 0);
        (contingencia, var status, _) = await NfceAsync(s);
        Assert.Equal((false, "100"), (contingencia, status));
    }
}
