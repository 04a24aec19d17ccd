/*
 * Immutable records describing a cash-register settlement: one record holds a batch's payment
 * method, totals, partner and its paid parts, and another returns a list of ids with a
 * registration time.
 */
using System;
using System.Collections.Generic;
#nullable enable
namespace Pdv.Dados.Repositorios
{
    /// <summary>
    /// One paid installment, keeping received value, interest and discount apart from title and
    /// original values.
    /// </summary>
    public sealed record ParteQuitada(
    long IdTituloItem,
    long IdTituloCapa,
    int NumParcela,
    DateTime? DtaVencimento,
    decimal ValRecebido,
    decimal ValJuros,
    decimal ValDesconto,
    decimal ValTitulo,
    decimal ValOriginal);
    public sealed record QuitacaoCaixa(
    long NumLote,
    DateTime DataQuitacao,
    int CodFormaPagamento,
    string DesFormaPagamento,
    decimal TotalPago,
    decimal TotalTroco,
    long CodParceiro,
    string NomeParceiro,
    IReadOnlyList<ParteQuitada> Partes);
    public sealed record QuitacaoGravada(
    IReadOnlyList<long> Ids,
    DateTime DtaCadastro);
}
