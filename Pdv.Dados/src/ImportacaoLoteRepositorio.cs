/*
 * Declares three immutable positional records that carry row values as plain properties, with
 * value-based equality and no behaviour of their own.
 */
using Dapper;
using Npgsql;

namespace Pdv.Dados.Repositorios;

/// <summary>
/// The four dates, NumLotePdv and NumCaixa are nullable and may be absent, while every other field
/// must hold a value.
/// </summary>
public sealed record PendenteAntigo(
    long Id, long CodTitulo, string DesTitulo, string TpoTitulo, string TpoParcela,
    int QtdMeses, int NumParcela, long CodParceiro,
    DateTime? DtaEntrada, DateTime? DtaVencimento, DateTime? DtaQuitacao, DateTime? DtaCadastro,
    decimal ValRecebido, decimal ValDesconto, decimal ValAcrescimo, decimal ValTitulo, decimal ValParcela,
    string ObsTitulo, long CodConta, long CodFormaPagamento, long? NumLotePdv, long? NumCaixa);

public sealed record TituloDoLoteLocal(long Id, long CodTitulo, decimal ValTitulo);

/// <summary>
/// Every field here is non-nullable, unlike those in PendenteAntigo.
/// </summary>
public sealed record LoteRecebidoAntigo(
    long NumLotePdv, long NumCaixa, DateTime DtaCadastro, long CodParceiro, string DesNome,
    decimal ValTotalPago, decimal ValTotalTroco, decimal ValRecebido);
