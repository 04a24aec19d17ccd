using System;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Pagamento vindo do "humano" (proprietário do orçamento). Porta de <c>SalvarOrcamento.PagamentoOrcamento</c> do Delphi.
/// </summary>
public sealed record PagamentoOrcamento(
    long CodForma,
    string DesForma,
    int TpoForma,
    decimal ValPagamento,
    DateTime DtaVencimento,
    int NumDias,
    int NumParcela,
    int QtdMeses,
    decimal ValTroco,
    bool FlgBloqueiaTroco = false,
    bool FlgObrigaInformarCliente = false,
    bool ImprimeRecibo = false,
    long CodPagamentoErp = 0);
