/*
 * Pure, stateless rules for syncing point-of-sale records to the ERP, so the methods can be called
 * in any order. A sale is classified from its trimmed type code and numbers, and an
 * exchange-receipt number is pulled out of free text. A separate decision says how a sale flagged
 * with NF-e and an origin code is handled. Exchange records map to one of four operations, and
 * flags derived from the operation drive the request. ResumoPendentes only carries counts and
 * warnings.
 */
using System;
using System.Globalization;

namespace Pdv.Sync.Api;

/// <summary>O que fazer com a venda que tem NF-e: enviar, só marcar sem reenvio, ou conferir o cancelamento no ERP.</summary>
public enum EnvioVendaComNfe { Normal, MarcarSemReenvio, ConferirCancelamentoNoErp }

/// <summary>A operação do comprovante de troca no ERP.</summary>
public enum OperacaoEnvioTrocaErp { Invalida, CriarComprovanteAberto, QuitarComprovanteExistente, CriarSangriaQuitada }

public readonly record struct ResumoPendentes(
    int MovimentosEnviados,
    int AuditoriasEnviadas,
    int VendasEnviadas,
    int Falhas)
{
    public int OrcamentosEnviados { get; init; }
    public int PreVendasEnviadas { get; init; }
    public int ConsignadosEnviados { get; init; }
    public int OrdensServicoEnviadas { get; init; }
    public int NfesRegistradas { get; init; }
    public bool TravaOcupada { get; init; }

    /// <summary>
    /// Sums every sent count; Falhas, TravaOcupada and Avisos are left out.
    /// </summary>
    public int TotalEnviado =>
        NfesRegistradas + MovimentosEnviados + AuditoriasEnviadas + VendasEnviadas
        + OrdensServicoEnviadas + OrcamentosEnviados + PreVendasEnviadas + ConsignadosEnviados;

    public System.Collections.Generic.IReadOnlyList<string> Avisos
    {
        // A default struct has a null backing field, so readers get an empty list, never null.
        get => _avisos ?? System.Array.Empty<string>();
        init => _avisos = value;
    }
    private readonly System.Collections.Generic.IReadOnlyList<string>? _avisos;
}

public readonly record struct ClassificacaoEnvioVendaErp(
    bool Fiscal,
    bool Devolucao,
    bool EnviarFormasPagamento,
    long NumCupom,
    long? NumNfce,
    long? NumCupomTroca);

/// <summary>
/// Regras puras do PDV nativo para o envio de vendas ao ERP: identificar vendas
/// NFC-e/SAT e reconhecer troca por cupom numérico ou campos estruturados.
/// </summary>
public static class PoliticaEnvioVendaErp
{
    public static bool DeveAtualizar(long codVendaOrigem) => codVendaOrigem > 0;

    /// <summary>
    /// Example: flgNfe true, codVendaOrigem 5, flgCancelado false gives MarcarSemReenvio; any
    /// codVendaOrigem of 0 or below gives Normal whatever the other flags.
    /// </summary>
    public static EnvioVendaComNfe DecidirVendaComNfe(
        bool flgNfe,
        long codVendaOrigem,
        bool flgCancelado)
    {
        if (!flgNfe || !DeveAtualizar(codVendaOrigem))
            return EnvioVendaComNfe.Normal;
        if (!flgCancelado)
            return EnvioVendaComNfe.MarcarSemReenvio;
        return EnvioVendaComNfe.ConferirCancelamentoNoErp;
    }

    /// <summary>
    /// True for a sale without NF-e, or for one cancelled locally whose NF-e is also reported
    /// cancelled in the ERP.
    /// </summary>
    public static bool PodeAtualizar(bool flgNfe, bool flgCancelado, bool nfeCanceladaNoErp)
        => !flgNfe || (flgCancelado && nfeCanceladaNoErp);

    public static ClassificacaoEnvioVendaErp Classificar(
        string? tpoVenda,
        long numCupom,
        long numNfce,
        string? observacaoInterna)
    {
        // A null or blank type becomes empty, so it is neither fiscal nor a return; matches ignore
        // case.
        var tipo = tpoVenda?.Trim() ?? "";
        var devolucao = tipo.Equals("T", StringComparison.OrdinalIgnoreCase);
        var fiscal = tipo.Equals("NFCe", StringComparison.OrdinalIgnoreCase)
            || tipo.Equals("SAT", StringComparison.OrdinalIgnoreCase);
        // Example: type "nfce", numCupom 10, numNfce 0 gives Fiscal true, NumCupom 10 (fallback)
        // and NumNfce 0, not null. Payment forms are sent for every type except "T".
        return new ClassificacaoEnvioVendaErp(
            fiscal,
            devolucao,
            !devolucao,
            fiscal && numNfce > 0 ? numNfce : numCupom,
            fiscal ? numNfce : null,
            devolucao ? ExtrairNumCupomTroca(observacaoInterna) : null);
    }

