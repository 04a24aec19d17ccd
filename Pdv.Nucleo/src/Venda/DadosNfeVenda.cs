using System.Collections.Generic;


namespace Pdv.Nucleo.Venda;


/// <summary>
/// Dados de NF-e autorizada, gerada a partir de um dos cupons da venda.
/// </summary>
public sealed record DadosNfeVenda(
    long NumNf,
    int Serie,
    string Chave,
    string? Protocolo,
    long CodNaturezaOperacao,
    int TpAmb,
    long NumCupom,
    IReadOnlyList<ItemFiscalNfeVenda>? Itens);

/// <summary>Tributação de um item da NF-e.</summary>
public sealed record ItemFiscalNfeVenda(
    int Seq,
    string NumCfop,
    string NumCst,

    string? DesPisCst,
    decimal ValAliqPis,
    decimal ValPis,

    string? DesCofinsCst,
    decimal ValAliqCofins,
    decimal ValCofins,

    decimal AliqIcms,
    decimal ValIcms);
