/*
 * Immutable payment-method row; the last four fields fall back to zero, empty string or false when
 * not supplied.
 */
namespace Pdv.Dados.Repositorios;

public sealed record FormaPagamento(
    long CodForma,
    string DesForma,
    int TpoForma,
    bool FlgBloqueiaTroco,
    bool FlgObrigaInformarCliente,
    bool ImprimeRecibo,
    int QtdDiasVencer,
    decimal PerDesconto,
    decimal PerAcrescimo,
    long CodCidadePix = 0,
    string ChavePix = "",
    string NomeBeneficiario = "",
    bool FlgObrigaInformarTaxaCartao = false);
