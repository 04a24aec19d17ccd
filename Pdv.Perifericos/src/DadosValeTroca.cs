namespace Pdv.Perifericos;

/// <summary>Dados da venda usados para montar o comprovante de vale-troca.</summary>
public sealed record DadosValeTroca(
    long CodVenda,
    long NumNfce,
    DateTime Emissao,
    string Vendedor,
    string Observacao,
    string NomeCliente,
    IReadOnlyList<ItemCupom> Itens,
    int NumCaixa,
    string Usuario,
    string CpfCnpjCliente = "");
