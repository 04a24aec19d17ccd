/*
 * Names the field-type codes the CliSiTef library reports, so code reading tipoCampo from Continua
 * can compare against names instead of raw numbers. As const ints rather than an enum, they match
 * that int directly and unknown codes need no cast; their values are copied into callers at
 * compile time, so changing one means rebuilding dependents.
 */
namespace Pdv.Tef.SiTef;

/// <summary>Códigos de tipo de campo devolvidos pelo CliSiTef.</summary>
public static class TipoCampoCliSiTef
{
    /// <summary>
    /// Each code appears once, so a switch over these constants has no duplicate cases.
    /// </summary>
    public const int Modalidade = 100;
    public const int DataHoraHost = 105;
    public const int IdCarteiraDigital = 106;
    public const int NomeCarteiraDigital = 107;
    public const int ModalidadeCancelamento = 110;
    public const int TextoModalidadeCancelamento = 111;
    public const int TextoCancelamentoCupom = 112;
    public const int ViaCliente = 121;
    public const int ViaCaixa = 122;
    public const int TipoComprovante = 123;
    public const int TrocoOuSaque = 130;
    public const int Instituicao = 131;
    public const int TipoCartao = 132;
    public const int NsuSiTef = 133;
    public const int NsuHost = 134;
    public const int CodigoAutorizacao = 135;
    public const int ValorACancelar = 146;
    public const int ValorCancelado = 147;
    public const int NomeInstituicao = 156;
    public const int CodigoRede = 158;
    /// <summary>
    /// Pending-transaction codes span 160 to 164, 210, 211 and 1319, so no single numeric range
    /// covers them.
    /// </summary>
    public const int PendenciaCupomFiscal = 160;
    public const int PendenciaNumeroPagamento = 161;
    public const int PendenciaDataFiscal = 163;
    public const int PendenciaHoraFiscal = 164;
    public const int PendenciaQuantidade = 210;
    public const int PendenciaFuncaoOriginal = 211;
    public const int PendenciaValorOriginal = 1319;
    public const int Supervisor = 500;
    public const int TaxaServico = 504;
    public const int Parcelas = 505;
    public const int DataDocumentoACancelar = 515;
    public const int NumeroDocumentoACancelar = 516;
    public const int StringQrCode = 584;
    public const int CnpjCredenciadora = 950;
    public const int BandeiraNfce = 951;
    public const int AutorizacaoNfce = 952;
    public const int UltimosDigitosCartao = 1190;
    public const int NsuHostCancelado = 1321;
    public const int CodigoResposta = 2010;
    public const int DicaDeFormato = 2355;
    public const int Desconto = 4029;
    /// <summary>
    /// Field code 4128 differs from the command ComandoCliSiTef.RodapeQrCode, which is 52, so check
    /// whether comando or tipoCampo is being matched.
    /// </summary>
    public const int RodapeQrCode = 4128;
    public const int EndToEndPix = 4249;
    public const int EventoConfirmaCancelamento = 5013;
}
