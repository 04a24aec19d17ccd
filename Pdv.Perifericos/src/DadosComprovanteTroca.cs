namespace Pdv.Perifericos;

/// <summary>
/// Dados de um comprovante de troca / haver / sangria
/// </summary>
public sealed record DadosComprovanteTroca(
    TipoComprovanteTroca Tipo,
    string NumVoucher,
    int NumCaixa,
    DateTime Emissao,
    string Usuario,
    string Cliente,
    IReadOnlyList<ItemComprovanteTroca> Itens,
    decimal ValTotal,
    string Motivo,
    string VendaOrigem = "");
