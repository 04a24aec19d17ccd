namespace Pdv.App;

/// <summary>
/// Identificação da Ordem de Serviço de oficina vinculada à venda.
/// CodOsLocal é o código local da OS, CodOsErp o código no ERP e NumOs o número da OS.
/// </summary>
public sealed record OrigemOrdemServico(long CodOsLocal, long CodOsErp, long NumOs);
