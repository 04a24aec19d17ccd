/*
 * Checks weight reading on the checkout scale in two ways: BalancaCaixa is driven end to end over
 * BalancaSimulada as its serial port, and raw reply frames are fed straight to
 * InterpretacaoPeso.Interpretar for each model. Failures come back as negative weights, not
 * exceptions: -1 when the reply reads as unstable, -9 when the port returned nothing, and -10 for
 * the frame made of S characters.
 */
using Pdv.Perifericos;
using Xunit;

namespace Pdv.Tests.Perifericos;

public class BalancaTeste
{
    [Theory]
    [InlineData(1.234, true, 1.234)]
    [InlineData(1.234, false, -1)]
    [InlineData(null, true, -9)]
    public void LeOPesoQueABalancaResponde(double? peso, bool estavel, double esperado)
    {
        // With Peso null the port never answers a poll, so each read times out on the port's own
        // clock and no real time passes.
        var porta = new BalancaSimulada { Peso = (decimal?)peso, Estavel = estavel };
        // The model comes from the brand name, which is how it is picked in configuration, and
        // 2000 is the interval in milliseconds.
        using var balanca = new BalancaCaixa(BalancaCaixa.ModeloDaMarca("Toledo"), 2000, porta);
        balanca.Ativar();

        Assert.Equal((decimal)esperado, balanca.LerPeso());
    }

    [Fact]
    public void BalancaSemMarcaNaoLe()
    {
        // An unknown brand gives a model that LerPeso refuses with InvalidOperationException, and
        // the interval of 0 is replaced by 2000.
        using var balanca = new BalancaCaixa(BalancaCaixa.ModeloDaMarca("Desconhecida"), 0, new BalancaSimulada());
        Assert.Equal(2000, balanca.IntervaloMs);
        Assert.Throws<InvalidOperationException>(() => balanca.LerPeso());
    }

    /// <summary>
    /// Each frame is parsed with no port at all. The same digits give different weights depending
    /// on the model: 001234 reads as 1.234 inside STX/ETX but as 12.34 in the xxxx frame, and
    /// '=432.100' read backwards is 001.234.
    /// </summary>
    [Theory]
    [InlineData(ModeloBalancaCaixa.Filizola, "\u0002001234\u0003", 1.234)]
    [InlineData(ModeloBalancaCaixa.Filizola, "\u0002IIIII\u0003", -1)]
    [InlineData(ModeloBalancaCaixa.Toledo, "\u0002001234\u0003", 1.234)]
    [InlineData(ModeloBalancaCaixa.Toledo, "\u0002x0012348000000000000\r", 12.34)]
    [InlineData(ModeloBalancaCaixa.Toledo, "\u000202xxx001234000000000000000000000000000000000000000000000000\u0003", 1.234)]
    [InlineData(ModeloBalancaCaixa.Toledo, "\u0002SSSSS\u0003", -10)]
    [InlineData(ModeloBalancaCaixa.Toledo2090, "\u0005\r\u0002000000123400000", 1.234)]
    [InlineData(ModeloBalancaCaixa.Urano, "PESO L: 1,234 kg", 1.234)]
    [InlineData(ModeloBalancaCaixa.LucasTec, "\u0002G 1,234 kg L T 0,000 kg T B 1,234 kg B ", 1.234)]
    [InlineData(ModeloBalancaCaixa.Digitron, "\u000200123\u0003", 1.23)]
    [InlineData(ModeloBalancaCaixa.Magellan, "\u0002001234\u0003", 1.234)]
    [InlineData(ModeloBalancaCaixa.Rinnert, "+001.234\u0003", 1.234)]
    [InlineData(ModeloBalancaCaixa.Afts, "=432.100", 1.234)]
    [InlineData(ModeloBalancaCaixa.Micheletti, "xxx001.234", 1.234)]
    [InlineData(ModeloBalancaCaixa.Alfa, "xxxx001234", 12.34)]
    [InlineData(ModeloBalancaCaixa.Libratek, "US,GS,+001.234kg", -1)]
    public void InterpretaCadaQuadroDaBalanca(ModeloBalancaCaixa modelo, string resposta, double esperado) =>
        Assert.Equal((decimal)esperado, InterpretacaoPeso.Interpretar(modelo, resposta));
}
