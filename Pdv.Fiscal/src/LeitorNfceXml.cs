/*
 * Rebuilds an NfceDados and its access key from an NFe element. Ler walks the fixed groups under
 * infNFe, hands each det element to LerItem, and passes tax and IBSCBSTot children to LerNodo,
 * which copies subtrees generically. Scalar tags are read through Texto, Int and Dec. Every lookup
 * goes through the namespace Ns, and numbers and dates are parsed with the invariant culture.
 * Mandatory groups are dereferenced without checks, so a missing one raises an exception rather
 * than yielding partial data.
 */
using System.Xml.Linq;
using Pdv.Nucleo;
using Pdv.Nucleo.Venda;

namespace Pdv.Fiscal;

/// <summary>Ler o XML autorizado e extrair os dados fiscais de volta.</summary>
public static class LeitorNfceXml
{
    /// <summary>
    /// Each lookup combines this namespace with a local name, so an element in another namespace or
    /// in none is not found and is treated as absent.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfe";
    /// <summary>
    /// The invariant culture makes '.' the decimal separator on any machine. For example, "10.50"
    /// parses as 10.50, while pt-BR rules would read the dot as a group separator and give 1050.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Expects the NFe element itself, with infNFe and infNFeSupl as its direct children.
    /// </summary>
    public static (NfceDados Dados, string Chave) Ler(XElement nfe)
    {
        var inf = nfe.Element(Ns + "infNFe")!;
        // Keeps the Id attribute without its first three characters as the key; an Id shorter than
        // three characters throws.
        var chave = inf.Attribute("Id")!.Value[3..];
        var ide = inf.Element(Ns + "ide")!;
        var emit = inf.Element(Ns + "emit")!;
        var ender = emit.Element(Ns + "enderEmit")!;
        // dest is optional, and Dest stays null without it. When it is present, CPF takes
        // precedence over CNPJ, and CpfCnpj becomes "" if neither exists.
        var dest = inf.Element(Ns + "dest");
        var total = inf.Element(Ns + "total")!;
        var icmsTot = total.Element(Ns + "ICMSTot")!;
        // IBSCBSTot is optional. If it is absent, IbsCbs is null; if it is present but childless,
        // IbsCbs is an empty list; otherwise each child is converted by LerNodo in document order.
        var ibsCbsTot = total.Element(Ns + "IBSCBSTot");
        // Each detPag becomes a PagamentoNfce in XML order. Card data is read only when a card
        // group exists, and a card without tpIntegra makes Int throw. A missing vTroco gives Troco
        // 0.
        var pag = inf.Element(Ns + "pag")!;
        var resp = inf.Element(Ns + "infRespTec")!;
        var supl = nfe.Element(Ns + "infNFeSupl");

        // A missing required numeric tag reaches int.Parse("") or decimal.Parse("") and throws
        // FormatException, while a missing text tag silently becomes "". So NatOp comes back as ""
        // rather than the class default when natOp is absent, and PisCofinsDosItens is not set
        // here, keeping its empty default.
        var dados = new NfceDados
        {
            Ide = new IdeNfce
            {
                CUf = Int(ide, "cUF"), CNf = Int(ide, "cNF"), NatOp = Texto(ide, "natOp"),
                Serie = Int(ide, "serie"), NNf = long.Parse(Texto(ide, "nNF"), Inv),
                DhEmi = DateTimeOffset.Parse(Texto(ide, "dhEmi"), Inv),
                DPrevEntrega = ide.Element(Ns + "dPrevEntrega") is { } dpe ? DateOnly.Parse(dpe.Value, Inv) : null,
                CMunFg = Int(ide, "cMunFG"),
                CMunFgIbs = ide.Element(Ns + "cMunFGIBS") is { } cmfIbs ? int.Parse(cmfIbs.Value, Inv) : null,
                IndPres = Int(ide, "indPres"),
                TpEmis = Int(ide, "tpEmis"), TpAmb = Int(ide, "tpAmb"),
                VerProc = Texto(ide, "verProc"),
                DhCont = ide.Element(Ns + "dhCont") is { } dhCont ? DateTimeOffset.Parse(dhCont.Value, Inv) : null,
                XJust = ide.Element(Ns + "xJust")?.Value
            },
            Emit = new EmitNfce
            {
                Cnpj = Texto(emit, "CNPJ"), XNome = Texto(emit, "xNome"), XFant = Texto(emit, "xFant"),
                XLgr = Texto(ender, "xLgr"), Nro = Texto(ender, "nro"), XCpl = Texto(ender, "xCpl"),
                XBairro = Texto(ender, "xBairro"), CMun = Int(ender, "cMun"), XMun = Texto(ender, "xMun"),
                Uf = Texto(ender, "UF"), Cep = Int(ender, "CEP"), Fone = Texto(ender, "fone"),
                Ie = Texto(emit, "IE"),
                Crt = Int(emit, "CRT")
            },
            Dest = dest is null ? null : new DestNfce
            {
                CpfCnpj = dest.Element(Ns + "CPF")?.Value ?? dest.Element(Ns + "CNPJ")?.Value ?? "",
                XNome = dest.Element(Ns + "xNome")?.Value
            },
            Itens = [.. inf.Elements(Ns + "det").Select(LerItem)],
            Total = new TotalNfce
            {
                VBc = Dec(icmsTot, "vBC"), VIcms = Dec(icmsTot, "vICMS"), VProd = Dec(icmsTot, "vProd"), VDesc = Dec(icmsTot, "vDesc"),
                VPis = Dec(icmsTot, "vPIS"), VCofins = Dec(icmsTot, "vCOFINS"), VOutro = Dec(icmsTot, "vOutro"), VNf = Dec(icmsTot, "vNF"),
                VTotTrib = icmsTot.Element(Ns + "vTotTrib") is { } vtlTrTot ? decimal.Parse(vtlTrTot.Value, Inv) : null,
                VIs = total.Element(Ns + "ISTot")?.Element(Ns + "vIS") is { } vis ? decimal.Parse(vis.Value, Inv) : null,
                // <IBSCBSTot>: filhos copiados preservando a ordem
                IbsCbs = ibsCbsTot is null ? null : [.. ibsCbsTot.Elements().Select(LerNodo)],
                VNfTot = total.Element(Ns + "vNFTot") is { } vntNfTot ? decimal.Parse(vntNfTot.Value, Inv) : null
            },
            // detPag do XML → NfceDados.Pagamentos, na ordem do XML
            Pagamentos = [.. pag.Elements(Ns + "detPag").Select(p => new PagamentoNfce
            {
                TPag = Texto(p, "tPag"),
                XPag = p.Element(Ns + "xPag")?.Value,
                VPag = Dec(p, "vPag"),
                TpIntegra = p.Element(Ns + "card") is { } card ? Int(card, "tpIntegra") : null,
                CnpjCredenciadora = p.Element(Ns + "card")?.Element(Ns + "CNPJ")?.Value,
                CAut = p.Element(Ns + "card")?.Element(Ns + "cAut")?.Value
            })],
            Troco = pag.Element(Ns + "vTroco") is { } vt ? decimal.Parse(vt.Value, Inv) : 0m,
            InfAdFisco = inf.Element(Ns + "infAdic")?.Element(Ns + "infAdFisco")?.Value,
            InfCpl = inf.Element(Ns + "infAdic")?.Element(Ns + "infCpl")?.Value,
            RespTec = new RespTecNfce { Cnpj = Texto(resp, "CNPJ"), XContato = Texto(resp, "xContato"),
                Email = Texto(resp, "email"), Fone = Texto(resp, "fone") },
            Supl = supl is null ? null : new SuplNfce { QrCode = Texto(supl, "qrCode"), UrlChave = Texto(supl, "urlChave") }
        };
        return (dados, chave);
    }

