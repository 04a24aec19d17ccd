/*
 * Exception type, derived from InvalidOperationException, that carries only a message.
 */
namespace Pdv.Sync.Api;

public sealed class ConsignadoForaDoErpException : InvalidOperationException
{
    public ConsignadoForaDoErpException(string mensagem) : base(mensagem) { }
}
