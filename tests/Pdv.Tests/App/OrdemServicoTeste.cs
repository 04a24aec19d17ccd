using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>A ordem de serviço (F5) como o caixa a usa.</summary>
[Collection(nameof(InicioTeste))]
public sealed class OrdemServicoTeste
{
    [AvaloniaFact]
    public async Task OrdemComVeiculoSalvaEFaturadaEmDinheiro()
    {
        // Uma oficina: a ordem de serviço pede o veículo.
        await using var s = await SessaoDeTeste.AbrirAsync(semear: erp =>
            erp.Estado.Alterar("lojas", _ => true, l => l["tpoRamoAtividade"] = 2));
        await s.ConfigurarImpressoraAsync();
        var os = await s.TeclarEEsperarAsync<OrdemServicoWindow>(s.Principal, Key.F5);
        var vm = Assert.IsType<OrdemServicoViewModel>(os.DataContext);
        await AppDeTeste.EsperarAsync(() => vm is { Ocupado: false, Vendedores.Count: > 0 });

        // O cliente pela busca; o veículo cadastrado pelo "+", com o cliente já como proprietário.
        var cliente = os.FindControl<AutoCompleteBox>("CampoCliente")!;
        cliente.Focus();
        os.KeyTextInput("MARIA");
        await AppDeTeste.EsperarAsync(() => cliente.IsDropDownOpen);
        s.Teclar(os, Key.Down);
        s.Teclar(os, Key.Enter);
        SessaoDeTeste.Clicar(os, "Cadastrar veículo");
        var cadastro = await s.JanelaAsync<CadVeiculoWindow>();
        Assert.Equal("MARIA DA SILVA", cadastro.FindControl<AutoCompleteBox>("CampoProprietario")!.Text);
        SessaoDeTeste.Digitar(cadastro, "CampoPlaca", "abc1d23");
        SessaoDeTeste.Digitar(cadastro, "CampoMarca", "FIAT");
        SessaoDeTeste.Digitar(cadastro, "CampoModelo", "UNO");
        SessaoDeTeste.Digitar(cadastro, "CampoKm", "12345");
        SessaoDeTeste.Clicar(cadastro, "CONFIRMAR (ENTER)");
        await s.FecharAvisoAsync("Veiculo Cadastrado com sucesso.");
        Assert.Equal("ABC1D23 | FIAT | UNO", vm.VeiculoTexto);
        Assert.Equal("12345", vm.KmTexto);
        var veiculo = Assert.Single(s.Erp.Estado.Copia("veiculos"));
        Assert.Equal(2, (long)veiculo["idProprietario"]!);

        // Os itens pelo código: Enter no código, na quantidade e no unitário; no total, inclui.
        foreach (var codigo in new[] { "1", "4" })
        {
            SessaoDeTeste.Digitar(os, "CampoCodigo", codigo);
            s.Teclar(os, Key.Enter);
            await AppDeTeste.EsperarAsync(() => vm.TemProdutoEntrada);
            for (var i = 0; i < 3; i++) s.Teclar(os, Key.Enter);
        }
        Assert.Equal(["ARROZ TIPO 1 5KG", "REFRIGERANTE COLA 2L"], vm.Itens.Select(i => i.Produto.Descricao));

        // F3 salva: a ordem vai ao banco e ao ERP, sai na impressora e a tela começa outra.
        s.Teclar(os, Key.F3);
        await AppDeTeste.EsperarAsync(() => vm is { Ocupado: false, Itens.Count: 0 });
        var noErp = Assert.Single(s.Erp.Estado.Copia("os"));
        Assert.Equal((veiculo["idVeiculo"]!.ToString(), "2", "34.89", 2),
            (noErp["idVeiculo"]!.ToString(), noErp["idCliente"]!.ToString(), noErp["valTotal"]!.ToString(), noErp["itens"]!.AsArray().Count));
        var impressa = Assert.Single(s.Impresso());
        Assert.Contains("ABC1D23", impressa);
        Assert.Contains("REFRIGERANTE COLA 2L", impressa);

        // Depois, F2 traz a ordem pelo número, F4 a fatura e a finalização dela recebe em dinheiro (F8).
        var importar = await s.TeclarEEsperarAsync<ImportarOrdemServicoWindow>(os, Key.F2);
        SessaoDeTeste.Digitar(importar, "CampoNumero", noErp["numOs"]!.ToString());
        s.Teclar(importar, Key.Enter);
        s.Teclar(importar, Key.Enter);
        await AppDeTeste.EsperarAsync(() => importar.DataContext is ImportarOrdemServicoViewModel { Ordens.Count: 1 });
        s.Teclar(importar, Key.F10);
        await AppDeTeste.EsperarAsync(() => !importar.IsVisible && vm.Itens.Count == 2);
        Assert.Equal("ABC1D23 | FIAT | UNO", vm.VeiculoTexto);
        var fin = await s.TeclarEEsperarAsync<FinalizacaoWindow>(os, Key.F4);
        Assert.Equal("34,89", Assert.IsType<FinalizacaoViewModel>(fin.DataContext).SubtotalTexto);
        await s.IncluirFormaAsync(fin, "DINHEIRO", "40,00");
        s.Teclar(fin, Key.F8);
        await AppDeTeste.EsperarAsync(() => !fin.IsVisible && vm.Itens.Count == 0);

        Assert.Contains("5,11", s.Impresso().Last());
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        Assert.Equal("FATURADO", await db.ExecuteScalarAsync<string>("select status_os_interno from tb_os"));
        var venda = await db.QuerySingleAsync<(long CodOs, decimal Total, decimal Troco)>(
            "select cod_os, val_total, val_troco from tb_venda");
        Assert.Equal(((long)noErp["idOs"]!, 34.89m, 5.11m), venda);

        // Esc pergunta antes de fechar a tela; Enter confirma.
        s.Teclar(os, Key.Escape);
        s.Teclar(await s.JanelaAsync<ConfirmacaoWindow>(), Key.Enter);
        await AppDeTeste.EsperarAsync(() => !os.IsVisible);
    }
}
