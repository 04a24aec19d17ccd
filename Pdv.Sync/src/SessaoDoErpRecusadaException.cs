/*
 * Exception type, derived from InvalidOperationException, used when the server refuses the
 * session.
 */
namespace Pdv.Sync.Api;

public sealed class SessaoDoErpRecusadaException : InvalidOperationException
{
    public SessaoDoErpRecusadaException(string mensagem) : base(mensagem) { }
}
