namespace Pdv.Nucleo.Venda;

/// <summary>
/// As travas que impedem a transmissão da nota: loja sem o módulo NFC-e/SAT/NF-e ou
/// caixa com <c>TIPO_VENDA_FISCAL = V</c>.
/// </summary>
public static class TravaDoTransmitir
{
    /// <summary>Mensagem da loja sem módulo.</summary>
    public const string MensagemSemModulo = "Loja não tem o modulo NFC-e/SAT/NF-e habilitado!";

    /// <summary>Mensagem do caixa não configurado.</summary>
    public const string MensagemCaixaNaoFiscal = "Caixa não configurado para SAT/NFC-e";

    /// <summary>Verdadeiro quando a loja não tem o módulo habilitado.</summary>
    public static bool SemModulo(ConfiguracaoVenda config)
    {
        ArgumentNullException.ThrowIfNull(config);

        return !config.FlgModuloSatNfceNfe;
    }

    /// <summary>Verdadeiro quando o caixa não está configurado para venda fiscal.</summary>
    public static bool CaixaNaoFiscal(ConfiguracaoVenda config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Only an exact, case-sensitive "V" blocks the till; a null or any other value is treated
        // as fiscal.
        return string.Equals(config.TipoVendaFiscal, "V", StringComparison.Ordinal);
    }

    /// <summary>
    /// A mensagem da recusa, ou <c>null</c> com o módulo habilitado e caixa fiscal.
    /// </summary>
    public static string? Recusa(ConfiguracaoVenda config)
    {
        // A missing module is checked first, so its message wins when both refusals apply.
        if (SemModulo(config))
        {
            return MensagemSemModulo;
        }

        // Null means transmission is allowed; a null config throws ArgumentNullException from
        // SemModulo.
        return CaixaNaoFiscal(config) ? MensagemCaixaNaoFiscal : null;
    }
}
