namespace Pdv.App;

/// <summary>
/// Liberação da NF-e para venda nesta versão.
/// </summary>
internal static class LiberacaoNfe
{
    /// <summary>Liberada nesta versão.</summary>
    private const bool LiberadaNestaVersao = true;

    /// <summary>
    /// A constant, so every check reads the same value for the whole process.
    /// </summary>
    public static bool Liberada => LiberadaNestaVersao;
}
