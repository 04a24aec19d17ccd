namespace Pdv.Tef.SiTef;

/// <summary>
/// Parametros de <c>FinalizaFuncaoSiTefInterativo</c>.
/// </summary>
public sealed record FinalizacaoCliSiTef(
    bool Confirma,
    string CupomFiscal,
    string DataFiscal,
    string HoraFiscal,
    string ParamAdic = "");
