/*
 * Immutable record holding a reversal's kind, voucher number, amount and client code.
 */
namespace Pdv.Nucleo.Venda;

public sealed record EstornoCancelamento(
    TipoEstornoCancelamento Tipo,
    long NumVoucher,
    decimal Valor,
    long CodCliente);
