#nullable enable
using System;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Classificação do que cada resposta da SEFAZ permite concluir: a autorização, o recibo e a
/// consulta por chave.
/// </summary>
internal static class ClassificadorRetornoNfe
{
    /// <summary>O que a resposta da autorização permite concluir: o protocolo da nota, se veio para a chave enviada, senão o status do lote.</summary>
    public static DesfechoSefazNfe DaAutorizacao(RetornoAutorizacao retorno, string chaveEnviada)
    {
        ArgumentNullException.ThrowIfNull(retorno);

        if (retorno.CStatNota != 0)
        {
            // A protocol for another key says nothing about the note that was sent.
            return !string.Equals(retorno.Chave, chaveEnviada, StringComparison.Ordinal)
                ? DesfechoSefazNfe.Indeterminada
                : DaNota(retorno.CStatNota);
        }

        return retorno.CStatLote switch
        {
            103 => retorno.NRec.Trim() is { Length: > 0 } nRec && nRec.All(char.IsAsciiDigit)
                ? DesfechoSefazNfe.LoteRecebido
                : DesfechoSefazNfe.Indeterminada,
            0 or 104 or 105 => DesfechoSefazNfe.Indeterminada,
            106 => DesfechoSefazNfe.ConsultarChave,
            108 or 109 => DesfechoSefazNfe.ServicoParalisado,
            656 => DesfechoSefazNfe.ConsumoIndevido,
            204 or 205 or 206 or 539 => DaNota(retorno.CStatLote),
            100 or 110 or 150 or 301 or 302 or 303 => DesfechoSefazNfe.Indeterminada,
            _ => DesfechoSefazNfe.Rejeitada,
        };
    }

    /// <summary>O que a resposta do recibo permite concluir: o protocolo da chave enviada, se veio, senão o status do recibo.</summary>
    public static DesfechoSefazNfe DoRecibo(RetornoRecibo recibo, string chaveEnviada)
    {
        ArgumentNullException.ThrowIfNull(recibo);

        if (recibo.DaChave(chaveEnviada) is { } protocolo)
        {
            return DaNota(protocolo.CStat);
        }

        // Without a protocol for this key, anything other than still-processing or excess use
        // falls back to a query by key.
        return recibo.CStat switch
        {
            105 => DesfechoSefazNfe.EmProcessamento,
            656 => DesfechoSefazNfe.ConsumoIndevido,
            _ => DesfechoSefazNfe.ConsultarChave,
        };
    }

    /// <summary>
    /// O que a consulta por chave permite concluir: a situação cancelada, o protocolo da chave
    /// consultada, ou o status da consulta quando não veio protocolo.
    /// </summary>
    public static DesfechoSefazNfe DaConsulta(RetornoConsulta consulta, string chaveConsultada)
    {
        ArgumentNullException.ThrowIfNull(consulta);

        // The cancelled situation takes precedence over any protocol in the reply.
        if (consulta.CStatSituacao is 101 or 151 or 155)
        {
            return DesfechoSefazNfe.Cancelada;
        }

        // A protocol is trusted only when it is for the queried key.
        return !string.IsNullOrWhiteSpace(consulta.ProtNfeXml)
            ? string.Equals(consulta.Chave, chaveConsultada, StringComparison.Ordinal)
                ? consulta.CStat switch
                {
                    100 or 150 => DesfechoSefazNfe.Autorizada,
                    110 or 301 or 302 or 303 => DesfechoSefazNfe.Denegada,
                    _ => DesfechoSefazNfe.Indeterminada,
                }
                : DesfechoSefazNfe.Indeterminada
            : consulta.CStat switch
            {
                217 => DesfechoSefazNfe.NaoConsta,
                561 or 562 => consulta.ChaveCitada is null ? DesfechoSefazNfe.Indeterminada : DesfechoSefazNfe.NumeroUsadoOutraChave,
                656 => DesfechoSefazNfe.ConsumoIndevido,
                _ => DesfechoSefazNfe.Indeterminada,
            };
    }

    private static DesfechoSefazNfe DaNota(int cStat) => cStat switch
    {
        0 => DesfechoSefazNfe.Indeterminada,
        100 or 150 => DesfechoSefazNfe.Autorizada,
        110 or 301 or 302 or 303 => DesfechoSefazNfe.Denegada,
        204 or 205 => DesfechoSefazNfe.ConsultarChave,
        206 => DesfechoSefazNfe.NumeroInutilizado,
        539 => DesfechoSefazNfe.NumeroUsadoOutraChave,
        _ => DesfechoSefazNfe.Rejeitada,
    };
}
