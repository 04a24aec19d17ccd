namespace Pdv.Nucleo.Venda;

/// <summary>
/// O fiscal (tabela <c>FISCAIS</c>) cuja senha libera as operações protegidas do caixa:
/// cancelar o cupom ou um item, dar desconto, fazer o fechamento, a sangria e abrir a gaveta.
/// </summary>
public sealed record FiscalCaixa(
    long CodFiscal,
    string Nome,
    bool FlgCancelaVenda,
    bool FlgDescontoCupom,
    decimal ValPercMaximoDesconto,
    bool FlgImprimeFechamento,
    bool FlgSangria,
    bool FlgAbrirGaveta);
