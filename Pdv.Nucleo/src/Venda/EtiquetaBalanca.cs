using System.Globalization;
using System.Linq;

namespace Pdv.Nucleo.Venda;

/// <summary>Resultado do desmembramento de uma etiqueta de gôndola (balança).</summary>
/// <param name="Codigo">O código real do produto dentro da etiqueta.</param>
/// <param name="Peso">O peso, já convertido para quilogramas (zero se a codificação não traz peso).</param>
/// <param name="Total">O valor total, já convertido para reais (zero se a codificação não traz valor).</param>
/// <param name="Dv">O dígito verificador final da etiqueta.</param>
public sealed record EtiquetaDesmembrada(string Codigo, decimal Peso, decimal Total, string Dv);

/// <summary>
/// Desmembramento e validação de etiqueta de balança (gôndola). A balança gera um código de
/// barras EAN-13 em que o código real do produto vem <b>embutido</b> ao lado do peso (ou do
/// valor), de acordo com uma <b>codificação</b> parametrizada na configuração. Sem desmembrar, a
/// venda bipada seria o código da <i>etiqueta inteira</i> e não acharia o produto.
/// </summary>
public static class EtiquetaBalanca
{
    /// <summary>O prefixo (os dois primeiros dígitos) de uma codificação: <c>26C5P5F5D0K</c> → <c>26</c>.</summary>
    public static string Prefixo(string codificacao)
    {
        // IndexOf returns -1 when there is no 'C', so onde is 0 and the prefix is empty; otherwise
        // everything before the first 'C' is the prefix, e.g. "26C5P5..." gives "26".
        var onde = codificacao.IndexOf('C') + 1;
        return onde <= 0 ? "" : codificacao[..(onde - 1)];
    }

    /// <summary>Desmembra a etiqueta conforme a codificação (ex.: <c>26C5P5F5D0K</c>).</summary>
    public static EtiquetaDesmembrada Desmembrar(string codificacao, string etiqueta)
    {
        if (codificacao.Length < 13) throw new InvalidOperationException("Codificação inválida!");
        if (etiqueta.Length < 13) throw new InvalidOperationException("Código EAN13 inválido!");
        // The check-digit test runs before any slicing, so a mistyped label fails here instead of
        // yielding a wrong product code.
        if (!Ean13Valido(etiqueta)) throw new InvalidOperationException("Digito verificador do código EAN13 inválido!");

        // Posição (1-based) de cada trecho na codificação; 0 = não existe.
        var codigoAt = codificacao.IndexOf('C') + 1;
        var pesoAt = codificacao.IndexOf('P') + 1;
        var totalAt = codificacao.IndexOf('T') + 1;
        // Each field's width is the count of its letter anywhere in the pattern, so the letters
        // are assumed to be contiguous; scattered letters would still be read as one run from the
        // first occurrence.
        var qCodigo = codificacao.Count(c => c == 'C');
        var qPeso = codificacao.Count(c => c == 'P');
        var qTotal = codificacao.Count(c => c == 'T');

        var codigo = codigoAt > 0 ? Copy(etiqueta, codigoAt, qCodigo) : "";
        var peso = 0m;
        var total = 0m;
        // The weight digits are grams, divided by 1000 into kilograms: "01250" gives 1.250 kg.
        // Non-numeric digits give zero rather than an exception.
        if (pesoAt > 0) peso = InteiroOuZero(Copy(etiqueta, pesoAt, qPeso)) / 1000m;
        // The total digits are cents, divided by 100 into reais: "01599" gives 15.99.
        if (totalAt > 0) total = InteiroOuZero(Copy(etiqueta, totalAt, qTotal)) / 100m;
        var dv = etiqueta[^1..];

        return new EtiquetaDesmembrada(codigo, peso, total, dv);
    }

    /// <summary>O dígito verificador (EAN-13) confere?</summary>
    public static bool Ean13Valido(string codEan13) =>
        codEan13.Length == 13 && codEan13[12].ToString() == Ean13Dv(codEan13);

    /// <summary>O dígito verificador do EAN-13 de <paramref name="codEan13"/> (vazio se não for só de dígitos).</summary>
    public static string Ean13Dv(string codEan13)
    {
        // Only the first 12 characters count toward the digit; shorter input is left-padded with
        // zeros, and a 13th character (the existing check digit) is ignored.
        var codigo = codEan13.Trim().PadLeft(12, '0');
        if (!codigo.All(char.IsAsciiDigit)) return "";

        var soma = 0;
        // Positions are weighted 1 for odd and 3 for even (1-based from the left), the standard
        // EAN-13 pattern.
        for (var i = 12; i >= 1; i--)
            soma += (codigo[i - 1] - '0') * (i % 2 != 0 ? 1 : 3);
        // This is the distance to the next multiple of ten: a sum of 87 gives 90 - 87 = 3, and a
        // sum of 90 gives 0.
        soma = (int)(Math.Ceiling(soma / 10d) * 10) - soma;

        return soma.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>As <paramref name="tamanho"/> letras a partir da <paramref name="posicao"/> (1-based), como o <c>Copy</c> do Delphi.</summary>
    private static string Copy(string texto, int posicao, int tamanho) =>
        posicao < 1 || posicao > texto.Length || tamanho <= 0
            ? ""
            : texto.Substring(posicao - 1, Math.Min(tamanho, texto.Length - posicao + 1));

    private static decimal InteiroOuZero(string texto) =>
        decimal.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0m;
}
