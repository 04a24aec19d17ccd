namespace Pdv.Dados.Repositorios;

/// <summary>
/// Um contato cadastrado para receber o aviso dos atos do caixa, com as quatro opções de aviso.
/// </summary>
public sealed record ContatoAvisoAuditoria
(
    string Numero,
    string Nome,
    bool NotificaAbertura,
    bool CancelamentoItem,
    bool CancelamentoCupom,
    bool Desconto
);
