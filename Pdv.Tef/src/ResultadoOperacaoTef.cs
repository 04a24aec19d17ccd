namespace Pdv.Tef;

/// <summary>
/// Desfecho de uma operação que não é a venda — confirmação, estorno, desfazimento,
/// resolução de pendência, operações administrativas.
/// </summary>
public sealed record ResultadoOperacaoTef(
    bool Ok, string Mensagem = "", bool Pendente = false, bool EmAndamento = false,
    bool JaAvisado = false, PendenciaHostTef PendenciaHost = null,
    bool EfetivadaNoHost = false)
{
    /// <summary>
    /// Shared instance of a bare success: Ok is true, the message is empty and every other flag is
    /// false, so it carries no pending sale.
    /// </summary>
    public static ResultadoOperacaoTef Sucesso { get; } = new(true);
}
