/*
 * Parses the authorized NFC-e XML text into a DadosDanfe for the DANFE printout. It finds the NFe
 * element either as the root or under an nfeProc wrapper, then reads infNFe and its sections by
 * local name, so XML namespaces play no part in the lookup. Items come from each det/prod,
 * payments from each pag/detPag, totals from ICMSTot, and the protocol from protNFe/infProt. The
 * fiscal message is added last with a record `with` expression. Missing optional sections become
 * empty strings or zero, while missing required parts or unreadable numbers throw
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Pdv.Perifericos;

/// <summary>
/// Lê o XML autorizado da NFC-e (nfeProc) e monta os <see cref="DadosDanfe"/>.
/// O número do protocolo (nProt) vem do <c>protNFe</c>, quando presente.
/// </summary>
public static class DanfeDoXml
{
    /// <summary>
    /// Numbers and dates are read with the invariant culture, so "12.50" reads as 12.5 whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static DadosDanfe Montar(string xml, CabecalhoLoja loja)
    {
        if (string.IsNullOrWhiteSpace(xml))
            throw new ArgumentException("XML da NFC-e vazio.", nameof(xml));

        XElement root;
        // Wrapping the XmlException keeps every input error in this class as an ArgumentException,
        // matching what Dec, Longo and LerDhEmi throw.
        try { root = XElement.Parse(xml); }
        catch (XmlException e)
        { throw new ArgumentException("XML da NFC-e mal formado: " + e.Message, nameof(xml), e); }
        // A bare NFe root is accepted as well as the nfeProc wrapper that carries the protocol.
        XElement? nfe = root.Name.LocalName == "NFe" ? root : Filho(root, "NFe");
        XElement inf = (nfe is null ? null : Filho(nfe, "infNFe"))
            ?? throw new ArgumentException("XML da NFC-e sem infNFe.", nameof(xml));

        string id = inf.Attribute("Id")?.Value ?? "";
        // Sem chave não há URL de consulta nem QR Code para o DANFE.
        if (id.Length == 0)
            throw new ArgumentException("XML da NFC-e sem o Id do infNFe (chave de acesso).", nameof(xml));
        // Strips the prefix without regard to case, so "NFe3519…" becomes "3519…"; an Id without
        // the prefix is kept whole.
        string chave = id.StartsWith("NFe", StringComparison.OrdinalIgnoreCase) ? id[3..] : id;

        XElement ide = Filho(inf, "ide") ?? throw new ArgumentException("XML da NFC-e sem ide.", nameof(xml));
        XElement? emit = Filho(inf, "emit");
        XElement? dest = Filho(inf, "dest");
        XElement? total = Filho(inf, "total");
        XElement? icmsTot = total is null ? null : Filho(total, "ICMSTot");
        XElement? pag = Filho(inf, "pag");
        // nfe cannot be null here, because the infNFe lookup above throws when it is.
        XElement? supl = Filho(nfe!, "infNFeSupl");
        // protNFe is searched under the root, so a bare NFe root has no protocol and nProt stays
        // "".
        XElement? prot = Filho(root, "protNFe");
        XElement? infProt = prot is null ? null : Filho(prot, "infProt");

        string nProt = infProt is null ? "" : Texto(infProt, "nProt");
        DateTime dhEmi = LerDhEmi(ide);

        var itens = new List<ItemCupom>();
        foreach (XElement det in inf.Elements().Where(e => e.Name.LocalName == "det"))
        {
            XElement? prod = Filho(det, "prod");
            // A det without prod is skipped, so DanfeA4 numbers and counts only the items read
            // here.
            if (prod is null) continue;
            decimal qCom = Dec(prod, "qCom");
            decimal vProd = Dec(prod, "vProd");
            decimal vDesc = Dec(prod, "vDesc");
            decimal vOutro = Dec(prod, "vOutro");
            // Turns the line discount into a per-unit discount: a vDesc of 3.00 over a qCom of 2
            // gives 1.50. A zero quantity gives 0 instead of dividing by zero.
            decimal descontoUnitario = qCom == 0 ? 0 : vDesc / qCom;
            // The line total is the net value: 20.00 − 3.00 + 0.50 = 17.50.
            itens.Add(new ItemCupom(
                CodInterno: Texto(prod, "cProd"), Descricao: Texto(prod, "xProd"),
                Qtd: qCom, Unidade: Texto(prod, "uCom"),
                ValUnitario: Dec(prod, "vUnCom"), ValDesconto: descontoUnitario,
                ValTotal: vProd - vDesc + vOutro, Economizou: 0,
                ValDescontoLinha: vDesc));
        }

        // Lê-se os `detPag` do `<pag>`, na ordem do XML.
        var formas = new List<FormaCupom>();
        if (pag is not null)
        {
            foreach (XElement dp in pag.Elements().Where(e => e.Name.LocalName == "detPag"))
            {
                string xPag = Texto(dp, "xPag").Trim();
                // The free-text xPag wins; only when it is blank is the tPag code turned into a
                // name.
                string nomeForma = xPag.Length > 0 ? xPag : DescricaoDoTPag(Texto(dp, "tPag").Trim());
                formas.Add(new FormaCupom(nomeForma, Dec(dp, "vPag"), dhEmi.Date));
            }
        }

        string tpEmis = Texto(ide, "tpEmis").Trim();       // o 9 é a contingência off-line
        string tpAmb = Texto(ide, "tpAmb").Trim();         // o 2 é homologação

        // CPF do destinatário; na falta dele, o CNPJ.
        string cpfCnpj = dest is null ? "" : Texto(dest, "CPF");
        // The CNPJ is read only when there is a dest element and its CPF is absent or empty.
        if (cpfCnpj.Length == 0 && dest is not null) cpfCnpj = Texto(dest, "CNPJ");

        // Contingencia needs both tpEmis "9" and an empty protocol, so a contingency note that was
        // later authorized prints without the contingency notice.
        var dados = new DadosDanfe(
            Loja: loja,
            InscricaoEstadual: emit is null ? "" : Texto(emit, "IE"),
            Itens: itens,
            Formas: formas,
            ValorTotal: icmsTot is null ? 0 : Dec(icmsTot, "vProd"),
            Desconto: icmsTot is null ? 0 : Dec(icmsTot, "vDesc"),
            Acrescimo: icmsTot is null ? 0 : Dec(icmsTot, "vOutro"),   // acréscimo já rateado nos itens
            ValorAPagar: icmsTot is null ? 0 : Dec(icmsTot, "vNF"),
            Troco: pag is null ? 0 : Dec(pag, "vTroco"),
            Chave: chave,
            UrlChave: supl is null ? "" : Texto(supl, "urlChave"),
            QrCode: supl is null ? "" : Texto(supl, "qrCode"),
            NNf: Longo(ide, "nNF"),
            Serie: (int)Longo(ide, "serie"),
            DhEmi: dhEmi,
            Protocolo: nProt,
            Cpf: cpfCnpj,
            VTotTrib: icmsTot is null ? 0 : Dec(icmsTot, "vTotTrib"),
            Homologacao: tpAmb == "2",
            Contingencia: tpEmis == "9" && nProt.Trim().Length == 0);

        // A mensagem fiscal vem do infAdFisco do infAdic.
        XElement? adicional = Filho(inf, "infAdic");
        // MensagemFiscal is set through a `with` expression, which builds a new record that
        // differs from dados only in that property.
        dados = dados with { MensagemFiscal = adicional is null ? "" : Texto(adicional, "infAdFisco").Trim() };
        return dados;
    }

    /// <summary>
    /// Por extenso do pagamento quando o XML não traz <c>xPag</c>, pelo código <c>tPag</c>.
    /// Código desconhecido sai como "Outro".
    /// </summary>
    private static string DescricaoDoTPag(string tPag) => tPag switch
    {
        "01" => "Dinheiro",
        "02" => "Cheque",
        "03" => "Cartão de Crédito",
        "04" => "Cartão de Débito",
        "05" => "Cartão da Loja (Private Label)",
        "10" => "Vale Alimentação",
        "11" => "Vale Refeição",
        "12" => "Vale Presente",
        "13" => "Vale Combustível",
        "14" => "Duplicata Mercantil",
        "15" => "Boleto Bancário",
        "16" => "Deposito Bancário",
        "17" => "PIX - Dinâmico",
        "18" => "Transferência Bancária",
        "19" => "Programa Fidelidade",
        "20" => "PIX - Estático",
        "21" => "Crédito em Loja",
        "22" => "Falha de hardware do sistema emissor",
        "90" => "Sem Pagamento",
        "91" => "Pagamento Posterior",
        "98" => "Regime Especial NFF",
        "99" => "Outro",
        _ => "Outro"
    };

    /// <summary>
    /// O instante da venda, lido com o fuso ("2026-08-17T19:43:38-03:00"), para que a
    /// data e a hora saiam preenchidas.
    /// </summary>
    private static DateTime LerDhEmi(XElement ide)
    {
        string cru = Texto(ide, "dhEmi").Trim();
        // DateTimeOffset.DateTime keeps the wall-clock time as written and drops the offset, so
        // 19:43:38-03:00 stays 19:43:38 and is not converted to local time.
        return DateTimeOffset.TryParse(cru, Inv, System.Globalization.DateTimeStyles.None, out var dhOffset)
            ? dhOffset.DateTime
            : throw new ArgumentException(
                cru.Length == 0 ? "XML da NFC-e sem dhEmi." : "XML da NFC-e com dhEmi inválido: '" + cru + "'.");
    }

    /// <summary>
    /// Returns null when no child has that local name; only direct children are searched.
    /// </summary>
    private static XElement? Filho(XElement pai, string nome) =>
        pai.Elements().FirstOrDefault(e => e.Name.LocalName == nome);

    private static string Texto(XElement pai, string nome) => Filho(pai, nome)?.Value ?? "";

    /// <summary>
    /// Um número ausente é 0; um valor que não lê como decimal gera exceção.
    /// </summary>
    private static decimal Dec(XElement pai, string nome)
    {
        string crua = Texto(pai, nome).Trim();
        // An absent or blank value counts as zero, so optional fields such as vDesc and vOutro add
        // nothing when missing.
        if (crua.Length == 0) return 0;
        // NumberStyles.Number allows a sign, a decimal point, thousands separators and surrounding
        // whitespace, but not an exponent.
        return decimal.TryParse(crua, NumberStyles.Number, Inv, out var n)
            ? n
            : throw new ArgumentException($"XML da NFC-e com <{nome}> inválido: '{crua}'.");
    }

    private static long Longo(XElement pai, string nome)
    {
        string crua = Texto(pai, nome).Trim();
        if (crua.Length == 0) return 0;
        return long.TryParse(crua, NumberStyles.Integer, Inv, out var n)
            ? n
            : throw new ArgumentException($"XML da NFC-e com <{nome}> inválido: '{crua}'.");
    }
}
