/*
 * Supplies authorized XML documents for the DANFE tests. There is an NFC-e with two items, a QR
 * code and a protocol, and an NF-e whose item count, additional-info text and protocol key are
 * chosen by the caller. Both are raw interpolated strings in the nfe namespace, with totals
 * computed to match their items. Loja is the store header the printers use.
 */
using Pdv.Perifericos;

namespace Pdv.Tests.Perifericos;

/// <summary>XMLs autorizados de NFC-e (modelo 65) e NF-e (modelo 55) para os testes do DANFE.</summary>
internal static class NotaDeTeste
{
    public const string ChaveNfce = "35250612345678000195650010000001231000001234";
    public const string ChaveNfe = "35250612345678000195550010000004561000004567";
    /// <summary>
    /// The QR text embeds ChaveNfce, and DanfeDoXml.Montar must return it unchanged in QrCode.
    /// </summary>
    public const string Qr = "http://127.0.0.1:5080/sefaz/qrcode?p=35250612345678000195650010000001231000001234|2|1|1|ABCDEF";

    /// <summary>
    /// Its CNPJ is the same as the emitter CNPJ in both XMLs.
    /// </summary>
    public static readonly CabecalhoLoja Loja = new("MERCADO TESTE LTDA", "12345678000195", "RUA DAS FLORES", "100", "",
        "CENTRO", "01001000", "SAO PAULO", "SP", "MERCADINHO");

    /// <summary>
    /// Each item is one unit at 10.00, with a default ICMS of 1.80 on a base of 10.00. The number n
    /// fills nItem and also cProd padded to three digits, so item 7 gets code 007.
    /// </summary>
    private static string Item(int n, string descricao, string cst = "<ICMS00><orig>0</orig><CST>00</CST><vBC>10.00</vBC><pICMS>18.00</pICMS><vICMS>1.80</vICMS></ICMS00>") => $"""
        <det nItem="{n}"><prod><cProd>{n:000}</cProd><xProd>{descricao}</xProd><NCM>19059090</NCM><CFOP>5102</CFOP>
        <uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>10.00</vUnCom><vProd>10.00</vProd></prod>
        <imposto><ICMS>{cst}</ICMS></imposto></det>
        """;

    /// <summary>
    /// The two items total 20.00, paid with 50.00 and 30.00 change. The protocol key equals the
    /// infNFe key, as an authorized note needs.
    /// </summary>
    public static string Nfce() => $"""
        <nfeProc xmlns="http://www.portalfiscal.inf.br/nfe"><NFe><infNFe Id="NFe{ChaveNfce}">
        <ide><mod>65</mod><serie>1</serie><nNF>123</nNF><dhEmi>2025-06-10T14:22:31-03:00</dhEmi><tpEmis>1</tpEmis><tpAmb>1</tpAmb></ide>
        <emit><CNPJ>12345678000195</CNPJ><xNome>MERCADO TESTE LTDA</xNome><IE>111222333444</IE></emit>
        {Item(1, "PÃO DE QUEIJO")}{Item(2, "CAFÉ TORRADO")}
        <total><ICMSTot><vProd>20.00</vProd><vDesc>0.00</vDesc><vOutro>0.00</vOutro><vNF>20.00</vNF><vTotTrib>3.10</vTotTrib></ICMSTot></total>
        <pag><detPag><tPag>01</tPag><vPag>50.00</vPag></detPag><vTroco>30.00</vTroco></pag>
        </infNFe><infNFeSupl><qrCode>{Qr}</qrCode><urlChave>http://127.0.0.1:5080/sefaz/consulta</urlChave></infNFeSupl></NFe>
        <protNFe><infProt><chNFe>{ChaveNfce}</chNFe><cStat>100</cStat><nProt>135250000001234</nProt></infProt></protNFe></nfeProc>
        """;

    /// <summary>
    /// The totals follow itens: vBC, vProd, vNF and the single installment are itens × 10.00, and
    /// vICMS is itens × 1.80, formatted with invariant culture so the decimal point stays a dot.
    /// For 20 items that gives 200.00 and 36.00. Any chaveDoProtocolo other than ChaveNfe makes the
    /// protocol refer to another note.
    /// </summary>
    public static string Nfe(int itens, string infCpl, string chaveDoProtocolo = ChaveNfe) => $"""
        <nfeProc xmlns="http://www.portalfiscal.inf.br/nfe"><NFe><infNFe Id="NFe{ChaveNfe}">
        <ide><mod>55</mod><natOp>VENDA</natOp><serie>1</serie><nNF>456</nNF><dhEmi>2025-06-10T14:22:31-03:00</dhEmi><tpNF>1</tpNF><tpAmb>1</tpAmb></ide>
        <emit><CNPJ>12345678000195</CNPJ><xNome>MERCADO TESTE LTDA</xNome><IE>111222333444</IE>
        <enderEmit><xLgr>RUA DAS FLORES</xLgr><nro>100</nro><xBairro>CENTRO</xBairro><xMun>SAO PAULO</xMun><UF>SP</UF><CEP>01001000</CEP></enderEmit></emit>
        <dest><CPF>12345678909</CPF><xNome>CLIENTE DE TESTE</xNome><enderDest><xLgr>AV BRASIL</xLgr><nro>5</nro><xBairro>JARDIM</xBairro><xMun>CAMPINAS</xMun><UF>SP</UF></enderDest></dest>
        {string.Concat(Enumerable.Range(1, itens).Select(n => Item(n, $"PRODUTO DE TESTE NUMERO {n}")))}
        <total><ICMSTot><vBC>{itens * 10}.00</vBC><vICMS>{(itens * 1.8m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}</vICMS><vProd>{itens * 10}.00</vProd><vNF>{itens * 10}.00</vNF></ICMSTot></total>
        <transp><modFrete>9</modFrete></transp>
        <cobr><dup><nDup>001</nDup><dVenc>2025-07-10</dVenc><vDup>{itens * 10}.00</vDup></dup></cobr>
        <infAdic><infCpl>{infCpl}</infCpl></infAdic>
        </infNFe></NFe>
        <protNFe><infProt><chNFe>{chaveDoProtocolo}</chNFe><cStat>100</cStat><nProt>135250000004567</nProt><dhRecbto>2025-06-10T14:23:00-03:00</dhRecbto></infProt></protNFe></nfeProc>
        """;
}
