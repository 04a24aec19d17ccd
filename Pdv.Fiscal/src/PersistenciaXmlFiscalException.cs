namespace Pdv.Fiscal;

/// <summary>
/// Falha ao persistir o XML fiscal (autorizado ou contingência) de uma NFC-e no disco.
/// </summary>
public sealed class PersistenciaXmlFiscalException : IOException
{
    /// <summary>
    /// Keeps the underlying error as the inner exception, so the real I/O cause stays visible.
    /// </summary>
    public PersistenciaXmlFiscalException(string mensagem, Exception causa) : base(mensagem, causa)
    {
    }
}
