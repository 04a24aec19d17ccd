/*
 * Immutable value-equality record grouping doubles, a DateOnly, integer counters and string
 * identifiers.
 */
using System;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// The final two arguments are optional, defaulting to null and false.
/// </summary>
public sealed record PagamentoVendaNfe(
    long CodFormaPagamento,
    int TpoForma,
    string DesForma,
    double ValPagamento,
    double ValTroco,
    System.DateOnly DtaVencimento,
    int NumDias,
    int NumParcela,
    int QtdMeses,
    string NumTransacao,
    string CnpjAdministradora,
    string Bandeira,
    string CodAutorizacaoCartao,
    long? CodOperadoraCartao,
    string TefPaymentId,
    int? NumTefProvedor = null,
    bool FlgTefEstornado = false);
