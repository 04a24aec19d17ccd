namespace Pdv.Fiscal;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

/// <summary>
/// Assina o XML da NFC-e com a chave privada do certificado A1 (XML-DSig).
/// Algoritmos são os do MOC da NF-e — RSA-SHA1, transform enveloped + C14N.
/// </summary>
public static class AssinadorNfce
{
    /// <summary>
    /// Assina o <c>infNFe</c> com a chave privada do certificado e retorna o XML
    /// com a <c>Signature</c> anexada ao elemento raiz. O <c>Reference URI</c>
    /// aponta o <c>infNFe Id</c>, como manda o MOC.
    /// </summary>
    public static string Assinar(string xmlNfe, X509Certificate2 certificado)
    {
        XmlDocument doc = Carregar(xmlNfe);
        XmlElement infNfe = InfNfe(doc);
        XmlNode assinatura = ComputarAssinatura(doc, infNfe.GetAttribute("Id"), certificado);
        // Appended only after ComputeSignature, so the Signature is not part of the signed
        // content. The reference covers infNFe alone, which sits beside it under the root.
        doc.DocumentElement!.AppendChild(assinatura);
        return doc.OuterXml;
    }

    /// <summary>
    /// Assina o <c>infEvento</c> do evento (cancelamento/CC-e/EPEC) e insere a
    /// <c>Signature</c> no elemento pai, logo depois do <c>infEvento</c>. O
    /// <c>Reference URI</c> aponta o <c>infEvento Id</c>.
    /// </summary>
    public static string AssinarEvento(string xmlEvento, X509Certificate2 certificado)
    {
        XmlDocument doc = Carregar(xmlEvento);
        XmlElement infEvento = Elemento(doc, "infEvento");
        // If infEvento is the root element, its parent is the XmlDocument, which is not an
        // XmlElement. That case throws here instead of placing the signature outside the root.
        XmlElement envelope = infEvento.ParentNode as XmlElement
            ?? throw new InvalidOperationException("XML sem <evento> em volta do infEvento.");

        XmlNode assinatura = ComputarAssinatura(doc, infEvento.GetAttribute("Id"), certificado);
        // The Signature becomes the sibling right after infEvento, inside the same envelope
        // element.
        envelope.InsertAfter(assinatura, infEvento);
        return doc.OuterXml;
    }

    /// <summary>
    /// Seção <c>&lt;Signature&gt;</c> XML-DSig (RSA-SHA1, transform enveloped +
    /// C14N, <c>Reference URI</c> = <paramref name="id"/>) computada com a chave
    /// privada do certificado, já importada no documento. Parte comum da
    /// assinatura de NFe e de evento.
    /// </summary>
    private static XmlNode ComputarAssinatura(XmlDocument doc, string id,
        X509Certificate2 certificado)
    {
        // A certificate without an RSA private key fails here, before any signature structure is
        // built.
        RSA chave = certificado.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("Certificado sem chave privada RSA.");

        SignedXml signed = MontarSignedXml(doc, id);
        signed.SigningKey = chave;

        // KeyInfo com o X509Certificate (cert em Base64 dentro de X509Data), é
        // como o MOC manda.
        KeyInfo keyInfo = new();
        keyInfo.AddClause(new KeyInfoX509Data(certificado));
        signed.KeyInfo = keyInfo;

        signed.ComputeSignature();
        // ImportNode makes the node owned by doc, which AppendChild and InsertAfter require.
        return doc.ImportNode(signed.GetXml(), deep: true);
    }

    /// <summary>
    /// Confere a assinatura de um XML já assinado. True se a
    /// <c>SignatureValue</c> bate com o conteúdo assinado (testes/diagnóstico).
    /// </summary>
    public static bool Verificar(string xmlNfeAssinado)
    {
        XmlDocument doc = Carregar(xmlNfeAssinado);
        XmlNodeList assinaturas = doc.GetElementsByTagName("Signature",
            "http://www.w3.org/2000/09/xmldsig#");
        // Only the first Signature is checked. A document with none returns False instead of
        // throwing.
        if (assinaturas.Count == 0 || assinaturas[0] is not XmlElement elemento)
            return false;

        SignedXml signed = new(doc);
        signed.LoadXml(elemento);
        // With no argument, CheckSignature takes the key from the embedded KeyInfo.
        return signed.CheckSignature();
    }

