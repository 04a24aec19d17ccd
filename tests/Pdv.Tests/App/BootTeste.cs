using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.Tef;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>O que a partida do PDV confere: a venda fiscal que ficou no jornal e o pagamento TEF sem desfecho.</summary>
[Collection(nameof(InicioTeste))]
public sealed class BootTeste
{
    [AvaloniaFact]
    public async Task VendaFiscalDoJornalRecuperadaNaPartida()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        await s.ConfigurarImpressoraAsync();
        // O banco recusa gravar a venda (chamada do próprio teste): a NFC-e autorizada fica só no jornal.
        s.Erp.Banco.Executar("""
            create function pdv_recusar() returns trigger language plpgsql as $$ begin raise exception 'disco cheio'; end $$;
            create trigger pdv_recusar before insert on tb_venda for each row execute function pdv_recusar()
            """);
        var fin = await s.FinalizarAsync("1");
        await s.IncluirFormaAsync(fin, "DINHEIRO", ((FinalizacaoViewModel)fin.DataContext!).SubtotalTexto);
        s.Teclar(fin, Key.F9);
        await s.FecharAvisoAsync("A NFC-e foi autorizada, mas a venda local ainda precisa ser recuperada. NÃO TRANSMITA NOVAMENTE.");
        s.Erp.Banco.Executar("drop trigger pdv_recusar on tb_venda");

        await s.ReiniciarAsync();

        Assert.Equal("Venda fiscal pendente recuperada com segurança.", s.Tela.Mensagem);
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        Assert.Equal(("100", 24.90m), await db.QuerySingleAsync<(string, decimal)>("select des_status_nfce, val_total from tb_venda"));
    }

    [AvaloniaFact]
    public async Task PagamentoTefSemDesfechoConferidoNaPartida()
    {
        await using var s = await SessaoDeTeste.AbrirAsync(semear: erp => erp.Estado.Alterar("parametros", _ => true, p =>
        {
            p["tefModelotef"] = 1;
            p["tefTpoTef"] = 2; // SuperTEF
            p["tefSupertefClienteChave"] = "chave-da-loja";
        }));
        // Parte da venda no cartão, aprovada na maquininha, e o PDV cai antes de a venda fechar.
        var fin = await s.FinalizarAsync("1");
        await s.IncluirFormaAsync(fin, "CARTAO DE CREDITO", "10,00", esperar: false);
        await AppDeTeste.EsperarAsync(() => ((FinalizacaoViewModel)fin.DataContext!).TotalPagoTexto == "10,00");
        var pendente = Assert.Single((await new JornalTef().ListarAbertasAsync(1, 1)).Transacoes);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("cliente_chave", "chave-da-loja");
        Task<string> Maquininha() => http.GetStringAsync($"{s.Endereco}/tef/supertef/pagamentos/{pendente.PaymentId}");
        Assert.Contains("\"situacao\":\"aprovado\"", await Maquininha());

        await s.ReiniciarAsync();

        // A venda não foi gravada: a partida desfaz o pagamento na maquininha e o tira do jornal.
        Assert.Contains("\"situacao\":\"cancelado\"", await Maquininha());
        Assert.False(new JornalTef().ExisteAbertaDoCaixa(1, 1, 1));
    }
}
