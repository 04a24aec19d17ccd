/*
 * Builds the default issuing choices for an NF-e from the fiscal context and the sale, following
 * the ERP's defaults. Montar first calls Destinatario, which copies the customer and fills in the
 * store's city and UF when the customer has no city code. It then decides final-consumer status,
 * gets the effective destination UF, and picks the operation nature with internal id 1 or 2. The
 * result has no pickup, no exit date, an empty per-item CFOP map and the fixed no-freight
 * transport from Transporte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pdv.Dados;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Monta as escolhas do emissor com os padrões do ERP: natureza pelo destino (igual ao faturamento),
/// transporte sem frete, e consumidor final quando não há cadastro.
/// </summary>
public static class EscolhasNfePadrao
{
    public const string ModalidadeSemFrete = "9";
    public const string EspeciePadrao = "UNIDADE";
    public const string MarcaPadrao = "NENHUM";

    public static EscolhasNfe Montar(ContextoFiscalNfe contexto, VendaNfe venda)
    {
        ArgumentNullException.ThrowIfNull(contexto);
        ArgumentNullException.ThrowIfNull(venda);
        DestinatarioNfe destinatario = Destinatario(contexto, venda.Emitente);
        // The buyer counts as a final consumer only when the flag is set and the trimmed IE type
        // is not "1". Destinatario has already turned a blank IE type into "9", so a blank type
        // also passes.
        bool finalConsumidor = destinatario.FlgConsumidorFinal && (destinatario.TpoInscricaoEstadual ?? "").Trim() != "1";
        string ufDestino = RegraFiscalNfe.UfEfetiva(finalConsumidor, contexto.Loja.Uf, destinatario.Uf);
        // Internal id 1 means the effective UF is inside the store's state; any other case uses id
        // 2.
        long idInterno = RegraFiscalNfe.DentroDoEstado(ufDestino, contexto.Loja.Uf) ? 1 : 2;
        // If no nature has that id, CodNatureza falls back to 0.
        NaturezaOperacaoNfe? natureza = contexto.Naturezas.FirstOrDefault(n => n.IdInterno == idInterno);
        return new EscolhasNfe(
            CodNatureza: natureza?.CodNatureza ?? 0,
            RetiradaNaLoja: false,
            DhSaiEnt: null,
            Destinatario: destinatario with { FlgConsumidorFinal = finalConsumidor },
            CfopPorItem: new Dictionary<int, string>(),
            Transporte: Transporte(),
            ObservacaoOperador: venda.Observacao ?? "");
    }

    public static DestinatarioNfe Destinatario(ContextoFiscalNfe contexto, EmitenteLocalNfe loja)
    {
        ClienteErpNfe c = contexto.Cliente;
        // With no city code, the city comes from the loja argument, while the IBGE code and UF
        // come from contexto.Loja.
        bool consumidor = c.CodCidade == null;
        return new DestinatarioNfe
        {
            CodCliente = c.CodCliente,
            DesNome = c.DesNome ?? "",
            TpoPessoa = c.TpoPessoa ?? "",
            NumCpf = c.NumCpf ?? "",
            NumRg = c.NumRg ?? "",
            TpoInscricaoEstadual = string.IsNullOrWhiteSpace(c.TpoInscricaoEstadual) ? "9" : c.TpoInscricaoEstadual.Trim(),
            FlgConsumidorFinal = c.FlgConsumidorFinal,
            NumInscricaoSuframa = c.NumInscricaoSuframa,
            CodPais = c.CodPais ?? "",
            DesEndereco = c.DesEndereco ?? "",
            NumEndereco = c.NumEndereco ?? "",
            DesComplemento = c.DesComplemento ?? "",
            DesBairro = c.DesBairro ?? "",
            NumCep = c.NumCep ?? "",
            CodCidade = consumidor ? loja.CodCidade : c.CodCidade,
            CodIbge = consumidor ? contexto.Loja.CodIbge : c.CodIbge,
            DesCidade = consumidor ? loja.Cidade ?? "" : c.DesCidade ?? "",
            Uf = consumidor ? contexto.Loja.Uf ?? "" : c.Uf ?? "",
            DesEmail = c.DesEmail ?? "",
            FlgOrgaoPublico = c.FlgOrgaoPublico,
            NumFone = c.NumFone,
            NumCelular = c.NumCelular,
        };
    }

    public static TransporteNfe Transporte() =>
        new(ModalidadeSemFrete, null, null, "", null, null, null, null, null, "", null, "", 0, 0,
            EspeciePadrao, MarcaPadrao, 0, 0);
}
