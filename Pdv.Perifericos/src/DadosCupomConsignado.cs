using System;
using System.Collections.Generic;

namespace Pdv.Perifericos;

/// <summary>
/// Dados do cupom consignado
/// </summary>
public sealed record DadosCupomConsignado(
    long NumConsignado,
    int NumCaixa,
    DateTime DataConsignado,
    DateTime Emissao,
    string? Vendedor,
    string? Usuario,
    string? NomeCliente,
    string? CpfCnpjCliente,
    EnderecoClienteCupom? EnderecoCliente,
    IReadOnlyList<ItemCupomConsignado> Itens,
    decimal ValorTotal,
    decimal Desconto,
    decimal Acrescimo,
    string? Observacao,
    string? ObsCupom
);
