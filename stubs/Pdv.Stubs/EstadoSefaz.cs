// State and rules of the SEFAZ stand-in (RotasSefaz): checks each note's access key (check digit, and that
// it is the key of the note's own fields) and its XML-DSig signature (digest and signature value), numbers
// the protocols and receipts, remembers every authorised key and number, and answers a repeat with 204,
// the same number under another key with 539, a query by key (100/150, 101 after cancellation, 217 unknown),
// the status (107) and the cancellation event (128 with retEvento 135). Kept in memory, one state per server.
using System.Runtime.CompilerServices;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace Pdv.Stubs;

public sealed class EstadoSefaz
{
    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
    private static readonly XNamespace N = NsNfe;
    private static readonly ConditionalWeakTable<WebApplication, EstadoSefaz> PorServidor = new();
    private readonly object Trava = new();
    private readonly Dictionary<string, Nota> Notas = new();
    private readonly Dictionary<string, string> ChavePorNumero = new();
    private readonly Dictionary<string, List<XElement>> Recibos = new();
    private long _protocolo, _recibo;

    /// <summary>The state of one running stand-in: servers of one test process don't share keys or numbers.</summary>
    public static EstadoSefaz De(WebApplication app) => PorServidor.GetValue(app, _ => new EstadoSefaz());

    private sealed class Nota
    {
        public required string Chave { get; init; }
        public required int CStat { get; init; }
        public required string NProt { get; init; }
        public required XElement ProtNfe { get; init; }
        public XElement? ProcEvento { get; set; }
    }

