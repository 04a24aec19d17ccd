namespace Pdv.Fiscal;

/// <summary>Resultado de um lote de retransmissão de contingência.</summary>
/// <param name="Regularizadas">Notas que receberam protocolo.</param>
/// <param name="Rejeitadas">Notas rejeitadas.</param>
/// <param name="SefazIndisponivel">A SEFAZ não respondeu.</param>
/// <param name="Recados">Mensagens do lote.</param>
public sealed record ResultadoRetransmissao(
    int Regularizadas,
    int Rejeitadas,
    bool SefazIndisponivel,
    IReadOnlyList<string> Recados)
{
    /// <summary>Pendentes sem XML.</summary>
    public int SemXml { get; init; }

    /// <summary>Notas cuja situação ficou indeterminada.</summary>
    public int Indeterminadas { get; init; }

    /// <summary>Pendentes sem XML nas pastas do legado.</summary>
    public int SemXmlDoLegado { get; init; }

    /// <summary>Lote sem nada a relatar.</summary>
    public static readonly ResultadoRetransmissao Nada =
        new(0, 0, false, Array.Empty<string>());

    /// <summary>
    /// SemXml and Recados are not counted, so a result that carries only these still reports Vazio.
    /// </summary>
    public bool Vazio => Regularizadas == 0 && Rejeitadas == 0 && Indeterminadas == 0
                      && SemXmlDoLegado == 0 && !SefazIndisponivel;
}
