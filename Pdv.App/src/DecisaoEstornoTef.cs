namespace Pdv.App;

/// <summary>
/// O que o estorno TEF do cancelamento decidiu e desfez.
///
/// <para><c>Prosseguir</c> diz se o cancelamento segue, <c>Estornou</c> diz se algum
/// pagamento foi desfeito e <c>AvisoAoConcluir</c> é o aviso a mostrar ao concluir o
/// cancelamento.</para>
/// </summary>
public sealed record DecisaoEstornoTef(bool Prosseguir, bool Estornou, string AvisoAoConcluir)
{
    /// <summary>Sem TEF: prossegue, sem estorno e sem aviso.</summary>
    public static DecisaoEstornoTef SemTef { get; } = new(true, false, "");
}
