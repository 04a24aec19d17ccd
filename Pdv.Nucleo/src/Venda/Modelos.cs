/*
 * Two immutable positional records with value-based equality and no logic of their own, one
 * describing items and one describing payments.
 */
using System;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Subtotal and Total are stored as given, since nothing here derives them from quantity, prices,
/// discounts or surcharge.
/// </summary>
public sealed record VendaCaixaItem(
    long CodItem,
    long CodProduto,
    string CodInterno,
    string CodEan,
    string Descricao,
    string Unidade,
    decimal Quantidade,
    decimal ValorUnitario,
    decimal DescontoUnitario,
    decimal DescontoVenda,
    decimal AcrescimoVenda,
    decimal Subtotal,
    decimal Total);

/// <summary>
/// The last three parameters default to false and zero, so callers may omit them.
/// </summary>
public sealed record VendaCaixaPagamento(
    long CodPagamento,
    long CodFormaPagamento,
    string Forma,
    int TipoForma,
    decimal Valor,
    DateTime Vencimento,
    int Parcela,
    decimal Troco,
    string Autorizacao,
    string SmartTefPaymentId,
    bool ImprimeRecibo = false,
    int QtdMeses = 0,
    long CodCliente = 0);
