/*
 * Exercises the F2 finalization window end to end. Each test opens a fresh session, configures the
 * printer, registers items and opens finalization, then adds payment forms through the session
 * helpers and usually closes the sale with F8. Results are checked in three places: view model
 * texts during the flow, sale tables read back through the Consultar helper, and the printed
 * output. Some tests seed the stub ERP before the session opens, with parameters or a haver entry,
 * and one registers an exchange voucher directly through the repository.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Nucleo.Venda;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>A finalização (F2) como o caixa a usa: formas, troco, desconto, TEF, haver, troca, limite, não fiscal.</summary>
[Collection(nameof(InicioTeste))]
public sealed class FinalizacaoTeste
{
    [AvaloniaFact]
    public async Task DinheiroComTrocoNoCupomNaoFiscal()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        await s.ConfigurarImpressoraAsync();
        // Items 1 and 2 add up to 32,89, the subtotal asserted below.
        var fin = await s.FinalizarAsync("1", "2");
        var vm = (FinalizacaoViewModel)fin.DataContext!;
        Assert.Equal("32,89", vm.SubtotalTexto);

        // The first 20,00 leaves 12,89 uncovered, so F8 is refused with a notice. The form stays
        // in the list, and a second 20,00 brings the paid amount to 40,00.
        await s.IncluirFormaAsync(fin, "DINHEIRO", "20,00");
        s.Teclar(fin, Key.F8);
        await s.FecharAvisoAsync("O valor recebido não cobre o total da venda");
        await s.IncluirFormaAsync(fin, "DINHEIRO", "20,00");
        // Change: 40,00 − 32,89 = 7,11.
        Assert.Equal("7,11", vm.TrocoTexto);
        s.Teclar(fin, Key.F8);
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible);

        Assert.Empty(s.Tela.Linhas);
        var (total, troco) = await Consultar<(decimal, decimal)>(s, "select val_total, val_troco from tb_venda");
        Assert.Equal((32.89m, 7.11m), (total, troco));
        var cupom = Assert.Single(s.Impresso());
        Assert.Contains("Documento NF", cupom);
        // The pattern allows any run of spaces between the label and the value.
        Assert.Matches(@"Troco +\x1bE\x007,11", cupom);
    }

    [AvaloniaFact]
    public async Task PagamentoDivididoComDesconto()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();
        await s.ConfigurarImpressoraAsync();
        var fin = await s.FinalizarAsync("1", "2");
        var vm = (FinalizacaoViewModel)fin.DataContext!;

        // A discount of 2,89 in value takes 32,89 down to 30,00. The wait makes sure the discount
        // is applied before any payment is added.
        var desconto = await s.TeclarEEsperarAsync<DescontoAcrescimoWindow>(fin, Key.F6);
        SessaoDeTeste.Digitar(desconto, "CampoDescValor", "2,89");
        s.Teclar(desconto, Key.Enter);
        await AppDeTeste.EsperarAsync(() => vm.SubtotalTexto == "30,00");
        await s.IncluirFormaAsync(fin, "DINHEIRO", "10,00");
        await s.IncluirFormaAsync(fin, "CARTAO DE DEBITO", "20,00");
        s.Teclar(fin, Key.F8);
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible);

        Assert.Equal((30m, 2.89m), await Consultar<(decimal, decimal)>(s, "select val_total, val_desconto from tb_venda"));
        // Payments come back as code:value pairs ordered by form code, so the 10,00 cash row has
        // code 1 and the 20,00 debit row has code 3.
        Assert.Equal("1:10.00 3:20.00", await Consultar<string>(s,
            "select string_agg(cod_forma_pagamento || ':' || val_pagamento, ' ' order by cod_forma_pagamento) from tb_venda_financeiro"));
    }

    [AvaloniaFact]
    public async Task CartaoNoTefNaNuvemRecusadoEAprovado()
    {
        await using var s = await SessaoDeTeste.AbrirAsync(semear: erp => erp.Estado.Alterar("parametros", _ => true, p =>
        {
            p["tefModelotef"] = 1;
            p["tefTpoTef"] = 2; // SuperTEF
            p["tefSupertefClienteChave"] = "chave-da-loja";
        }));
        await s.ConfigurarImpressoraAsync();
        // Item 4 alone costs 9,99, the amount tried first on the card.
        var fin = await s.FinalizarAsync("4");
        var vm = (FinalizacaoViewModel)fin.DataContext!;

        // Centavos 99: a maquininha recusa.
        await s.IncluirFormaAsync(fin, "CARTAO DE CREDITO", "9,99", esperar: false);
        await s.FecharAvisoAsync("Transação negada");
        // The refused transaction adds no form, so the split below starts from an empty list.
        Assert.Empty(vm.Formas);
        await s.IncluirFormaAsync(fin, "DINHEIRO", "1,99");
        // Cash of 1,99 plus card of 8,00 covers 9,99 exactly. No F8 is pressed, so the test waits,
        // with a longer limit, for the window to close after the approval.
        await s.IncluirFormaAsync(fin, "CARTAO DE CREDITO", "8,00", esperar: false);
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible, 60);

        // The payment id stored on the 8,00 card row is looked up on the stub TEF endpoint, sent
        // with the same store key header, and must read as confirmed.
        var id = await Consultar<string>(s, "select smarttef_payment_id from tb_venda_financeiro where tpo_forma = 2 and val_pagamento = 8");
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("cliente_chave", "chave-da-loja");
        Assert.Contains("\"situacao\":\"confirmado\"", await http.GetStringAsync($"{s.Endereco}/tef/supertef/pagamentos/{id}"));
    }

    [AvaloniaFact]
    public async Task HaverDoClienteEVoucherDeTroca()
    {
        // A 15,00 haver for customer 2 in the ERP is what raises the question when the customer is
        // chosen.
        await using var s = await SessaoDeTeste.AbrirAsync(semear: erp => erp.Estado.Colecao("haver").Add(new JsonObject
        {
            ["empresa"] = 1, ["loja"] = 1, ["idCliente"] = 2, ["valHaver"] = 15.0, ["dtaEmissao"] = "01-12-2025 10:00",
        }));
        await s.ConfigurarImpressoraAsync();
        // O voucher que uma troca deste caixa deixou (a troca é a rotina F9 do próprio PDV).
        var troca = await new TrocaRepositorio(s.Erp.Banco.Fabrica, 1, 1, 1, 1).RegistrarAsync(new TrocaParaRegistrar(
            TipoOperacaoTroca.Troca, "TAMANHO ERRADO", [new ItemDevolucao(4, "REFRIGERANTE COLA 2L", 1, 9.99m, 9.99m, 9.99m)]));
        var fin = await s.FinalizarAsync("1", "2");
        var vm = (FinalizacaoViewModel)fin.DataContext!;

        await s.EscolherClienteAsync(fin, "MARIA");
        var pergunta = await s.JanelaAsync<ConfirmacaoWindow>();
        Assert.StartsWith("Cliente tem valor em Haver", pergunta.FindControl<TextBlock>("Mensagem")!.Text);
        s.Teclar(pergunta, Key.Enter);
        var haver = await s.JanelaAsync<HaverWindow>();
        SessaoDeTeste.Digitar(haver, "CampoValor", "15,00");
        s.Teclar(haver, Key.Enter);
        await AppDeTeste.EsperarAsync(() => vm.TotalPagoTexto == "15,00");

        var busca = await s.TeclarEEsperarAsync<BuscaTrocaWindow>(fin, Key.F4);
        SessaoDeTeste.Digitar(busca, "CampoNumero", troca.NumCupomTroca.ToString());
        s.Teclar(busca, Key.Enter);
        // 15,00 haver plus the 9,99 voucher gives 24,99 paid, and 7,90 in cash closes 32,89
        // exactly.
        await AppDeTeste.EsperarAsync(() => vm.TotalPagoTexto == "24,99");
        await s.IncluirFormaAsync(fin, "DINHEIRO", "7,90");
        s.Teclar(fin, Key.F8);
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible);

        // Checks the haver exit for customer 2, the voucher marked as settled, the exchange sent
        // to the ERP and the haver balance on a printout.
        Assert.Equal(15m, await Consultar<decimal>(s, "select val_haver from tb_haver_cliente where des_tipo = 'SAIDA' and cod_cliente = 2"));
        Assert.True(await Consultar<bool>(s, "select bolquitado from tb_comprovante_troca"));
        Assert.Contains(s.Erp.Estado.Copia("trocaMercadoria"), t => t["numCupom"]?.ToString() == troca.NumCupomTroca.ToString());
        Assert.Contains(s.Impresso(), i => i.Contains("SALDO HAVER"));
    }

    [AvaloniaFact]
    public async Task LimiteDeCreditoSemConsultaLiberadoPeloFiscal()
    {
        await using var s = await SessaoDeTeste.AbrirAsync(semear: erp =>
            erp.Estado.Alterar("parametros", _ => true, p => p["flgValidarLimiteCredito"] = true));
        await s.ConfigurarImpressoraAsync();
        var fin = await s.FinalizarAsync("1");
        await s.EscolherClienteAsync(fin, "MARIA");
        // A sessão do ERP caiu: o limite não pode ser consultado.
        lock (s.Erp.Estado.Trava) s.Erp.Estado.Sessoes.Clear();

        // The limit for crediario 24,90 cannot be checked, so the limit window opens instead of
        // the form being added. F3 there asks for a fiscal's code and password.
        await s.IncluirFormaAsync(fin, "CREDIARIO", "24,90", esperar: false);
        var limite = await s.JanelaAsync<LimiteCreditoWindow>();
        var fiscal = await s.TeclarEEsperarAsync<FiscalCaixaWindow>(limite, Key.F3);
        SessaoDeTeste.Digitar(fiscal, "CampoCodigo", "1");
        SessaoDeTeste.Digitar(fiscal, "CampoSenha", "4321");
        s.Teclar(fiscal, Key.Enter);
        await AppDeTeste.EsperarAsync(() => ((FinalizacaoViewModel)fin.DataContext!).TotalPagoTexto == "24,90");
        s.Teclar(fin, Key.F8);
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible);

        // Form code 4 on the sale and fiscal code 1 in the audit table show the release was
        // recorded.
        Assert.Equal((2L, 4L), await Consultar<(long, long)>(s, "select v.cod_cliente, f.cod_forma_pagamento from tb_venda v join tb_venda_financeiro f using (cod_venda)"));
        Assert.Equal(1, await Consultar<int>(s, "select cod_fiscal from tb_pdv_auditoria where tpo_registro = 'LIBERAÇÃO DE CIENTE BLOQUEADO'"));
    }

    /// <summary>
    /// Each call opens its own connection. Dapper's QuerySingleAsync throws unless the query
    /// returns exactly one row.
    /// </summary>
    private static async Task<T> Consultar<T>(SessaoDeTeste s, string sql)
    {
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        return await db.QuerySingleAsync<T>(sql);
    }
}
