using System.Collections.Generic;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Objeto de transferência de venda em espera para a camada de persistência.
/// </summary>
public sealed record VendaEsperaParaGravar(
    // Código da venda em espera de origem
    long CodEsperaDeOrigem,
    // Itens a gravar
    IReadOnlyList<ItemVenda> Itens
);