    public string Autorizar(XmlElement enviNfe)
    {
        var protocolos = enviNfe.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "NFe")
            .Select(Processar).ToList();
        var sincrono = Texto(enviNfe, "indSinc") == "1";
        var ret = new XElement(N + "retEnviNFe", new XAttribute("versao", "4.00"),
            new XElement(N + "tpAmb", protocolos.FirstOrDefault()?.Descendants(N + "tpAmb").FirstOrDefault()?.Value ?? "2"),
            new XElement(N + "verAplic", "PDV-SUBSTITUTO"));
        if (protocolos.Count == 0)
        {
            ret.Add(new XElement(N + "cStat", "225"), new XElement(N + "xMotivo", "Rejeição: Falha no Schema XML do lote de NFe"));
        }
        else if (sincrono)
        {
            ret.Add(new XElement(N + "cStat", "104"), new XElement(N + "xMotivo", "Lote processado"),
                new XElement(N + "dhRecbto", Agora()), protocolos);
        }
        else
        {
            var nRec = Interlocked.Increment(ref _recibo).ToString("D15");
            lock (Trava) Recibos[nRec] = protocolos;
            ret.Add(new XElement(N + "cStat", "103"), new XElement(N + "xMotivo", "Lote recebido com sucesso"),
                new XElement(N + "dhRecbto", Agora()),
                new XElement(N + "infRec", new XElement(N + "nRec", nRec), new XElement(N + "tMed", "1")));
        }
        return Xml(ret);
    }

    /// <summary>
    /// A known receipt is answered at once as processed (104); the real SEFAZ can also answer 105
    /// while the batch is still being processed.
    /// </summary>
    public string ConsultarRecibo(XmlElement consReci)
    {
        var nRec = Texto(consReci, "nRec");
        List<XElement>? protocolos;
        lock (Trava) Recibos.TryGetValue(nRec, out protocolos);
        var ret = new XElement(N + "retConsReciNFe", new XAttribute("versao", "4.00"),
            new XElement(N + "tpAmb", Texto(consReci, "tpAmb")), new XElement(N + "verAplic", "PDV-SUBSTITUTO"),
            new XElement(N + "nRec", nRec),
            new XElement(N + "cStat", protocolos is null ? "106" : "104"),
            new XElement(N + "xMotivo", protocolos is null ? "Rejeição: Lote não localizado" : "Lote processado"),
            protocolos);
        return Xml(ret);
    }

    public string Consultar(XmlElement consSit)
    {
        var chave = Texto(consSit, "chNFe");
        Nota? nota = null;
        if (DvConfere(chave)) lock (Trava) Notas.TryGetValue(chave, out nota);
        var (cStat, motivo) = !DvConfere(chave) ? (236, "Rejeição: Chave de Acesso com dígito verificador inválido")
            : nota is null ? (217, "Rejeição: NF-e não consta na base de dados da SEFAZ")
            : nota.ProcEvento is not null ? (101, "Cancelamento de NF-e homologado")
            : (nota.CStat, Motivo(nota.CStat));
        var ret = new XElement(N + "retConsSitNFe", new XAttribute("versao", "4.00"),
            new XElement(N + "tpAmb", Texto(consSit, "tpAmb")), new XElement(N + "verAplic", "PDV-SUBSTITUTO"),
            new XElement(N + "cStat", cStat), new XElement(N + "xMotivo", motivo),
            new XElement(N + "cUF", chave.Length >= 2 ? chave[..2] : ""), new XElement(N + "dhRecbto", Agora()),
            new XElement(N + "chNFe", chave), nota?.ProtNfe, nota?.ProcEvento);
        return Xml(ret);
    }

    /// <summary>
    /// This stub always answers 107, whereas the real service can also report itself stopped (108
    /// or 109).
    /// </summary>
    public static string Status(XmlElement consStat) => Xml(new XElement(N + "retConsStatServ", new XAttribute("versao", "4.00"),
        new XElement(N + "tpAmb", Texto(consStat, "tpAmb")), new XElement(N + "verAplic", "PDV-SUBSTITUTO"),
        new XElement(N + "cStat", "107"), new XElement(N + "xMotivo", "Serviço em Operação"),
        new XElement(N + "cUF", Texto(consStat, "cUF")), new XElement(N + "dhRecbto", Agora()), new XElement(N + "tMed", "1")));

    public string Evento(XmlElement envEvento)
    {
        var retornos = new List<XElement>();
        string tpAmb = "2", cOrgao = "";
        foreach (var evento in envEvento.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "evento"))
        {
            var inf = Filho(evento, "infEvento");
            var chave = Texto(inf, "chNFe");
            tpAmb = Texto(inf, "tpAmb");
            cOrgao = Texto(inf, "cOrgao");
            var nProtNota = inf is null ? "" : Texto(Filho(inf, "detEvento"), "nProt");
            int cStat;
            string nProt = "";
            lock (Trava)
            {
                Notas.TryGetValue(chave, out var nota);
                // Only the cancellation event 110111 is accepted here and any other type gets 491;
                // the real SEFAZ also takes other NF-e events, such as the correction letter.
                cStat = Texto(inf, "tpEvento") != "110111" ? 491
                    : !AssinaturaConfere(evento, inf?.GetAttribute("Id") ?? "", out _) ? 297
                    : nota is null ? 494
                    : nota.ProcEvento is not null ? 573
                    : nota.NProt != nProtNota ? 222
                    : 135;
                if (cStat == 135) nProt = NovoProtocolo(chave);
                var retEvento = RetEvento(tpAmb, cOrgao, cStat, chave, Texto(inf, "tpEvento"), Texto(inf, "nSeqEvento"), nProt);
                if (cStat == 135)
                    nota!.ProcEvento = new XElement(N + "procEventoNFe", new XAttribute("versao", "1.00"),
                        XElement.Parse(evento.OuterXml), retEvento);
                retornos.Add(retEvento);
            }
        }
        return Xml(new XElement(N + "retEnvEvento", new XAttribute("versao", "1.00"),
            new XElement(N + "idLote", Texto(envEvento, "idLote")), new XElement(N + "tpAmb", tpAmb),
            new XElement(N + "verAplic", "PDV-SUBSTITUTO"), new XElement(N + "cOrgao", cOrgao),
            new XElement(N + "cStat", retornos.Count == 0 ? "215" : "128"),
            new XElement(N + "xMotivo", retornos.Count == 0 ? "Rejeição: Falha no schema XML" : "Lote de Evento Processado"),
            retornos));
    }

    private XElement Processar(XmlElement nfe)
    {
        var inf = Filho(nfe, "infNFe");
        var ide = inf is null ? null : Filho(inf, "ide");
        var id = inf?.GetAttribute("Id") ?? "";
        var chave = id.StartsWith("NFe", StringComparison.Ordinal) ? id[3..] : "";
        var tpAmb = Texto(ide, "tpAmb");
        var dhEmi = Texto(ide, "dhEmi");
        var mod = Texto(ide, "mod");
        var cnpj = inf is null ? "" : Texto(Filho(inf, "emit"), "CNPJ");
        var composta = Texto(ide, "cUF") + (dhEmi.Length >= 7 ? dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2) : "")
            + cnpj + mod + Texto(ide, "serie").PadLeft(3, '0') + Texto(ide, "nNF").PadLeft(9, '0')
            + Texto(ide, "tpEmis") + Texto(ide, "cNF") + Texto(ide, "cDV");
        if (!DvConfere(chave)) return Protocolo(tpAmb, chave, "", "", 236, null);
        if (composta != chave) return Protocolo(tpAmb, chave, "", "", 502, null);
        if (!AssinaturaConfere(nfe, id, out var digest)) return Protocolo(tpAmb, chave, "", digest, 297, null);

        var numero = chave.Substring(6, 28);
        lock (Trava)
        {
            if (Notas.TryGetValue(chave, out var existente))
                return Protocolo(tpAmb, chave, "", digest, 204, $"Rejeição: Duplicidade de NF-e [nProt:{existente.NProt}]");
            if (ChavePorNumero.TryGetValue(numero, out var outra))
                return Protocolo(tpAmb, chave, "", digest, 539, $"Rejeição: Duplicidade de NF-e com diferença na Chave de Acesso [chNFe:{outra}]");
            var foraDoPrazo = Texto(ide, "tpEmis") == "9" && DateTimeOffset.TryParse(dhEmi, out var emissao)
                && DateTimeOffset.Now - emissao > TimeSpan.FromHours(24);
            var cStat = foraDoPrazo ? 150 : 100;
            var nProt = NovoProtocolo(chave);
            var prot = Protocolo(tpAmb, chave, nProt, digest, cStat, null);
            Notas[chave] = new Nota { Chave = chave, CStat = cStat, NProt = nProt, ProtNfe = prot };
            ChavePorNumero[numero] = chave;
            return prot;
        }
    }

    /// <summary>Confere a assinatura XML-DSig do elemento: a referência ao Id, o digest e o valor da assinatura.</summary>
    private static bool AssinaturaConfere(XmlElement assinado, string id, out string digest)
    {
        digest = "";
        try
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(assinado.OuterXml);
            var assinatura = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().SingleOrDefault();
            if (assinatura is null) return false;
            var signed = new SignedXml(doc);
            signed.LoadXml(assinatura);
            if (signed.SignedInfo?.References.Count != 1 || ((Reference)signed.SignedInfo.References[0]!).Uri != "#" + id) return false;
            digest = assinatura.GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl)[0]?.InnerText.Trim() ?? "";
            // CheckSignature with no arguments checks the signature only against the key carried
            // in the signature's own KeyInfo; the real SEFAZ also validates the signer's
            // certificate, which this stub does not.
            return signed.CheckSignature();
        }
        catch (Exception e) when (e is XmlException or System.Security.Cryptography.CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }

    private static XElement Protocolo(string tpAmb, string chave, string nProt, string digest, int cStat, string? motivo)
    {
        var inf = new XElement(N + "infProt",
            new XElement(N + "tpAmb", tpAmb), new XElement(N + "verAplic", "PDV-SUBSTITUTO"),
            new XElement(N + "chNFe", chave), new XElement(N + "dhRecbto", Agora()));
        if (nProt.Length > 0) inf.Add(new XElement(N + "nProt", nProt));
        if (digest.Length > 0) inf.Add(new XElement(N + "digVal", digest));
        inf.Add(new XElement(N + "cStat", cStat), new XElement(N + "xMotivo", motivo ?? Motivo(cStat)));
        return new XElement(N + "protNFe", new XAttribute("versao", "4.00"), inf);
    }

    private static XElement RetEvento(string tpAmb, string cOrgao, int cStat, string chave, string tpEvento, string nSeq, string nProt)
    {
        var inf = new XElement(N + "infEvento",
            new XElement(N + "tpAmb", tpAmb), new XElement(N + "verAplic", "PDV-SUBSTITUTO"), new XElement(N + "cOrgao", cOrgao),
            new XElement(N + "cStat", cStat), new XElement(N + "xMotivo", Motivo(cStat)), new XElement(N + "chNFe", chave),
            new XElement(N + "tpEvento", tpEvento), new XElement(N + "xEvento", "Cancelamento registrado"),
            new XElement(N + "nSeqEvento", nSeq), new XElement(N + "dhRegEvento", Agora()));
        if (nProt.Length > 0) inf.Add(new XElement(N + "nProt", nProt));
        return new XElement(N + "retEvento", new XAttribute("versao", "1.00"), inf);
    }

    private static string Motivo(int cStat) => cStat switch
    {
        100 => "Autorizado o uso da NF-e",
        150 => "Autorizado o uso da NF-e, autorização fora de prazo",
        135 => "Evento registrado e vinculado a NF-e",
        222 => "Rejeição: Protocolo de Autorização de Uso difere do cadastrado",
        236 => "Rejeição: Chave de Acesso com dígito verificador inválido",
        297 => "Rejeição: Assinatura difere do calculado",
        491 => "Rejeição: O tpEvento informado inválido",
        494 => "Rejeição: Chave de Acesso inexistente",
        502 => "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes",
        573 => "Rejeição: Duplicidade de Evento",
        _ => "Rejeição",
    };

    private string NovoProtocolo(string chave) =>
        "1" + chave[..2] + DateTime.Now.ToString("yy") + Interlocked.Increment(ref _protocolo).ToString("D10");

    private static bool DvConfere(string chave)
    {
        if (chave.Length != 44 || !chave.All(char.IsAsciiDigit)) return false;
        int soma = 0, peso = 2;
        for (var i = 42; i >= 0; i--)
        {
            soma += (chave[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        var dv = 11 - soma % 11;
        return chave[43] - '0' == (dv >= 10 ? 0 : dv);
    }

    private static XmlElement? Filho(XmlElement? pai, string nome) =>
        pai?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == nome);

    private static string Texto(XmlElement? pai, string nome) => Filho(pai, nome)?.InnerText.Trim() ?? "";

    private static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");

    private static string Xml(XElement elemento) => elemento.ToString(SaveOptions.DisableFormatting);
}
