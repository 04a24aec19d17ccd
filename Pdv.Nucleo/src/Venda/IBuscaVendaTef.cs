/*
 * Looks up a card (TEF) sale by reference and returns a nullable id; cancellable.
 */
namespace Pdv.Nucleo.Venda;

public interface IBuscaVendaTef
{
    Task<long?> AcharVendaAsync(ReferenciaVendaTef referencia, CancellationToken ct = default);
}
