using System;
using System.Globalization;
using System.Linq;

namespace Pdv.Tef.SiTef
{
    /// <summary>
    /// Valor em dinheiro do jeito que a API espera.
    /// </summary>
    /// <remarks>
    /// "0,00", usando vírgula para separação dos centavos, qualquer que seja o separador local.
    /// Sempre arredondado a dois decimais com MidpointRounding.AwayFromZero.
    /// </remarks>
    public static class ValorSiTef
    {
        /// <summary>
        /// Valor vazio, para quando o campo não leva valor.
        /// </summary>
        public const string SemValor = "";

        /// <summary>
        /// Accepts only zero or more; the amount is rounded to cents and always written with a
        /// comma, so 12.345m becomes "12,35" and 1500m becomes "1500,00" with no thousands
        /// separator.
        /// </summary>
        public static string Formatar(decimal valor)
        {
            if (valor < 0m)
            {
                throw new ArgumentOutOfRangeException(nameof(valor), valor, "Valor negativo não vai para o SiTef.");
            }

            // AwayFromZero makes a half cent go up, so 0.005m gives "0,01"; the default banker's
            // rounding would give "0,00".
            var arredondado = decimal.Round(valor, 2, MidpointRounding.AwayFromZero);

            // The invariant culture fixes the point as the separator before it is swapped, so the
            // result never depends on the machine's locale.
            return arredondado
                .ToString("0.00", CultureInfo.InvariantCulture)
                .Replace('.', ',');
        }

        public static string FormatarCentavos(long centavos)
        {
            if (centavos < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(centavos), centavos, "Valor negativo não vai para o SiTef.");
            }

            // Dividing by 100m keeps the value exact in decimal: 150 cents gives 1.50m and then
            // "1,50".
            return Formatar(centavos / 100m);
        }

        /// <summary>
        /// Lê um valor de um campo de preenchimento e volta com centavos, ou null quando não dá
        /// pra confiar.
        /// </summary>
        /// <remarks>
        /// - Sem vírgula: só dígitos, lidos como estão ("5" → 5).
        /// - Com vírgula: uma só, com 1 ou 2 casas depois dela ("5,9" → 590, "5,99" → 599);
        ///   o ponto só entra como separador de milhar ("1.500,00").
        /// - Qualquer outra coisa, ou um valor que estoura, volta null.
        /// </remarks>
        public static long? LerCentavos(string? texto)
        {
            // Null, empty and whitespace-only input all end up here and give null rather than
            // zero.
            var limpo = (texto ?? "").Trim();
            if (limpo.Length == 0)
            {
                return null;
            }

            var virgula = limpo.IndexOf(',');
            // With no comma the digits are returned as they are, so "5" gives 5 and not 500, and
            // "1.500" is rejected because the point is not a digit.
            if (virgula < 0)
            {
                // Sem vírgula, só dígitos: o número é lido como está.
                return SoDigitos(limpo) && long.TryParse(limpo, NumberStyles.None, CultureInfo.InvariantCulture, out var soInteiro)
                    ? soInteiro
                    : null;
            }

            if (limpo.IndexOf(',', virgula + 1) >= 0)
            {
                return null; // "1,50,00"
            }

            var inteira = limpo[..virgula];
            var frac = limpo[(virgula + 1)..];
            // One or two decimal places only; a single place is padded below, so "5,9" becomes
            // "90" and gives 590.
            if (frac.Length is > 2 or 0 || !SoDigitos(frac))
            {
                return null; // "0,999", "9,"
            }

            if (!MilharValido(inteira))
            {
                return null;
            }

            // The thousands points are dropped only after MilharValido has checked their
            // positions, so "1.500" becomes 1500.
            if (!long.TryParse(inteira.Replace(".", "", StringComparison.Ordinal), NumberStyles.None, CultureInfo.InvariantCulture, out var reais))
            {
                return null; // "9999999999999999999"
            }

            var fracao = int.Parse(frac.PadRight(2, '0'), NumberStyles.None, CultureInfo.InvariantCulture);

            try
            {
                // checked is needed because a number of reais that fits in a long can still
                // overflow once multiplied by 100; in that case null is returned.
                return checked(reais * 100 + fracao);
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        /// <summary>
        /// Empty text counts as not digits, so an empty integer part such as ",50" is rejected.
        /// </summary>
        private static bool SoDigitos(string texto) => texto.Length > 0 && texto.All(char.IsAsciiDigit);

        /// <summary>
        /// O ponto só entra como separador de milhar: o primeiro grupo tem de 1 a 3 dígitos,
        /// todo grupo depois dele exatamente 3, e nada fora desse formato passa.
        /// </summary>
        private static bool MilharValido(string inteira)
        {
            // With no point the whole part must be plain digits, so "1500" is accepted just like
            // "1.500".
            if (!inteira.Contains('.', StringComparison.Ordinal))
            {
                return SoDigitos(inteira);
            }

            var grupos = inteira.Split('.');
            var primeiro = grupos[0];
            if (primeiro.Length is < 1 or > 3 || !SoDigitos(primeiro))
            {
                return false;
            }

            // Every group after the first must have exactly three digits: "1.500" passes, while
            // "1.50" and "1..500" fail.
            return grupos.Skip(1).All(g => g.Length == 3 && SoDigitos(g));
        }
    }
}
