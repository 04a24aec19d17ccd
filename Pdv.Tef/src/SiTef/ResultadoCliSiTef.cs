namespace Pdv.Tef.SiTef;

/// <summary>
/// Retorno de uma chamada à DLL. Cada falha que não partiu da DLL sai como falha, nunca como um
/// código de retorno da DLL que não tenha acontecido.
/// </summary>
public sealed record ResultadoCliSiTef
{
    public FalhaCliSiTef Falha { get; init; } = FalhaCliSiTef.Nenhuma;

    public int Retorno { get; init; }

    /// <summary>Para o log e para a tela.</summary>
    public string Mensagem { get; init; } = "";

    /// <summary>Separa no log o que partiu da DLL do que nem chegou a ela.</summary>
    public bool ChegouNaDll => Falha == FalhaCliSiTef.Nenhuma;

    public static ResultadoCliSiTef DaDll(int retorno) => new() { Retorno = retorno };

    /// <summary>
    /// Retorno defaults to zero, so callers should check Falha before reading it.
    /// </summary>
    public static ResultadoCliSiTef Falhou(FalhaCliSiTef falha, string mensagem, int retorno = 0) =>
        new() { Falha = falha, Mensagem = mensagem, Retorno = retorno };
}
