/*
 * Immutable positional record that groups the fields of one service order, from customer and
 * device details to items and totals. Being a record, it compares by value and supports copies
 * with changes through with expressions.
 */
using System;
using System.Collections.Generic;

namespace Pdv.Perifericos;

/// <summary>
/// Veiculo and Km come last because they alone have defaults, so callers may omit them and get null
/// and zero. Equality compares Itens by list reference, not by the items it contains.
/// </summary>
public sealed record DadosCupomOrdemServico(
    LeiauteOrdemServico Leiaute,
    string Numero,
    string Status,
    DateTime DataInicio,
    DateTime? DataPrevisao,
    string NomeCliente,
    string CpfCnpjCliente,
    EnderecoClienteCupom EnderecoCliente,
    string Vendedor,
    string Responsavel,
    string Aparelho,
    string Marca,
    string Modelo,
    string Serie,
    string Senha,
    string Acessorios,
    string Defeito,
    IReadOnlyList<ItemCupomOrdemServico> Itens,
    decimal Desconto,
    decimal Acrescimo,
    decimal ValorTotal,
    string Observacao,
    string TermoGarantia,
    string InscricaoEstadual,
    DateTime Emissao,
    VeiculoCupomOrdemServico? Veiculo = null,
    decimal Km = 0);
