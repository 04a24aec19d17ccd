namespace Pdv.Tef.SiTef;

/// <summary>
/// A CliSiTef não está disponível no caminho configurado.
/// </summary>
public sealed class CliSiTefIndisponivelException : Exception
{
    /// <summary>
    /// Carries a reason readable by the operator, such as one returned by the path checks.
    /// </summary>
    public CliSiTefIndisponivelException(string mensagem) : base(mensagem) { }
    public CliSiTefIndisponivelException(string mensagem, Exception interna) : base(mensagem, interna) { }
}
