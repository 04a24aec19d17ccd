namespace Pdv.Nucleo.Venda;

/// <summary>Uma pagina da tabela de produtos e o total de produtos do filtro.</summary>
public sealed record PaginaProdutos(IReadOnlyList<ProdutoParaVenda> Itens, int Total, int Pagina, int TamanhoPagina);
