namespace Pdv.Fiscal;

/// <summary>
/// O resultado da importação das NFC-e de contingência deixadas pelo sistema legado:
/// quantas foram importadas, quantas estavam sem XML e os recados gerados.
/// </summary>
public sealed record ResultadoContingenciaDoLegado(
    int Importadas,
    int SemXml,
    IReadOnlyList<string> Recados)
{
    /// <summary>
    /// This shared instance represents a run with nothing to import. Its empty list is immutable,
    /// so sharing it between callers does not expose any state.
    /// </summary>
    public static readonly ResultadoContingenciaDoLegado
        Nada = new(0, 0, Array.Empty<string>());
}
