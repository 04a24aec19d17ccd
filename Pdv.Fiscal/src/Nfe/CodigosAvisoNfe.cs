/*
 * Fixed warning code strings; being const, their values are compiled into every caller that
 * references them.
 */
namespace Pdv.Fiscal.Nfe;

public static class CodigosAvisoNfe
{
    public const string EmailOmitido = "EMAIL_OMITIDO";

    public const string AjusteArredondamento = "AJUSTE_ARREDONDAMENTO";

    public const string AutXmlPadrao = "AUTXML_PADRAO";

    public const string NcmZerado = "NCM_ZERADO";

    public const string EntregaIgualDestinatario = "ENTREGA_IGUAL_DESTINATARIO";
}
