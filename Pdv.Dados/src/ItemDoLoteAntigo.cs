/*
 * Immutable positional record holding one data row, compared by value across all twelve fields.
 */
using System;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Only DtaVencimento may be null; DtaCadastro always carries a value.
/// </summary>
public sealed record ItemDoLoteAntigo(
    long CodTitulo,
    string DesTitulo,
    string DesNome,
    DateTime? DtaVencimento,
    decimal ValTitulo,
    decimal ValTotalPago,
    decimal ValTotalTroco,
    string DesForma,
    long NumCaixa,
    DateTime DtaCadastro,
    decimal ValAcrescimo,
    string DesObsPagamento);
