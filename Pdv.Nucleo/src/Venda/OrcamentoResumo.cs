using System;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Uma linha da tabela ORCAMENTO, o suficiente para a lista de consulta
/// de orcamentos. Nao carrega itens nem pagamentos.
/// </summary>
public sealed record OrcamentoResumo(
    long CodOrcamento,
    long CodVendaErp,
    long NumOrcamento,
    int NumCaixa,
    DateTime DataOrcamento,
    DateTime? ValidadeProposta,
    long CodCliente,
    string NomeCliente,
    string CpfCliente,
    long CodVendedor,
    string NomeVendedor,
    decimal ValTotal,
    string Observacao,
    string ObservacaoInterna,
    bool Enviado,
    bool Cancelado,
    DateTime? PrevisaoDevolucao = null,
    string StatusCondicional = "");
