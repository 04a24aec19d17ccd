namespace Pdv.Tef;

/// <summary>
/// O que aconteceu num menu do TEF: o operador escolheu uma opção, cancelou ou
/// voltou à tela anterior.
/// </summary>
public readonly record struct EscolhaMenuTef(DesfechoTelaTef Desfecho, int Indice)
{
    /// <summary>
    /// Indice is -1 whenever the outcome is not Respondeu. Check Desfecho before using Indice as a
    /// position in the list.
    /// </summary>
    public static EscolhaMenuTef Cancelou => new(DesfechoTelaTef.Cancelou, -1);
    public static EscolhaMenuTef Voltou => new(DesfechoTelaTef.Voltou, -1);
    /// <summary>
    /// The index is not checked here. The caller must make sure it falls inside the list of
    /// options.
    /// </summary>
    public static EscolhaMenuTef Escolheu(int indice) => new(DesfechoTelaTef.Respondeu, indice);
}
