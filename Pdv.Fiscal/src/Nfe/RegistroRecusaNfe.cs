namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Registro das notas nao autorizadas: uma linha por resultado que nao foi sucesso,
/// gravada por <c>RegistroRecusaNfce.Escrever</c> na pasta de rejeitadas.
/// </summary>
public static class RegistroRecusaNfe
{
    public const string NomeLog = "rejeicoes.log";

    /// <summary>
    /// Anota o resultado quando o desfecho nao foi sucesso, com o XML assinado apenas
    /// nos desfechos em que ele e guardado.
    /// </summary>
    public static void Registrar(NfeResultado resultado, int numCaixa, string? pasta = null)
    {
        // Only failures are logged; a successful note writes nothing.
        if (resultado.Desfecho == DesfechoNfe.Autorizada) return;
        var t = resultado.Tentativa;
        // The signed XML goes only with the outcomes listed in GuardaXml; every other outcome logs
        // an empty string.
        var xml = GuardaXml(resultado.Desfecho) ? t.XmlAssinado : "";
        RegistroRecusaNfce.Escrever(pasta ?? PastasNfe.Padrao.Rejeitadas, numCaixa, t.Chave, t.NumNF, t.Serie,
            Texto(resultado), xml);
    }

    static string Texto(NfeResultado resultado)
    {
        var t = resultado.Tentativa;
        // A non-blank Mensagem wins; otherwise the status code prefixes Motivo, e.g. CStat 539
        // gives "539 - " plus Motivo, and a zero CStat leaves Motivo alone.
        string mensagem = !string.IsNullOrWhiteSpace(resultado.Mensagem) ? resultado.Mensagem
            : (resultado.CStat != 0 ? $"{resultado.CStat} - {resultado.Motivo}" : resultado.Motivo);
        var partes = new List<string> { Rotulo(resultado.Desfecho) + ": " + mensagem };
        // Optional parts are appended only when present, so the line never carries empty labels.
        if (t.NRec.Length > 0) partes.Add("recibo " + t.NRec);
        if (!string.IsNullOrEmpty(resultado.ChaveCitada)) partes.Add("chave citada " + resultado.ChaveCitada);
        if (resultado.Protocolo.Length > 0) partes.Add("protocolo " + resultado.Protocolo);
        string descarte = t.Descarte;
        if (!string.IsNullOrEmpty(descarte)) partes.Add(descarte);
        // A wide separator keeps the parts readable on one log line, e.g. "REJEITADA: msg  |
        // recibo 123".
        return string.Join("  |  ", partes);
    }

    /// <summary>Um rotulo curto do desfecho, para a linha do log continuar legivel.</summary>
    static string Rotulo(DesfechoNfe desfecho) => desfecho switch
    {
        DesfechoNfe.Denegada => "DENEGADA",
        DesfechoNfe.Rejeitada => "REJEITADA",
        DesfechoNfe.ForaDoSchema => "FORA DO SCHEMA",
        DesfechoNfe.SefazIndisponivel => "SEFAZ INDISPONIVEL",
        DesfechoNfe.NumeroJaUsado => "NUMERO JA USADO",
        DesfechoNfe.NumeroInutilizado => "NUMERO INUTILIZADO",
        DesfechoNfe.Indeterminada => "INDETERMINADA",
        _ => "NAO AUTORIZADA",
    };

    /// <summary>Os desfechos em que o XML assinado vai junto na linha do registro.</summary>
    static bool GuardaXml(DesfechoNfe desfecho) =>
        desfecho is DesfechoNfe.Denegada or DesfechoNfe.Rejeitada or DesfechoNfe.NumeroJaUsado;
}
