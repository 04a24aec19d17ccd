/*
 * Turns doubles into the text the ERP's Java code prints. TextoJava rebuilds Double.toString from
 * the shortest round-trip digits that DigitosCurtos extracts. Casas feeds that text to
 * DigitListJava, which rounds like DecimalFormat and compares against DecimalJava.Exato to settle
 * a trailing 5. The other formatters round through DecimalJava or ArredondamentoErp and print the
 * plain text.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Formatação de valores como o ERP antigo (Java) os faz, em aritmética decimal exata
/// (BigInteger), como o BigDecimal do ERP.
/// </summary>
public static class FormatoErp
{
    /// <summary>
    /// The invariant culture keeps parsing and exponent text independent of the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>O valor com duas casas, depois de <see cref="ArredondamentoErp.Truncate"/>.</summary>
    public static string Arredonda(double valor)
    {
        if (!double.IsFinite(valor))
        {
            return "0.00";
        }

        // Truncate rounds the exact value HALF_UP to two places; Casas then prints the resulting
        // double with two places.
        return Casas(ArredondamentoErp.Truncate(valor), 2);
    }

    /// <summary>Equivalente a BigDecimal.valueOf(valor).setScale(4, RoundingMode.HALF_UP).toPlainString(), sem zeros à direita além de duas casas.</summary>
    public static string ArredondaAliqSN(double valor)
    {
        if (!double.IsFinite(valor))
        {
            return "0.00";
        }

        // ValueOf works from the shortest text, not from the exact binary value; with scale 4 the
        // plain text always contains a point.
        var aliqNf = DecimalJava.ValueOf(valor).ComEscala(4, true).TextoPlano();
        var primeiroPonto = aliqNf.IndexOf('.');
        var decimais = aliqNf[(primeiroPonto + 1)..];

        // Trailing zeros are cut down to no fewer than two decimals: 2.5 gives "2.5000" and then
        // "2.50", while 0.0125 stays "0.0125".
        while (decimais.Length > 2 && decimais.EndsWith('0'))
        {
            decimais = decimais[..^1];
        }

        return aliqNf[..primeiroPonto] + '.' + decimais;
    }

    /// <summary>
    /// O valor com exatamente <paramref name="casas"/> casas decimais, arredondado como o
    /// DecimalFormat do Java (meio par no valor exato do double).
    /// </summary>
    public static string Casas(double valor, int casas)
    {
        if (double.IsNaN(valor))
        {
            return "NaN";
        }

        // double.IsNegative is true for -0.0, and the sign is printed apart from the digits, so
        // -0.0, or a small negative that rounds to zero, prints as "-0.00" at two places.
        var negativo = double.IsNegative(valor);
        if (double.IsInfinity(valor))
        {
            return negativo ? "-∞" : "∞";
        }

        // The place count is clamped to 0..340.
        var fracao = Math.Clamp(casas, 0, 340);
        var digitos = new DigitListJava(Math.Abs(valor), fracao);
        var texto = new StringBuilder();
        if (negativo)
        {
            texto.Append('-');
        }

        var i = 0;
        // Positions left of the point take stored digits first and then zeros: digits "12" with
        // PontoEm 4 print "1200".
        if (digitos.PontoEm > 0)
        {
            for (var p = 0; p < digitos.PontoEm; p++)
            {
                texto.Append(i < digitos.Quantidade ? digitos.Digitos[i++] : '0');
            }
        }
        else
        {
            texto.Append('0');
        }

        texto.Append('.');
        for (var r = 0; r < fracao; r++)
        {
            // Fraction positions before -PontoEm are leading zeros: 0.05 has digit "5" and PontoEm
            // -1, so it prints "0.05"; once the digits run out, zeros pad.
            texto.Append(r >= -digitos.PontoEm && i < digitos.Quantidade ? digitos.Digitos[i++] : '0');
        }

        return texto.ToString();
    }

    /// <summary>
    /// DecimalFormat("#,##0.00").format, locale PT-BR, sem agrupador:
    /// arredondamento HALF_UP no BigDecimal exato e vírgula decimal.
    /// </summary>
    public static string DuasCasasPtBr(double valor)
    {
        if (double.IsNaN(valor))
        {
            return "NaN";
        }

        var negativo = double.IsNegative(valor);
        if (double.IsInfinity(valor))
        {
            return negativo ? "-Infinity" : "Infinity";
        }

        // The shortest text of the absolute value is rounded HALF_UP to two places: 2.345 gives
        // "2,35".
        var bigDecimal = DecimalJava.ValueOf(Math.Abs(valor)).ComEscala(2, true);
        return (negativo ? "-" : "") + bigDecimal.TextoPlano().Replace('.', ',');
    }

    /// <summary>Double.toString: a notação Java (d.ddd ou 0.00ddd, ou com expoente).</summary>
    public static string TextoJava(double valor)
    {
        if (double.IsNaN(valor))
        {
            return "NaN";
        }

        if (double.IsPositiveInfinity(valor))
        {
            return "Infinity";
        }

        if (double.IsNegativeInfinity(valor))
        {
            return "-Infinity";
        }

        var negativo = double.IsNegative(valor) ? "-" : "";
        if (valor == 0)
        {
            return negativo + "0.0";
        }

        // expoente places the point relative to the digits: value = 0.digits × 10^expoente.
        var (digitos, expoente) = DigitosCurtos(Math.Abs(valor));
        // Values from 1 up to below 10^7 print plainly and with at least ".0": digits "12" with
        // expoente 4 give "1200.0".
        if (expoente > 0 && expoente < 8)
        {
            return digitos.Length > expoente
                ? negativo + digitos[..expoente] + "." + digitos[expoente..]
                : negativo + digitos + new string('0', expoente - digitos.Length) + ".0";
        }

        // Values from 0.001 up to below 1 print with leading zeros: digits "5" with expoente -2
        // give "0.005".
        if (expoente <= 0 && expoente > -3)
        {
            return negativo + "0." + new string('0', -expoente) + digitos;
        }

        // Everything else has one digit before the point and exponent expoente - 1: 1e7 gives
        // "1.0E7" and 0.0001 gives "1.0E-4".
        return negativo + digitos[0] + "." + (digitos.Length > 1 ? digitos[1..] : "0") + "E" + (expoente - 1).ToString(Inv);
    }

    /// <summary>Os dígitos significativos da representação curta ("R") e a posição do ponto decimal em relação a eles.</summary>
    private static (string Digitos, int Expoente) DigitosCurtos(double positivo)
    {
        // "R" yields round-trip digits, possibly with an exponent, as in "1E-05".
        var texto = positivo.ToString("R", Inv);
        var expoe = 0;
        var indiceE = texto.IndexOf('E');
        if (indiceE >= 0)
        {
            expoe = int.Parse(texto[(indiceE + 1)..], NumberStyles.AllowLeadingSign, Inv);
            texto = texto[..indiceE];
        }

        var ponto = texto.IndexOf('.');
        var digitosAntesPonto = ponto < 0 ? texto.Length : ponto;
        var todos = texto.Replace(".", "");

        var inicio = 0;
        while (inicio < todos.Length && todos[inicio] == '0')
        {
            inicio++;
        }

        // Leading zeros are skipped and the point position moves with them, and trailing zeros are
        // dropped: "0.005" gives ("5", -2) and "1E-05" gives ("1", -4).
        return (todos[inicio..].TrimEnd('0'), digitosAntesPonto - inicio + expoe);
    }

    /// <summary>
    /// Os dígitos significativos e a posição do ponto, como o DigitList do DecimalFormat do Java,
    /// arredondados na casa pedida.
    /// </summary>
    private sealed class DigitListJava
    {
        /// <summary>
        /// These tell whether the shortest text equals, or lies above, the double's exact binary
        /// value; DeveSubir needs them to settle a trailing 5.
        /// </summary>
        private readonly bool _exato;
        private readonly bool _arredondadoParaCima;

        public DigitListJava(double positivo, int fracao)
        {
            // Zero keeps no digits and PontoEm 0.
            if (positivo == 0)
            {
                return;
            }

            var texto = TextoJava(positivo);
            // The text length bounds the digit count.
            Digitos = new char[texto.Length];
            int decExp = -1, expRead = 0, expVal = 0;
            var firstDigit = false;

            for (var i = 0; i < texto.Length; i++)
            {
                var atual = texto[i];
                if (atual == '.')
                {
                    decExp = Quantidade;
                }
                else if (atual == 'E')
                {
                    expVal = int.Parse(texto[(i + 1)..], NumberStyles.AllowLeadingSign, Inv);
                    break;
                }
                else
                {
                    if (!firstDigit)
                    {
                        firstDigit = atual != '0';
                        if (!firstDigit && decExp != -1)
                        {
                            // Zeros before the first significant digit are not stored; those after
                            // the point count in expRead and pull PontoEm down.
                            expRead++;
                        }
                    }

                    if (firstDigit)
                    {
                        Digitos[Quantidade++] = atual;
                    }
                }
            }

            if (decExp == -1)
            {
                decExp = Quantidade;
            }

            // PontoEm is the point position relative to Digitos: "0.05" gives 0 + 0 - 1 = -1, and
            // "1.0E-5" gives 1 - 5 - 0 = -4.
            PontoEm = decExp + expVal - expRead;

            var bits = DecimalJava.DoTexto(texto).Comparar(DecimalJava.Exato(positivo));
            _exato = bits == 0;
            _arredondadoParaCima = bits > 0;

            // The first significant digit lies two or more places past the last shown one, so the
            // value rounds to zero: 1.0E-5 at two places keeps no digits.
            if (-PontoEm > fracao)
            {
                Quantidade = 0;
                return;
            }

            // The first digit sits right after the last shown place, so it alone decides; rounding
            // up leaves the single digit 1 one place higher, so 0.006 at two places becomes 0.01.
            if (-PontoEm == fracao)
            {
                if (DeveSubir(0))
                {
                    Quantidade = 1;
                    PontoEm++;
                    Digitos[0] = '1';
                }
                else
                {
                    Quantidade = 0;
                }

                return;
            }

            // Trailing zeros go so that the tie check in DeveSubir sees only significant digits.
            while (Quantidade > 1 && Digitos[Quantidade - 1] == '0')
            {
                Quantidade--;
            }

            // fracao + PontoEm is the number of digits kept: 123.45 at one place keeps 4.
            Arredondar(fracao + PontoEm);
        }

        /// <summary>roundup(maximumDigits): corta nos dígitos demais e arredonda no primeiro cortado.</summary>
        private void Arredondar(int maximo)
        {
            if (maximo < 0 || maximo >= Quantidade)
            {
                return;
            }

            var posicao = maximo;
            // Rounding up increments leftward while a digit passes '9'.
            if (DeveSubir(maximo))
            {
                do
                {
                    posicao--;
                    if (posicao < 0)
                    {
                        // Todos os dígitos eram 9: o número ganha uma casa inteira.
                        Digitos[0] = '1';
                        PontoEm++;
                        posicao = 0;
                        break;
                    }

                    Digitos[posicao]++;
                } while (Digitos[posicao] > '9');

                // posicao indexes the last kept digit, so adding one gives the count. 0.9996 at
                // three places carries through every 9 to the single digit 1 with PontoEm 1, and
                // Casas prints 1.000.
                posicao++;
            }

            Quantidade = posicao;
            while (Quantidade > 1 && Digitos[Quantidade - 1] == '0')
            {
                Quantidade--;
            }
        }

        /// <summary>roundup(i): no empate exato segue o ROUND_HALF_EVEN do BigDecimal, nos demais o sinal do resto.</summary>
        private bool DeveSubir(int posicao)
        {
            if (posicao >= Quantidade)
            {
                return false;
            }

            var digitoParaArredondar = Digitos[posicao];
            if (digitoParaArredondar > '5')
            {
                return true;
            }

            if (digitoParaArredondar < '5')
            {
                return false;
            }

            if (posicao == Quantidade - 1)
            {
                // A trailing 5 is a true half only when the text is exact; then the previous
                // digit's parity decides, HALF_EVEN style (0.125 at two places gives 0.12, 0.375
                // gives 0.38), and at the first position it stays down. Otherwise, text above the
                // exact value means the real tail is under half and stays, and text below means it
                // rounds up.
                return _exato
                    ? (posicao > 0 && ((Digitos[posicao - 1] - '0') % 2) != 0)
                    : !_arredondadoParaCima;
            }

            // A 5 followed by any non-zero digit is above half.
            for (var i = posicao + 1; i < Quantidade; i++)
            {
                if (Digitos[i] != '0')
                {
                    return true;
                }
            }

            return false;
        }

        public char[] Digitos { get; } = [];

        public int Quantidade { get; private set; }

        public int PontoEm { get; private set; }
    }
}
