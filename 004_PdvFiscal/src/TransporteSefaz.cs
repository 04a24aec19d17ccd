using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;

namespace Pdv.Fiscal;

/// <summary>
/// Raised when the tax authority's service cannot be reached. It says nothing about whether the
/// receipt exists on the authority's side unless CertamenteNaoEnviado says so.
/// </summary>
public sealed class SefazIndisponivelException : Exception
{
    /// <summary>
    /// Cria uma instância de SefazIndisponivelException.
    /// </summary>
    public SefazIndisponivelException(string mensagem, Exception? causa = null) : base(mensagem, causa) { }

    /// <summary>
    /// This is init-only and false by default. A thrower that does not set it leaves the caller
    /// treating the request as possibly delivered. Only set it to true when the request never left
    /// this machine, because a caller that trusts it may resend a receipt that already exists.
    /// </summary>
    public bool CertamenteNaoEnviado { get; init; }
}

/// <summary>
/// Raised when the receipt's status cannot be settled, so it is neither authorized nor rejected.
/// The public constructor carries only a message. Its receipt fields stay empty, or zero for the
/// numbers.
/// </summary>
public sealed class SituacaoFiscalIndeterminadaException : Exception
{
    /// <summary>
    /// Cria uma instância de SituacaoFiscalIndeterminadaException.
    /// </summary>
    public SituacaoFiscalIndeterminadaException(string mensagem, Exception? causa = null) : base(mensagem, causa) { }
    /// <summary>
    /// This constructor is internal, so only this assembly can attach the key, number, series and
    /// signed document. That keeps the data for a later lookup tied to the code that actually built
    /// and sent the receipt.
    /// </summary>
    internal SituacaoFiscalIndeterminadaException(string mensagem, string chave, long numero, int serie, string xmlAssinado, string caminhoXml, Exception? causa = null)
        : base(mensagem, causa)
    {
        Chave = chave;
        Numero = numero;
        Serie = serie;
        XmlAssinado = xmlAssinado;
        CaminhoXml = caminhoXml;
    }

    /// <summary>
    /// Starts as an empty string rather than null, so instances built by the public constructor
    /// never expose null. Check the length before using it for a lookup by key.
    /// </summary>
    public string Chave { get; } = "";
    /// <summary>
    /// Zero when built by the public constructor, along with Serie. Zero here means "not given",
    /// not a real receipt number.
    /// </summary>
    public long Numero { get; }
    public int Serie { get; }
    /// <summary>
    /// This is the signed XML exactly as it was sent. AutorizaDocumento and VinculaDocumento check
    /// a later response against this same text, so it must not be rebuilt or re-signed before the
    /// check. Both it and CaminhoXml are empty when the public constructor was used.
    /// </summary>
    public string XmlAssinado { get; } = "";
    /// <summary>
    /// This is the path of the saved XML. It lets the pending receipt be found again after the
    /// exception is handled, and it is empty when the public constructor was used.
    /// </summary>
    public string CaminhoXml { get; } = "";
}

