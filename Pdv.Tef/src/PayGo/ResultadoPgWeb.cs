/*
 * Holds the outcome of a PayGo Web call: a return code, a message, whether that message was
 * already shown, and a dictionary of data entries keyed by numeric info identifiers.
 * `ChavesConfirmacaoPgWeb` reads five of those entries, trimmed, into a key record. An authorized
 * transaction and a pending one keep the same five keys under different identifiers. Entries that
 * are absent read as empty strings.
 */
using System;
using System.Collections.Generic;

namespace Pdv.Tef.PayGo;

/// <summary>Chaves de confirmação de uma transação PayGo Web.</summary>
public sealed record ChavesConfirmacaoPgWeb(
    string ReqNum,
    string LocRef,
    string ExtRef,
    string VirtMerch,
    string AuthSyst)
{
    /// <summary>Lê as chaves de uma transação autorizada (Infos 50/68/69/54/53).</summary>
    public static ChavesConfirmacaoPgWeb DaTransacao(ResultadoPgWeb resultado)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        return new ChavesConfirmacaoPgWeb(
            resultado.Info(50).Trim(),
            resultado.Info(68).Trim(),
            resultado.Info(69).Trim(),
            resultado.Info(54).Trim(),
            resultado.Info(53).Trim());
    }

    /// <summary>Lê as chaves de uma pendência.</summary>
    public static ChavesConfirmacaoPgWeb DaPendencia(ResultadoPgWeb resultado)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        return new ChavesConfirmacaoPgWeb(
            resultado.Info(32519).Trim(),
            resultado.Info(32520).Trim(),
            resultado.Info(32521).Trim(),
            resultado.Info(32518).Trim(),
            resultado.Info(32517).Trim());
    }
}

/// <summary>Resultado de uma chamada ao PayGo Web.</summary>
public sealed class ResultadoPgWeb
{
    public short Retorno { get; init; }

    public bool MensagemExibida { get; init; }

    /// <summary>
    /// Approval depends only on a zero return code; the data and the message are not consulted.
    /// </summary>
    public bool Aprovada => Retorno == 0;

    /// <summary>
    /// The empty default lets `Info` work on an instance built without data, such as one made by
    /// `Falha`.
    /// </summary>
    public IReadOnlyDictionary<ushort, string> Dados { get; init; } = new Dictionary<ushort, string>();

    public string Mensagem { get; init; } = "";

    public string Info(ushort info)
        => Dados.TryGetValue(info, out string? valor) ? valor : "";

    /// <summary>
    /// The result carries no data, so every `Info` lookup on it returns an empty string; a null
    /// message is stored as empty.
    /// </summary>
    public static ResultadoPgWeb Falha(short retorno, string mensagem, bool exibida = false)
        => new()
        {
            Retorno = retorno,
            Mensagem = mensagem ?? "",
            MensagemExibida = exibida,
        };
}
