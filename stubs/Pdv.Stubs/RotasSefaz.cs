// Stand-in for the SEFAZ web services (NF-e/NFC-e layout 4.00, SOAP 1.2), at /sefaz/{nfe|nfce}/{service}:
// NFeAutorizacao4, NFeRetAutorizacao4, NFeConsultaProtocolo4, NFeStatusServico4, NFeRecepcaoEvento4.
// The PDV is pointed here by EnderecosSefaz.EnderecoLocal (appsettings Enderecos:Sefaz). The state
// (keys, protocols, receipts, events) lives in EstadoSefaz.De(app), in memory, one per server.
using System.Xml;

namespace Pdv.Stubs;

public static class RotasSefaz
{
    public static void Mapear(WebApplication app)
    {
        var e = EstadoSefaz.De(app);
        // Any request is accepted here without a client certificate, whereas the real SEFAZ
        // services require an ICP-Brasil certificate in the TLS handshake.
        app.MapPost("/sefaz/{modelo}/{servico}", async (string servico, HttpRequest pedido) =>
        {
            using var leitor = new StreamReader(pedido.Body);
            var corpo = await leitor.ReadToEndAsync();
            var envelope = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            try { envelope.LoadXml(corpo); }
            catch (XmlException) { return Results.BadRequest("SOAP ilegível."); }
            var dados = envelope.GetElementsByTagName("nfeDadosMsg").OfType<XmlElement>().FirstOrDefault()
                ?.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (dados is null) return Results.BadRequest("Sem nfeDadosMsg.");

            string? retorno = (servico, dados.LocalName) switch
            {
                ("NFeAutorizacao4", "enviNFe") => e.Autorizar(dados),
                ("NFeRetAutorizacao4", "consReciNFe") => e.ConsultarRecibo(dados),
                ("NFeConsultaProtocolo4", "consSitNFe") => e.Consultar(dados),
                ("NFeStatusServico4", "consStatServ") => EstadoSefaz.Status(dados),
                ("NFeRecepcaoEvento4", "envEvento") => e.Evento(dados),
                _ => null,
            };
            if (retorno is null) return Results.NotFound();
            var resposta = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>"
                + $"<nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/{servico}\">{retorno}</nfeResultMsg>"
                + "</soap:Body></soap:Envelope>";
            return Results.Text(resposta, "application/soap+xml; charset=utf-8");
        });
    }
}
