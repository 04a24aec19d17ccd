using System.Reflection;
using System.Xml;
using System.Xml.Schema;

namespace Pdv.Fiscal;

//  Confere o lote contra os XSDs oficiais da SEFAZ, embutidos no assembly
//  (Schemas/NFe), antes de mandar o lote.
public static class ValidadorSchemaNfce
{
    const string Prefixo = "Pdv.Fiscal.Schemas.NFe.";
    const string Raiz = "enviNFe_v4.00.xsd";

    //  Quantos erros entram na mensagem mostrada ao caixa.
    const int ErrosNaMensagem = 5;

    //  Os schemas sao compilados uma unica vez, na primeira conferencia.
    static readonly Lazy<XmlSchemaSet> Esquemas =
        new(Carregar, LazyThreadSafetyMode.ExecutionAndPublication);

    //  Lista vazia significa que o lote passou sem uma unica reclamacao. Cada
    //  erro vem precedido do caminho do elemento em que ocorreu.
    public static IReadOnlyList<string> ValidarLote(string enviNfe)
    {
        // Both lists belong to this call, so concurrent validations share only the compiled schema
        // set.
        var erros   = new List<string>();
        var caminho = new List<string>();
        var config = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = Esquemas.Value,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };

        config.ValidationEventHandler += (_, e) =>
        {
            // Warnings are ignored; only errors count toward the message and the empty-list
            // result.
            if (e.Severity == XmlSeverityType.Error)
                erros.Add(Onde(caminho) + e.Message);
        };

        try
        {
            // XmlReader.Create does the validation while reading, so the loop must read to the end
            // for every error to be reported.
            using var leitor = XmlReader.Create(new StringReader(enviNfe), config);
            while (leitor.Read())
            {
                // Empty elements never raise EndElement, so pushing them would leave the path one
                // level too deep.
                if (leitor.NodeType == XmlNodeType.Element && !leitor.IsEmptyElement)
                    caminho.Add(leitor.LocalName == "det"
                                && leitor.GetAttribute("nItem") is { } n
                        ? "det nItem " + n
                        : leitor.LocalName);
                else if (leitor.NodeType == XmlNodeType.EndElement && caminho.Count > 0)
                    caminho.RemoveAt(caminho.Count - 1);
            }
        }
        catch (XmlException ex)
        {
            // Malformed XML stops the reading at the first problem, so this adds at most one
            // error, after any schema errors already found.
            erros.Add(Onde(caminho) + ex.Message);
        }

        return erros;
    }

    //  Para o gravador: traduz o que o .NET reclama e decide se manda pra SEFAZ.
    //  Devolve a mensagem que explica ao caixa, ou null quando passou.
    public static string? ConferirAntesDeEnviar(string enviNfe)
        => ConferirAntesDeEnviar(enviNfe, "NFC-e");

    public static string? ConferirAntesDeEnviar(string enviNfe, string documento)
    {
        IReadOnlyList<string> erros;
        // A failure to validate, such as an unreadable schema, lets the batch through; only
        // OutOfMemoryException propagates.
        try { erros = ValidarLote(enviNfe); }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }

        if (erros.Count == 0) return null;

        var trechos = erros.Take(ErrosNaMensagem).Select(e => "- " + e);
        // With 8 errors the message lists 5 and ends with "- e mais 3 erro(s).".
        var resto = erros.Count > ErrosNaMensagem
            ? Environment.NewLine + "- e mais " + (erros.Count - ErrosNaMensagem) + " erro(s)."
            : "";

        // The note about the old terminal is only added for the default document name.
        var legado = documento == "NFC-e"
            ? " (a mesma conferência do PDV antigo)"
            : "";
        return "A " + documento + " não foi transmitida: o XML não passou na validação do schema da SEFAZ"
               + legado + ". Confira no ERP o cadastro fiscal do item e da loja e transmita novamente."
               + Environment.NewLine + Environment.NewLine
               + string.Join(Environment.NewLine, trechos)
               + resto;
    }

    // Caminho do elemento em que o erro ocorreu, sem os envelopes do lote;
    // vazio quando nao sobra nada.
    static string Onde(List<string> caminho)
    {
        // Only leading envelope names are dropped; an NFe or infNFe nested deeper stays in the
        // path.
        var em = string.Join(" > ", caminho.SkipWhile(n => n is "enviNFe" or "NFe" or "infNFe"));
        return em.Length == 0 ? "" : em + ": ";
    }

    static XmlSchemaSet Carregar()
    {
        var set = new XmlSchemaSet();
        // O resolver entra no conjunto tambem: e ele que acha os XSDs
        // importados (xmldsig, tiposBasico) durante a compilacao.
        var resolver = new ResolvedorEmbutido();
        set.XmlResolver = resolver;
        var leitura = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = resolver,
            CloseInput = true,
        };

        // The base URI gives the imports of the root a pdv-xsd address for the resolver to work
        // from.
        using (var leitor = XmlReader.Create(
                   Abrir(Raiz), leitura, "pdv-xsd:///" + Raiz))
        {
            // Only the root is added; the imported XSDs come in through the resolver while it is
            // being read and compiled.
            set.Add(null, leitor);
        }

        // Compile runs inside the Lazy, so a missing resource or a bad schema fails this first
        // access.
        set.Compile();
        return set;
    }

    static Stream Abrir(string arquivo)
        => typeof(ValidadorSchemaNfce).Assembly.GetManifestResourceStream(Prefixo + arquivo)
           ?? throw new InvalidOperationException("XSD '" + arquivo + "' não embutido no Pdv.Fiscal.");

    //  Os xs:import dos XSDs da SEFAZ apontam para arquivos no mesmo
    //  diretorio (xmldsig-core-schema_v1.01.xsd, tiposBasico_v4.00.xsd).
    //  Toda referencia vira pdv-xsd:///<arquivo> e e aberta a partir do
    //  recurso embutido de mesmo nome.
    sealed class ResolvedorEmbutido : XmlResolver
    {
        /// <summary>
        /// Only the file name is kept, so every import resolves to a resource in the same embedded
        /// folder, whatever directory it names.
        /// </summary>
        public override Uri ResolveUri(Uri? baseUri, string? relativeUri)
            => new("pdv-xsd:///" + Path.GetFileName(relativeUri ?? ""));

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            => Abrir(Path.GetFileName(absoluteUri.AbsolutePath));
    }
}
