using System;
using System.Collections.Generic;
using Pdv.Nucleo.Venda;

namespace Pdv.Nucleo.Venda;

/// <summary>Entrada da gravação de uma Ordem de Serviço. Os 16 primeiros parâmetros são obrigatórios;
/// <c>CodOsEmEdicao</c>, <c>TextoTermoGarantia</c>, <c>CodVeiculo</c> e <c>Km</c> têm valor padrão.</summary>
public sealed record OrdemServicoParaGravar(
    long? CodCliente,
    long? CodVendedor,
    long? CodStatus,
    long? CodTermoGarantia,
    DateTime? DataInicio,
    DateTime? DataPrevisao,
    string Observacao,
    string ObservacaoInterna,
    string Acessorios,
    string Aparelho,
    string Defeito,
    string Marca,
    string Modelo,
    string Serie,
    string Senha,
    IReadOnlyList<ItemOrdemServico> Itens,
    long CodOsEmEdicao = 0,
    string TextoTermoGarantia = "",
    long CodVeiculo = 0,
    decimal Km = 0m);

/// <summary>Resultado da gravação: o código da O.S., o código no ERP e o número legível
/// (<c>NumOs</c>). <c>Edicao</c>=true quando foi uma atualização de O.S. já existente.</summary>
public sealed record OrdemServicoGravada(long CodOs, long CodOsErp, long NumOs, bool Edicao);
