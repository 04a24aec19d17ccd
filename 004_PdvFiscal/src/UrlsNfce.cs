namespace Pdv.Fiscal;

/// <summary>
/// URLs públicas da NFC-e por UF e ambiente: a do QR Code e a de consulta pela chave (urlChave).
/// Com <see cref="EnderecosSefaz.EnderecoLocal"/> preenchido, as duas apontam o substituto local.
/// </summary>
public static class UrlsNfce
{
    // UF → (QR Code produção, QR Code homologação, consulta produção, consulta homologação).
    private static readonly Dictionary<string, (string QrProd, string QrHom, string ConsProd, string ConsHom)> Tabela = new(StringComparer.Ordinal)
    {
        ["SP"] = ("https://www.nfce.fazenda.sp.gov.br/NFCeConsultaPublica/Paginas/ConsultaQRCode.aspx",
                  "https://www.homologacao.nfce.fazenda.sp.gov.br/NFCeConsultaPublica/Paginas/ConsultaQRCode.aspx",
                  "https://www.nfce.fazenda.sp.gov.br/consulta", "https://www.homologacao.nfce.fazenda.sp.gov.br/consulta"),
        ["BA"] = ("http://nfe.sefaz.ba.gov.br/servicos/nfce/qrcode.aspx", "http://hnfe.sefaz.ba.gov.br/servicos/nfce/qrcode.aspx",
                  "http://www.sefaz.ba.gov.br/nfce/consulta", "http://hinternet.sefaz.ba.gov.br/nfce/consulta"),
        ["RS"] = ("https://www.sefaz.rs.gov.br/NFCE/NFCE-COM.aspx", "https://www.sefaz.rs.gov.br/NFCE/NFCE-COM.aspx",
                  "http://www.sefaz.rs.gov.br/nfce/consulta", "http://www.sefaz.rs.gov.br/nfce/consulta"),
        ["PR"] = ("http://www.fazenda.pr.gov.br/nfce/qrcode", "http://www.fazenda.pr.gov.br/nfce/qrcode",
                  "http://www.fazenda.pr.gov.br/nfce/consulta", "http://www.fazenda.pr.gov.br/nfce/consulta"),
        ["MG"] = ("https://portalsped.fazenda.mg.gov.br/portalnfce/sistema/qrcode.xhtml", "https://portalsped.fazenda.mg.gov.br/portalnfce/sistema/qrcode.xhtml",
                  "https://portalsped.fazenda.mg.gov.br/portalnfce", "https://portalsped.fazenda.mg.gov.br/portalnfce"),
        ["GO"] = ("https://nfeweb.sefaz.go.gov.br/nfeweb/sites/nfce/danfeNFCe", "https://nfewebhomolog.sefaz.go.gov.br/nfeweb/sites/nfce/danfeNFCe",
                  "http://www.sefaz.go.gov.br/nfce/consulta", "http://www.sefaz.go.gov.br/nfce/consulta"),
        ["RJ"] = ("https://consultadfe.fazenda.rj.gov.br/consultaNFCe/QRCode", "https://consultadfe.fazenda.rj.gov.br/consultaNFCe/QRCode",
                  "http://www.fazenda.rj.gov.br/nfce/consulta", "http://www.fazenda.rj.gov.br/nfce/consulta"),
        ["SC"] = ("https://sat.sef.sc.gov.br/nfce/consulta", "https://hom.sat.sef.sc.gov.br/nfce/consulta",
                  "https://sat.sef.sc.gov.br/nfce/consulta", "https://hom.sat.sef.sc.gov.br/nfce/consulta"),
        ["DF"] = ("http://www.fazenda.df.gov.br/nfce/qrcode", "http://www.fazenda.df.gov.br/nfce/qrcode",
                  "http://www.fazenda.df.gov.br/nfce/consulta", "http://www.fazenda.df.gov.br/nfce/consulta"),
        ["ES"] = ("http://app.sefaz.es.gov.br/ConsultaNFCe/qrcode.aspx", "http://homologacao.sefaz.es.gov.br/ConsultaNFCe/qrcode.aspx",
                  "http://www.sefaz.es.gov.br/nfce/consulta", "http://www.sefaz.es.gov.br/nfce/consulta"),
    };

    public static string QrCode(string uf, int tpAmb)
    {
        var u = Linha(uf);
        return EnderecosSefaz.Local(ModeloFiscal.Nfce, "qrcode") ?? (tpAmb == 1 ? u.QrProd : u.QrHom);
    }

    public static string Consulta(string uf, int tpAmb)
    {
        var u = Linha(uf);
        return EnderecosSefaz.Local(ModeloFiscal.Nfce, "consulta") ?? (tpAmb == 1 ? u.ConsProd : u.ConsHom);
    }

    private static (string QrProd, string QrHom, string ConsProd, string ConsHom) Linha(string uf) =>
        Tabela.TryGetValue((uf ?? "").Trim().ToUpperInvariant(), out var linha)
            ? linha
            : throw new InvalidOperationException($"Sem URL do QR Code da NFC-e para a UF '{uf}'.");
}
