using Pdv.Nucleo.Venda;
using System.Globalization;

namespace Pdv.App.ViewModels;

// Lado de exibição da grade de parcelas: textos com a cultura daqui.
public sealed class FormaGradeItem
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public FormaGradeItem(FormaIncluida forma)
    {
        Forma = forma;
        DiasTexto = forma.QtdDias.ToString(PtBr);
        ValorTexto = forma.ValRecebido.ToString("#,##0.00", PtBr);
        // The slash-separated pattern is fixed, but no culture is passed, so the separator comes
        // from the current culture.
        VencimentoTexto = forma.DtaVencimento.ToString("dd/MM/yyyy");
    }

    public FormaIncluida Forma { get; }
    public string DesForma => Forma.DesForma;
    public string DiasTexto { get; set; }
    public string ValorTexto { get; set; }
    public string VencimentoTexto { get; set; }

    // '—' quando esta forma específica não teve desconto/acréscimo de parcelamento.
    public string DescontoTexto => Forma.ValDescontoForma > 0m
        ? Forma.ValDescontoForma.ToString("#,##0.00", PtBr)
        : "—";

    public string AcrescimoTexto => Forma.ValAcrescimoForma > 0m
        ? Forma.ValAcrescimoForma.ToString("#,##0.00", PtBr)
        : "—";
}