/// <summary>
/// Retorno bruto de <c>nfeAutorizacaoLote</c>. Não confunda o STATUS da SEFAZ com o
/// resultado do documento: ela responde 200 mesmo quando REJEITA.
/// </summary>
/// <param name="Protocolo">Protocolo de autorização — identidade da venda no mundo tributário. Vazio quando não houve protocolo: use a chave para <see cref="TransporteSefaz.ConsultarAsync"/>.</param>
public sealed record RetornoAutorizacao(
    int CStatLote,
    string XMotivoLote,
    int CStatNota,
    string XMotivoNota,
    string Protocolo,
    string Chave,
    string DigVal,
    string ProtNfeXml)
{
    /// <summary>
    /// Autoriza uma venda: <c>cStat</c> 100 ou 150, com protocolo, chave de 44 dígitos,
    /// <c>digVal</c> e <c>protNFe</c> presentes.
    /// </summary>
    public bool Autorizada => (CStatNota is 100 or 150)
        && Protocolo.Trim().Length > 0
        && Chave.Length == 44
        && DigVal.Trim().Length > 0
        && !string.IsNullOrWhiteSpace(ProtNfeXml);

    /// <param name="chaveEsperada">A chave da nota que foi enviada.</param>
    public bool AutorizaChave(string chaveEsperada) =>
        Autorizada && string.Equals(Chave, chaveEsperada, StringComparison.Ordinal);

    /// <summary>
    /// A resposta só autoriza este documento se o protocolo for desta chave, com <c>cStat</c> 100 ou 150,
    /// e se o digest em <c>DigVal/protNFe</c> reproduzir o digest da assinatura canônica local.
    /// </summary>
    public bool AutorizaDocumento(string chaveEsperada, string xmlNfeAssinado) =>
        AutorizaChave(chaveEsperada) &&
        AssinadorNfce.VerificarParaChave(xmlNfeAssinado, chaveEsperada) &&
        AssinadorNfce.DigestDoProtocoloConfere(xmlNfeAssinado, chaveEsperada, DigVal);

    /// <summary>
    /// Duplicidade: o motivo da nota ou do lote cita "DUPLICIDADE".
    /// </summary>
    public bool Duplicidade =>
        XMotivoNota.Contains("DUPLICIDADE", StringComparison.OrdinalIgnoreCase)
        || XMotivoLote.Contains("DUPLICIDADE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Número do recibo de processamento: infRec/nRec do retEnviNFe quando o
    /// lote é processado de forma assíncrona. Vazio em respostas síncronas.
    /// </summary>
    public string NRec { get; init; } = "";

    /// <summary>Tempo médio de processamento: infRec/tMed. Zero quando ausente.</summary>
    public int TMed { get; init; }

    /// <summary>
    /// Chave de 44 dígitos citada no motivo da nota ou do lote. Null se não vier.
    /// </summary>
    public string? ChaveCitada =>
        TransporteSefaz.ExtrairChaveDoMotivo(XMotivoNota) ?? TransporteSefaz.ExtrairChaveDoMotivo(XMotivoLote);

    /// <inheritdoc cref="TransporteSefaz.VinculaProtocolo"/>
    public bool VinculaDocumento(string chaveEsperada, string xmlNfeAssinado) =>
        TransporteSefaz.VinculaProtocolo(Chave, Protocolo, DigVal, ProtNfeXml, chaveEsperada, xmlNfeAssinado);
}

/// <summary>
/// Retorno de <c>nfeConsultaProtocolo</c>.
/// </summary>
public sealed record RetornoConsulta(
    int CStat,
    string XMotivo,
    string Protocolo,
    string Chave,
    string DigVal,
    string ProtNfeXml)
{
    /// <summary>A consulta autoriza uma venda: o mesmo critério do envio.</summary>
    public bool Autorizada => (CStat is 100 or 150)
        && Protocolo.Trim().Length > 0
        && Chave.Length == 44
        && DigVal.Trim().Length > 0
        && !string.IsNullOrWhiteSpace(ProtNfeXml);

    /// <inheritdoc cref="RetornoAutorizacao.AutorizaChave"/>
    public bool AutorizaChave(string chaveEsperada) =>
        Autorizada && string.Equals(Chave, chaveEsperada, StringComparison.Ordinal);

    /// <inheritdoc cref="RetornoAutorizacao.AutorizaDocumento"/>
    public bool AutorizaDocumento(string chaveEsperada, string xmlNfeAssinado) =>
        AutorizaChave(chaveEsperada) &&
        AssinadorNfce.VerificarParaChave(xmlNfeAssinado, chaveEsperada) &&
        AssinadorNfce.DigestDoProtocoloConfere(xmlNfeAssinado, chaveEsperada, DigVal);

    /// <summary>
    /// <c>cStat</c> da situação INTERNA da nota (retConsSitNFe/protNFe/infProt/cStat).
    /// Zero quando a SEFAZ não devolve protNFe.
    /// </summary>
    public int CStatSituacao { get; init; }

    /// <summary>
    /// <c>xMotivo</c> da situação interna da nota.
    /// </summary>
    public string XMotivoSituacao { get; init; } = "";

    /// <summary>
    /// Chave citada no motivo quando a consulta refere outra nota.
    /// </summary>
    public string ChaveCitada { get; init; } = "";

    /// <inheritdoc cref="TransporteSefaz.VinculaProtocolo"/>
    public bool VinculaDocumento(string chaveEsperada, string xmlNfeAssinado) =>
        TransporteSefaz.VinculaProtocolo(Chave, Protocolo, DigVal, ProtNfeXml, chaveEsperada, xmlNfeAssinado);
}

/// <summary>
/// Retorno de <c>nfeRecepcaoEvento</c>. O que importa é <c>cStat</c> de
/// <c>retEvento</c>, não o do lote.
/// </summary>
/// <param name="NProt">Protocolo do EVENTO — faz parte da prova do cancelamento.</param>
public sealed record RetornoEvento(
    int CStatLote,
    string XMotivoLote,
    int CStat,
    string XMotivo,
    string ChNFe,
    string NProt,
    string XmlRetEvento)
{
    /// <summary>
    /// TpEvento de <c>retEvento/infEvento</c>.
    /// </summary>
    public string TpEvento { get; init; } = "";

    /// <summary>DhRegEvento de <c>retEvento/infEvento</c> — data do registro na SEFAZ.</summary>
    public string DhRegEvento { get; init; } = "";

    /// <summary>Registrado de fato: <c>cStat</c> 135, 155, 151 ou 101.</summary>
    public bool Registrado => CStat is 135 or 155 or 151 or 101;
}
