namespace Pdv.Tef;

/// <summary>
/// O que se leu do jornal do TEF: as transações registradas e os avisos da leitura.
/// </summary>
public sealed record LeituraJornalTef(IReadOnlyList<TransacaoTef> Transacoes, IReadOnlyList<string> Avisos);
