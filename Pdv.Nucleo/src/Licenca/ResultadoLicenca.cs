namespace Pdv.Nucleo.Licenca;

/// <summary>
/// O que vai pra tela e pra auditoria. GravarMarcadores não nulo manda a
/// camada chamadora gravar os marcadores; nulo deixa os marcadores como
/// estão. Trava é resultado válido, nunca throw.
/// </summary>
public readonly record struct ResultadoLicenca(bool Liberado, string Motivo, int DiasOffline, bool Adulterado, MarcadoresLicenca? GravarMarcadores)
{
    public static ResultadoLicenca Libera(MarcadoresLicenca? gravar = null)
        => new(true, "", 0, false, gravar);

    /// <summary>
    /// A block never carries markers to write, so the stored markers stay as they are.
    /// </summary>
    public static ResultadoLicenca Bloqueia(string motivo, bool adulterado = false, int diasOffline = 0)
        => new(false, motivo, diasOffline, adulterado, null);
}
