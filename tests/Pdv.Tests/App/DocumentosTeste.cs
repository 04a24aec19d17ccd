using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>Orçamento, pré-venda e consignado: do cupom ao ERP e de volta ao cupom.</summary>
[Collection(nameof(InicioTeste))]
public sealed class DocumentosTeste
{
    [AvaloniaFact]
    public async Task OrcamentoSalvoNoErpImportadoEFaturadoNaVenda()
    {
        await using var s = await AbrirAsync();
        await s.RegistrarAsync("1", "2");

        // F4 → F8: o orçamento leva o cupom, sai impresso e vai ao ERP.
        var orcamento = await s.TeclarEEsperarAsync<OrcamentoWindow>(s.Principal, Key.F4);
        s.Teclar(orcamento, Key.F8);
        await AppDeTeste.EsperarAsync(() => !orcamento.IsVisible);
        Assert.Empty(s.Tela.Linhas);
        Assert.Contains("Valor Total                              32,89", s.Impresso().Single());
        var noErp = Assert.Single(s.Erp.Estado.Copia("orcamentos"));
        Assert.Equal(("O", 32.89m, 2), ((string)noErp["tpoVenda"]!, (decimal)noErp["valTotal"]!, noErp["itens"]!.AsArray().Count));
        await using (var db = await s.Erp.Banco.Fabrica.AbrirAsync())
            Assert.Equal(((long)noErp["idVenda"]!, true), await db.QuerySingleAsync<(long, bool)>(
                "select cod_venda_origem, flg_enviado from tb_pre_venda where tpo_venda = 'O'"));

        // F4 → F2 (Enter busca, F10 escolhe) → F5: os itens voltam ao cupom ligados ao orçamento.
        orcamento = await s.TeclarEEsperarAsync<OrcamentoWindow>(s.Principal, Key.F4);
        var importar = await s.TeclarEEsperarAsync<ImportarOrcamentoWindow>(orcamento, Key.F2);
        s.Teclar(importar, Key.Enter);
        await AppDeTeste.EsperarAsync(() => importar.DataContext is ImportarOrcamentoViewModel { Orcamentos.Count: 1, Ocupado: false });
        s.Teclar(importar, Key.F10);
        await AppDeTeste.EsperarAsync(() => orcamento.DataContext is OrcamentoViewModel { Itens.Count: 2, Ocupado: false });
        s.Teclar(orcamento, Key.F5);
        await AppDeTeste.EsperarAsync(() => !orcamento.IsVisible && s.Tela.Linhas.Count == 2);
        Assert.Equal(["ARROZ TIPO 1 5KG", "FEIJAO CARIOCA 1KG"], s.Tela.Linhas.Select(l => l.Descricao));
        Assert.All(s.Tela.Linhas, l => Assert.True(l.TemDocumento));
        // A mensagem chega depois dos itens, quando a importação termina.
        await AppDeTeste.EsperarAsync(() => s.Tela.Mensagem?.StartsWith("1 orçamento carregado para faturar: 2 item(ns) no cupom") == true);
    }

