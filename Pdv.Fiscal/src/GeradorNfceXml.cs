/*
 * Builds the unsigned NFC-e XML as one string by appending elements straight into a StringBuilder,
 * with no XML library. Gerar writes the root and infNFe, then calls the Escrever helpers in a
 * fixed sequence, and that call order is the element order in the output. All helpers share the
 * same builder and go through Tag, which does no escaping, so each caller runs free text through
 * Esc first. Numbers are formatted with De2, De4 and De10 under the invariant culture, so the
 * decimal separator is always a point.
 */
using System.Globalization;
using System.Text;

namespace Pdv.Fiscal;

/// <summary>
/// Monta o XML da NFC-e (modelo 65), sem assinatura: recebe os dados de emissão e devolve o
/// texto do XML.
/// </summary>
public static class GeradorNfceXml
{
    public static string Gerar(NfceDados d, string chave)
    {
        // 8192 is only the starting capacity; the builder grows as needed for long sales.
        StringBuilder x = new(8192);
        x.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
        // chave goes into the Id attribute after the "NFe" prefix, and it is read again in
        // EscreverIde, so it must have at least 44 characters.
        x.Append($"<infNFe Id=\"NFe{chave}\" versao=\"4.00\">");

        EscreverIde(x, d.Ide, chave);
        EscreverEmit(x, d.Emit);
        EscreverDest(x, d.Dest);
        foreach (ItemNfce item in d.Itens)
        {
            EscreverDet(x, item);
        }

        EscreverTotal(x, d.Total);
        x.Append("<transp><modFrete>9</modFrete></transp>");
        EscreverPag(x, d.Pagamentos, d.Troco);

        // infAdic is written only when at least one of the two texts is non-empty, so the group
        // never appears empty.
        if (!string.IsNullOrEmpty(d.InfAdFisco) || !string.IsNullOrEmpty(d.InfCpl))
        {
            x.Append("<infAdic>");
            if (!string.IsNullOrEmpty(d.InfAdFisco))
            {
                x.Append($"<infAdFisco>{Esc(d.InfAdFisco)}</infAdFisco>");
            }
            if (!string.IsNullOrEmpty(d.InfCpl))
            {
                x.Append($"<infCpl>{Esc(d.InfCpl)}</infCpl>");
            }
            x.Append("</infAdic>");
        }

        // Cnpj and Fone are appended as given, while the contact and email pass through Esc.
        x.Append(
            "<infRespTec>" +
            $"<CNPJ>{d.RespTec.Cnpj}</CNPJ>" +
            $"<xContato>{Esc(d.RespTec.XContato)}</xContato>" +
            $"<email>{Esc(d.RespTec.Email)}</email>" +
            $"<fone>{d.RespTec.Fone}</fone>" +
            "</infRespTec>");
        x.Append("</infNFe>");

        // infNFeSupl is appended after infNFe is closed, so it is a sibling of infNFe inside NFe
        // and not part of it.
        if (d.Supl is { } supl)
        {
            x.Append(
                "<infNFeSupl>" +
                $"<qrCode>{Esc(supl.QrCode)}</qrCode>" +
                $"<urlChave>{Esc(supl.UrlChave)}</urlChave>" +
                "</infNFeSupl>");
        }
        x.Append("</NFe>");
        return x.ToString();
    }