    /// <summary>
    /// True se <paramref name="xmlNfeAssinado"/> é uma NFC-e assinada
    /// <b>para a chave</b> <paramref name="chaveEsperada"/>. Exige: Id do
    /// <c>infNFe</c> = "NFe" + chave; exatamente uma <c>Signature</c>, com uma só
    /// <c>Reference</c>, a esse infNFe; e que a assinatura bata com o conteúdo.
    /// Falha de forma segura: XML malformado, assinatura ausente/duplicada ou
    /// chave inválida retornam False.
    /// </summary>
    internal static bool VerificarParaChave(string xmlNfeAssinado, string chaveEsperada)
    {
        // A key that is not exactly 44 ASCII digits returns False before any parsing. For example,
        // 43 digits or a single letter both fail here.
        if (!ChaveValida(chaveEsperada))
            return false;
        try
        {
            XmlDocument doc = Carregar(xmlNfeAssinado);
            XmlElement infNfe = InfNfe(doc);
            string idEsperado = "NFe" + chaveEsperada;

            // O id assinado (o infNFe Id) tem que ser exatamente este documento.
            if (!string.Equals(infNfe.GetAttribute("Id"), idEsperado, StringComparison.Ordinal))
                return false;

            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature",
                "http://www.w3.org/2000/09/xmldsig#");
            // Exactly one Signature in the whole document. A second one anywhere, even outside
            // infNFe, makes this False.
            if (assinaturas.Count != 1 || assinaturas[0] is not XmlElement elemento)
                return false; // ausente ou duplicada → recusa

            SignedXml signed = new(doc);
            signed.LoadXml(elemento);
            // Its one reference must be this infNFe: a signature over another element says
            // nothing of the document's content.
            if (signed.SignedInfo!.References.Count != 1
                || ((Reference)signed.SignedInfo.References[0]!).Uri != "#" + idEsperado)
                return false;
            return signed.CheckSignature();
        }
        catch (Exception ex) when (ex is XmlException
                                       or CryptographicException
                                       or InvalidOperationException
                                       or ArgumentException)
        {
            // Only these exception types become False; any other exception still propagates.
            return false; // malformado = não verificado = não usar
        }
    }

    /// <summary>
    /// True se o digest do <b>protocolo da SEFAZ</b> (<c>protNFe/digVal</c>)
    /// confere com o <c>DigestValue</c> da assinatura embutida no XML assinado —
    /// amarra o recibo ao documento.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Exige: o <c>infNFe</c> com <c>Id = "NFe" + chaveEsperada</c>; exatamente
    /// uma <c>Reference</c> com <c>URI = "#NFe" + chaveEsperada</c>, com um só
    /// <c>DigestValue</c>; e esse <c>DigestValue</c> igual a
    /// <paramref name="digestDoProtocolo"/>.
    /// </para>
    /// <para>
    /// Não confere a <c>SignatureValue</c> (isso é feito em
    /// <see cref="VerificarParaChave"/>).
    /// </para>
    /// <para>
    /// Compara os bytes decodificados do Base64 com <c>FixedTimeEquals</c>.
    /// Falha de forma segura: XML malformado ou forma inesperada → False.
    /// </para>
    /// </remarks>
    internal static bool DigestDoProtocoloConfere(string xmlNfeAssinado, string chaveEsperada,
        string digestDoProtocolo)
    {
        // A blank receipt digest is rejected before the XML is parsed.
        if (!ChaveValida(chaveEsperada)
            || string.IsNullOrWhiteSpace(digestDoProtocolo))
            return false;
        try
        {
            XmlDocument doc = Carregar(xmlNfeAssinado);
            XmlElement infNfe = InfNfe(doc);
            string idEsperado = "NFe" + chaveEsperada;
            if (!string.Equals(infNfe.GetAttribute("Id"), idEsperado, StringComparison.Ordinal))
                return false;

            // Acha A reference cujo URI bate com o infNFe assinado. Se houver
            // mais de uma referência apontando o mesmo documento, a verificação
            // recusa.
            const string DsigNs = "http://www.w3.org/2000/09/xmldsig#";
            XmlNodeList references = doc.GetElementsByTagName("Reference", DsigNs);
            XmlElement? referenciada = null;
            // Scans every Reference in the document, across all Signature elements. A matching URI
            // in a second signature also counts as a duplicate.
            foreach (XmlNode? no in references)
            {
                if (no is not XmlElement el)
                    continue;
                // The URI must be "#" plus the full Id, that is "#NFe" followed by the 44 digits.
                if (string.Equals(el.GetAttribute("URI"), "#" + idEsperado,
                        StringComparison.Ordinal))
                {
                    if (referenciada != null)
                        return false; // referência duplicada
                    referenciada = el;
                }
            }
            if (referenciada == null)
                return false;

            // Um só `<DigestValue>` dentro desta referenciada (não pode haver dois).
            XmlNodeList digests = referenciada.GetElementsByTagName("DigestValue", DsigNs);
            // GetElementsByTagName searches all descendants, so a nested DigestValue also counts
            // toward this limit.
            if (digests.Count != 1)
                return false;

            // Decoded bytes are compared, not Base64 text. Invalid Base64 on either side throws
            // FormatException, which the catch below turns into False.
            byte[] aoRedor = Convert.FromBase64String(digests[0]!.InnerText.Trim());
            byte[] doctoRecibo = Convert.FromBase64String(digestDoProtocolo.Trim());
            // Returns False when the lengths differ; otherwise timing does not depend on where the
            // first differing byte is.
            return CryptographicOperations.FixedTimeEquals(aoRedor, doctoRecibo);
        }
        catch (Exception ex) when (ex is XmlException
                                       or FormatException
                                       or InvalidOperationException
                                       or ArgumentException)
        {
            return false; // malformado ou forma inesperada = não confere = recusa
        }
    }

    /// <summary>
    /// O <c>DigestValue</c> que a assinatura ligaria (SHA-1 do infNFe,
    /// transform enveloped + C14N) em Base64 — o valor que, no retorno
    /// da SEFAZ, o <c>protNFe</c> repete (<c>digVal</c>).
    /// </summary>
    public static string DigestDaInfNfe(string xmlNfeSemAssinatura)
    {
        XmlDocument doc = Carregar(xmlNfeSemAssinatura);
        XmlElement infNfe = InfNfe(doc);
        using RSA chave = RSA.Create(2048); // só para computar o digest, não é a chave real
        SignedXml signed = MontarSignedXml(doc, infNfe.GetAttribute("Id"));
        signed.SigningKey = chave;
        signed.ComputeSignature();
        // MontarSignedXml adds exactly one reference, so index 0 is always it.
        return Convert.ToBase64String(((Reference)signed.SignedInfo.References[0]!).DigestValue!);
    }

    /// <summary>
    /// Estrutura da assinatura: RSA-SHA1 (MOC NF-e) e referência envelopada com
    /// canonicalização C14N, cobrindo o elemento por Id.
    /// </summary>
    private static SignedXml MontarSignedXml(XmlDocument doc, string id)
    {
        SignedXml signed = new(doc)
        {
            SignedInfo =
            {
                CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl,
                SignatureMethod = SignedXml.XmlDsigRSASHA1Url
            }
        };

        Reference reference = new("#" + id)
        {
            DigestMethod = SignedXml.XmlDsigSHA1Url
        };
        // Signing and DigestDaInfNfe both build their references here. That is what keeps their
        // digests equal: same transforms, in the same order.
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigC14NTransform());
        signed.AddReference(reference);

        return signed;
    }

    private static XmlDocument Carregar(string xml)
    {
        // PreserveWhitespace: o canonical form (C14N) depende byte a byte.
        // XmlResolver nulo: XML recebido nunca deve buscar DTD/entidade externa (XXE).
        XmlDocument doc = new() { PreserveWhitespace = true, XmlResolver = null };
        // Malformed input throws XmlException here. The verifiers catch it, while Assinar,
        // AssinarEvento and DigestDaInfNfe let it propagate.
        doc.LoadXml(xml);
        return doc;
    }

    /// <summary>True se a chave de acesso tem 44 dígitos (Id da NF-e).</summary>
    private static bool ChaveValida(string chave) =>
        chave.Length == 44 && chave.All(c => c is >= '0' and <= '9');

    private static XmlElement InfNfe(XmlDocument doc) => Elemento(doc, "infNFe");

    /// <summary>Primeiro elemento do namespace do MOC com esse nome (infNFe, infEvento).</summary>
    private static XmlElement Elemento(XmlDocument doc, string nome)
    {
        // Only the first match is used; a later infNFe or infEvento is ignored.
        XmlNodeList itens = doc.GetElementsByTagName(nome, "http://www.portalfiscal.inf.br/nfe");
        return itens[0] as XmlElement
            ?? throw new InvalidOperationException("XML sem " + nome + ".");
    }
}
