using System;
using System.Collections.Generic;
using System.Linq;

namespace Pdv.Fiscal;

/// <summary>
/// Protocolo de autorização de NFC-e (retorno síncrono NfceAutorizacao).
/// </summary>
public sealed record ProtocoloNfe(int CStat, string XMotivo, string Chave, string Protocolo, string DigVal, string ProtNfeXml)
{
    /// <summary>cStat de autorizado. 150 = autorizada fora do prazo.</summary>
    public bool Autorizada => (CStat is 100 or 150) && Protocolo.Trim().Length > 0
                              && Chave.Length == 44 && DigVal.Trim().Length > 0
                              && !string.IsNullOrWhiteSpace(ProtNfeXml);

    /// <summary>O autorizador prova que autorizou este XML? O protNFe só vale se citar esta chave, a assinatura do XML
    /// for válida para ela e o digest de quem o autorizou conferir com o desse mesmo XML — assim uma resposta de outro
    /// documento, do mesmo ambiente, não serve. Quando a autorização traz várias notas (retorno consolidado de recibo),
    /// cada chamador deve conferir a sua.</summary>
    public bool AutorizaDocumento(string chaveEsperada, string xmlNfeAssinado)
        => Autorizada && string.Equals(Chave, chaveEsperada, StringComparison.Ordinal)
                      && AssinadorNfce.VerificarParaChave(xmlNfeAssinado, chaveEsperada)
                      && AssinadorNfce.DigestDoProtocoloConfere(xmlNfeAssinado, chaveEsperada, DigVal);

    /// <summary>Vínculo do protocolo com este documento, sem olhar o cStat: uma rejeição prova que o SEFAZ julgou
    /// ESTE documento (e não outro), o que decide se ele pode ser emitido de novo com tpAmb de teste.</summary>
    public bool VinculaDocumento(string chaveEsperada, string xmlNfeAssinado)
        => TransporteSefaz.VinculaProtocolo(Chave, Protocolo, DigVal, ProtNfeXml, chaveEsperada, xmlNfeAssinado);

    /// <summary>
    /// The key cited in the XMotivo reason text, read by TransporteSefaz.ExtrairChaveDoMotivo each
    /// time the property is accessed. It is taken only from the text, not from Chave, so it can
    /// name a different invoice than the protocol itself. It also says nothing on whether that
    /// invoice was authorized. Before acting on it, compare it with the expected key.
    /// AutorizaDocumento and VinculaDocumento never consult it, so it never widens what counts as
    /// proof for a document.
    /// </summary>
    public string ChaveCitada => TransporteSefaz.ExtrairChaveDoMotivo(XMotivo);
}

/// <summary>Resposta de consulta de recibo (NfeRetAutorizacao / consReciNFe).</summary>
public sealed record RetornoRecibo(int CStat, string XMotivo, string NRec, IReadOnlyList<ProtocoloNfe> Protocolos)
{
    /// <summary>O protocolo da chave pedida, dentro de um retorno consolidado.</summary>
    public ProtocoloNfe? DaChave(string chave)
        => Protocolos.FirstOrDefault(p => string.Equals(p.Chave, chave, StringComparison.Ordinal));
}
