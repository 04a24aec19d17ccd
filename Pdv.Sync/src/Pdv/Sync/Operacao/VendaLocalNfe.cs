namespace Pdv.Sync.Operacao;

/// <summary>
/// Projeção de uma venda local só com os dados que a nota fiscal precisa.
/// </summary>
/// <param name="CodVenda">Código da venda.</param>
/// <param name="CodVendaOrigem">Código da venda de origem.</param>
/// <param name="FlgEnviado">Se a venda foi enviada.</param>
/// <param name="FlgCancelado">Se a venda foi cancelada.</param>
internal sealed record VendaLocalNfe(
    long CodVenda,
    long CodVendaOrigem,
    bool FlgEnviado,
    bool FlgCancelado);
