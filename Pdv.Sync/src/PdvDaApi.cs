using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Pdv.Sync.Api;

/// <summary>Um caixa, como a API do DA o entrega.</summary>
public sealed record PdvDaApi
{
    [JsonPropertyName("numPdv")]   public int NumPdv { get; init; }
    /// <summary>
    /// When "flgStatus" is absent from the JSON, the register counts as active.
    /// </summary>
    [JsonPropertyName("flgStatus")] public bool Ativo { get; init; } = true;

    /// <summary>O último cupom emitido neste caixa.</summary>
    [JsonPropertyName("numUltimoCupomNFCe")]  public int UltimoCupomNfce { get; init; }

    /// <summary>Tipo do caixa; <see cref="EhMobile"/> indica caixa móvel.</summary>
    [JsonPropertyName("tipoPdv")] public string TipoPdv { get; init; }

    /// <summary>
    /// Matches "MOBILE" anywhere in the trimmed type, in any case, so "Pdv Mobile" also counts. A
    /// null type gives false.
    /// </summary>
    public bool EhMobile => TipoPdv?.Trim().Contains("MOBILE", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>O resultado de pedir a lista de caixas ao DA. <see cref="Erro"/> nulo quando deu certo.</summary>
public readonly record struct RetornoPdvs(IReadOnlyList<PdvDaApi> Caixas, string Erro)
{
    /// <summary>
    /// Success depends only on Erro being null. Every failure path also returns an empty list,
    /// never a null one.
    /// </summary>
    public bool Ok => Erro == null;
}

/// <summary>
/// Lista os caixas do DA. Falhas de rede, de autorização e de formato voltam como mensagem em
/// <see cref="RetornoPdvs.Erro"/>, sem exceção.
/// </summary>
public sealed class ServicoPdv
{
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(15);

    private static readonly JsonSerializerOptions Opcoes = new()
    {
        // Os nomes do JSON não precisam casar em maiúsculas e minúsculas com os das propriedades.
        PropertyNameCaseInsensitive = true,
    };

    private readonly ClienteApi _cliente;

    public ServicoPdv(ClienteApi cliente) => _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));

    /// <remarks>GET <c>/api/v1/auth/pdv</c>, autenticado.</remarks>
    public async Task<RetornoPdvs> ListarAsync(CancellationToken ct = default)
    {
        // The 15-second limit applies to this request only.
        RespostaApi resposta = await _cliente.ObterAsync("/api/v1/auth/pdv", Limite, ct).ConfigureAwait(false);

        // Checked in this order so that having no connection or an expired session gets its own
        // message. Only other non-OK answers fall through to the status code.
        if (resposta.SemResposta)  return new RetornoPdvs(Array.Empty<PdvDaApi>(), "Sem conexão com o servidor.");
        if (resposta.NaoAutorizado) return new RetornoPdvs(Array.Empty<PdvDaApi>(), "Sessão expirada. Entre novamente para consultar os caixas.");
        if (!resposta.Ok)           return new RetornoPdvs(Array.Empty<PdvDaApi>(), $"O servidor respondeu {resposta.Status}.");

        // Only JsonException is turned into a message. Any other exception from parsing reaches
        // the caller.
        try
        {
            return new RetornoPdvs(Desserializar(resposta.Corpo), null);
        }
        catch (JsonException)
        {
            return new RetornoPdvs(Array.Empty<PdvDaApi>(), "Resposta do servidor em formato inesperado.");
        }
    }

    private static List<PdvDaApi> Desserializar(string corpo)
    {
        // Envelope HAL, com a lista na chave "pdvVOes".
        return EnvelopeHal.Ler<PdvDaApi>(corpo, Opcoes, "pdvVOes");
    }
}
