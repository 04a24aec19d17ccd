namespace Pdv.Dados.Repositorios;

/// <summary>
/// Um operador a notificar por e-mail.
/// </summary>
public sealed record OperadorNotificacao(string? Nome, string? Email);
