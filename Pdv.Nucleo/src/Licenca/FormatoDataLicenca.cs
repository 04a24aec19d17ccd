namespace Pdv.Nucleo.Licenca;

/// <summary>
/// Forma canônica de escrita das duas datas dos marcadores: yyyyMMddHHmmss
/// para a última validação e yyyyMMdd para a marca d'água. Só string.
/// </summary>
public static class FormatoDataLicenca
{
    private const string ComHora = "yyyyMMddHHmmss";
    private const string SoDia = "yyyyMMdd";

    public static string EscreverUltimaValidacao(DateTime quando)
        => quando.ToString(ComHora, System.Globalization.CultureInfo.InvariantCulture);

    public static string EscreverMarcaDagua(DateOnly dia)
        => dia.ToString(SoDia, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Le o dia de uma leitura nos dois formatos e em texto extra depois
    /// dos oito digitos do dia. Vazio ou dia que nao e formato devolve
    /// false para o chamador montar o motivo do bloqueio.
    /// </summary>
    public static bool TentarLerDia(string texto, out DateOnly dia)
    {
        dia = default;

        if (string.IsNullOrWhiteSpace(texto))
            return false;

        // Surrounding whitespace is tolerated.
        var aparado = texto.Trim();

        // The timestamp format is tried first, then day only. Either way only the calendar day is
        // kept and the time is dropped.
        foreach (var formato in new[] { ComHora, SoDia })
        {
            if (DateTime.TryParseExact(
                    aparado,
                    formato,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var completo))
            {
                dia = DateOnly.FromDateTime(completo);
                return true;
            }
        }

        // Fallback for longer text that matches neither format: only the first eight chars must
        // form a valid day. A 12-char yyyyMMddHHmm text is read by its day alone.
        if (aparado.Length > SoDia.Length
            && DateTime.TryParseExact(
                aparado[..SoDia.Length],
                SoDia,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var aposDia))
        {
            dia = DateOnly.FromDateTime(aposDia);
            return true;
        }

        return false;
    }
}
