namespace Pdv.Perifericos;

/// <summary>
/// Dados do orçamento para a impressão do cupom.
/// </summary>
public sealed record DadosCupomOrcamento(
    long NumOrcamento,
    int NumCaixa,
    DateTime Emissao,
    DateTime? Validade,
    string? Vendedor,
    string? Usuario,
    string? NomeCliente,
    string? CpfCnpjCliente,
    EnderecoClienteCupom? EnderecoCliente,
    IReadOnlyList<ItemCupom> Itens,
    decimal ValorBruto,
    decimal Desconto,
    decimal Acrescimo,
    decimal ValorAPagar,
    string? Observacao,
    string? ObsCupom,
    IReadOnlyList<FormaCupom>? Formas = null,
    decimal TotalPago = 0m,
    decimal Troco = 0m,
    string TituloBobina = "ORÇAMENTO",
    string RotuloNumero = "Orçamento nº ",
    string TituloFolha = "Comprovante de Orçamento",
    string ItemNuloMsg = "A lista do orçamento contém um item nulo.",
    DateTime? DataDocumento = null);
