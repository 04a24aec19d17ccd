/*
 * Immutable record holding one customer title's fields, which the paid and residual records in
 * this document embed. Every property is init-only, so values are fixed once the object is built.
 * String properties start empty, and only the two dates can be absent.
 */
using System;
using System.Data.Common;
using Dapper;
using Npgsql;

namespace Pdv.Dados.Repositorios;


/// <summary>
/// Títulos em aberto de clientes no layout antigo.
/// </summary>
public sealed record TituloAbertoAntigo
{
    public long CodTitulo { get; init; }
    public long CodInterno { get; init; }
    public long CodNfe { get; init; }
    /// <summary>
    /// Empty default means a title built without this value reads "" rather than null, unless null
    /// is assigned explicitly.
    /// </summary>
    public string DesTitulo { get; init; } = "";
    /// <summary>
    /// Nullable, so a missing entry date stays null instead of becoming DateTime.MinValue.
    /// </summary>
    public DateTime? DtaEntrada { get; init; }
    public DateTime? DtaVencimento { get; init; }
    public int DiasAtraso { get; init; }
    public int NumParcela { get; init; }
    public int QtdMeses { get; init; }
    public string TpoParcela { get; init; } = "";
    public string TpoTitulo { get; init; } = "";
    public string ObsTitulo { get; init; } = "";
    public decimal ValParcela { get; init; }
    public decimal ValTitulo { get; init; }
    public decimal ValDesconto { get; init; }
    public decimal ValAcrescimo { get; init; }
    public decimal ValOriginal { get; init; }
    public decimal ValRecebido { get; init; }
    public long CodCategoria { get; init; }
    public long CodConta { get; init; }
    public long CodParceiro { get; init; }
    public long CodNfce { get; init; }
    public long CodFormaPagamento { get; init; }
    public long CodOrdemServico { get; init; }
    public long CodTituloPai { get; init; }
    public string NumDocumento { get; init; } = "";
    public long CodNfEntrada { get; init; }
    public long CodNfse { get; init; }
    /// <summary>
    /// Kept as text apart from DtaEntrada; this record does no conversion between the two.
    /// </summary>
    public string DtaEntradaGrid { get; init; } = "";
    public long CodBoleto { get; init; }

    // Cadastro do parceiro.
    public string DesNome { get; init; } = "";
    public string NumCpf { get; init; } = "";
}
