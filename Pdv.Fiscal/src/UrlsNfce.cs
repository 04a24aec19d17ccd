/*
 * Builds the public NFC-e QR Code and consultation addresses for a UF and an environment (tpAmb).
 * Both public methods first resolve the UF through Linha, which reads one row of four addresses
 * from a static table. They then ask EnderecosSefaz.Local, under the NFC-e model, for the "qrcode"
 * or "consulta" key. The table column for production or homologação is used only when that call
 * returns null. The table is only ever read, so calls are independent and can come in any order.
 */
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
        ["AC"] = ("http://www.sefaznet.ac.gov.br/nfce/qrcode", "http://www.hml.sefaznet.ac.gov.br/nfce/qrcode",
                  "http://www.sefaznet.ac.gov.br/nfce/consulta", "http://www.sefaznet.ac.gov.br/nfce/consulta"),
        ["AL"] = ("http://nfce.sefaz.al.gov.br/QRCode/consultarNFCe.jsp", "http://nfce.sefaz.al.gov.br/QRCode/consultarNFCe.jsp",
                  "http://www.sefaz.al.gov.br/nfce/consulta", "http://www.sefaz.al.gov.br/nfce/consulta"),
        ["AM"] = ("http://sistemas.sefaz.am.gov.br/nfceweb/consultarNFCe.jsp", "https://sistemas.sefaz.am.gov.br/nfceweb-hom/consultarNFCe.jsp",
                  "http://www.sefaz.am.gov.br/nfce/consulta", "http://www.sefaz.am.gov.br/nfce/consulta"),
        ["AP"] = ("https://www.sefaz.ap.gov.br/nfce/nfcep.php", "https://www.sefaz.ap.gov.br/nfcehml/nfce.php",
                  "http://www.sefaz.ap.gov.br/nfce/consulta", "http://www.sefaz.ap.gov.br/nfce/consulta"),
        ["CE"] = ("http://nfce.sefaz.ce.gov.br/pages/ShowNFCe.html", "http://nfceh.sefaz.ce.gov.br/pages/ShowNFCe.html",
                  "http://www.sefaz.ce.gov.br/nfce/consulta", "http://www.sefaz.ce.gov.br/nfce/consulta"),
        ["MA"] = ("http://www.nfce.sefaz.ma.gov.br/portal/consultarNFCe.jsp", "http://www.hom.nfce.sefaz.ma.gov.br/portal/consultarNFCe.jsp",
                  "http://www.sefaz.ma.gov.br/nfce/consulta", "http://www.sefaz.ma.gov.br/nfce/consulta"),
        ["MS"] = ("http://www.dfe.ms.gov.br/nfce/qrcode", "http://www.dfe.ms.gov.br/nfce/qrcode",
                  "http://www.dfe.ms.gov.br/nfce/consulta", "http://www.dfe.ms.gov.br/nfce/consulta"),
        ["MT"] = ("http://www.sefaz.mt.gov.br/nfce/consultanfce", "http://homologacao.sefaz.mt.gov.br/nfce/consultanfce",
                  "http://www.sefaz.mt.gov.br/nfce/consultanfce", "http://homologacao.sefaz.mt.gov.br/nfce/consultanfce"),
        ["PA"] = ("https://appnfc.sefa.pa.gov.br/portal/view/consultas/nfce/nfceForm.seam", "https://appnfc.sefa.pa.gov.br/portal-homologacao/view/consultas/nfce/nfceForm.seam",
                  "http://www.sefa.pa.gov.br/nfce/consulta", "http://www.sefa.pa.gov.br/nfce/consulta"),
        ["PB"] = ("http://www.sefaz.pb.gov.br/nfce", "http://www.sefaz.pb.gov.br/nfcehom",
                  "http://www.sefaz.pb.gov.br/nfce/consulta", "http://www.receita.pb.gov.br/nfcehom"),
        ["PE"] = ("http://nfce.sefaz.pe.gov.br/nfce/consulta", "http://nfcehomolog.sefaz.pe.gov.br/nfce/consulta",
                  "http://nfce.sefaz.pe.gov.br/nfce/consulta", "http://nfce.sefaz.pe.gov.br/nfce/consulta"),
        ["PI"] = ("http://www.sefaz.pi.gov.br/nfce/qrcode", "http://www.sefaz.pi.gov.br/nfce/qrcode",
                  "http://www.sefaz.pi.gov.br/nfce/consulta", "http://www.sefaz.pi.gov.br/nfce/consulta"),
        ["RN"] = ("http://nfce.set.rn.gov.br/consultarNFCe.aspx", "http://hom.nfce.set.rn.gov.br/consultarNFCe.aspx",
                  "http://www.set.rn.gov.br/nfce/consulta", "http://www.set.rn.gov.br/nfce/consulta"),
        ["RO"] = ("http://www.nfce.sefin.ro.gov.br/consultanfce/consulta.jsp", "http://www.nfce.sefin.ro.gov.br/consultanfce/consulta.jsp",
                  "http://www.sefin.ro.gov.br/nfce/consulta", "http://www.sefin.ro.gov.br/nfce/consulta"),
        ["RR"] = ("https://www.sefaz.rr.gov.br/nfce/servlet/qrcode", "http://200.174.88.103:8080/nfce/servlet/qrcode",
                  "http://www.sefaz.rr.gov.br/nfce/consulta", "http://www.sefaz.rr.gov.br/nfce/consulta"),
        ["SE"] = ("http://www.nfce.se.gov.br/nfce/qrcode", "http://www.hom.nfe.se.gov.br/nfce/qrcode",
                  "http://www.nfce.se.gov.br/nfce/consulta", "http://www.hom.nfe.se.gov.br/nfce/consulta"),
        ["TO"] = ("http://www.sefaz.to.gov.br/nfce/qrcode", "http://homologacao.sefaz.to.gov.br/nfce/qrcode",
                  "http://www.sefaz.to.gov.br/nfce/consulta", "http://homologacao.sefaz.to.gov.br/nfce/consulta"),
    };

    /// <summary>
    /// Returns the QR Code base address. Example: with Local returning null, QrCode(" sp", 2)
    /// normalizes the UF to "SP" and returns the QrHom column, because tpAmb is not 1.
    /// </summary>
    public static string QrCode(string uf, int tpAmb)
    {
        // Linha runs before the override is checked, so an unknown or empty UF throws
        // InvalidOperationException even when a local address would have been returned.
        var u = Linha(uf);
        // A non-null local address wins for every UF and tpAmb. Otherwise only tpAmb == 1 selects
        // production, and any other value, not just 2, falls to the homologação column.
        return EnderecosSefaz.Local(ModeloFiscal.Nfce, "qrcode") ?? (tpAmb == 1 ? u.QrProd : u.QrHom);
    }

    /// <summary>
    /// Same steps as QrCode, but it uses the "consulta" key and the ConsProd/ConsHom columns. This
    /// gives the address printed as urlChave rather than the QR Code base.
    /// </summary>
    public static string Consulta(string uf, int tpAmb)
    {
        // The UF lookup comes first here too, so a bad UF fails before the local address is
        // consulted.
        var u = Linha(uf);
        // Example: Consulta("PB", 1) with no local address returns the ConsProd column of the PB
        // row. With tpAmb 2 it returns ConsHom, which for PB is on a different host than ConsProd.
        return EnderecosSefaz.Local(ModeloFiscal.Nfce, "consulta") ?? (tpAmb == 1 ? u.ConsProd : u.ConsHom);
    }

    /// <summary>
    /// Null becomes an empty string, and the sigla is trimmed and upper-cased with the invariant
    /// culture. The dictionary compares ordinally, so this normalization is what makes " rs " find
    /// "RS". An empty, null or unlisted sigla throws, and the message quotes the raw argument as it
    /// was passed.
    /// </summary>
    private static (string QrProd, string QrHom, string ConsProd, string ConsHom) Linha(string uf) =>
        Tabela.TryGetValue((uf ?? "").Trim().ToUpperInvariant(), out var linha)
            ? linha
            : throw new InvalidOperationException($"Sem URL do QR Code da NFC-e para a UF '{uf}'.");
}
