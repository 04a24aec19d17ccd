using System.Diagnostics.Contracts;
using System.Globalization;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Arredondamentos em base 10 de valores double como o ERP antigo (Java) os faz, em aritmética
/// decimal exata (<see cref="DecimalJava"/>).
/// </summary>
public static class ArredondamentoErp
{
    /// <summary>
    /// O valor em <paramref name="casas"/> casas: o valor exato do double, reduzido a 16 dígitos
    /// significativos e arredondado meio par na casa pedida.
    /// </summary>
    [Pure]
    public static double Trunc(int casas, double valor)
    {
        // Only 10^0 to 10^22 are exact in double, which is why the table stops there.
        if (casas < 0 || casas >= PotenciaDe10.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(casas), casas,
                "Casas de 0 a 22 (potência de 10 exata em double); o ERP usa de 2 a 10.");
        }

        if (!double.IsFinite(valor))
        {
            return 0;
        }

        var escala = PotenciaDe10[casas];
        // Multiplying and dividing by the same power reproduces the ERP's floating-point noise. A
        // huge value overflows to infinity and returns 0.
        var comRuido = valor * escala / escala;
        if (!double.IsFinite(comRuido))
        {
            return 0;
        }

        var exatoDoTexto = DecimalJava.Exato(comRuido);
        // Cutting to 16 significant digits drops the binary tail before the half-even rounding at
        // casas.
        exatoDoTexto = exatoDoTexto.ComPrecisao(16);
        exatoDoTexto = exatoDoTexto.ComEscala(casas, false);
        return exatoDoTexto.ParaDouble();
    }

    /// <summary>
    /// O valor exato do double com escala 2, meio para cima (HALF_UP). Lança exceção para NaN ou infinito.
    /// </summary>
    [Pure]
    public static double Truncate(double valor)
    {
        if (!double.IsFinite(valor))
        {
            throw NaoFinito(nameof(valor), valor);
        }

        // Rounding uses the exact binary value, so 2.675, stored slightly below, gives 2.67.
        var doublePuro = DecimalJava.Exato(valor);
        doublePuro = doublePuro.ComEscala(2, true);
        return doublePuro.ParaDouble();
    }

    /// <summary>
    /// <c>new BigDecimal(valor).setScale(casas, RoundingMode.HALF_UP).doubleValue()</c>; zero para NaN ou infinito.
    /// </summary>
    [Pure]
    public static double TruncHalfUp(int casas, double valor)
    {
        if (!double.IsFinite(valor))
        {
            return 0;
        }

        var exatoDoTexto = DecimalJava.Exato(valor);
        exatoDoTexto = exatoDoTexto.ComEscala(casas, true);
        return exatoDoTexto.ParaDouble();
    }

    /// <summary>
    /// O valor do produto: <c>BigDecimal.valueOf(quantidade).multiply(BigDecimal.valueOf(valUnitario))</c>
    /// com escala 2, meio para cima (HALF_UP).
    /// </summary>
    public static double ValorProduto(double quantidade, double valUnitario)
    {
        if (!double.IsFinite(quantidade))
        {
            throw NaoFinito(nameof(quantidade), quantidade);
        }

        if (!double.IsFinite(valUnitario))
        {
            throw NaoFinito(nameof(valUnitario), valUnitario);
        }

        // valueOf uses the short text, so 3 × 0.1 multiplies 3 by 0.1 exactly. The product's scale
        // is the sum of the two scales.
        var quant = DecimalJava.ValueOf(quantidade);
        var preco = DecimalJava.ValueOf(valUnitario);
        var produto = new DecimalJava(quant.Inteiro * preco.Inteiro, quant.Escala + preco.Escala);
        produto = produto.ComEscala(2, true);
        return produto.ParaDouble();
    }

    /// <summary>
    /// A base dos créditos de PIS e COFINS: o subtotal, ou, com a exclusão do ICMS e ICMS positivo,
    /// o subtotal menos o ICMS, nunca abaixo de zero.
    /// </summary>
    public static double BaseCalculoPisCofins(double subtotal, double valIcms, bool exclusao)
    {
        if (!exclusao || valIcms <= 0)
        {
            return subtotal;
        }

        // A negative difference is clamped to zero.
        var bc = subtotal - valIcms >= 0 ? subtotal - valIcms : 0d;
        return bc;
    }

    /// <summary>O decimal como double, pelo seu texto decimal.</summary>
    public static double ParaDouble(decimal valor)
    {
        return double.Parse(valor.ToString(Inv), NumberStyles.Float, Inv);
    }

    /// <summary>O double como decimal, pela sua representação decimal curta ("R").</summary>
    public static decimal ParaDecimal(double valor)
    {
        if (!double.IsFinite(valor))
        {
            throw NaoFinito(nameof(valor), valor);
        }

        // The early return also turns -0.0 into plain zero.
        if (valor == 0)
        {
            return decimal.Zero;
        }

        return decimal.Parse(valor.ToString("R", Inv), NumberStyles.Float, Inv);
    }

    private static ArgumentOutOfRangeException NaoFinito(string parametro, double valor) =>
        new(parametro, valor, "Valor não finito (NaN ou infinito) na aritmética do ERP.");

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>10^casas em double — potências exatas de 0 a 22.</summary>
    private static readonly double[] PotenciaDe10 =
        [1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11, 1e12, 1e13, 1e14, 1e15,
         1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22];
}
