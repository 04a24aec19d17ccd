namespace Pdv.Dados.Repositorios;

/// <summary>
/// Um contato a considerar na notificação de fechamento do dia.
/// </summary>
public sealed record ContatoNotificacao(string? Numero, string? Nome, bool NotificaFechamento);
