/*
 * Immutable record holding a sale's numeric codes, its item and payment lists, and an optional
 * note.
 */
using System.Collections.Generic;
using Pdv.Nucleo.Venda;

namespace Pdv.App;

public sealed record VendaDuplicada(
    long CodVenda,
    long CodVendedor,
    long CodCliente,
    IReadOnlyList<VendaCaixaItem> Itens,
    IReadOnlyList<VendaCaixaPagamento> Pagamentos,
    string Observacao = "");
