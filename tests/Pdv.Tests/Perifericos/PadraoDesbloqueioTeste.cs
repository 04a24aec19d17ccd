/*
 * Ler accepts dash-joined patterns of two or more distinct points, trims spaces, and rejects 0 and
 * other separators; Acrescentar inserts the point that a link jumps over.
 */
using Pdv.Perifericos;
using Xunit;

namespace Pdv.Tests.Perifericos;

public class PadraoDesbloqueioTeste
{
    [Theory]
    [InlineData("1-5-9", new[] { 1, 5, 9 })]
    [InlineData(" 3-2 ", new[] { 3, 2 })]
    [InlineData("7", null)]
    [InlineData("1-1", null)]
    [InlineData("0-1", null)]
    [InlineData("1,2", null)]
    public void LeSoPadroesDeDoisOuMaisPontosSemRepetir(string senha, int[]? esperado) =>
        Assert.Equal(esperado, PadraoDesbloqueio.Ler(senha));

    [Fact]
    public void LigacaoQuePassaPorCimaDeUmPontoLevaOPontoDoMeio()
    {
        Assert.Equal([1, 2, 3], PadraoDesbloqueio.Acrescentar([1], 3));
        // The link 1→3 crosses 2, but 2 is already in the pattern, so it is not added again.
        Assert.Equal([2, 1, 3], PadraoDesbloqueio.Acrescentar([2, 1], 3));
        Assert.Equal([1, 6], PadraoDesbloqueio.Acrescentar([1], 6));
        Assert.Equal("1-2-3", PadraoDesbloqueio.Formatar(PadraoDesbloqueio.Acrescentar([1], 3)));
    }
}
