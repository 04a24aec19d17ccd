/*
 * Declares the result record for sending service orders, with pending, sent and failure counts,
 * plus two message-only InvalidOperationException subtypes.
 */
using System.Text.Json;

namespace Pdv.Sync.Api;

public sealed record ResultadoEnvioOrdemServico(
    int Pendentes,
    int Enviados,
    int Falhas,
    string Erro = "",
    bool PedidaEnviada = false);

/// <summary>
/// Because both exceptions derive from InvalidOperationException, a handler that catches that base
/// type also catches them.
/// </summary>
public sealed class OrdemServicoSemConexaoException : InvalidOperationException
{
    public OrdemServicoSemConexaoException(string mensagem) : base(mensagem) { }
}

public sealed class OrdemServicoForaDoErpException : InvalidOperationException
{
    public OrdemServicoForaDoErpException(string mensagem) : base(mensagem) { }
}
