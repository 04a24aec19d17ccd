/*
 * Drives the cash-register load keys F7 to F12 through the headless UI and checks that each change
 * made in the stub ERP reaches the register's database. The local helper edits one ERP record,
 * presses the key on the functions window opened with F1, waits for the load to finish, reads its
 * status text, closes the window with Escape and only then queries the database. The scale load at
 * the end goes through a confirmation dialog and is checked by the file it writes.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Dapper;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>As cargas das Funções de Caixa (F7 a F12): o que muda no ERP chega ao banco do caixa.</summary>
[Collection(nameof(InicioTeste))]
public sealed class CargasTeste
{
    [AvaloniaFact]
    public async Task CargasPelasTeclasDeFuncao()
    {
        // The temporary folder is seeded into the ERP parameters as the load path, so the scale
        // file lands where the test can read it and then delete it.
        var pasta = Directory.CreateTempSubdirectory("pdv-balanca");
        await using var s = await SessaoDeTeste.AbrirAsync(abrirCaixa: false, semear: erp => erp.Estado.Alterar(
            "parametros", _ => true, p => p["desCaminhoCarga"] = pasta.FullName));
        var funcoes = await s.TeclarEEsperarAsync<FuncoesCaixaWindow>(s.Principal, Key.F1);

        // Muda o registro 2 da lista no ERP (a loja, se a lista não tem chave), carrega e lê o banco do caixa.
        async Task<string> Carregar(Key tecla, string colecao, string? chave, string campo, string valor, string consulta)
        {
            s.Erp.Estado.Alterar(colecao, o => chave is null || (int)o[chave]! == 2, o => o[campo] = valor);
            var carga = await s.TeclarEEsperarAsync<CargaWindow>(funcoes, tecla);
            var vm = Assert.IsType<CargaViewModel>(carga.DataContext);
            await AppDeTeste.EsperarAsync(() => vm.Finalizada);
            var texto = carga.FindControl<TextBlock>("TextoSituacao")!.Text!;
            s.Teclar(carga, Key.Escape);
            // The next call presses a key on the functions window, so this waits until the load
            // window is gone and the functions view model is no longer busy.
            await AppDeTeste.EsperarAsync(() => !carga.IsVisible && funcoes.DataContext is FuncoesCaixaViewModel { Ocupado: false });
            await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
            Assert.Equal(valor, await db.ExecuteScalarAsync<string>(consulta));
            return texto;
        }

        // Customers and products are each loaded twice, partial first and then complete, with a
        // different value each time, so the complete load is not passing on the value left by the
        // partial one.
        Assert.StartsWith("Carga parcial", await Carregar(Key.F7, "clientes", "idCliente", "desNome", "MARIA SOUZA", "select des_nome from tb_pessoa where cod_pessoa = 2"));
        Assert.StartsWith("Carga completa", await Carregar(Key.F10, "clientes", "idCliente", "desNome", "MARIA SANTOS", "select des_nome from tb_pessoa where cod_pessoa = 2"));
        Assert.StartsWith("Carga parcial", await Carregar(Key.F8, "produtos", "codPlu", "desProduto", "FEIJAO PRETO 1KG", "select des_produto from tb_produto where cod_plu = 2"));
        Assert.StartsWith("Carga completa", await Carregar(Key.F9, "produtos", "codPlu", "desProduto", "FEIJAO FRADINHO 1KG", "select des_produto from tb_produto where cod_plu = 2"));
        Assert.StartsWith("Carga completa", await Carregar(Key.F11, "parametros", null, "obsCupom", "VOLTE SEMPRE", "select obs_cupom from tb_pdv_parametros_gerais"));

        // A balança: a marca e o produto pesado da loja viram o arquivo do modelo.
        var pergunta = await s.TeclarEEsperarAsync<ConfirmacaoWindow>(funcoes, Key.F12);
        s.Teclar(pergunta, Key.Enter);
        var balanca = await s.JanelaAsync<CargaWindow>();
        await AppDeTeste.EsperarAsync(() => balanca.DataContext is CargaViewModel { Finalizada: true });
        Assert.Equal("Arquivo carga da balança gerado com sucesso!", balanca.FindControl<TextBlock>("TextoSituacao")!.Text);
        var linha = Assert.Single(File.ReadAllLines(Path.Combine(pasta.FullName, "TXITENS.TXT")));
        Assert.StartsWith("01030000003000699005BANANA PRATA KG", linha);
        s.Teclar(balanca, Key.Escape);
        pasta.Delete(true);
    }
}
