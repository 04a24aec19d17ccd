using Avalonia.Headless.XUnit;
using Dapper;
using Xunit;

namespace Pdv.Tests.App;

/// <summary>As funções de caixa (F1) como o caixa as usa.</summary>
[Collection(nameof(InicioTeste))]
public sealed class CaixaTeste
{
    [AvaloniaFact]
    public async Task AberturaDoCaixaPeloF1()
    {
        await using var s = await SessaoDeTeste.AbrirAsync();

        Assert.False(s.Tela.CaixaFechado);
        await using var db = await s.Erp.Banco.Fabrica.AbrirAsync();
        Assert.Equal(100m, await db.ExecuteScalarAsync<decimal>("select coalesce(sum(val_total), 0) from tb_movimento_caixa"));
    }
}
