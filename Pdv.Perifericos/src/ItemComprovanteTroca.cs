namespace Pdv.Perifericos;

// Item da nota de troca/devolucao.
public sealed record ItemComprovanteTroca(
    string CodProduto,
    string Descricao,
    decimal Quantidade,
    string Unidade,
    decimal ValUnitario,
    decimal ValTotal);
