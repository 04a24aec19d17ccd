using Pdv.Nucleo.Atalhos;
using Pdv.Nucleo.Venda;
using Xunit;

namespace Pdv.Tests.Nucleo;

public class RegrasTeste
{
    [Theory]
    [InlineData("2.345", "2.34")]   // 5 exato depois de par: fica (longe do zero daria 2.35)
    [InlineData("2.335", "2.34")]   // 5 exato depois de impar: sobe
    [InlineData("2.3451", "2.35")]  // 5 seguido de outro digito: sobe (so' o digito seguinte daria 2.34)
    [InlineData("-2.345", "-2.34")]
    public void RoundAbntArredondaPelaNbr5891(string valor, string esperado) =>
        Assert.Equal(decimal.Parse(esperado, System.Globalization.CultureInfo.InvariantCulture),
            RoundAbnt.Arredondar(decimal.Parse(valor, System.Globalization.CultureInfo.InvariantCulture), 2));

    [Fact]
    public void MapaDeAtalhosResolveATeclaNaVenda()
    {
        Assert.Equal(AcaoPdv.OrdemServico, MapaAtalhos.Resolver(new TeclaPdv(TeclaFisica.F5), new EstadoTela(ContextoTela.Venda)));
        Assert.Equal(AcaoPdv.Consignado, MapaAtalhos.Resolver(new TeclaPdv(TeclaFisica.F5), new EstadoTela(ContextoTela.Venda, MapaAtalhos.RamoVestuario)));
        Assert.Equal(AcaoPdv.ClienteFidelidade, MapaAtalhos.Resolver(new TeclaPdv(TeclaFisica.Letra_F, Ctrl: true), new EstadoTela(ContextoTela.Venda)));
    }
}
