namespace Pdv.Sync.Api;

/// <summary>Um item de <b>venda</b> no formato que o servidor cobra (ADR-0070: o espelho
/// dos carimbos que entram). <see cref="Id"/> é o índice 1-based na venda (o ERP conta
/// assim); os campos são os nomes/formatos da borda do PDV ao servidor — a fronteira
/// deliberada entre o <c>ItemVenda</c> da Fase 1 (spec §7) e o modelo do banco.</summary>
public sealed record ItemVendaOrigemErp(
    long Id,
    long CodProduto,
    string DescricaoProduto,
    decimal Quantidade,
    decimal ValUnitario,
    decimal ValCusto,
    decimal ValDesconto,
    decimal ValDescontoVenda,
    decimal ValAcrescimo,
    decimal Subtotal);
