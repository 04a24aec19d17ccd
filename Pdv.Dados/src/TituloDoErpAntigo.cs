/*
 * Carries one installment entry's values as an immutable positional record with value-based
 * equality; it performs no validation of its own.
 */
using System;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// The four dates are nullable, so a missing date stays null instead of defaulting to
/// DateTime.MinValue.
/// </summary>
public sealed record TituloDoErpAntigo(
    long IdTitulo,
    string DesTitulo,
    string TpoTitulo,
    int QtdParcelas,
    int NumParcela,
    string TpoParcela,
    long IdCliente,
    DateTime? DtaCadastro,
    DateTime? DtaAlteracao,
    DateTime? DtaEntrada,
    DateTime? DtaVencimento,
    decimal ValRecebido,
    decimal ValTitulo,
    decimal ValDesconto,
    decimal ValAcrescimo,
    decimal ValParcela,
    bool FlgQuitado,
    string ObsTitulo,
    long IdConta,
    long IdFormaPagamentoLancamento,
    int Empresa,
    int Loja);
