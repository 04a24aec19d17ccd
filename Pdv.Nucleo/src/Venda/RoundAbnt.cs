namespace Pdv.Nucleo.Venda;

/// <summary>
/// Arredondamento pela regra da ABNT NBR 5891: o digito seguinte menor que 5 descarta, maior que 5
/// (ou 5 seguido de qualquer digito diferente de zero) sobe; 5 exato sobe so quando o digito
/// conservado e' impar.
/// </summary>
public static class RoundAbnt
{
    public static decimal Arredondar(decimal valor, int casas) =>
        Math.Round(valor, casas, MidpointRounding.ToEven);

    /// <summary>Descarta as casas alem de <paramref name="casas"/>, sem arredondar.</summary>
    public static decimal Truncar(decimal valor, int casas) =>
        Math.Round(valor, casas, MidpointRounding.ToZero);
}
