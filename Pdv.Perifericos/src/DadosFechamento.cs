namespace Pdv.Perifericos;

/// <summary>
/// Dados estruturados para impressão do cupom de fechamento de caixa.
/// </summary>
/// <param name="DataAbertura">Data da abertura do caixa.</param>
/// <param name="DataFechamento">Data do fechamento — <see langword="null"/> se ainda não fechou.</param>
/// <param name="Usuario">Operador do caixa.</param>
/// <param name="NumCaixa">Numero do caixa.</param>
/// <param name="FormaDinheiro">Descrição do meio de dinheiro no cadastro.</param>
/// <param name="Recebimentos">Recebimentos por forma de pagamento.</param>
/// <param name="Troco">Troco (fundo inicial) do caixa.</param>
/// <param name="Vendas">Vendas do período.</param>
/// <param name="FundoDeCaixa">Valores por motivo.</param>
/// <param name="Suprimentos">Suprimentos do caixa.</param>
/// <param name="Sangrias">Sangrias do caixa.</param>
/// <param name="Trocas">Trocas do período.</param>
/// <param name="TotalDesconto">Somatório do desconto aplicado nas vendas do período.</param>
/// <param name="QtdVendas">Quantidade de vendas no período.</param>
/// <param name="Cego">
/// Tabela cega por forma de pagamento (opcional; <see langword="null"/> oculta a seção).
/// </param>
/// <param name="Vendedores">Uma linha por vendedor (opcional).</param>
/// <param name="Produtos">Itens vendidos (opcional).</param>
public sealed record DadosFechamento(
    DateTime DataAbertura,
    DateTime? DataFechamento,
    string Usuario,
    int NumCaixa,
    string FormaDinheiro,
    IReadOnlyList<FormaValor> Recebimentos,
    decimal Troco,
    IReadOnlyList<VendaFechamento> Vendas,
    IReadOnlyList<MotivoValor> FundoDeCaixa,
    IReadOnlyList<MovimentoFechamento> Suprimentos,
    IReadOnlyList<MovimentoFechamento> Sangrias,
    IReadOnlyList<TrocaFechamento> Trocas,
    decimal TotalDesconto,
    int QtdVendas,
    IReadOnlyList<LinhaCego>? Cego = null,
    IReadOnlyList<VendedorFechamento>? Vendedores = null,
    IReadOnlyList<ProdutoFechamento>? Produtos = null);
