using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Pdv.Fiscal;

/// <summary>
/// Transporte SOAP 1.2 dos serviços da SEFAZ (layout 4.00), com o certificado A1 da loja como
/// certificado de cliente. O endereço vem de <see cref="EnderecosSefaz"/> pelo modelo, UF e ambiente.
/// </summary>
public sealed class TransporteSefaz
{
    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
    private const string NsWsdl = "http://www.portalfiscal.inf.br/nfe/wsdl/";
    private static readonly XNamespace Ns = NsNfe;
    private static readonly Regex Chave44 = new(@"(?<!\d)\d{44}(?!\d)", RegexOptions.CultureInvariant);

    private readonly X509Certificate2 _certificado;
    private readonly HttpMessageHandler? _handler;

    public TransporteSefaz(X509Certificate2 certificado) : this(certificado, null) { }

    /// <param name="handler">Handler HTTP injetado; null cria um com o certificado de cliente.</param>
    public TransporteSefaz(X509Certificate2 certificado, HttpMessageHandler? handler)
    {
        _certificado = certificado ?? throw new ArgumentNullException(nameof(certificado));
        _handler = handler;
    }

    /// <summary>Modelo do documento: escolhe a tabela de endereços (NFC-e por padrão).</summary>
    public ModeloFiscal Modelo { get; init; } = ModeloFiscal.Nfce;

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>O lote enviNFe síncrono (indSinc 1) com a nota assinada.</summary>
    public static string MontarLote(string xmlAssinado, long idLote) =>
        $"<enviNFe xmlns=\"{NsNfe}\" versao=\"4.00\"><idLote>{idLote}</idLote><indSinc>1</indSinc>{SemDeclaracao(xmlAssinado)}</enviNFe>";

    /// <summary>A primeira chave de 44 dígitos citada no texto; null se não houver.</summary>
    public static string? ExtrairChaveDoMotivo(string motivo)
    {
        var achada = Chave44.Match(motivo ?? "");
        return achada.Success ? achada.Value : null;
    }

