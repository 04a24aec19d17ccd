/*
 * Turns an authorized NF-e processing envelope (nfeProc) into a DadosDanfeNfe record for printing
 * a DANFE. Montar checks the input in a fixed order and throws ArgumentException at the first
 * failure: empty or malformed XML, missing NFe/infNFe or protNFe/infProt, a model other than 55, a
 * key mismatch, an unaccepted cStat, or no det items. It then fills each section through small
 * private readers built on Filho and Texto. These readers take a null parent, so an absent
 * optional group yields empty strings, zeros or nulls instead of an error. A value that is present
 * but can't be parsed as a number or date still throws.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Pdv.Perifericos;

/// <summary>Da NF-e decide a tarja de homologação/denegada, carimba a de cancelada (evento lançado
/// à parte) e traduz em <see cref="DadosDanfeNfe"/>. O protocolo tem de ser de autorização, do
/// contrário erro.</summary>
public static class DanfeNfeDoXml
{
    /// <summary>
    /// cancelada comes from the caller, not from the XML. It only changes the stripe when the note
    /// is not from the test environment. A null contato becomes an all-empty ContatoEmitenteDanfe.
    /// </summary>
    public static DadosDanfeNfe Montar(string nfeProc, ContatoEmitenteDanfe? contato = null, bool cancelada = false)
    {
        if (string.IsNullOrWhiteSpace(nfeProc))
            throw new ArgumentException("XML da NF-e vazio.", nameof(nfeProc));

        XElement raiz;
        try { raiz = XElement.Parse(nfeProc); }
        catch (XmlException ex) { throw new ArgumentException("XML da NF-e mal formado: " + ex.Message, nameof(nfeProc), ex); }

        // Only a root named nfeProc is accepted. A bare NFe root leaves nf and prot null and falls
        // into the missing-protocol error.
        var envelopado = raiz.Name.LocalName == "nfeProc";
        var nf = envelopado ? Filho(raiz, "NFe") : null;
        var inf = nf is not null ? Filho(nf, "infNFe") : null;
        var prot = envelopado ? Filho(raiz, "protNFe") : null;
        var infProt = prot is not null ? Filho(prot, "infProt") : null;
        if (inf is null || infProt is null)
            throw new ArgumentException(MensagemSemProtocolo, nameof(nfeProc));

        var ide = Filho(inf, "ide");
        if (ide is null || Texto(ide, "mod") != "55")
            throw new ArgumentException(MensagemOutroModelo, nameof(nfeProc));

        // A chave do Id tem de ser a do protocolo: um XML com o protocolo de outra nota não sai.
        var id = (inf.Attribute("Id")?.Value ?? "").Trim();
        var chave = Texto(infProt, "chNFe");
        // The Id must be "NFe" followed by 44 ASCII digits (3 + 44 = 47 characters), and those
        // digits must equal chNFe exactly. An absent chNFe reads as "" and therefore always fails.
        if (!id.StartsWith("NFe", StringComparison.Ordinal) || id.Length != 47
            || !id[3..].All(char.IsAsciiDigit)
            || !string.Equals(id[3..], chave, StringComparison.Ordinal))
            throw new ArgumentException(MensagemChave, nameof(nfeProc));

        var cStat = Texto(infProt, "cStat");
        // NumberStyles.None rejects signs and separators, so "+100" fails. Of the accepted codes,
        // Tarja marks 110 and 301–303 as denied, while 100 and 150 get no stripe. For example,
        // cStat "302" gives codigo 302 and Denegada.
        if (!int.TryParse(cStat, NumberStyles.None, Inv, out var codigo)
            || codigo is not 100 and not 110 and not 150 and not 301 and not 302 and not 303)
            throw new ArgumentException($"O protocolo não é de autorização (cStat {cStat}).", nameof(nfeProc));

        // det elements are taken directly under infNFe in document order, and Itens keeps that
        // order.
        var itens = inf.Elements().Where(e => e.Name.LocalName == "det").ToList();
        if (itens.Count == 0)
            throw new ArgumentException(MensagemSemItens, nameof(nfeProc));

        // Tp_Amb=2 é de testes (tarja de homologação); as outras são finais de verdade.
        var tpAmb = Inteiro(ide, "tpAmb");
        // The checks run in precedence order. Homologation beats cancelled, which beats denied, so
        // tpAmb 2 with cancelada true still prints Homologacao.
        var tarja = tpAmb == 2 ? TarjaDanfeNfe.Homologacao
            : cancelada ? TarjaDanfeNfe.Cancelada
            : codigo == 110 || codigo is >= 301 and <= 303 ? TarjaDanfeNfe.Denegada
            : TarjaDanfeNfe.Nenhuma;

        var dest = Filho(inf, "dest");
        var transp = Filho(inf, "transp");
        var total = Filho(inf, "total");
        var icmsTot = total is null ? null : Filho(total, "ICMSTot");
        var infAdic = Filho(inf, "infAdic");

        // The two unnamed arguments are positional: tpAmb, and the recipient's IE, which is null
        // when there is no dest. A missing dest still produces a PessoaDanfe made of empty
        // strings. Entrega passes the same element as group and address because its address fields
        // sit directly inside it.
        return new DadosDanfeNfe(
            Chave: chave,
            Protocolo: Texto(infProt, "nProt"),
            DhRecbto: DataHoraOpcional(infProt, "dhRecbto"),
            CStat: codigo,
            Tarja: tarja,
            NatOp: Texto(ide, "natOp"),
            Serie: Inteiro(ide, "serie"),
            NNf: Longo(ide, "nNF"),
            TpNf: Inteiro(ide, "tpNF"),
            DhEmi: LerDhEmi(ide),
            DhSaiEnt: DataHoraOpcional(ide, "dhSaiEnt"),
            tpAmb,
            Emitente: Emitente(Filho(inf, "emit")),
            Contato: contato ?? new ContatoEmitenteDanfe("", "", ""),
            Destinatario: Pessoa(dest, dest is null ? null : Filho(dest, "enderDest")),
            dest is null ? null : Filho(dest, "IE")?.Value.Trim(),
            Entrega: Filho(inf, "entrega") is { } entrega ? Pessoa(entrega, entrega) : null,
            Duplicatas: Duplicatas(Filho(inf, "cobr")),
            Totais: Totais(icmsTot),
            Transporte: Transporte(transp),
            Itens: itens.Select(Item).ToList(),
            InfAdFisco: Texto(infAdic, "infAdFisco"),
            InfCpl: Texto(infAdic, "infCpl"));
    }

    /// <summary>
    /// With emit or enderEmit absent, the matching fields come out as empty strings.
    /// </summary>
    private static EmitenteDanfe Emitente(XElement? emit)
    {
        var ender = emit is not null ? Filho(emit, "enderEmit") : null;
        return new EmitenteDanfe(
            Texto(emit, "xNome"),
            Texto(emit, "xFant"),
            Documento(emit),
            Texto(emit, "IE"),
            Texto(emit, "IEST"),
            Texto(ender, "xLgr"),
            Texto(ender, "nro"),
            Texto(ender, "xCpl"),
            Texto(ender, "xBairro"),
            Texto(ender, "xMun"),
            Texto(ender, "UF"),
            Texto(ender, "CEP"));
    }

    private static PessoaDanfe Pessoa(XElement? grupo, XElement? endereco) =>
        new(
            Texto(grupo, "xNome"),
            Documento(grupo),
            Texto(endereco, "xLgr"),
            Texto(endereco, "nro"),
            Texto(endereco, "xCpl"),
            Texto(endereco, "xBairro"),
            Texto(endereco, "xMun"),
            Texto(endereco, "UF"),
            Texto(endereco, "CEP"),
            Texto(endereco, "fone"));

    /// <summary>O documento pode vir em CNPJ, CPF ou idEstrangeiro, lidos nessa ordem.</summary>
    private static string Documento(XElement? grupo)
    {
        // The first non-empty value wins. If none of the three is present, the result is "".
        var cnpj = Texto(grupo, "CNPJ");
        if (cnpj.Length > 0) return cnpj;
        var cpf = Texto(grupo, "CPF");
        return cpf.Length > 0 ? cpf : Texto(grupo, "idEstrangeiro");
    }

    /// <summary>
    /// Without cobr the list is empty. Each dup keeps document order, and dVenc must be exactly
    /// yyyy-MM-dd or the call throws.
    /// </summary>
    private static List<DuplicataDanfe> Duplicatas(XElement? cobr) =>
        cobr is null
            ? []
            : cobr.Elements().Where(e => e.Name.LocalName == "dup")
                .Select(dup => new DuplicataDanfe(Texto(dup, "nDup"), DataOpcional(dup, "dVenc"), Dec(dup, "vDup")))
                .ToList();

    /// <summary>
    /// A missing ICMSTot or a missing total field reads as 0, because Dec turns absent values into
    /// zero.
    /// </summary>
    private static TotaisDanfe Totais(XElement? icmsTot) => new(
        Dec(icmsTot, "vBC"),
        Dec(icmsTot, "vICMS"),
        Dec(icmsTot, "vBCST"),
        Dec(icmsTot, "vST"),
        Dec(icmsTot, "vProd"),
        Dec(icmsTot, "vICMSDeson"),
        Dec(icmsTot, "vFrete"),
        Dec(icmsTot, "vSeg"),
        Dec(icmsTot, "vDesc"),
        Dec(icmsTot, "vOutro"),
        Dec(icmsTot, "vIPI"),
        Dec(icmsTot, "vNF"));

    /// <summary>
    /// Filho returns only the first vol, so any further volume groups are ignored. The two weights
    /// stay null when absent, unlike the text fields, which become "".
    /// </summary>
    private static TransporteDanfe Transporte(XElement? transp)
    {
        var transportadora = transp is not null ? Filho(transp, "transporta") : null;
        var veiculo = transp is not null ? Filho(transp, "veicTransp") : null;
        var volume = transp is not null ? Filho(transp, "vol") : null;
        return new TransporteDanfe(
            Texto(transp, "modFrete"),
            Texto(transportadora, "xNome"),
            Documento(transportadora),
            Texto(transportadora, "IE"),
            Texto(transportadora, "xEnder"),
            Texto(transportadora, "xMun"),
            Texto(transportadora, "UF"),
            Texto(veiculo, "RNTC"),
            Texto(veiculo, "placa"),
            Texto(veiculo, "UF"),
            Texto(volume, "qVol"),
            Texto(volume, "esp"),
            Texto(volume, "marca"),
            Texto(volume, "nVol"),
            DecOpcional(volume, "pesoL"),
            DecOpcional(volume, "pesoB"));
    }

    private static ItemDanfe Item(XElement det)
    {
        var prod = Filho(det, "prod");
        var imposto = Filho(det, "imposto");
        var icms = imposto is not null ? Filho(imposto, "ICMS") : null;
        // The ICMS group is the first child of ICMS, whatever its element name, so every tax
        // variant is read the same way. CST, CSOSN, vBC, vICMS and pICMS come from that one group.
        var grupoIcms = icms?.Elements().FirstOrDefault();
        var cst = Texto(grupoIcms, "CST");
        var csosn = Texto(grupoIcms, "CSOSN");
        // No Simples Nacional o CSOSN vem no lugar do CST.
        var simples = cst.Length == 0 && csosn.Length > 0;
        var ipi = imposto is not null ? Filho(imposto, "IPI") : null;
        var ipiTrib = ipi is not null ? Filho(ipi, "IPITrib") : null;
        var descricao = Texto(prod, "xProd");
        var infAdProd = Texto(det, "infAdProd");
        // For example, xProd "Parafuso" with infAdProd "Lote 7" gives "Parafuso  Lote 7". Without
        // infAdProd the description is unchanged.
        if (infAdProd.Length > 0)
            descricao += "  " + infAdProd;

        // For example, orig "0" with CST "00" prints "000", while orig "0" with CSOSN "102" and no
        // CST prints "0102".
        return new ItemDanfe(
            Texto(prod, "cProd"),
            descricao,
            Texto(prod, "NCM"),
            // O código impresso junta a origem com a situação tributária.
            Texto(grupoIcms, "orig") + (simples ? csosn : cst),
            simples,
            Texto(prod, "CFOP"),
            Texto(prod, "uCom"),
            Dec(prod, "qCom"),
            Dec(prod, "vUnCom"),
            Dec(prod, "vDesc"),
            Dec(prod, "vProd"),
            Dec(grupoIcms, "vBC"),
            Dec(grupoIcms, "vICMS"),
            Dec(ipiTrib, "vIPI"),
            Dec(grupoIcms, "pICMS"),
            Dec(ipiTrib, "pIPI"));
    }

    /// <summary>Vem com fuso (2025-06-10T14:22:31-03:00): fica a hora como está escrita no XML,
    /// sem conversão.</summary>
    private static DateTime LerDhEmi(XElement ide)
    {
        var dh = Texto(ide, "dhEmi");
        // DateTimeOffset keeps the clock time, and .DateTime drops the offset without shifting the
        // time. An absent or unparsable dhEmi throws MensagemDhEmi, and the exception carries no
        // parameter name.
        if (dh.Length > 0 && DateTimeOffset.TryParse(dh, Inv, DateTimeStyles.None, out var parsed))
            return parsed.DateTime;
        throw new ArgumentException(MensagemDhEmi);
    }

    /// <summary>
    /// Absent yields null, but present and unparsable throws. The offset is dropped the same way as
    /// in LerDhEmi.
    /// </summary>
    private static DateTime? DataHoraOpcional(XElement? pai, string nome)
    {
        var bruto = Texto(pai, nome);
        if (bruto.Length == 0) return null;
        if (DateTimeOffset.TryParse(bruto, Inv, DateTimeStyles.None, out var parsed)) return parsed.DateTime;
        throw new ArgumentException($"XML da NF-e com <{nome}> inválido: '{bruto}'.");
    }

    /// <summary>
    /// Accepts only the date-only form yyyy-MM-dd. A value with a time part throws.
    /// </summary>
    private static DateTime? DataOpcional(XElement? pai, string nome)
    {
        var bruto = Texto(pai, nome);
        if (bruto.Length == 0) return null;
        if (DateTime.TryParseExact(bruto, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var parsed)) return parsed;
        throw new ArgumentException($"XML da NF-e com <{nome}> inválido: '{bruto}'.");
    }

    /// <summary>
    /// Matching uses the local name only, so the NF-e namespace does not need to be supplied. Only
    /// the first matching child is returned.
    /// </summary>
    private static XElement? Filho(XElement? pai, string nome) =>
        pai is null ? null : pai.Elements().FirstOrDefault(e => e.Name.LocalName == nome);

    /// <summary>
    /// Value joins all descendant text before trimming. Absent elements and null parents give "".
    /// </summary>
    private static string Texto(XElement? pai, string nome) => Filho(pai, nome)?.Value.Trim() ?? "";

    private static decimal Dec(XElement? pai, string nome) => DecOpcional(pai, nome).GetValueOrDefault();

    private static decimal? DecOpcional(XElement? pai, string nome)
    {
        var bruto = Texto(pai, nome);
        if (bruto.Length == 0) return null;
        // Invariant culture makes the dot the decimal separator, so "10.50" parses as 10.50.
        if (decimal.TryParse(bruto, NumberStyles.Number, Inv, out var valor)) return valor;
        throw new ArgumentException($"XML da NF-e com <{nome}> inválido: '{bruto}'.");
    }

    private static long Longo(XElement pai, string nome)
    {
        var bruto = Texto(pai, nome);
        // Absent means 0 here, so a missing serie or tpAmb reads as 0. tpAmb 0 does not take the
        // homologation stripe.
        if (bruto.Length == 0) return 0;
        if (long.TryParse(bruto, NumberStyles.Integer, Inv, out var valor)) return valor;
        throw new ArgumentException($"XML da NF-e com <{nome}> inválido: '{bruto}'.");
    }

    private static int Inteiro(XElement pai, string nome)
    {
        var bruto = Texto(pai, nome);
        if (bruto.Length == 0) return 0;
        if (int.TryParse(bruto, NumberStyles.Integer, Inv, out var valor)) return valor;
        throw new ArgumentException($"XML da NF-e com <{nome}> inválido: '{bruto}'.");
    }

    /// <summary>
    /// These public constants are the exact texts thrown for the fixed validation failures above.
    /// </summary>
    public const string MensagemSemProtocolo = "XML da NF-e sem protocolo de autorização: o DANFE só é impresso depois da autorização.";
    public const string MensagemOutroModelo = "O arquivo não é de NF-e (modelo 55).";
    public const string MensagemChave = "A chave do protocolo não confere com a da nota.";
    public const string MensagemSemItens = "XML da NF-e sem itens.";
    public const string MensagemDhEmi = "XML da NF-e com dhEmi inválido.";

    /// <summary>
    /// Every parse in this class uses this culture, so the result does not depend on the machine's
    /// regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
