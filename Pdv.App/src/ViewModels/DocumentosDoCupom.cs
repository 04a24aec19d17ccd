namespace Pdv.App.ViewModels;

/// <summary>Textos do chip dos documentos (orçamentos, pré-vendas, consignados) faturados no cupom.</summary>
public static class DocumentosDoCupom
{
    /// <summary>"1 DOCUMENTO", "3 DOCUMENTOS"; vazio sem documento.</summary>
    public static string TextoDoChip(IReadOnlyList<DocumentoImportadoNoCupom> docs) => docs.Count switch
    {
        0 => "",
        1 => "1 DOCUMENTO",
        var n => n + " DOCUMENTOS",
    };

    /// <summary>Título da lista: o tipo quando todos são do mesmo tipo.</summary>
    public static string TituloDoFlyout(IReadOnlyList<DocumentoImportadoNoCupom> docs) =>
        docs.Select(d => d.Tipo).Distinct().Count() == 1
            ? "Faturado(s) neste cupom: " + docs[0].Tipo
            : "Documentos faturados neste cupom";

    /// <summary>O nome do tipo do documento de origem ("O", "P", "C").</summary>
    public static string Tipo(string tipo) => tipo switch
    {
        "P" => "PRÉ-VENDA",
        "C" => "CONSIGNADO",
        _ => "ORÇAMENTO",
    };
}
