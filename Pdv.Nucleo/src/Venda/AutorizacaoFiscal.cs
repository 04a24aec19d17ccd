namespace Pdv.Nucleo.Venda;

/// <summary>
/// Regras puras de autorização: se o fiscal tem permissão para a função e se o percentual de
/// desconto está dentro do máximo dele.
/// </summary>
public static class AutorizacaoFiscal
{
    /// <summary>Null se o fiscal pode; caso contrário, a mensagem de recusa.</summary>
    public static string? Recusar(FiscalCaixa fiscal, FuncaoFiscal funcao, decimal percentualDesconto = 0m)
    {
        // Both cancel functions check the same flag, FlgCancelaVenda. Any function not listed here
        // (the one Rotulo labels "LIBERAÇÃO DE CLIENTE") always returns null, meaning allowed.
        return funcao switch
        {
            FuncaoFiscal.CancelarCupom => fiscal.FlgCancelaVenda ? null : "Fiscal sem permissão para cancelar cupom!",
            FuncaoFiscal.CancelarItem => fiscal.FlgCancelaVenda ? null : "Fiscal sem permissão para cancelar item!",
            FuncaoFiscal.Desconto => !fiscal.FlgDescontoCupom
                ? "Fiscal sem permissão para dar desconto!"
                : percentualDesconto <= fiscal.ValPercMaximoDesconto
                    ? null
                    : "Percentual de desconto nao permitido para esse FISCAL!",
            FuncaoFiscal.Fechamento => fiscal.FlgImprimeFechamento ? null : "Fiscal sem permissão para fazer fechamento!",
            FuncaoFiscal.Sangria => fiscal.FlgSangria ? null : "Fiscal sem permissão para fazer sangria!",
            FuncaoFiscal.AbrirGaveta => fiscal.FlgAbrirGaveta ? null : "Fiscal sem permissão para abrir a gaveta!",
            _ => null,
        };
    }

    /// <summary>O nome da função, em maiúsculas.</summary>
    public static string Rotulo(FuncaoFiscal funcao) => funcao switch
    {
        FuncaoFiscal.CancelarCupom => "CANCELAR CUPOM",
        FuncaoFiscal.CancelarItem => "CANCELAR ITEM",
        FuncaoFiscal.Desconto => "DESCONTO",
        FuncaoFiscal.Fechamento => "FECHAMENTO",
        FuncaoFiscal.Sangria => "SANGRIA",
        FuncaoFiscal.AbrirGaveta => "ABRIR GAVETA",
        _ => "LIBERAÇÃO DE CLIENTE",
    };
}
