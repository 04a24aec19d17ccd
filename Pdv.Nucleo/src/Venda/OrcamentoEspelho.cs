using System;
using System.Collections.Generic;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Espelho de um orçamento local do PDV. Conjunto de informações de uma venda no
/// estado ORÇAMENTO (<c>sttReg = 0</c>), lido de <c>vendas_gerenciador</c> +
/// <c>vendas_itens_gerenciador</c> + <c>formas_pagamentos_tef_gerenciador</c>. Usado
/// para impressão do orçamento e reabertura na tela de venda para continuar/editar.
/// Não confundir com o próprio orçamento gravado pelo PDV — é a leitura do que está
/// salvo localmente.
/// </summary>
/// <param name="CodVendaErp">Código interno da venda/orçamento no banco local.</param>
/// <param name="NumOrcamento">Número do orçamento (sequencial por loja/caixa).</param>
/// <param name="NumCaixa">Número do caixa/PDV de onde o orçamento foi gerado.</param>
/// <param name="DataOrcamento">Data de geração do orçamento.</param>
/// <param name="ValidadeProposta">Data-limite da proposta comercial, quando houver.</param>
/// <param name="CodCliente">Cliente do orçamento; zero quando era consumidor final.</param>
/// <param name="CodVendedor">Vendedor responsável pelo orçamento, zero quando sem vendedor.</param>
/// <param name="Observacao">Observação gravada na venda.</param>
/// <param name="ObservacaoInterna">Observação interna (não impressa) gravada na venda.</param>
/// <param name="ValDesconto">Desconto total aplicado no orçamento.</param>
/// <param name="ValAcrescimo">Acréscimo total aplicado no orçamento.</param>
/// <param name="ValTotal">Total líquido do orçamento.</param>
/// <param name="Cancelado">Indica se o orçamento foi cancelado depois de salvo.</param>
/// <param name="Itens">Itens do orçamento, na ordem original da venda.</param>
/// <param name="Formas">Formas de pagamento registradas no próprio orçamento, quando ele já passou pela etapa de formas; cada linha tem valor e, para CRT, nº DOC.</param>
public sealed record OrcamentoEspelho(
    long                         CodVendaErp,
    long                         NumOrcamento,
    int                          NumCaixa,
    DateTime                     DataOrcamento,
    DateTime?                    ValidadeProposta,
    long                         CodCliente,
    long                         CodVendedor,
    string                       Observacao,
    string                       ObservacaoInterna,
    decimal                      ValDesconto,
    decimal                      ValAcrescimo,
    decimal                      ValTotal,
    bool                         Cancelado,
    IReadOnlyList<ItemOrcamentoEspelho> Itens,
    IReadOnlyList<PagamentoOrcamento>? Formas = null,
    string StatusCondicional = "");