    private static void EscreverIde(StringBuilder x, IdeNfce ide, string chave)
    {
        x.Append("<ide>");
        Tag(x, "cUF", ide.CUf);
        // The custom format pads with zeros to eight digits, so 123 becomes "00000123".
        Tag(x, "cNF", ide.CNf.ToString("00000000"));
        Tag(x, "natOp", Esc(ide.NatOp));
        Tag(x, "mod", "65");
        Tag(x, "serie", ide.Serie);
        Tag(x, "nNF", ide.NNf);
        Tag(x, "dhEmi", DataHora(ide.DhEmi));
        if (ide.DPrevEntrega is { } previsao)
        {
            Tag(x, "dPrevEntrega", previsao.ToString("yyyy-MM-dd", Inv));
        }
        Tag(x, "tpNF", "1");
        Tag(x, "idDest", "1");
        Tag(x, "cMunFG", ide.CMunFg.ToString("0000000"));
        if (ide.CMunFgIbs is { } munIbs)
        {
            Tag(x, "cMunFGIBS", munIbs.ToString("0000000"));
        }
        Tag(x, "tpImp", "4");
        Tag(x, "tpEmis", ide.TpEmis);
        // The character at index 43 of chave is written as cDV. A shorter key throws
        // IndexOutOfRangeException here.
        Tag(x, "cDV", chave[43]);
        Tag(x, "tpAmb", ide.TpAmb);
        Tag(x, "finNFe", "1");
        Tag(x, "indFinal", "1");
        Tag(x, "indPres", ide.IndPres);
        // Traced cases: indPres 5 fails AceitaIndIntermed, so indIntermed is never written.
        // indPres 4 in production (TpAmb 1) writes "0". indPres 1 in production writes nothing.
        if (IndicadorPresenca.AceitaIndIntermed(ide.IndPres))
        {
            // Na homologação vai sempre 0; na produção, só fora do presencial.
            if (ide.TpAmb == 2 || ide.IndPres != IndicadorPresenca.Presencial)
            {
                Tag(x, "indIntermed", "0");
            }
        }
        Tag(x, "procEmi", "0");
        Tag(x, "verProc", Esc(ide.VerProc));
        if (ide.DhCont is { } cont)
        {
            Tag(x, "dhCont", DataHora(cont));
            // Whenever dhCont is present, xJust is also written, as an empty element if XJust is
            // null.
            Tag(x, "xJust", Esc(ide.XJust ?? ""));
        }
        x.Append("</ide>");
    }

    private static void EscreverEmit(StringBuilder x, EmitNfce e)
    {
        x.Append("<emit>");
        // Non-digits are removed and the result is left-padded to 14 digits.
        Tag(x, "CNPJ", ChaveAcesso.SoNumeros(e.Cnpj).PadLeft(14, '0'));
        Tag(x, "xNome", Esc(e.XNome));
        if (e.XFant.Length > 0)
        {
            Tag(x, "xFant", Esc(e.XFant));
        }
        x.Append("<enderEmit>");
        Tag(x, "xLgr", Esc(e.XLgr));
        Tag(x, "nro", Esc(e.Nro));
        if (e.XCpl.Length > 0)
        {
            Tag(x, "xCpl", Esc(e.XCpl));
        }
        Tag(x, "xBairro", Esc(e.XBairro));
        Tag(x, "cMun", e.CMun.ToString("0000000"));
        Tag(x, "xMun", Esc(e.XMun));
        Tag(x, "UF", e.Uf);
        Tag(x, "CEP", e.Cep.ToString("00000000"));
        Tag(x, "cPais", "1058");
        Tag(x, "xPais", "Brasil");
        if (e.Fone.Length > 0)
        {
            Tag(x, "fone", ChaveAcesso.SoNumeros(e.Fone));
        }
        x.Append("</enderEmit>");
        // The exact text "ISENTO" is kept as it is. Any other value is reduced to its digits.
        Tag(x, "IE", e.Ie == "ISENTO" ? e.Ie : ChaveAcesso.SoNumeros(e.Ie));
        Tag(x, "CRT", e.Crt);
        x.Append("</emit>");
    }

    private static void EscreverDest(StringBuilder x, DestNfce? d)
    {
        // With no recipient, the dest group is left out entirely.
        if (d is null)
        {
            return;
        }
        x.Append("<dest>");
        string doc = ChaveAcesso.SoNumeros(d.CpfCnpj);
        // The digit count picks the tag: "123.456.789-09" has 11 digits and becomes CPF, while 14
        // digits become CNPJ. An input with no digits gives CPF "00000000000".
        if (doc.Length <= 11)
        {
            Tag(x, "CPF", doc.PadLeft(11, '0'));
        }
        else
        {
            Tag(x, "CNPJ", doc.PadLeft(14, '0'));
        }
        if (d.XNome?.Length > 0)
        {
            Tag(x, "xNome", Esc(d.XNome));
        }
        Tag(x, "indIEDest", "9");
        x.Append("</dest>");
    }

