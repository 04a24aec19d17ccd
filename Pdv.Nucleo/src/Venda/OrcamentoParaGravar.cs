using System;
using System.Collections.Generic;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Tudo preenchido no momento em que
/// o usuario clica Em Espera na tela de PDV. CodOrcamentoEmEdicao = 0 cria
/// um orcamento novo; informado reusa esse numero, trocando os itens e os
/// dados do cabecalho (proposta de novo, mas mantem o mesmo numero de
/// orcamento).
/// </summary>
public sealed record OrcamentoParaGravar(
    long? CodCliente,
    long? CodVendedor,
    string Observacao,
    string ObservacaoInterna,
    DateTime? ValidadeProposta,
    IReadOnlyList<ItemOrcamento> Itens,
    long CodOrcamentoEmEdicao = 0,
    IReadOnlyList<PagamentoOrcamento>? Formas = null,
    DateTime? DataDocumento = null,
    DateTime? PrevisaoDevolucao = null);
