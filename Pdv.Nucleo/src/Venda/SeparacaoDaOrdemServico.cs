namespace Pdv.Nucleo.Venda;

/// <summary>Itens e formas da OS separados em produtos e servicos; o troco fica com os servicos.</summary>
public sealed record SeparacaoDaOrdemServico(
    IReadOnlyList<ItemVenda> Produtos,
    IReadOnlyList<ItemVenda> Servicos,
    IReadOnlyList<FormaIncluida> FormasProdutos,
    IReadOnlyList<FormaIncluida> FormasServicos,
    decimal Troco);
