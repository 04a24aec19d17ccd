/*
 * Declares two positional records that carry data by value, each holding its own read-only list of
 * ItemOrdemServico entries.
 */
using System;
using System.Collections.Generic;

namespace Pdv.Nucleo.Venda;
/// <summary>
/// Record equality compares Itens by reference, so two instances with identical items in separate
/// lists are not equal.
/// </summary>
public sealed record OrdemServicoDetalhe(
    OrdemServicoResumo Resumo,
    IReadOnlyList<ItemOrdemServico> Itens,
    DateTime DtaAlteracao,
    DateTime DtaCadastro,
    long CodUsuarioCadastro,
    long CodUsuarioAlteracao);

/// <summary>
/// Only DataInicio and DataTermino are nullable here; the other value fields always hold a value.
/// </summary>
public sealed record OrdemServicoEspelho(
    long CodOsErp,
    long NumOs,
    string Status,
    DateTime? DataInicio,
    DateTime? DataTermino,
    long CodCliente,
    long CodVendedor,
    long CodStatus,
    long CodTermoGarantia,
    string TextoTermoGarantia,
    long CodResponsavel,
    long CodVeiculo,
    decimal Km,
    decimal ValTotal,
    decimal ValDesconto,
    decimal ValAcrescimo,
    string Acessorios,
    string Aparelho,
    string Defeito,
    string Marca,
    string Modelo,
    string Serie,
    string Senha,
    string Observacao,
    string ObservacaoInterna,
    IReadOnlyList<ItemOrdemServico> Itens);
