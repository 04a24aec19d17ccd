using System;

namespace Pdv.Sync.Api;

/// <summary>O balanço de um envio de pré-vendas pendentes.</summary>
public sealed record ResultadoEnvioPreVenda(int Pendentes, int Enviados, int Falhas, string Erro = "", string Aviso = "");

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch this one.
/// </summary>
public sealed class PreVendaForaDoErpException : InvalidOperationException
{
    public PreVendaForaDoErpException(string mensagem) : base(mensagem)
    {
    }
}