    [AvaloniaFact]
    public async Task PreVendasSalvasNoErpEFaturadasEmLote()
    {
        await using var s = await AbrirAsync();
        foreach (var codigo in new[] { "1", "2" })
        {
            await s.RegistrarAsync(codigo);
            var nova = await s.TeclarEEsperarAsync<PreVendaWindow>(s.Principal, Key.F3);
            s.Teclar(nova, Key.F8);
            await AppDeTeste.EsperarAsync(() => !nova.IsVisible);
        }
        Assert.Empty(s.Tela.Linhas);
        Assert.Equal(2, s.Impresso().Count(i => i.Contains("Comprovante de Pedido")));
        Assert.Equal([("P", 24.90m), ("P", 7.99m)],
            s.Erp.Estado.Copia("preVendas").Select(p => ((string)p["tpoVenda"]!, (decimal)p["valTotal"]!)));

        // F3 → F2, Enter na data final busca, Espaço marca as duas, F10 e Enter confirmam o lote.
        var preVenda = await s.TeclarEEsperarAsync<PreVendaWindow>(s.Principal, Key.F3);
        var importar = await s.TeclarEEsperarAsync<ImportarPreVendaWindow>(preVenda, Key.F2);
        SessaoDeTeste.Digitar(importar, "CampoDataFinal", "");
        s.Teclar(importar, Key.Enter);
        await AppDeTeste.EsperarAsync(() => importar.DataContext is ImportarPreVendaViewModel { PreVendas.Count: 2, Ocupado: false });
        s.Teclar(importar, Key.Space);
        s.Teclar(importar, Key.Down);
        s.Teclar(importar, Key.Space);
        var lote = await s.TeclarEEsperarAsync<ConfirmacaoWindow>(importar, Key.F10);
        s.Teclar(lote, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !preVenda.IsVisible && s.Tela.Linhas.Count == 2);
        Assert.Equal(["ARROZ TIPO 1 5KG", "FEIJAO CARIOCA 1KG"], s.Tela.Linhas.Select(l => l.Descricao).Order());
        // A mensagem chega depois dos itens, quando a importação termina.
        await AppDeTeste.EsperarAsync(() => s.Tela.Mensagem?.StartsWith("2 pré-vendas carregadas para faturar: 2 item(ns) no cupom") == true);
    }

    [AvaloniaFact]
    public async Task ConsignadoDevolvidoPeloLeitorEPorInteiro()
    {
        await using var s = await AbrirAsync();
        await s.RegistrarAsync("1", "2");
        var consignado = await s.TeclarEEsperarAsync<ConsignadoWindow>(s.Principal, Key.F7);
        var vm = (ConsignadoViewModel)consignado.DataContext!;
        await EscolherClienteAsync(s, consignado, "MARIA");
        s.Teclar(consignado, Key.F3);
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado && vm.Itens.Count == 0);
        Assert.Contains("Nome: MARIA DA SILVA", s.Impresso().Single());
        Assert.Equal(("Em Aberto", 32.89m), Situacao(s));

        // F2 traz o consignado; F5 abre o leitor: o arroz bipado volta, F3 confirma e F3 salva.
        await ImportarAsync(s, consignado);
        var leitor = await s.TeclarEEsperarAsync<DevolverPorLeitorWindow>(consignado, Key.F5);
        SessaoDeTeste.Digitar(leitor, "CampoCodigo", "7891000000014");
        s.Teclar(leitor, Key.Enter);
        await AppDeTeste.EsperarAsync(() => leitor.DataContext is DevolverPorLeitorViewModel { Devolvidas.Count: 1 });
        s.Teclar(leitor, Key.F3);
        await AppDeTeste.EsperarAsync(() => !leitor.IsVisible && vm.QuantidadeDevolvida == 1);
        s.Teclar(consignado, Key.F3);
        await AppDeTeste.EsperarAsync(() => !vm.Ocupado && vm.Itens.Count == 0);
        Assert.Equal(("Em Aberto", 7.99m), Situacao(s));
        Assert.Equal(["Devolvido Total", "Em Aberto"], Itens(s).Select(i => (string)i["desStatusCondicional"]!));

        // DEVOLVER TUDO fecha o consignado sem venda.
        await ImportarAsync(s, consignado);
        SessaoDeTeste.Clicar(consignado, "DEVOLVER TUDO");
        s.Teclar(await s.JanelaAsync<ConfirmacaoWindow>(), Key.Enter);
        await s.FecharAvisoAsync("Consignado devolvido com sucesso!");
        Assert.Equal(("Finalizada sem Venda", 0m), Situacao(s));

