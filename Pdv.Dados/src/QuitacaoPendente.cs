/*
 * Holds one immutable fourteen-value row; nothing here computes or validates the values.
 */
using System;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// Records compare by value across every field, and DesObservacao is the only nullable one.
/// </summary>
public sealed record QuitacaoPendente(long Id, long CodFinanceiroTituloItem, long CodFinanceiroTituloCapa, int NumParcela, decimal ValRecebido, decimal ValJuros, decimal ValDesconto, DateTime DtaPagamento, int CodFormaPagamento, string? DesObservacao, bool FlgRecebimentoEstornado, DateTime DtaCadastro, int CodUsuarioCadastro, int CodUsuarioAlteracao);