    /// <summary>
    /// O protocolo é deste documento: cita a chave esperada, traz o protNFe, a assinatura do XML vale
    /// para a chave e o digVal reproduz o digest da assinatura. Não olha o cStat.
    /// </summary>
    public static bool VinculaProtocolo(string chave, string protocolo, string digVal, string protNfeXml,
        string chaveEsperada, string xmlAssinado) =>
        string.Equals(chave, chaveEsperada, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(protNfeXml)
        && AssinadorNfce.VerificarParaChave(xmlAssinado, chaveEsperada)
        && AssinadorNfce.DigestDoProtocoloConfere(xmlAssinado, chaveEsperada, digVal);

    public async Task<RetornoAutorizacao> EnviarAsync(string xmlAssinado, long idLote, string uf, int tpAmb,
        CancellationToken ct = default)
    {
        var ret = await ChamarAsync(ServicoSefaz.NFeAutorizacao4, "nfeAutorizacaoLote",
            MontarLote(xmlAssinado, idLote), uf, tpAmb, ct).ConfigureAwait(false);
        var prot = ret.Element(Ns + "protNFe");
        var inf = prot?.Element(Ns + "infProt");
        var infRec = ret.Element(Ns + "infRec");
        return new RetornoAutorizacao(Int(ret, "cStat"), Txt(ret, "xMotivo"), Int(inf, "cStat"), Txt(inf, "xMotivo"),
            Txt(inf, "nProt"), Txt(inf, "chNFe"), Txt(inf, "digVal"), Xml(prot))
        {
            NRec = Txt(infRec, "nRec"),
            TMed = Int(infRec, "tMed")
        };
    }

    public async Task<RetornoRecibo> ConsultarReciboAsync(string nRec, string uf, int tpAmb, CancellationToken ct = default)
    {
        var ret = await ChamarAsync(ServicoSefaz.NFeRetAutorizacao4, "nfeRetAutorizacaoLote",
            $"<consReciNFe xmlns=\"{NsNfe}\" versao=\"4.00\"><tpAmb>{tpAmb}</tpAmb><nRec>{nRec}</nRec></consReciNFe>",
            uf, tpAmb, ct).ConfigureAwait(false);
        var protocolos = ret.Elements(Ns + "protNFe").Select(p =>
        {
            var inf = p.Element(Ns + "infProt");
            return new ProtocoloNfe(Int(inf, "cStat"), Txt(inf, "xMotivo"), Txt(inf, "chNFe"), Txt(inf, "nProt"),
                Txt(inf, "digVal"), Xml(p));
        }).ToList();
        return new RetornoRecibo(Int(ret, "cStat"), Txt(ret, "xMotivo"), Txt(ret, "nRec"), protocolos);
    }

    public async Task<RetornoConsulta> ConsultarAsync(string chave, string uf, int tpAmb, CancellationToken ct = default)
    {
        var ret = await ChamarAsync(ServicoSefaz.NFeConsultaProtocolo4, "nfeConsultaNF",
            $"<consSitNFe xmlns=\"{NsNfe}\" versao=\"4.00\"><tpAmb>{tpAmb}</tpAmb><xServ>CONSULTAR</xServ><chNFe>{chave}</chNFe></consSitNFe>",
            uf, tpAmb, ct).ConfigureAwait(false);
        var prot = ret.Element(Ns + "protNFe");
        var inf = prot?.Element(Ns + "infProt");
        var motivo = Txt(ret, "xMotivo");
        return new RetornoConsulta(Int(ret, "cStat"), motivo, Txt(inf, "nProt"),
            inf is null ? Txt(ret, "chNFe") : Txt(inf, "chNFe"), Txt(inf, "digVal"), Xml(prot))
        {
            CStatSituacao = Int(inf, "cStat"),
            XMotivoSituacao = Txt(inf, "xMotivo"),
            ChaveCitada = ExtrairChaveDoMotivo(motivo)
        };
    }

    /// <summary>NFeStatusServico4: (cStat, xMotivo); 107 é serviço em operação.</summary>
    public async Task<(int CStat, string XMotivo)> StatusServicoAsync(string uf, int tpAmb, CancellationToken ct = default)
    {
        var ret = await ChamarAsync(ServicoSefaz.NFeStatusServico4, "nfeStatusServicoNF",
            $"<consStatServ xmlns=\"{NsNfe}\" versao=\"4.00\"><tpAmb>{tpAmb}</tpAmb><cUF>{Ufs.CodigoIbge(uf)}</cUF><xServ>STATUS</xServ></consStatServ>",
            uf, tpAmb, ct).ConfigureAwait(false);
        return (Int(ret, "cStat"), Txt(ret, "xMotivo"));
    }

    public async Task<RetornoEvento> EnviarEventoAsync(string envEventoAssinado, string uf, int tpAmb, CancellationToken ct = default)
    {
        var ret = await ChamarAsync(ServicoSefaz.NFeRecepcaoEvento4, "nfeRecepcaoEvento",
            SemDeclaracao(envEventoAssinado), uf, tpAmb, ct).ConfigureAwait(false);
        var retEvento = ret.Element(Ns + "retEvento");
        var inf = retEvento?.Element(Ns + "infEvento");
        return new RetornoEvento(Int(ret, "cStat"), Txt(ret, "xMotivo"), Int(inf, "cStat"), Txt(inf, "xMotivo"),
            Txt(inf, "chNFe"), Txt(inf, "nProt"), Xml(retEvento))
        {
            TpEvento = Txt(inf, "tpEvento"),
            DhRegEvento = Txt(inf, "dhRegEvento")
        };
    }

    /// <summary>
    /// Envia o envelope e devolve o elemento de retorno (o primeiro filho do nfeResultMsg). Falha de
    /// conexão antes do envio sai como <see cref="SefazIndisponivelException"/> com CertamenteNaoEnviado.
    /// </summary>
    private async Task<XElement> ChamarAsync(ServicoSefaz servico, string operacao, string dados, string uf, int tpAmb,
        CancellationToken ct)
    {
        string url;
        try { url = EnderecosSefaz.Servico(Modelo, uf, tpAmb, servico); }
        catch (InvalidOperationException e) { throw new SefazIndisponivelException(e.Message, e) { CertamenteNaoEnviado = true }; }

        var wsdl = NsWsdl + servico;
        var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">"
            + $"<soap12:Body><nfeDadosMsg xmlns=\"{wsdl}\">{dados}</nfeDadosMsg></soap12:Body></soap12:Envelope>";

        using var cliente = _handler is null
            ? new HttpClient(new HttpClientHandler
            {
                ClientCertificates = { _certificado },
                ClientCertificateOptions = ClientCertificateOption.Manual,
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            }, disposeHandler: true)
            : new HttpClient(_handler, disposeHandler: false);
        cliente.Timeout = Timeout;
        using var conteudo = new StringContent(envelope, Encoding.UTF8);
        conteudo.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(
            $"application/soap+xml; charset=utf-8; action=\"{wsdl}/{operacao}\"");

        string texto;
        try
        {
            using var resposta = await cliente.PostAsync(url, conteudo, ct).ConfigureAwait(false);
            texto = await resposta.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resposta.IsSuccessStatusCode)
                throw new SefazIndisponivelException($"A SEFAZ respondeu HTTP {(int)resposta.StatusCode} em {servico}.");
        }
        catch (HttpRequestException e)
        {
            throw new SefazIndisponivelException($"Sem comunicação com a SEFAZ ({servico}): {e.Message}", e)
            {
                CertamenteNaoEnviado = e.HttpRequestError is HttpRequestError.NameResolutionError
                    or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError
            };
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new SefazIndisponivelException($"A SEFAZ não respondeu em {Timeout.TotalSeconds:0} s ({servico}).", e);
        }

        try
        {
            var resultado = XDocument.Parse(texto).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "nfeResultMsg")?.Elements().FirstOrDefault();
            return resultado ?? throw new SefazIndisponivelException($"Resposta da SEFAZ sem nfeResultMsg ({servico}).");
        }
        catch (System.Xml.XmlException e)
        {
            throw new SefazIndisponivelException($"Resposta da SEFAZ ilegível ({servico}): {e.Message}", e);
        }
    }

    private static string SemDeclaracao(string xml) =>
        xml.StartsWith("<?xml", StringComparison.Ordinal) ? xml[(xml.IndexOf("?>", StringComparison.Ordinal) + 2)..] : xml;

    private static string Txt(XElement? pai, string nome) => pai?.Element(Ns + nome)?.Value.Trim() ?? "";

    private static int Int(XElement? pai, string nome) => int.TryParse(Txt(pai, nome), out var n) ? n : 0;

    private static string Xml(XElement? elemento) => elemento?.ToString(SaveOptions.DisableFormatting) ?? "";
}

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
