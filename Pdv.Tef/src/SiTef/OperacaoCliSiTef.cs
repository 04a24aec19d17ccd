namespace Pdv.Tef.SiTef;

using System;

/// <summary>
/// Um pedido à CliSiTef: o que vai na chamada da função e o que o loop da CliSiTef
/// precisa fazer no meio dela.
/// </summary>
public sealed record OperacaoCliSiTef
{
    public FuncaoCliSiTef Funcao { get; init; }

    /// <summary>Valor da operação; nulo quando a função não tem valor.</summary>
    public decimal? Valor { get; init; }

    public string CupomFiscal { get; init; } = "";
    public string DataFiscal { get; init; } = "";
    public string HoraFiscal { get; init; } = "";
    public string Operador { get; init; } = "";
    public string ParamAdic { get; init; } = "";

    public bool Administrativa { get; init; }

    /// <summary>
    /// Null leaves the number of installments unset.
    /// </summary>
    public int? ParcelasPadrao { get; init; }

    public bool QrCodeNaTela { get; init; }

    /// <summary>
    /// Callbacks run from inside the CliSiTef loop while the function call is still in progress.
    /// </summary>
    public Action? AoReceberCancelamento { get; init; }

    public Action<int>? AoReceberReimpressao { get; init; }

    public string TextoDoAguardo { get; init; } = "";

    public OperacaoCliSiTef() { }
}
