using System.Globalization;

namespace Pdv.Tef.SiTef;

/// <summary>O documento fiscal de uma operação SiTef: cupom de 19 dígitos e data AAAAMMDD.</summary>
public sealed record DocumentoFiscalSiTef(string CupomFiscal, string DataFiscal);

/// <summary>
/// Gera os documentos fiscais do PDV para a CliSiTef: o caixa em 6 dígitos e uma sequência de 13,
/// guardada na pasta de trabalho para não repetir um cupom entre aberturas do PDV.
/// </summary>
public sealed class DocumentoSiTef(string pasta, Func<DateTime> agora)
{
    private static readonly object Trava = new();

    /// <summary>A hora fiscal HHmmss.</summary>
    public static string Hora(DateTime instante) => instante.ToString("HHmmss", CultureInfo.InvariantCulture);

    public DocumentoFiscalSiTef Novo(int numCaixa)
    {
        lock (Trava)
        {
            Directory.CreateDirectory(pasta);
            var arquivo = Path.Combine(pasta, "documento-sitef.seq");
            var atual = File.Exists(arquivo) && long.TryParse(File.ReadAllText(arquivo).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var lido) ? lido : 0;
            var proximo = checked(atual + 1);
            if (proximo > 9_999_999_999_999)
                throw new OverflowException("A sequência dos documentos SiTef chegou ao fim.");
            File.WriteAllText(arquivo, proximo.ToString(CultureInfo.InvariantCulture));
            return new DocumentoFiscalSiTef(
                numCaixa.ToString("D6", CultureInfo.InvariantCulture) + proximo.ToString("D13", CultureInfo.InvariantCulture),
                agora().ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }
    }
}
