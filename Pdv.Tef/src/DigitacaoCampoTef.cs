namespace Pdv.Tef;

/// <summary>Igual ao de <see cref="EscolhaMenuTef"/>, para um campo digitado: o
/// operador digitou, cancelou ou voltou à tela anterior.</summary>
public readonly record struct DigitacaoCampoTef(DesfechoTelaTef Desfecho, string Texto)
{
    /// <summary>
    /// Texto is always empty on cancel and on going back, so Desfecho, not the text, is what tells
    /// these apart from an entry.
    /// </summary>
    public static DigitacaoCampoTef Cancelou => new(DesfechoTelaTef.Cancelou, "");
    public static DigitacaoCampoTef Voltou => new(DesfechoTelaTef.Voltou, "");
    /// <summary>
    /// Null text becomes empty, so Texto is never null and callers can use it without a null check.
    /// </summary>
    public static DigitacaoCampoTef Digitou(string texto) => new(DesfechoTelaTef.Respondeu, texto ?? "");
}
