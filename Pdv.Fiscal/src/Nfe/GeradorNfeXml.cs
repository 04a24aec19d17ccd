/*
 * Builds the NF-e XML by appending to a single StringBuilder in the order the layout fixes: ide,
 * emit, dest, optional entrega and autXML, one det per item, total, transp, cobr, pag, infAdic and
 * infRespTec. Each Escrever helper writes one whole group, so the order of calls in Gerar is the
 * order of elements in the document. Free text is cut by SaneadorTextoNfe and escaped with Esc.
 * Money goes through FormatoErp.Arredonda and percentages through FormatoErp.Casas with four
 * decimals. If an item has no ICMS, PIS or COFINS group, an exception stops the build partway and
 * the partial text is thrown away.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Monta o XML da NF-e (modelo 55, layout 4.00), sem assinatura, a partir do rascunho calculado pelo
/// <see cref="MotorFiscalNfe"/> e da identificação (número, série, cNF, dhEmi). Os textos passam pelas
/// mesmas limpezas que o <see cref="ValidadorNfe"/> confere; os valores saem como o ERP os formata.
/// </summary>
public static class GeradorNfeXml
{
    private static readonly Regex Email = new(@"^[^@\s;,<>&]+@[^@\s;,<>&]+\.[^@\s;,<>&]+$", RegexOptions.CultureInvariant);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Lança <see cref="NfeIncoerenteException"/> quando o rascunho não dá uma NF-e (item sem grupo de
    /// ICMS ou de PIS/COFINS).
    /// </summary>
    public static string Gerar(NfeRascunho r, IdentificacaoNfe id)
    {
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(id);
        // The 44-digit access key is used for the Id attribute and, inside EscreverIde, for cDV.
        var chave = id.Chave;
        StringBuilder x = new(16384);
        x.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
        x.Append($"<infNFe Id=\"NFe{chave}\" versao=\"4.00\">");
        EscreverIde(x, r, id, chave);
        EscreverEmit(x, r.Emitente);
        // tpAmb is passed on so that EscreverDest can replace the recipient's name in homologação.
        EscreverDest(x, r.Destinatario, r.IndIeDest, id.TpAmb);
        if (r.LocalEntrega is { } entrega) EscreverEntrega(x, entrega, r.Destinatario);
        if (!string.IsNullOrWhiteSpace(r.AutXmlDocumento))
        {
            // Only the digits are kept. Exactly 11 digits are written as CPF and any other length
            // as CNPJ, without padding.
            var doc = ChaveAcesso.SoNumeros(r.AutXmlDocumento);
            x.Append("<autXML>");
            Tag(x, doc.Length == 11 ? "CPF" : "CNPJ", doc);
            x.Append("</autXML>");
        }
        // Items are written in list order. The nItem attribute comes from each item's NumItem, not
        // from its position in the list.
        foreach (var item in r.Itens) EscreverDet(x, item);
        EscreverTotal(x, r.Totais);
        EscreverTransp(x, r.Transporte);
        EscreverCobr(x, r.Cobranca);
        EscreverPag(x, r.Pagamentos, r.VTroco);
        // IsNullOrEmpty is used, so a text made only of spaces still produces its tag.
        if (!string.IsNullOrEmpty(r.InfAdFisco) || !string.IsNullOrEmpty(r.InfCpl))
        {
            x.Append("<infAdic>");
            if (!string.IsNullOrEmpty(r.InfAdFisco)) Tag(x, "infAdFisco", Esc(r.InfAdFisco));
            if (!string.IsNullOrEmpty(r.InfCpl)) Tag(x, "infCpl", Esc(r.InfCpl));
            x.Append("</infAdic>");
        }
        // The technical-responsible block is fixed for every document. Its CNPJ and fone go out
        // without escaping.
        var resp = RespTecNfce.Ixbemex;
        x.Append($"<infRespTec><CNPJ>{resp.Cnpj}</CNPJ><xContato>{Esc(resp.XContato)}</xContato>" +
                 $"<email>{Esc(resp.Email)}</email><fone>{resp.Fone}</fone></infRespTec>");
        x.Append("</infNFe></NFe>");
        return x.ToString();
    }

    /// <summary>O dhEmi como sai no XML: data, hora e fuso, sem fração de segundo.</summary>
    public static string TextoDhEmi(DateTimeOffset dhEmi) => GeradorNfceXml.DataHora(dhEmi);

    /// <summary>O dhSaiEnt como sai no XML; null sem data de saída. Uma saída anterior à emissão sai com a emissão.</summary>
    public static string? TextoDhSaiEnt(DateTimeOffset? dhSaiEnt, DateTimeOffset dhEmi) =>
        dhSaiEnt is { } saida ? GeradorNfceXml.DataHora(saida < dhEmi ? dhEmi : saida) : null;

    /// <summary>O e-mail que o XML aceita (até 60 caracteres, um endereço só); null quando não serve.</summary>
    public static string? EmailDoXml(string email)
    {
        // A null or blank e-mail becomes "", which fails the length test. A 61-character address
        // returns null even if the pattern matches.
        var texto = (email ?? "").Trim();
        return texto.Length is > 0 and <= 60 && Email.IsMatch(texto) ? texto : null;
    }

    private static void EscreverIde(StringBuilder x, NfeRascunho r, IdentificacaoNfe id, string chave)
    {
        x.Append("<ide>");
        Tag(x, "cUF", id.CUf);
        // Padded to eight digits, so 123 becomes "00000123".
        Tag(x, "cNF", id.CNf.ToString("00000000", Inv));
        Tag(x, "natOp", Esc(SaneadorTextoNfe.G(r.NatOp ?? "", 60)));
        Tag(x, "mod", "55");
        Tag(x, "serie", id.Serie);
        Tag(x, "nNF", id.NumNF);
        Tag(x, "dhEmi", TextoDhEmi(id.DhEmi));
        // dhSaiEnt is left out when there is no exit date. An exit at 10:00 with emission at 10:05
        // is written as 10:05.
        if (TextoDhSaiEnt(r.DhSaiEnt, id.DhEmi) is { } saida) Tag(x, "dhSaiEnt", saida);
        Tag(x, "tpNF", "1");
        Tag(x, "idDest", r.IdDest);
        Tag(x, "cMunFG", r.Emitente.CodIbge.ToString("0000000", Inv));
        Tag(x, "tpImp", "1");
        Tag(x, "tpEmis", "1");
        // The last of the 44 digits of the access key, its check digit.
        Tag(x, "cDV", chave[43]);
        Tag(x, "tpAmb", id.TpAmb);
        Tag(x, "finNFe", "1");
        Tag(x, "indFinal", r.IndFinal);
        Tag(x, "indPres", r.IndPres);
        // indIntermed is written only when IndicadorPresenca accepts this indPres, and it is
        // always "0".
        if (IndicadorPresenca.AceitaIndIntermed(r.IndPres)) Tag(x, "indIntermed", "0");
        Tag(x, "procEmi", "0");
        Tag(x, "verProc", Esc(id.VerProc));
        x.Append("</ide>");
    }

    private static void EscreverEmit(StringBuilder x, EmitenteNfe e)
    {
        x.Append("<emit>");
        // Only the digits are kept, padded on the left to 14.
        Tag(x, "CNPJ", ChaveAcesso.SoNumeros(e.Cnpj).PadLeft(14, '0'));
        Tag(x, "xNome", Esc(SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S1(e.RazaoSocial), 59)));
        // The trade name is left out when it is empty after cleaning and cutting.
        var fantasia = SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S1(e.Fantasia), 59);
        if (fantasia.Length > 0) Tag(x, "xFant", Esc(fantasia));
        x.Append("<enderEmit>");
        // Emitter address texts are cut to 59 by CortarComoErp, while recipient and delivery
        // addresses use G 60 (see Endereco).
        Tag(x, "xLgr", Esc(Cortado(e.Endereco)));
        Tag(x, "nro", Esc(Cortado(e.Numero)));
        var complemento = Cortado(e.Complemento);
        if (complemento.Length > 0) Tag(x, "xCpl", Esc(complemento));
        Tag(x, "xBairro", Esc(Cortado(e.Bairro)));
        Tag(x, "cMun", e.CodIbge.ToString("0000000", Inv));
        Tag(x, "xMun", Esc(SaneadorTextoNfe.S2(e.Cidade)));
        Tag(x, "UF", e.Uf.Trim().ToUpperInvariant());
        // Always written. An empty CEP becomes "00000000".
        Tag(x, "CEP", ChaveAcesso.SoNumeros(e.Cep).PadLeft(8, '0'));
        Tag(x, "cPais", "1058");
        Tag(x, "xPais", "Brasil");
        if (Fone(e.Fone) is { } fone) Tag(x, "fone", fone);
        x.Append("</enderEmit>");
        var ie = ChaveAcesso.SoNumeros(e.Ie ?? "");
        // An IE with no digits is written as "ISENTO".
        Tag(x, "IE", ie.Length == 0 ? "ISENTO" : ie);
        Tag(x, "CRT", e.Crt);
        x.Append("</emit>");
    }

    private static void EscreverDest(StringBuilder x, DestinatarioNfe d, string indIeDest, int tpAmb)
    {
        x.Append("<dest>");
        // An empty document comes out as a CPF of eleven zeros (see Documento).
        Documento(x, d.NumCpf);
        // Em homologação a SEFAZ só aceita este nome do destinatário (rejeição 598).
        Tag(x, "xNome", tpAmb == 2 ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL"
            : Esc(SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S3(d.DesNome), 59)));
        x.Append("<enderDest>");
        EscreverEndereco(x, d.DesEndereco, d.NumEndereco, d.DesComplemento, d.DesBairro, d.CodIbge, d.DesCidade, d.Uf, d.NumCep);
        Tag(x, "cPais", "1058");
        Tag(x, "xPais", "Brasil");
        // Falls back to the mobile number when NumFone does not have 6 to 14 digits. If neither
        // qualifies, fone is left out.
        if ((Fone(d.NumFone) ?? Fone(d.NumCelular)) is { } fone) Tag(x, "fone", fone);
        x.Append("</enderDest>");
        var indicador = (indIeDest ?? "").Trim();
        // indIEDest is always written, even when empty.
        Tag(x, "indIEDest", indicador);
        var ie = ChaveAcesso.SoNumeros(d.NumRg ?? "");
        // IE is written only when the indicator is exactly "1" and the registration has digits.
        if (indicador == "1" && ie.Length > 0) Tag(x, "IE", ie);
        var suframa = ChaveAcesso.SoNumeros(d.NumInscricaoSuframa ?? "");
        if (suframa.Length > 0) Tag(x, "ISUF", suframa);
        if (EmailDoXml(d.DesEmail) is { } email) Tag(x, "email", Esc(email));
        x.Append("</dest>");
    }

    private static void EscreverEntrega(StringBuilder x, LocalEntregaNfe e, DestinatarioNfe d)
    {
        x.Append("<entrega>");
        // A blank document or name falls back to the recipient's.
        Documento(x, string.IsNullOrWhiteSpace(e.NumCpfCnpj) ? d.NumCpf : e.NumCpfCnpj);
        var nome = SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S3(string.IsNullOrWhiteSpace(e.DesNome) ? d.DesNome : e.DesNome), 59);
        if (nome.Length > 0) Tag(x, "xNome", Esc(nome));
        EscreverEndereco(x, e.DesEndereco, e.NumEndereco, e.DesComplemento, e.DesBairro, e.CodIbge, e.DesCidade, e.Uf, e.NumCep);
        x.Append("</entrega>");
    }

    /// <summary>Endereço de destinatário e de entrega: os textos passam por S2 e G 60.</summary>
    private static void EscreverEndereco(StringBuilder x, string lgr, string nro, string cpl, string bairro,
        int? codIbge, string cidade, string uf, string cep)
    {
        Tag(x, "xLgr", Esc(Endereco(lgr)));
        Tag(x, "nro", Esc(Endereco(nro)));
        var complemento = Endereco(cpl);
        if (complemento.Length > 0) Tag(x, "xCpl", Esc(complemento));
        Tag(x, "xBairro", Esc(Endereco(bairro)));
        // A null IBGE code is written as "0000000".
        Tag(x, "cMun", (codIbge ?? 0).ToString("0000000", Inv));
        Tag(x, "xMun", Esc(Endereco(cidade)));
        Tag(x, "UF", (uf ?? "").Trim().ToUpperInvariant());
        var digitos = ChaveAcesso.SoNumeros(cep ?? "");
        // Unlike the emitter, CEP is left out here when it has no digits.
        if (digitos.Length > 0) Tag(x, "CEP", digitos.PadLeft(8, '0'));
    }

    private static void EscreverDet(StringBuilder x, ItemNfeCalculado i)
    {
        x.Append($"<det nItem=\"{i.NumItem}\">");
        x.Append("<prod>");
        // CProdXml is used as it is when present. Otherwise the internal code is padded to 13
        // digits, so "123" becomes "0000000000123".
        Tag(x, "cProd", Esc(string.IsNullOrEmpty(i.CProdXml) ? (i.CodInternoProduto ?? "").PadLeft(13, '0') : i.CProdXml));
        // A blank GTIN becomes "SEM GTIN". The same value is reused for cEANTrib below.
        var ean = string.IsNullOrWhiteSpace(i.CEanXml) ? "SEM GTIN" : i.CEanXml.Trim();
        Tag(x, "cEAN", ean);
        // The description is trimmed, cleaned by S4 and cut to 119 as the ERP does.
        Tag(x, "xProd", Esc(SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S4(SaneadorTextoNfe.Aparar(i.DesDescricaoProduto ?? "")), 119)));
        Tag(x, "NCM", ChaveAcesso.SoNumeros(i.NumNcm ?? ""));
        if (!string.IsNullOrWhiteSpace(i.NumCest)) Tag(x, "CEST", ChaveAcesso.SoNumeros(i.NumCest));
        if (!string.IsNullOrWhiteSpace(i.CodBeneficioFiscal)) Tag(x, "cBenef", Esc(i.CodBeneficioFiscal.Trim()));
        Tag(x, "CFOP", (i.NumCfop ?? "").Trim());
        var unidade = Esc((i.DesUnidadeProduto ?? "").Trim());
        Tag(x, "uCom", unidade);
        // Quantities use four decimals and unit prices ten. The tax unit, quantity and price
        // repeat the commercial ones.
        Tag(x, "qCom", FormatoErp.Casas(i.QtdItem, 4));
        Tag(x, "vUnCom", FormatoErp.Casas(i.ValUnitario, 10));
        // vProd comes from TotaisNfeCalculo.ValorProdutoDoItem, the same source the totals use,
        // and is not recomputed here.
        Tag(x, "vProd", Dinheiro(TotaisNfeCalculo.ValorProdutoDoItem(i)));
        Tag(x, "cEANTrib", ean);
        Tag(x, "uTrib", unidade);
        Tag(x, "qTrib", FormatoErp.Casas(i.QtdItem, 4));
        Tag(x, "vUnTrib", FormatoErp.Casas(i.ValUnitario, 10));
        // Freight, insurance, discount and other charges are written only when greater than zero.
        // The discount comes from TotaisNfeCalculo.DescontoDoItem.
        if (i.ValFrete > 0) Tag(x, "vFrete", Dinheiro(i.ValFrete));
        if (i.ValSeguro > 0) Tag(x, "vSeg", Dinheiro(i.ValSeguro));
        var desconto = TotaisNfeCalculo.DescontoDoItem(i);
        if (desconto > 0) Tag(x, "vDesc", Dinheiro(desconto));
        if (i.ValAcrescimo > 0) Tag(x, "vOutro", Dinheiro(i.ValAcrescimo));
        Tag(x, "indTot", "1");
        x.Append("</prod>");

        x.Append("<imposto>");
        // vTotTrib is written only when greater than zero.
        if (i.VTotTrib > 0) Tag(x, "vTotTrib", Dinheiro(i.VTotTrib));
        EscreverIcms(x, i);
        EscreverIpi(x, i);
        EscreverPisCofins(x, i, "PIS", i.GrupoPis, i.CodPisSituacaoTributaria, i.ValPisVbc, i.ValAliqPis, i.ValPis);
        EscreverPisCofins(x, i, "COFINS", i.GrupoCofins, i.CodCofinsSituacaoTributaria, i.ValCofinsVbc, i.ValAliqCofins, i.ValCofins);
        // The IBS/CBS group appears only when the item has a group name.
        if (!string.IsNullOrEmpty(i.GrupoIbsCbs)) EscreverIbsCbs(x, i);
        x.Append("</imposto>");
        // The observation is cleaned by S4 and cut to 500. An empty result leaves infAdProd out.
        var observacao = SaneadorTextoNfe.G(SaneadorTextoNfe.S4(i.DesObservacao ?? ""), 500);
        if (observacao.Length > 0) Tag(x, "infAdProd", Esc(observacao));
        x.Append("</det>");
    }

    private static void EscreverIcms(StringBuilder x, ItemNfeCalculado i)
    {
        var grupo = i.GrupoIcms;
        // A null or empty group aborts the whole XML with code ICMS_SEM_GRUPO.
        if (string.IsNullOrEmpty(grupo))
            throw new NfeIncoerenteException(new RecusaNfe("ICMS_SEM_GRUPO",
                $"Item {i.NumItem}: o CST/CSOSN {i.NumCst} do ICMS não tem grupo na NF-e.", i.NumItem, "ICMS"));
        // Groups named ICMSSN... use the CSOSN tag; all others use CST.
        var simples = grupo.StartsWith("ICMSSN", StringComparison.Ordinal);
        x.Append("<ICMS><").Append(grupo).Append('>');
        Tag(x, "orig", i.CodOrigemProduto);
        Tag(x, simples ? "CSOSN" : "CST", i.NumCst);
        // Any group name not listed below writes only orig and CST/CSOSN.
        switch (grupo)
        {
            case "ICMS00":
                Base(x, i, reducao: false);
                Fcp(x, i);
                break;
            case "ICMS20":
                Base(x, i, reducao: true);
                Fcp(x, i);
                Desonerado(x, i);
                break;
            case "ICMS40":
                // Within ICMS40, only CST "40" carries the relief fields.
                if (i.NumCst == "40") Desonerado(x, i);
                break;
            case "ICMS51":
                Tag(x, "modBC", i.ModBc);
                Tag(x, "vBC", Dinheiro(i.ValVbc));
                Tag(x, "pICMS", Percentual(i.AliqIcms));
                Tag(x, "vICMSOp", Dinheiro(i.ValIcmsOperacao));
                Tag(x, "pDif", Percentual(i.ValPicmsDiferido));
                Tag(x, "vICMSDif", Dinheiro(i.ValIcmsDiferido));
                Tag(x, "vICMS", Dinheiro(i.ValIcms));
                break;
            case "ICMS90":
                // pRedBC is written only when there is a reduction percentage.
                Base(x, i, reducao: i.ValPredbc > 0);
                break;
            case "ICMSSN101":
                Credito(x, i);
                break;
            case "ICMSSN900":
                // In ICMSSN900, the credit fields appear only when the credit percentage is above
                // zero.
                if (i.ValPcredSn > 0) Credito(x, i);
                break;
        }
        x.Append("</").Append(grupo).Append("></ICMS>");
    }

    private static void Base(StringBuilder x, ItemNfeCalculado i, bool reducao)
    {
        Tag(x, "modBC", i.ModBc);
        if (reducao) Tag(x, "pRedBC", Percentual(i.ValPredbc));
        Tag(x, "vBC", Dinheiro(i.ValVbc));
        Tag(x, "pICMS", Percentual(i.AliqIcms));
        Tag(x, "vICMS", Dinheiro(i.ValIcms));
    }

    private static void Fcp(StringBuilder x, ItemNfeCalculado i)
    {
        // FCP is left out when its value is zero or negative.
        if (i.ValFcp <= 0) return;
        Tag(x, "pFCP", Percentual(i.ValAliqFcp));
        Tag(x, "vFCP", Dinheiro(i.ValFcp));
    }

    private static void Desonerado(StringBuilder x, ItemNfeCalculado i)
    {
        // The relief fields are left out when the relieved value is zero or negative.
        if (i.ValIcmsDesonerado <= 0) return;
        Tag(x, "vICMSDeson", Dinheiro(i.ValIcmsDesonerado));
        Tag(x, "motDesICMS", (i.MotDesoneracaoIcms ?? "").Trim());
    }

    private static void Credito(StringBuilder x, ItemNfeCalculado i)
    {
        Tag(x, "pCredSN", Percentual(i.ValPcredSn));
        Tag(x, "vCredICMSSN", Dinheiro(i.ValVcredIcmsSn));
    }

    private static void EscreverIpi(StringBuilder x, ItemNfeCalculado i)
    {
        if (string.IsNullOrEmpty(i.GrupoIpi)) return;
        // The CST is two digits, so 50 becomes "50" and 1 becomes "01". cEnq is fixed at 999.
        var cst = i.CodIpiSituacaoTributaria.ToString("00", Inv);
        x.Append("<IPI><cEnq>999</cEnq>");
        if (i.GrupoIpi == "IPITrib")
        {
            // The base is computed here, not taken from the item. A subtotal of 100, freight of 10
            // with FlgFreteNaBaseIpi, an addition of 5 and a discount of 3 give 112. Without the
            // flag they give 102.
            var vbc = i.Subtotal + (i.FlgFreteNaBaseIpi ? i.ValFrete : 0) + i.ValAcrescimo - i.ValDesconto;
            x.Append($"<IPITrib><CST>{cst}</CST><vBC>{Dinheiro(vbc)}</vBC><pIPI>{Percentual(i.AliqIpi)}</pIPI><vIPI>{Dinheiro(i.ValIpi)}</vIPI></IPITrib>");
        }
        else
        {
            // Any IPI group name other than IPITrib is written as IPINT with only the CST.
            x.Append($"<IPINT><CST>{cst}</CST></IPINT>");
        }
        x.Append("</IPI>");
    }

    private static void EscreverPisCofins(StringBuilder x, ItemNfeCalculado i, string tributo, string grupo, long cst,
        double vbc, double aliquota, double valor)
    {
        // A missing group aborts the whole XML with code V14, naming the item and the tax.
        if (string.IsNullOrEmpty(grupo))
            throw new NfeIncoerenteException(new RecusaNfe("V14",
                $"Item {i.NumItem}: o CST {cst:00} de {tributo} não tem grupo na NF-e.", i.NumItem, tributo));
        x.Append('<').Append(tributo).Append("><").Append(grupo).Append('>');
        Tag(x, "CST", cst.ToString("00", Inv));
        // Groups ending in "NT" carry only the CST.
        if (!grupo.EndsWith("NT", StringComparison.Ordinal))
        {
            Tag(x, "vBC", Dinheiro(vbc));
            Tag(x, "p" + tributo, Percentual(aliquota));
            // O vPIS sai em duas casas exatas (FormatoErp.Casas), como a soma de ConferirSomatorios.
            Tag(x, "v" + tributo, tributo == "PIS" ? FormatoErp.Casas(valor, 2) : Dinheiro(valor));
        }
        x.Append("</").Append(grupo).Append("></").Append(tributo).Append('>');
    }

    private static void EscreverIbsCbs(StringBuilder x, ItemNfeCalculado i)
    {
        // The CST text comes from TributosNfe.CstIbsCbs applied to the item's number.
        var cst = TributosNfe.CstIbsCbs(i.NumCstIbscbs);
        x.Append("<IBSCBS>");
        Tag(x, "CST", cst);
        Tag(x, "cClassTrib", (i.NumClassTrib ?? "").Trim());
        // Only "gIBSCBS" gets the base and values. Any other group name leaves just CST and
        // cClassTrib.
        if (i.GrupoIbsCbs == "gIBSCBS")
        {
            x.Append("<gIBSCBS>");
            Tag(x, "vBC", Dinheiro(i.ValVbcIbscbs));
            Aliquota(x, "gIBSUF", "pIBSUF", "vIBSUF", i.ValAliqIbsEstadual, i.PercReducaoAliquota, i.ValIbsEstadual);
            Aliquota(x, "gIBSMun", "pIBSMun", "vIBSMun", i.ValAliqIbsMunicipal, i.PercReducaoAliquota, i.ValIbsMunicipal);
            // vIBS is the state plus municipal total as TributosNfe.ValIbsTotal computes it, not
            // summed here.
            Tag(x, "vIBS", Dinheiro(TributosNfe.ValIbsTotal(i)));
            Aliquota(x, "gCBS", "pCBS", "vCBS", i.ValAliqCbs, i.PercReducaoAliquota, i.ValCbs);
            x.Append("</gIBSCBS>");
        }
        x.Append("</IBSCBS>");
    }

    private static void Aliquota(StringBuilder x, string grupo, string tagAliq, string tagValor, double aliq, double reducao, double valor)
    {
        x.Append('<').Append(grupo).Append('>');
        Tag(x, tagAliq, FormatoErp.Casas(aliq, 4));
        // gRed is written only with a reduction. The effective rate is the rate times (1 −
        // reduction/100), truncated to four decimals, so a rate of 10 with a 60 reduction gives 4.
        if (reducao > 0)
            x.Append($"<gRed><pRedAliq>{FormatoErp.Casas(reducao, 4)}</pRedAliq><pAliqEfet>{FormatoErp.Casas(ArredondamentoErp.Trunc(4, aliq * (1 - reducao / 100)), 4)}</pAliqEfet></gRed>");
        Tag(x, tagValor, Dinheiro(valor));
        x.Append("</").Append(grupo).Append('>');
    }

    private static void EscreverTotal(StringBuilder x, TotaisNfe t)
    {
        x.Append("<total><ICMSTot>");
        Tag(x, "vBC", Dinheiro(t.ValVbc));
        Tag(x, "vICMS", Dinheiro(t.ValIcms));
        Tag(x, "vICMSDeson", Dinheiro(t.ValIcmsDesonerado));
        Tag(x, "vFCP", Dinheiro(t.ValFcp));
        Tag(x, "vBCST", Dinheiro(t.ValVbcSt));
        Tag(x, "vST", Dinheiro(t.ValIcmsSt));
        Tag(x, "vFCPST", Dinheiro(t.ValFcpSt));
        // vFCPSTRet, vII and vIPIDevol are fixed at zero.
        Tag(x, "vFCPSTRet", "0.00");
        Tag(x, "vProd", Dinheiro(t.VProd));
        Tag(x, "vFrete", Dinheiro(t.ValFrete));
        Tag(x, "vSeg", Dinheiro(t.ValSeguro));
        Tag(x, "vDesc", Dinheiro(t.VDesc));
        Tag(x, "vII", "0.00");
        Tag(x, "vIPI", Dinheiro(t.ValIpi));
        Tag(x, "vIPIDevol", "0.00");
        Tag(x, "vPIS", Dinheiro(t.ValPis));
        Tag(x, "vCOFINS", Dinheiro(t.ValCofins));
        Tag(x, "vOutro", Dinheiro(t.VOutro));
        Tag(x, "vNF", Dinheiro(t.ValVnf));
        // vTotTrib is written only when greater than zero.
        if (t.VTotTrib > 0) Tag(x, "vTotTrib", Dinheiro(t.VTotTrib));
        x.Append("</ICMSTot>");
        // IBSCBSTot and vNFTot are written only when VNfTot has a value. gIBS appears only when
        // VIbs > 0 and gCBS only when VCbs > 0. Deferral, return and presumed-credit values are
        // fixed at zero.
        if (t.VNfTot is { } vNfTot)
        {
            x.Append("<IBSCBSTot>");
            Tag(x, "vBCIBSCBS", Dinheiro(t.VBcIbsCbs));
            if (t.VIbs > 0)
                x.Append($"<gIBS><gIBSUF><vDif>0.00</vDif><vDevTrib>0.00</vDevTrib><vIBSUF>{Dinheiro(t.VIbsUf)}</vIBSUF></gIBSUF>" +
                         $"<gIBSMun><vDif>0.00</vDif><vDevTrib>0.00</vDevTrib><vIBSMun>{Dinheiro(t.VIbsMun)}</vIBSMun></gIBSMun>" +
                         $"<vIBS>{Dinheiro(t.VIbs)}</vIBS><vCredPres>0.00</vCredPres><vCredPresCondSus>0.00</vCredPresCondSus></gIBS>");
            if (t.VCbs > 0)
                x.Append($"<gCBS><vDif>0.00</vDif><vDevTrib>0.00</vDevTrib><vCBS>{Dinheiro(t.VCbs)}</vCBS><vCredPres>0.00</vCredPres><vCredPresCondSus>0.00</vCredPresCondSus></gCBS>");
            x.Append("</IBSCBSTot>");
            Tag(x, "vNFTot", Dinheiro(vNfTot));
        }
        x.Append("</total>");
    }

    private static void EscreverTransp(StringBuilder x, TransporteNfe t)
    {
        x.Append("<transp>");
        // A null Transporte or a blank mode gives "9". With "9", no carrier or vehicle is written.
        var modFrete = string.IsNullOrWhiteSpace(t?.NumModFrete) ? "9" : t.NumModFrete.Trim();
        Tag(x, "modFrete", modFrete);
        if (t is not null && modFrete != "9")
        {
            // The carrier group is written only when there is a document or a name.
            if (!string.IsNullOrWhiteSpace(t.NumCpfCnpj) || !string.IsNullOrWhiteSpace(t.DesNome))
            {
                x.Append("<transporta>");
                if (!string.IsNullOrWhiteSpace(t.NumCpfCnpj)) Documento(x, t.NumCpfCnpj);
                if (!string.IsNullOrWhiteSpace(t.DesNome)) Tag(x, "xNome", Esc(SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S3(t.DesNome), 59)));
                var ie = ChaveAcesso.SoNumeros(t.NumIe ?? "");
                if (ie.Length > 0) Tag(x, "IE", ie);
                if (!string.IsNullOrWhiteSpace(t.DesEndereco)) Tag(x, "xEnder", Esc(SaneadorTextoNfe.G(SaneadorTextoNfe.S2(t.DesEndereco), 60)));
                if (!string.IsNullOrWhiteSpace(t.DesCidade)) Tag(x, "xMun", Esc(Endereco(t.DesCidade)));
                if (!string.IsNullOrWhiteSpace(t.DesUf)) Tag(x, "UF", t.DesUf.Trim().ToUpperInvariant());
                x.Append("</transporta>");
            }
            if (!string.IsNullOrWhiteSpace(t.DesPlaca))
            {
                x.Append("<veicTransp>");
                Tag(x, "placa", Esc(t.DesPlaca.Trim().ToUpperInvariant()));
                // The vehicle's UF is written even when empty.
                Tag(x, "UF", (t.DesUfVeiculo ?? "").Trim().ToUpperInvariant());
                if (!string.IsNullOrWhiteSpace(t.NumRntc)) Tag(x, "RNTC", Esc(t.NumRntc.Trim()));
                x.Append("</veicTransp>");
            }
        }
        // Volumes are written whenever a count or a weight is positive, whatever the freight mode.
        // Species, brand and number appear only inside that group.
        if (t is not null && (t.QtdVolume > 0 || t.ValPesoBruto > 0 || t.ValPesoLiquido > 0))
        {
            x.Append("<vol>");
            if (t.QtdVolume > 0) Tag(x, "qVol", t.QtdVolume);
            if (!string.IsNullOrWhiteSpace(t.DesEspecie)) Tag(x, "esp", Esc(SaneadorTextoNfe.G(t.DesEspecie, 60)));
            if (!string.IsNullOrWhiteSpace(t.DesMarca)) Tag(x, "marca", Esc(SaneadorTextoNfe.G(t.DesMarca, 60)));
            if (t.NumVolume > 0) Tag(x, "nVol", t.NumVolume);
            // Weights use three decimals.
            if (t.ValPesoLiquido > 0) Tag(x, "pesoL", FormatoErp.Casas(t.ValPesoLiquido, 3));
            if (t.ValPesoBruto > 0) Tag(x, "pesoB", FormatoErp.Casas(t.ValPesoBruto, 3));
            x.Append("</vol>");
        }
        x.Append("</transp>");
    }

    private static void EscreverCobr(StringBuilder x, CobrancaNfe? c)
    {
        // Nothing is written without duplicates, so an invoice with no duplicates is left out too.
        if (c is null || c.Duplicatas.Count == 0) return;
        x.Append("<cobr><fat>");
        Tag(x, "nFat", Esc(c.NFat));
        Tag(x, "vOrig", Dinheiro(c.VOrig));
        Tag(x, "vDesc", Dinheiro(c.VDesc));
        Tag(x, "vLiq", Dinheiro(c.VLiq));
        x.Append("</fat>");
        foreach (var d in c.Duplicatas)
            x.Append($"<dup><nDup>{Esc(d.NDup)}</nDup><dVenc>{d.DVenc.ToString("yyyy-MM-dd", Inv)}</dVenc><vDup>{Dinheiro(d.VDup)}</vDup></dup>");
        x.Append("</cobr>");
    }

    private static void EscreverPag(StringBuilder x, IReadOnlyList<PagamentoNfe> pagamentos, double troco)
    {
        x.Append("<pag>");
        // An empty payment list writes a single detPag with tPag 90 and a zero value.
        if (pagamentos.Count == 0) x.Append("<detPag><tPag>90</tPag><vPag>0.00</vPag></detPag>");
        foreach (var p in pagamentos)
        {
            x.Append("<detPag>");
            Tag(x, "tPag", p.TPag);
            if (!string.IsNullOrWhiteSpace(p.XPag)) Tag(x, "xPag", Esc(SaneadorTextoNfe.G(p.XPag, 60)));
            Tag(x, "vPag", Dinheiro(p.ValPagamento));
            // The card group is written only when TpIntegra has a value. Each optional card field
            // is skipped when blank.
            if (p.TpIntegra is { } tpIntegra)
            {
                x.Append("<card>");
                Tag(x, "tpIntegra", tpIntegra);
                if (!string.IsNullOrWhiteSpace(p.CnpjCredenciadora)) Tag(x, "CNPJ", ChaveAcesso.SoNumeros(p.CnpjCredenciadora));
                if (!string.IsNullOrWhiteSpace(p.CAut)) Tag(x, "cAut", Esc(p.CAut.Trim()));
                if (!string.IsNullOrWhiteSpace(p.CnpjReceb)) Tag(x, "CNPJReceb", ChaveAcesso.SoNumeros(p.CnpjReceb));
                x.Append("</card>");
            }
            x.Append("</detPag>");
        }
        // vTroco is written only when greater than zero.
        if (troco > 0) Tag(x, "vTroco", Dinheiro(troco));
        x.Append("</pag>");
    }

    private static void Documento(StringBuilder x, string? documento)
    {
        var doc = ChaveAcesso.SoNumeros(documento ?? "");
        // Up to 11 digits are written as a CPF, so "123.456.789-01" becomes "12345678901" and ""
        // becomes eleven zeros. Twelve or more digits are padded to a 14-digit CNPJ.
        if (doc.Length <= 11) Tag(x, "CPF", doc.PadLeft(11, '0'));
        else Tag(x, "CNPJ", doc.PadLeft(14, '0'));
    }

    private static string? Fone(string? fone)
    {
        var digitos = ChaveAcesso.SoNumeros(fone ?? "");
        // Only 6 to 14 digits are accepted. "(11) 9999" gives "119999", while five digits give
        // null.
        return digitos.Length is >= 6 and <= 14 ? digitos : null;
    }

    /// <summary>Textos do endereço do emitente: S2, cortado como o ERP em 59.</summary>
    private static string Cortado(string? texto) => SaneadorTextoNfe.CortarComoErp(SaneadorTextoNfe.S2(texto ?? ""), 59);

    /// <summary>Textos do endereço do destinatário e da entrega: S2 e G 60.</summary>
    private static string Endereco(string? texto) => SaneadorTextoNfe.G(SaneadorTextoNfe.S2(texto ?? ""), 60);

    private static string Dinheiro(double valor) => FormatoErp.Arredonda(valor);

    private static string Percentual(double valor) => FormatoErp.Casas(valor, 4);

    /// <summary>
    /// A null text is escaped as "", using the same escaping as the NFC-e generator.
    /// </summary>
    private static string Esc(string texto) => GeradorNfceXml.Esc(texto ?? "");

    /// <summary>
    /// The value is appended without escaping, so callers must pass free text through Esc first.
    /// </summary>
    private static void Tag(StringBuilder x, string nome, object valor) =>
        x.Append('<').Append(nome).Append('>').Append(valor).Append("</").Append(nome).Append('>');
}
