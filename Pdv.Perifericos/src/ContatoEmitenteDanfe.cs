namespace Pdv.Perifericos;

/// <summary>Meios de contato do emitente exibidos no DANFE NFC-e.</summary>
public sealed record ContatoEmitenteDanfe(
    string? Telefone,
    string? Celular,
    string? Email);
