using Avalonia.Headless.XUnit;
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
    /// <summary>F2, o pagamento do total em dinheiro e F9 (Transmitir): a tela fecha com a venda gravada.</summary>
    private static async Task TransmitirAsync(SessaoDeTeste s)
    {
        await s.ConfigurarImpressoraAsync();
        var fin = await s.FinalizarAsync("1");
        await s.IncluirFormaAsync(fin, "DINHEIRO", ((FinalizacaoViewModel)fin.DataContext!).SubtotalTexto);
        s.Teclar(fin, Key.F9);
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible);
    }

    private static async Task<(bool Contingencia, string Status, string Protocolo)> NfceAsync(SessaoDeTeste s)
    {
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        return await db.QuerySingleAsync<(bool, string, string)>(
            "select flg_contigencia, coalesce(des_status_nfce, ''), coalesce(des_protocolo_nfce, '') from tb_venda");
    }

    [AvaloniaFact]
    public async Task NfceAutorizadaPeloTransmitir()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();

        await TransmitirAsync(s);

        var (contingencia, status, protocolo) = await NfceAsync(s);
        Assert.Equal((false, "100"), (contingencia, status));
        Assert.Contains(protocolo, s.Impresso().Last());
    }

    [AvaloniaFact]
    public async Task SemSefazAVendaSaiEmContingenciaEEAutorizadaQuandoElaVolta()
    {
        await using var s = await SessaoDeTeste.AbrirAsync(sefazForaDoAr: true);

        await TransmitirAsync(s);

        var (contingencia, _, protocolo) = await NfceAsync(s);
        Assert.Equal((true, ""), (contingencia, protocolo));
        Assert.Contains("CONTINGENCIA", s.Impresso().Last());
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
