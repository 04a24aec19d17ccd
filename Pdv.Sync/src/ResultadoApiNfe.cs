namespace Pdv.Sync.Api;

/// <summary>
/// Resultado tecnico uniforme para endpoints HTTP da API de NFe.
/// Esta camada so distingue codigos tecnicos e separa "retentavel" de
/// "exige intervencao".
/// </summary>
public readonly record struct ResultadoApiNfe<T>(T? Valor, ErroApiNfe? Erro)
{
    public bool Ok => Erro is null;
}

public sealed record ErroApiNfe(
    int Status,
    string? Codigo,
    string Texto,
    bool Retentavel,
    bool SemResposta,
    bool NaoAutorizado = false)
{
    public bool ExigeIntervencao => !Retentavel && !NaoAutorizado;
    /// <summary>
    /// A 2xx reply carrying no code is unreadable; a 401-style unauthorized error is neither
    /// retryable nor flagged for intervention.
    /// </summary>
    public bool RespostaIlegivel => Status is >= 200 and < 300 && Codigo is null;
}