    /// <summary>
    /// Maps one det element to an ItemNfce. nItem is a mandatory attribute, and an optional comb
    /// group, when present, must contain a cProdANP that parses as an int. Impostos takes every
    /// child of imposto except vTotTrib, which goes to VTotTrib instead, so the value is not stored
    /// twice.
    /// </summary>
    private static ItemNfce LerItem(XElement det)
    {
        var prod = det.Element(Ns + "prod")!;
        var imposto = det.Element(Ns + "imposto")!;
        var comb = prod.Element(Ns + "comb");
        return new ItemNfce
        {
            NItem = int.Parse(det.Attribute("nItem")!.Value, Inv),
            CProd = Texto(prod, "cProd"), CEan = Texto(prod, "cEAN"), XProd = Texto(prod, "xProd"), Ncm = Texto(prod, "NCM"),
            TpCredPresIbsZfm = prod.Element(Ns + "tpCredPresIBSZFM")?.Value,
            Cest = prod.Element(Ns + "CEST")?.Value,
            CBenef = prod.Element(Ns + "cBenef")?.Value,
            Cfop = Texto(prod, "CFOP"), UCom = Texto(prod, "uCom"),
            QCom = Dec(prod, "qCom"), VUnCom = Dec(prod, "vUnCom"), VProd = Dec(prod, "vProd"),
            VDesc = prod.Element(Ns + "vDesc") is { } vdesc ? decimal.Parse(vdesc.Value, Inv) : null,
            VOutro = prod.Element(Ns + "vOutro") is { } vOutroEl ? decimal.Parse(vOutroEl.Value, Inv) : null,
            CProdAnp = comb is null ? null : Int(comb, "cProdANP"),
            DescAnp = comb?.Element(Ns + "descANP")?.Value,
            UfCons = comb?.Element(Ns + "UFCons")?.Value,
            VTotTrib = imposto.Element(Ns + "vTotTrib") is { } vtl ? decimal.Parse(vtl.Value, Inv) : null,
            Impostos = [.. imposto.Elements().Where(e => e.Name.LocalName != "vTotTrib").Select(LerNodo)],
            VItem = det.Element(Ns + "vItem") is { } vItemEl ? decimal.Parse(vItemEl.Value, Inv) : null
        };
    }

    /// <summary>
    /// Copies an element recursively: an element with child elements becomes a group of converted
    /// children, and a leaf becomes a Tag holding its text. Only local names, leaf text and nesting
    /// are carried over, not namespaces or attributes.
    /// </summary>
    private static NodoXml LerNodo(XElement e) => e.HasElements
        ? new NodoXml { Nome = e.Name.LocalName, Filhos = [.. e.Elements().Select(LerNodo)] }
        : NodoXml.Tag(e.Name.LocalName, e.Value);

    /// <summary>
    /// An absent element yields "", never null. Int and Dec build on this, so they throw on a
    /// missing tag instead of returning zero.
    /// </summary>
    private static string Texto(XElement pai, string nome) => pai.Element(Ns + nome)?.Value ?? "";
    private static int Int(XElement pai, string nome) => int.Parse(Texto(pai, nome), Inv);
    private static decimal Dec(XElement pai, string nome) => decimal.Parse(Texto(pai, nome), Inv);
}