        // Os itens do cupom foram para o consignado salvo: a venda volta vazia.
        s.Teclar(consignado, Key.Escape);
        await AppDeTeste.EsperarAsync(() => !consignado.IsVisible);
        Assert.Empty(s.Tela.Linhas);
    }

    [AvaloniaFact]
    public async Task ConsignadoFaturadoEmParte()
    {
        await using var s = await AbrirAsync();
        await s.RegistrarAsync("1", "2");
        var consignado = await s.TeclarEEsperarAsync<ConsignadoWindow>(s.Principal, Key.F7);
        await EscolherClienteAsync(s, consignado, "MARIA");

        // F4: o arroz vai todo para a venda (Enter passa à linha seguinte), o feijão fica com 0 e volta.
        var itens = await s.TeclarEEsperarAsync<ConsignadoItensWindow>(consignado, Key.F4);
        await AppDeTeste.EsperarAsync(() => itens.FocusManager?.GetFocusedElement() is TextBox);
        s.Teclar(itens, Key.Enter);
        await AppDeTeste.EsperarAsync(() => itens.FocusManager?.GetFocusedElement() is TextBox { DataContext: LinhaBaixaConsignado { Item.CodPlu: 2 } });
        itens.KeyTextInput("0");
        var devolucao = await s.TeclarEEsperarAsync<ConfirmacaoWindow>(itens, Key.F10);
        s.Teclar(devolucao, Key.Enter);
        await AppDeTeste.EsperarAsync(() => !consignado.IsVisible && s.Tela.Linhas.Count == 1);
        Assert.Equal(("ARROZ TIPO 1 5KG", "CONSIGNADO Nº 1"), (s.Tela.Linhas[0].Descricao, s.Tela.Linhas[0].Documento));
        Assert.Equal(["Em Aberto", "Devolvido Total"], Itens(s).Select(i => (string)i["desStatusCondicional"]!));
        Assert.Equal(24.90m, Situacao(s).Total);
    }

    /// <summary>A sessão com a impressora do caixa configurada, para o comprovante sair no lp de mentira.</summary>
    private static async Task<SessaoDeTeste> AbrirAsync()
    {
        var s = await SessaoDeTeste.AbrirAsync();
        await s.ConfigurarImpressoraAsync();
        return s;
    }

    /// <summary>Digita o começo do nome do cliente; Enter completa pela lista e Enter escolhe.</summary>
    private static async Task EscolherClienteAsync(SessaoDeTeste s, Window janela, string nome)
    {
        var campo = janela.GetVisualDescendants().OfType<AutoCompleteBox>().Single(c => c.Name == "CampoCliente");
        await AppDeTeste.EsperarAsync(() => janela.DataContext is ConsignadoViewModel { Ocupado: false });
        campo.Focus();
        janela.KeyTextInput(nome);
        await AppDeTeste.EsperarAsync(() => campo.IsDropDownOpen);
        s.Teclar(janela, Key.Enter);
        s.Teclar(janela, Key.Enter);
        await AppDeTeste.EsperarAsync(() => janela.DataContext is ConsignadoViewModel { Cliente: not null });
    }

    /// <summary>F2, Enter na data final busca, F10 traz o único consignado à tela.</summary>
    private static async Task ImportarAsync(SessaoDeTeste s, ConsignadoWindow consignado)
    {
        var importar = await s.TeclarEEsperarAsync<ImportarConsignadoWindow>(consignado, Key.F2);
        SessaoDeTeste.Digitar(importar, "CampoDataFinal", "");
        s.Teclar(importar, Key.Enter);
        await AppDeTeste.EsperarAsync(() => importar.DataContext is ImportarConsignadoViewModel { Consignados.Count: 1, Ocupado: false });
        s.Teclar(importar, Key.F10);
        await AppDeTeste.EsperarAsync(() => consignado.DataContext is ConsignadoViewModel { Itens.Count: 2, Ocupado: false });
    }

    /// <summary>O consignado que o ERP recebeu: situação e total.</summary>
    private static (string Situacao, decimal Total) Situacao(SessaoDeTeste s)
    {
        var doc = Assert.Single(s.Erp.Estado.Copia("consignado"));
        return ((string)doc["desStatusCondicional"]!, (decimal)doc["valTotal"]!);
    }

    private static IEnumerable<System.Text.Json.Nodes.JsonNode> Itens(SessaoDeTeste s) =>
        Assert.Single(s.Erp.Estado.Copia("consignado"))["itens"]!.AsArray()!;
}
