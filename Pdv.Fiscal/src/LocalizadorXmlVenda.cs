namespace Pdv.Fiscal;

/// <summary>
/// Onde estão os bytes oficiais de uma venda registrada.
/// </summary>
/// <remarks>
/// Para uma venda cancelada, procura primeiro o evento de cancelamento: na pasta de
/// eventos, na pasta de reserva e nas pastas do legado. Depois, a nota: na pasta das
/// autorizadas e nas pastas do legado.
/// </remarks>
public sealed class LocalizadorXmlVenda
{
    private readonly string _pastaAutorizadas;
    private readonly string _pastaEventos;
    private readonly string _pastaReservaEventos;
    private readonly PastasFiscaisDoLegado _legado;

    public LocalizadorXmlVenda(string pastaAutorizadas, string pastaEventos,
        string pastaReservaEventos, PastasFiscaisDoLegado legado)
    {
        _pastaAutorizadas = pastaAutorizadas;
        _pastaEventos = pastaEventos;
        _pastaReservaEventos = pastaReservaEventos;
        _legado = legado ?? throw new ArgumentNullException(nameof(legado));
    }

    public static LocalizadorXmlVenda Padrao => new(
        EmissorNfce.PastaAutorizadas,
        CanceladorNfce.PastaEventos,
        EmissorNfce.PastaIndeterminadas,
        PastasFiscaisDoLegado.Padrao);

    public PastasFiscaisDoLegado Legado => _legado;

    public XmlFiscalLocalizado? Localizar(string chave, bool cancelada, DateTime? dtaVenda)
    {
        chave = (chave ?? "").Trim();
        // Only the length is checked here. The legacy lookups also require every character to be a
        // digit.
        if (chave.Length != 44)
            return null;

        if (cancelada)
        {
            var nomeEvento = CanceladorNfce.NomeProcEvento(chave);
            // The event folder is tried first, then the reserve folder, then the legacy tree. The
            // first hit wins.
            var evento = Ler(Path.Combine(_pastaEventos, nomeEvento), chave)
                      ?? Ler(Path.Combine(_pastaReservaEventos, nomeEvento), chave)
                      ?? _legado.LocalizarCancelamento(chave, dtaVenda);
            // If no cancellation event is found, the sale falls back to returning the note itself.
            if (evento != null)
                return evento;
        }

        return Ler(Path.Combine(_pastaAutorizadas, chave + "-nfe.xml"), chave)
            ?? _legado.LocalizarNfe(chave, dtaVenda);
    }

    private static XmlFiscalLocalizado? Ler(string caminho, string chave)
    {
        try
        {
            if (!File.Exists(caminho))
                return null;
            var xml = File.ReadAllText(caminho);

            // O arquivo só vale se trouxer a chave desta venda.
            return xml.Contains(chave, StringComparison.Ordinal)
                ? new XmlFiscalLocalizado(caminho, xml, chave, DoLegado: false)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
