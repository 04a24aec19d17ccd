using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pdv.App.ViewModels
{
    /// <summary>Escala do eixo Y de um grafico de barras: o topo arredondado a partir do maior valor,
    /// os rotulos de topo e metade em moeda abreviada e a proporcao de cada barra (0 a 1).</summary>
    public sealed class EscalaDoGrafico
    {
        private EscalaDoGrafico(decimal topo)
        {
            Topo = topo;
        }

        public decimal Topo { get; }

        public bool SemDados => Topo <= 0m;

        public string TopoTexto => SemDados ? "" : MoedaCurta(Topo);

        public string MetadeTexto => SemDados ? "" : MoedaCurta(Topo / 2m);

        public double Proporcao(decimal valor)
        {
            if (SemDados || valor <= 0m) return 0d;
            // Capped at 1 so a bar never exceeds the column.
            return (double)Math.Min(1m, valor / Topo);
        }

        public static EscalaDoGrafico Para(IEnumerable<decimal> valores)
        {
            decimal maior = valores.DefaultIfEmpty(0m).Max();
            // Empty input or no positive value yields the shared empty scale, whose labels are
            // blank and bars zero.
            if (maior <= 0m) return Vazia;
            return new EscalaDoGrafico(TopoRedondo(maior));
        }

        /// <summary>Arredonda para cima no proximo passo 1, 2, 2,5, 5 ou 10 da ordem de grandeza do valor.</summary>
        internal static decimal TopoRedondo(decimal maior)
        {
            // Floor of log10 gives the order of magnitude, e.g. 3700 gives 3, so magnitude is 1000
            // and the top becomes 5000.
            int expoente = (int)Math.Floor(Math.Log10((double)maior));
            // Negative exponents divide instead, so 0.37 gives magnitude 0.1 and top 0.4? No:
            // steps give 0.5.
            decimal magnitude = expoente >= 0 ? Pow10(expoente) : 1m / Pow10(-expoente);

            foreach (decimal passo in Passos)
            {
                // Steps are in ascending order, so the first step that covers the value is the
                // smallest tidy top.
                if (maior <= passo * magnitude)
                    return passo * magnitude;
            }

            // Reached only if rounding in Log10 leaves the value above ten times the magnitude.
            return 10m * magnitude;
        }

        private static decimal Pow10(int expoente)
        {
            decimal resultado = 1m;
            for (int i = 0; i < expoente; i++)
                resultado *= 10m;
            return resultado;
        }

        public static string MoedaCurta(decimal valor)
        {
            if (valor >= 1000000m)
                return "R$ " + (valor / 1000000m).ToString("#,##0.##", PtBr) + " mi";
            if (valor >= 1000m)
                return "R$ " + (valor / 1000m).ToString("#,##0.##", PtBr) + " mil";
            return "R$ " + valor.ToString("#,##0.##", PtBr);
        }

        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        private static readonly decimal[] Passos = { 1m, 2m, 2.5m, 5m, 10m };

        public static readonly EscalaDoGrafico Vazia = new EscalaDoGrafico(0m);
    }
}
