namespace Pdv.Nucleo.Venda;

/// <summary>
/// Resumo de uma venda em espera: código, data de cadastro, quantidade de itens, totais e cupom.
/// </summary>
public sealed record VendaEsperaResumo(
    long CodVenda,
    DateTime DtaCadastro,
    int QtdItens,
    decimal ValTotal,
    decimal ValDesconto,
    decimal ValAcrescimo,
    long NumCupom);