    public static long? ExtrairNumCupomTroca(string? observacaoInterna)
    {
        var texto = observacaoInterna?.Trim();
        if (string.IsNullOrEmpty(texto))
            return null;

        // NumberStyles.None accepts digits only, so "42" gives 42, while "+42" or "0" fall through
        // to the key search.
        if (long.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out var soNumero)
            && soNumero > 0)
            return soNumero;

        const string chave = "numCupomTroca";
        // Checks each occurrence of the key, case-insensitive, accepting '=' or ':' with optional
        // whitespace around it. Example: "numCupomTroca=x numCupomTroca : 7" skips the first,
        // whose digit span is empty and fails to parse, and returns 7. Too many digits for a long
        // also fail to parse.
        for (var i = 0; i < texto.Length;)
        {
            var pos = texto.IndexOf(chave, i, StringComparison.OrdinalIgnoreCase);
            if (pos < 0)
                break;
            var p = pos + chave.Length;
            while (p < texto.Length && char.IsWhiteSpace(texto[p])) p++;
            if (p >= texto.Length || (texto[p] != '=' && texto[p] != ':'))
            { i = pos + chave.Length; continue; }
            p++;
            while (p < texto.Length && char.IsWhiteSpace(texto[p])) p++;
            var ini = p;
            while (p < texto.Length && texto[p] >= '0' && texto[p] <= '9') p++;
            if (long.TryParse(
                    texto.AsSpan(ini, p - ini), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var num)
                && num > 0)
                return num;
            i = pos + chave.Length;
        }
        return null;
    }
}

public readonly record struct ClassificacaoEnvioTrocaErp(
    OperacaoEnvioTrocaErp Operacao)
{
    public bool Valida => Operacao != OperacaoEnvioTrocaErp.Invalida;
    public bool Criacao => Operacao is OperacaoEnvioTrocaErp.CriarComprovanteAberto
        or OperacaoEnvioTrocaErp.CriarSangriaQuitada;
    public bool Quitacao => Operacao == OperacaoEnvioTrocaErp.QuitarComprovanteExistente;
    /// <summary>
    /// Both creation operations use POST; only paying an existing receipt sends the origin id.
    /// </summary>
    public bool UsarPost => Criacao;
    public bool IncluirIdTrocaMercadoria => Quitacao;
    public bool BolQuitadoPayload => Operacao is OperacaoEnvioTrocaErp.CriarSangriaQuitada
        or OperacaoEnvioTrocaErp.QuitarComprovanteExistente;
}

/// <summary>
/// Decide a operação do comprovante de troca no ERP: criar comprovante aberto, criar
/// sangria já quitada, quitar comprovante aberto existente ou rejeitar como inválida.
/// </summary>
public static class PoliticaEnvioTrocaErp
{
    public const string PrefixoMotivoSangriaF9 = "TROCA F9 - SANGRIA:";

    public static ClassificacaoEnvioTrocaErp Classificar(
        bool bolQuitado, long idTrocaOrigem, string? desMotivo)
    {
        // Unpaid with an origin id above zero matches no branch and is Invalida. The sangria
        // prefix is tested only when paid without an origin, with case-sensitive ordinal
        // comparison.
        if (!bolQuitado && idTrocaOrigem <= 0)
            return new ClassificacaoEnvioTrocaErp(OperacaoEnvioTrocaErp.CriarComprovanteAberto);
        if (bolQuitado && idTrocaOrigem > 0)
            return new ClassificacaoEnvioTrocaErp(OperacaoEnvioTrocaErp.QuitarComprovanteExistente);
        if (bolQuitado && idTrocaOrigem <= 0
            && desMotivo is not null
            && desMotivo.StartsWith(PrefixoMotivoSangriaF9, StringComparison.Ordinal))
            return new ClassificacaoEnvioTrocaErp(OperacaoEnvioTrocaErp.CriarSangriaQuitada);
        return new ClassificacaoEnvioTrocaErp(OperacaoEnvioTrocaErp.Invalida);
    }
}

public readonly record struct EstadoDependenciasVendaTrocaErp(
    bool PossuiVinculoLocal,
    bool TemComprovante,
    bool ComprovanteEnviado,
    bool ComprovanteSangria,
    bool TemHaver,
    bool HaverEnviado,
    bool TemMovimento,
    bool MovimentoEnviado);