    private static void EscreverDet(StringBuilder x, ItemNfce i)
    {
        x.Append($"<det nItem=\"{i.NItem}\">");
        x.Append("<prod>");
        Tag(x, "cProd", Esc(i.CProd));
        Tag(x, "cEAN", i.CEan);
        Tag(x, "xProd", Esc(i.XProd));
        Tag(x, "NCM", i.Ncm);
        if (i.TpCredPresIbsZfm is { Length: > 0 } zfm)
        {
            // Entre o NCM e a CEST, o tpCredPresIBSZFM.
            Tag(x, "tpCredPresIBSZFM", zfm);
        }
        if (i.Cest is { Length: > 0 })
        {
            Tag(x, "CEST", i.Cest);
        }
        if (i.CBenef is { Length: > 0 })
        {
            Tag(x, "cBenef", Esc(i.CBenef));
        }
        Tag(x, "CFOP", i.Cfop);
        Tag(x, "uCom", Esc(i.UCom));
        Tag(x, "qCom", De4(i.QCom));
        // De10 gives ten decimals, for example 1.5m becomes "1.5000000000".
        Tag(x, "vUnCom", De10(i.VUnCom));
        Tag(x, "vProd", De2(i.VProd));
        // The taxable fields reuse the commercial EAN, unit, quantity and unit price, so they
        // always match the commercial ones.
        Tag(x, "cEANTrib", i.CEan);
        Tag(x, "uTrib", Esc(i.UCom));
        Tag(x, "qTrib", De4(i.QCom));
        Tag(x, "vUnTrib", De10(i.VUnCom));
        if (i.VDesc is { } desc)
        {
            Tag(x, "vDesc", De2(desc));
        }
        if (i.VOutro is { } outro)
        {
            Tag(x, "vOutro", De2(outro));
        }
        Tag(x, "indTot", "1");
        // The comb group is written only when CProdAnp is set. A missing description or UF becomes
        // an empty element.
        if (i.CProdAnp is { } anp)
        {
            x.Append("<comb>");
            Tag(x, "cProdANP", anp);
            Tag(x, "descANP", Esc(i.DescAnp ?? ""));
            Tag(x, "UFCons", i.UfCons ?? "");
            x.Append("</comb>");
        }
        x.Append("</prod>");

        x.Append("<imposto>");
        if (i.VTotTrib is { } vTot)
        {
            Tag(x, "vTotTrib", De2(vTot));
        }
        // Tax nodes are written in list order, so the caller must build them in the order the
        // layout expects.
        foreach (NodoXml n in i.Impostos)
        {
            EscreverNodo(x, n);
        }
        x.Append("</imposto>");
        // <vItem> vai depois do <imposto>.
        if (i.VItem is { } vItem)
        {
            Tag(x, "vItem", De2(vItem));
        }
        x.Append("</det>");
    }

    private static void EscreverTotal(StringBuilder x, TotalNfce t)
    {
        x.Append("<total><ICMSTot>");
        Tag(x, "vBC", De2(t.VBc));
        Tag(x, "vICMS", De2(t.VIcms));
        // These totals are always written as zero, so any value in them would have to come from a
        // change here.
        Tag(x, "vICMSDeson", "0.00");
        Tag(x, "vFCP", "0.00");
        Tag(x, "vBCST", "0.00");
        Tag(x, "vST", "0.00");
        Tag(x, "vFCPST", "0.00");
        Tag(x, "vFCPSTRet", "0.00");
        Tag(x, "vProd", De2(t.VProd));
        Tag(x, "vFrete", "0.00");
        Tag(x, "vSeg", "0.00");
        Tag(x, "vDesc", De2(t.VDesc));
        Tag(x, "vII", "0.00");
        Tag(x, "vIPI", "0.00");
        Tag(x, "vIPIDevol", "0.00");
        Tag(x, "vPIS", De2(t.VPis));
        Tag(x, "vCOFINS", De2(t.VCofins));
        Tag(x, "vOutro", De2(t.VOutro));
        Tag(x, "vNF", De2(t.VNf));
        // vTotTrib goes inside ICMSTot. ISTot, IBSCBSTot and vNFTot each follow it only when their
        // values are present.
        if (t.VTotTrib is { } vTot)
        {
            Tag(x, "vTotTrib", De2(vTot));
        }
        x.Append("</ICMSTot>");
        if (t.VIs is { } vis)
        {
            x.Append($"<ISTot><vIS>{De2(vis)}</vIS></ISTot>");
        }
        if (t.IbsCbs is { } ibsCbs)
        {
            x.Append("<IBSCBSTot>");
            foreach (NodoXml n in ibsCbs)
            {
                EscreverNodo(x, n);
            }
            x.Append("</IBSCBSTot>");
        }
        if (t.VNfTot is { } nfTot)
        {
            Tag(x, "vNFTot", De2(nfTot));
        }
        x.Append("</total>");
    }

