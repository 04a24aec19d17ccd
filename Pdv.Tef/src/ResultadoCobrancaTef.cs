/*
 * Holds a TEF charge outcome with its status, message and optional host pendency.
 */
namespace Pdv.Tef;

public sealed record ResultadoCobrancaTef(
    SituacaoTef Situacao,
    string Mensagem = "",
    bool JaAvisado = false,
    PendenciaHostTef? PendenciaHost = null)
{
    /// <summary>
    /// True only when the situation is Aprovada.
    /// </summary>
    public bool Aprovada => Situacao == SituacaoTef.Aprovada;
}
