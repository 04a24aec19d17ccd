using System.Collections.Generic;


namespace Pdv.Nucleo.Venda;


/// <summary>
/// Dados de NFC-e autorizada.
/// </summary>
public sealed record DadosFiscaisVenda(
    long NumNfce,
    string Chave,
    string? Protocolo,
    string? Status,
    bool Contingencia,
    int TpAmb,
    IReadOnlyList<PisCofinsDoItem>? PisCofinsDosItens = null);

/// <summary>PIS e COFINS de um item da NFC-e.</summary>
public sealed record PisCofinsDoItem(int Seq, decimal ValPis, decimal ValCofins);
