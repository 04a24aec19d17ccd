/*
 * Holds a number as an unscaled BigInteger times ten to the minus Escala and repeats the JVM
 * BigDecimal steps the ERP arithmetic uses. It builds a value from a double's exact binary value
 * or from its Java text, then rescales with HALF_UP, HALF_EVEN or DOWN, rounds to a digit count,
 * prints plainly, compares or converts back to double. Each operation returns a new value, and
 * rounding goes through Dividir.
 */
using System.Globalization;
using System.Numerics;

namespace Pdv.Fiscal.Nfe;

/// <summary>Decimal com escala arbitrária na aritmética dos valores fiscais — o BigDecimal da JVM, em C#.</summary>
internal readonly record struct DecimalJava(BigInteger Inteiro, int Escala)
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>O BigDecimal exato do BigDecimal(double) da JVM.</summary>
    public static DecimalJava Exato(double valor)
    {
        // Subtracting 1075 further down (the 1023 exponent bias plus the 52 fraction bits) makes
        // the value mantissa × 2^expBinario.
        var bits = BitConverter.DoubleToInt64Bits(valor);
        int expBinario = (int)((bits >> 52) & 0x7FF);
        long mantissa = bits & 0xFFFFFFFFFFFFFL;
        // Subnormals have no implicit leading bit and use exponent 1; normal numbers get bit 52
        // set.
        if (expBinario == 0)
        {
            expBinario = 1;
        }
        else
        {
            mantissa |= 0x10000000000000L;
        }

        expBinario -= 1075;
        // Both zeros give 0 with scale 0, so the sign of negative zero is not kept.
        if (mantissa == 0)
        {
            return new DecimalJava(BigInteger.Zero, 0);
        }

        // Dropping trailing zero bits keeps the scale minimal: 0.5 ends as mantissa 1, exponent
        // -1.
        while ((mantissa & 1) == 0)
        {
            mantissa >>= 1;
            expBinario++;
        }

        var valorSemSinal = (BigInteger)(bits < 0 ? -mantissa : mantissa);
        // A negative exponent k uses m × 2^-k = m × 5^k / 10^k, so 0.5 gives Inteiro 5, Escala 1;
        // a non-negative exponent gives an integer with scale 0.
        return expBinario >= 0
            ? new DecimalJava(valorSemSinal << expBinario, 0)
            : new DecimalJava(valorSemSinal * BigInteger.Pow(5, -expBinario), -expBinario);
    }

    /// <summary>O BigDecimal.valueOf.</summary>
    public static DecimalJava ValueOf(double valor) => DoTexto(FormatoErp.TextoJava(valor));

    /// <summary>O new BigDecimal(String) da JVM, para o texto que ela mesma produz.</summary>
    public static DecimalJava DoTexto(string texto)
    {
        var negativo = texto.StartsWith('-');
        if (negativo)
        {
            texto = texto[1..];
        }

        int expoente = 0;
        var indiceE = texto.IndexOfAny(['E', 'e']);
        if (indiceE >= 0)
        {
            // The exponent lowers the scale: "1.5E-3" gives Inteiro 15, Escala 1 - (-3) = 4, that
            // is 0.0015; "1.0E10" gives Escala -9.
            expoente = int.Parse(texto[(indiceE + 1)..], NumberStyles.AllowLeadingSign, Inv);
            texto = texto[..indiceE];
        }

        var ponto = texto.IndexOf('.');
        var fracao = ponto < 0 ? 0 : texto.Length - ponto - 1;
        // NumberStyles.None accepts only digits, so text other than digits, one point and an
        // exponent fails to parse.
        var inteiro = BigInteger.Parse(texto.Replace(".", ""), NumberStyles.None, Inv);

        return new DecimalJava(negativo ? -inteiro : inteiro, fracao - expoente);
    }

    /// <summary>O setScale: meio para cima (HALF_UP), meio par (HALF_EVEN) ou, com <paramref name="trunca"/>, DOWN.</summary>
    public DecimalJava ComEscala(int escala, bool meioParaCima = false, bool trunca = false)
    {
        // Raising the scale multiplies exactly; lowering it divides by a power of ten. 12.345
        // (12345, scale 3) to scale 2 gives 12.35 with HALF_UP and 12.34 with HALF_EVEN, while
        // DOWN truncates toward zero.
        return escala >= Escala
            ? new DecimalJava(Inteiro * BigInteger.Pow(10, escala - Escala), escala)
            : new DecimalJava(trunca ? BigInteger.Divide(Inteiro, BigInteger.Pow(10, Escala - escala))
                : Dividir(Inteiro, BigInteger.Pow(10, Escala - escala), meioParaCima), escala);
    }

    /// <summary>O round(MathContext) da JVM, com meio par.</summary>
    public DecimalJava ComPrecisao(int digitos)
    {
        var arredondado = this;
        while (true)
        {
            // Rounding can carry into an extra digit, so the loop repeats: 9999 to 3 digits gives
            // 1000 at scale -1, then 100 at scale -2.
            var excedente = BigInteger.Abs(arredondado.Inteiro).ToString(Inv).Length - digitos;
            if (excedente <= 0)
            {
                return arredondado;
            }

            arredondado = new DecimalJava(Dividir(arredondado.Inteiro, BigInteger.Pow(10, excedente), false), arredondado.Escala - excedente);
        }
    }

    /// <summary>O BigDecimal.doubleValue: o double mais próximo.</summary>
    public double ParaDouble()
    {
        // double.Parse of the digits with exponent -Escala rounds to a double; zero skips the
        // parse.
        return Inteiro.IsZero
            ? 0d
            : double.Parse(Inteiro.ToString(Inv) + "E" + (-Escala).ToString(Inv), NumberStyles.Float, Inv);
    }

    /// <summary>O toPlainString: sem notação científica, de qualquer tamanho.</summary>
    public string TextoPlano()
    {
        var sinal = Inteiro.Sign < 0 ? "-" : "";
        var digitos = BigInteger.Abs(Inteiro).ToString(Inv);
        if (Escala <= 0)
        {
            return Inteiro.IsZero ? "0" : sinal + digitos + new string('0', -Escala);
        }

        if (digitos.Length <= Escala)
        {
            // Zeros are padded in front so at least one digit precedes the point: 5 at scale 3
            // becomes "0005" and then "0.005".
            digitos = new string('0', Escala - digitos.Length + 1) + digitos;
        }

        return sinal + digitos[..^Escala] + "." + digitos[^Escala..];
    }

    /// <summary>
    /// Compares by value after aligning both to the larger scale, so 1.0 and 1.00 compare equal;
    /// the sign of the result gives the order.
    /// </summary>
    public int Comparar(DecimalJava outro)
    {
        var escala = Math.Max(Escala, outro.Escala);
        return (Inteiro * BigInteger.Pow(10, escala - Escala)).CompareTo(outro.Inteiro * BigInteger.Pow(10, escala - outro.Escala));
    }

    /// <summary>Divisão inteira com arredondamento: HALF_UP, ou HALF_EVEN pela paridade do quociente.</summary>
    private static BigInteger Dividir(BigInteger numero, BigInteger divisor, bool meioParaCima)
    {
        // DivRem truncates toward zero and the remainder takes the numerator's sign; the divisors
        // here are positive powers of ten.
        var quociente = BigInteger.DivRem(numero, divisor, out var resto);
        if (resto.IsZero)
        {
            return quociente;
        }

        var metade = (BigInteger.Abs(resto) * 2).CompareTo(divisor);
        // Rounding moves away from zero by numero.Sign, which also works when the quotient is 0:
        // -6/10 gives -1, and the tie -25/10 gives -3 with HALF_UP but -2 with HALF_EVEN.
        return metade > 0 || (metade == 0 && (meioParaCima || !quociente.IsEven))
            ? quociente + numero.Sign
            : quociente;
    }
}
