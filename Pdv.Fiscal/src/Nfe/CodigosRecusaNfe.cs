/*
 * Rejection codes held as string constants, in two short numbered series followed by descriptive
 * upper-snake codes. Being const, each value is copied into every referencing assembly at compile
 * time, so changing a value needs those callers rebuilt. Most values repeat their member name, but
 * several do not, so stored or logged codes must be matched by the string value.
 */
namespace Pdv.Fiscal.Nfe;

public static class CodigosRecusaNfe
{
    /// <summary>
    /// The V series runs from V01 to V19 without gaps, and each value equals its member name.
    /// </summary>
    public const string V01 = "V01";
    public const string V02 = "V02";
    public const string V03 = "V03";
    public const string V04 = "V04";
    public const string V05 = "V05";
    public const string V06 = "V06";
    public const string V07 = "V07";
    public const string V08 = "V08";
    public const string V09 = "V09";
    public const string V10 = "V10";
    public const string V11 = "V11";
    public const string V12 = "V12";
    public const string V13 = "V13";
    public const string V14 = "V14";
    public const string V15 = "V15";
    public const string V16 = "V16";
    public const string V17 = "V17";
    public const string V18 = "V18";
    public const string V19 = "V19";

    /// <summary>
    /// The B series is continuous from B1 to B8, then jumps to B11, B13 to B15, B17 and B19 to B21.
    /// Any other B number has no constant here, so using one needs a new field.
    /// </summary>
    public const string B1 = "B1";
    public const string B2 = "B2";
    public const string B3 = "B3";
    public const string B4 = "B4";
    public const string B5 = "B5";
    public const string B6 = "B6";
    public const string B7 = "B7";
    public const string B8 = "B8";

    public const string B11 = "B11";

    public const string B13 = "B13";
    public const string B14 = "B14";
    public const string B15 = "B15";
    public const string B17 = "B17";
    public const string B19 = "B19";
    public const string B20 = "B20";
    public const string B21 = "B21";

    /// <summary>
    /// From here on, values are descriptive upper-snake strings instead of series numbers.
    /// </summary>
    public const string AmbienteDivergente = "AMBIENTE_DIVERGENTE";
    public const string IbptUf = "IBPT_UF";
    public const string ClassTribAusente = "CLASS_TRIB_AUSENTE";

    public const string CertificadoNaoA1 = "CERTIFICADO_NAO_A1";

    public const string LojaSemModuloFiscal = "LOJA_SEM_MODULO_FISCAL";

    public const string NaturezaAusente = "NATUREZA_AUSENTE";

    public const string DestDocumento = "DEST_DOCUMENTO";
    public const string DestEndereco = "DEST_ENDERECO";
    public const string DestMunicipioUf = "DEST_MUNICIPIO_UF";
    public const string DestIndicadorIe = "DEST_INDICADOR_IE";
    public const string DestIeObrigatoria = "DEST_IE_OBRIGATORIA";
    /// <summary>
    /// The value reads DEST_IND9_CONSUMIDOR_FINAL, not the member name; the next two members differ
    /// from their names in the same way.
    /// </summary>
    public const string DestNaoContribuinteSemConsumidorFinal = "DEST_IND9_CONSUMIDOR_FINAL";
    public const string DestIsentoInterestadual = "DEST_IND2_INTERESTADUAL";
    public const string RetiradaSemConsumidorFinal = "RETIRADA_CONSUMIDOR_FINAL";
    public const string CfopInvalido = "CFOP_INVALIDO";
    public const string CfopDestino = "CFOP_DESTINO";
    public const string CfopForaDaV1 = "CFOP_FORA_V1";
    public const string LimiteDoLeiaute = "LIMITE_LEIAUTE";
    public const string PagamentoInvalido = "PAGAMENTO_INVALIDO";
    public const string FaturaNaoFecha = "FATURA_NAO_FECHA";
    /// <summary>
    /// The value is the shorter CNF_INVALIDO, not the member name.
    /// </summary>
    public const string CodigoNumericoInvalido = "CNF_INVALIDO";
    public const string TransporteInvalido = "TRANSPORTE_INVALIDO";
    public const string EntregaEndereco = "ENTREGA_ENDERECO";
    public const string EntregaDocumento = "ENTREGA_DOCUMENTO";
    public const string EntregaMunicipioUf = "ENTREGA_MUNICIPIO_UF";
    public const string EntregaOutraUf = "ENTREGA_OUTRA_UF";
    public const string EntregaComRetirada = "ENTREGA_COM_RETIRADA";

    /// <summary>
    /// The value INDICADOR_PRESENCA drops the member name's recusado suffix.
    /// </summary>
    public const string IndPresRecusado = "INDICADOR_PRESENCA";

    public const string RetiradaNaoPresencial = "RETIRADA_NAO_PRESENCIAL";

    public const string ForaDoSchema = "FORA_DO_SCHEMA";

    public const string ConferenciaRegistro = "CONFERENCIA_REGISTRO";
}
