namespace Pdv.Nucleo.Venda;

/// <summary>
/// Pacote completo que descreve uma venda a ser persistida.
/// </summary>
public sealed record VendaParaGravar(
    string? Observacao,
    string? NumCpf,
    decimal ValDesconto,
    decimal ValAcrescimo,
    decimal ValTotal,
    long? CodCliente,
    long? CodVendedor,
    decimal ValTotalPagamento,
    decimal ValTroco,
    IReadOnlyList<ItemVenda> Itens,
    IReadOnlyList<FormaIncluida> Formas,
    decimal ValCashback = 0m,
    DadosFiscaisVenda? Fiscal = null,
    IReadOnlyList<VoucherParaVenda>? Vouchers = null,
    VinculoOrdemServico? OrdemServico = null,
    VendaParaGravar? VendaServicos = null,
    DadosNfeVenda? Nfe = null,
    int IndPres = 1);

/// <summary>Identificadores gerados na gravação da venda.</summary>
public sealed record VendaGravada(long CodVenda, long NumCupom)
{
    /// <summary>
    /// Preenchido só quando a venda de serviços separada também é gravada; fica nulo quando
    /// VendaServicos não foi informada ou quando este registro já descreve a própria venda de
    /// serviços.
    /// </summary>
    public VendaGravada? Servicos { get; init; }
}
