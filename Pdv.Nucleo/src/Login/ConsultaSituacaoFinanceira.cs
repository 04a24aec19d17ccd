/*
 * DiaVencimento is nullable, so an absent due day reads as null.
 */
namespace Pdv.Nucleo.Login;

public sealed record ConsultaSituacaoFinanceira(int? DiaVencimento);
