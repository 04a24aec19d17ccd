using System.Globalization;

namespace Pdv.Nucleo.Venda;

/// <summary>
/// Registro resumido de uma ordem de serviço, com os dados de exibição
/// (nome do cliente, número) já prontos.
/// </summary>
public sealed record OrdemServicoResumo(
    long CodOs,
    long CodOsErp,
    long NumOs,
    string Status,
    bool Enviado,
    DateTime DataInicio,
    DateTime? DataTermino,
    long CodCliente,
    string NomeCliente,
    string CpfCliente,
    long CodVendedor,
    string NomeVendedor,
    long CodResponsavel,
    string NomeResponsavel,
    long CodStatus,
    string DescricaoStatus,
    long CodTermoGarantia,
    string DescricaoTermoGarantia,
    string TextoTermoGarantia,
    decimal ValTotal,
    decimal ValDesconto,
    decimal ValAcrescimo,
    string Acessorios,
    string Aparelho,
    string Defeito,
    string Marca,
    string Modelo,
    string Serie,
    string Senha,
    string Observacao,
    string ObservacaoInterna,
    long CodVeiculo,
    decimal Km,
    string DescricaoVeiculo = "")
{
    /// <summary>Número formatado para exibição. OS provisória usa o CodOs prefixado.</summary>
    public string NumeroExibicao => NumOs > 0
        ? NumOs.ToString(CultureInfo.InvariantCulture)
        : "PROV-" + CodOs.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Compares with exact, case-sensitive strings: a status stored in any other casing or with
    /// surrounding spaces is treated as neither invoiced nor cancelled.
    /// </summary>
    public bool Faturada => Status == "FATURADO";
    /// <summary>
    /// Both flags are false for every other status, so an order in progress answers false to both;
    /// they can never both be true at once.
    /// </summary>
    public bool Cancelada => Status == "CANCELADO";
}