    private static void EscreverPag(
        StringBuilder x, IReadOnlyList<PagamentoNfce> pagamentos, decimal troco)
    {
        x.Append("<pag>");
        foreach (PagamentoNfce p in pagamentos)
        {
            x.Append("<detPag>");
            Tag(x, "tPag", p.TPag);
            if (p.XPag is { Length: > 0 })
            {
                Tag(x, "xPag", Esc(p.XPag));
            }
            Tag(x, "vPag", De2(p.VPag));
            // The card group is written only when TpIntegra is set. Inside it, the CNPJ, brand and
            // authorization code are each optional.
            if (p.TpIntegra is { } tpInt)
            {
                x.Append("<card>");
                Tag(x, "tpIntegra", tpInt);
                if (p.CnpjCredenciadora is { Length: > 0 })
                {
                    Tag(x, "CNPJ", ChaveAcesso.SoNumeros(p.CnpjCredenciadora));
                }
                if (p.TBand is { Length: > 0 })
                {
                    Tag(x, "tBand", p.TBand);
                }
                if (p.CAut is { Length: > 0 })
                {
                    Tag(x, "cAut", Esc(p.CAut));
                }
                x.Append("</card>");
            }
            x.Append("</detPag>");
        }
        // Troco is written only when it is positive, so zero or a negative value leaves out
        // vTroco.
        if (troco > 0m)
        {
            Tag(x, "vTroco", De2(troco));
        }
        x.Append("</pag>");
    }

    /// <summary>
    /// Escreve um nó montado pelo <c>NodoXml</c>: os filhos em ordem ou, sem filhos, o valor
    /// escapado.
    /// </summary>
    private static void EscreverNodo(StringBuilder x, NodoXml n)
    {
        // Any non-null Filhos, even an empty list, writes an open and close pair and ignores
        // Valor. A leaf with a null Valor becomes an empty element. Nome is never escaped.
        if (n.Filhos is { } filhos)
        {
            x.Append('<').Append(n.Nome).Append('>');
            foreach (NodoXml f in filhos)
            {
                EscreverNodo(x, f);
            }
            x.Append("</").Append(n.Nome).Append('>');
        }
        else
        {
            Tag(x, n.Nome, Esc(n.Valor ?? ""));
        }
    }

    /// <summary>
    /// With the invariant culture, 3m becomes "3.00" and 12.5m becomes "12.50".
    /// </summary>
    public static string De2(decimal v) => v.ToString("0.00", Inv);

    public static string De4(decimal v) => v.ToString("0.0000", Inv);

    public static string De10(decimal v) => v.ToString("0.0000000000", Inv);

    /// <summary>
    /// The zzz specifier writes the offset with a colon, such as "-03:00", after the seconds.
    /// </summary>
    public static string DataHora(DateTimeOffset d) => d.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv);

    /// <summary>
    /// valor goes through StringBuilder.Append(object) without any escaping. A char such as
    /// chave[43] is written as that single character.
    /// </summary>
    private static void Tag(StringBuilder x, string nome, object valor) =>
        x.Append('<').Append(nome).Append('>').Append(valor).Append("</").Append(nome).Append('>');

    public static string Esc(string texto)
    {
        // Only &, < and > are replaced. & is replaced first so the entities added by the later
        // replacements are not escaped again: "A&B<1" becomes "A&amp;B&lt;1". Text with none of
        // these characters is returned unchanged.
        return texto.IndexOfAny(['&', '<', '>']) < 0
            ? texto
            : texto.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
