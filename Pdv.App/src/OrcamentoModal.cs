/*
 * Immutable records that carry data only: a document with its items and payment forms, a result
 * with a clear flag and optional documents, and a document's origin.
 */
using System.Collections.Generic;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

public sealed record DocumentoParaFaturar(
    string Tipo,
    long CodLocal,
    long CodErp,
    long NumDocumento,
    long CodVendedor,
    long CodCliente,
    string? Observacao,
    IReadOnlyList<ItemOrcamento> Itens,
    IReadOnlyList<PagamentoOrcamento> Formas);

/// <summary>
/// Faturar defaults to null, so callers must handle null as well as an empty list.
/// </summary>
public sealed record ResultadoOrcamento(bool Limpar, IReadOnlyList<DocumentoParaFaturar>? Faturar = null);

public sealed record OrigemDocumento(long NumDocumento, string Tipo, string NomeCliente);
