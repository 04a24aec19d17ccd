/*
 * Checks the shift closing report using one fixed shift. The blind count compares what the
 * operator counted for each payment method with what the system expects, and the closing receipt
 * shows its sections and includes the count only when the data carries it.
 */
using Pdv.Perifericos;
using Xunit;

namespace Pdv.Tests.Perifericos;

public class FechamentoTeste
{
    private static readonly DadosFechamento Turno = new(
        new DateTime(2025, 6, 10, 8, 0, 0), new DateTime(2025, 6, 10, 18, 0, 0), "operador", 3, "DINHEIRO",
        Recebimentos: [new("DINHEIRO", 40m), new("PIX", 15m)],
        Troco: 12m,
        Vendas: [new("DINHEIRO", 0, 300m), new("CARTAO", 4, 200m)],
        FundoDeCaixa: [new("ABERTURA", 100m)],
        Suprimentos: [new("", 50m, [new("TROCADO", 50m)])],
        Sangrias: [new("DINHEIRO", 80m, [new("COFRE", 80m)])],
        Trocas: [new("77", 9.9m)],
        TotalDesconto: 5m, QtdVendas: 7);

    [Fact]
    public void ContagemCegaComparaComOQueOSistemaEspera()
    {
        // Counts are (description, type, counted value) tuples. In this case only DINHEIRO gets
        // fund, change, receipts, supplies and withdrawals, while CARTAO expects just its 200 of
        // sales.
        var cego = RelatorioFechamento.CalcularCego(Turno, [("DINHEIRO", 0, 400m), ("CARTAO", 4, 200m)]);

        // Dinheiro: 100 de fundo + 300 de vendas - 12 de troco + 40 recebidos + 50 de suprimento - 80 de sangria.
        Assert.Equal(new LinhaCego("DINHEIRO", 0, 40m, 300m, 398m, 400m), cego[0]);
        // The difference is counted minus expected: 400 - 398 = 2.
        Assert.Equal(2m, cego[0].Diferenca);
        Assert.Equal(new LinhaCego("CARTAO", 4, 0m, 200m, 200m, 200m), cego[1]);
    }

    [Fact]
    public void CupomDoFechamentoTrazAsSecoesEAConferencia()
    {
        var cego = RelatorioFechamento.CalcularCego(Turno, [("DINHEIRO", 0, 400m)]);
        // Cego is added through a with-copy, so the shared Turno stays without it, and the last
        // assertion depends on that.
        var texto = RelatorioFechamento.Montar(Turno with { Cego = cego }, NotaDeTeste.Loja, DateTime.Now, false)
            .Select(l => l.Texto).ToList();

        Assert.Contains("FECHAMENTO DE CAIXA", texto);
        Assert.Contains(texto, l => l.StartsWith("DINHEIRO EM CAIXA") && l.EndsWith("398,00"));
        Assert.Contains(texto, l => l.StartsWith("  COFRE") && l.EndsWith("80,00"));
        Assert.Contains("CONFERENCIA DO CAIXA", texto);
        // Every line must fit in 46 characters.
        Assert.All(texto, l => Assert.True(l.Length <= 46, l));
        Assert.DoesNotContain("CONFERENCIA DO CAIXA", RelatorioFechamento.Montar(Turno, NotaDeTeste.Loja, DateTime.Now, false).Select(l => l.Texto));
    }
}
