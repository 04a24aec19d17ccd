/*
 * Reads the store's logo metadata from the ERP and downloads the PNG it points to. BuscarAsync
 * asks ClienteApi for the logo route and parses the body with the pure Ler. BaixarAsync then
 * fetches the URL with a shared static HttpClient separate from ClienteApi. The download reports
 * its outcome as a DownloadDoLogo status (Baixado, Ausente or Falhou) with a reason, and caps the
 * file at TetoDeBytes both from the header and while reading.
 */
using Pdv.Nucleo.Marca;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Pdv.Sync.Api;

/// <summary>Logotipo PNG da loja. Lê <c>GET /api/v1/auth/lojas/logo</c> e baixa o PNG da URL informada.</summary>
public sealed class ServicoLogoLojaApi
{
    public const string RotaLogo = "/api/v1/auth/lojas/logo";

    /// <summary>Teto do PNG da loja.</summary>
    public const int TetoDeBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Timeout for the metadata GET through ClienteApi. The download uses LimiteDeConexao and
    /// LimiteDoDownload on the shared client instead.
    /// </summary>
    private static readonly TimeSpan LimiteDaApi = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan LimiteDeConexao = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan LimiteDoDownload = TimeSpan.FromSeconds(8);

    /// <summary>Baixa sem mandar credencial nenhuma.</summary>
    private static readonly HttpClient HttpAnonimo = new(new SocketsHttpHandler
    {
        ConnectTimeout = LimiteDeConexao,
    }) { Timeout = LimiteDoDownload };

    private readonly ClienteApi _cliente;

    public ServicoLogoLojaApi(ClienteApi cliente)
    {
        _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));
    }

    /// <summary>Pede a nuvem. <c>null</c> é "offline, ou o ERP não respondeu um JSON da loja".</summary>
    public async Task<LogoDaLojaNaApi?> BuscarAsync(CancellationToken ct = default)
    {
        // A non-Ok response and an unreadable body both come back as null, so callers can't tell
        // them apart.
        var resposta = await _cliente.ObterAsync(RotaLogo, LimiteDaApi, ct).ConfigureAwait(false);
        return resposta.Ok ? Ler(resposta.Corpo) : null;
    }

    public Task<DownloadDoLogo> BaixarAsync(string url, CancellationToken ct = default)
        => BaixarAsync(HttpAnonimo, url, ct);

    /// <summary>Baixa o PNG: devolve o resultado da tentativa, não exceção. 403 e 404 contam como "sem logo".</summary>
    internal static async Task<DownloadDoLogo> BaixarAsync(HttpClient http, string? url, CancellationToken ct)
    {
        // A URL that fails this check is reported as Falhou without any request being made.
        if (!LogoDaLoja.UrlDeRede(url)) return Falhou("endereco nao e' http/https absoluto");

        try
        {
            using var pedido = new HttpRequestMessage(HttpMethod.Get, new Uri(url!.Trim(), UriKind.Absolute));
            // ResponseHeadersRead returns as soon as the headers arrive, so the status and
            // Content-Length are checked before any body is read.
            using var resposta = await http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            // 403 and 404 give Ausente with no bytes, while any other HTTP error gives Falhou.
            if (resposta.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
                return new DownloadDoLogo(StatusDownloadLogo.Ausente, null, $"HTTP {(int)resposta.StatusCode}");
            if (!resposta.IsSuccessStatusCode)
                return Falhou($"HTTP {(int)resposta.StatusCode}");

            var declarado = resposta.Content.Headers.ContentLength;
            // A missing Content-Length is null and passes this check; the loop below still
            // enforces the cap.
            if (declarado is > TetoDeBytes)
                return Falhou($"arquivo com {resposta.Content.Headers.ContentLength} bytes, acima do teto");

            await using var fluxo = await resposta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var memoria = new System.IO.MemoryStream();
            // With full 80 KiB reads, 25 chunks hold 2,048,000 bytes. The 26th would reach
            // 2,129,920, above the 2,097,152 cap, so the download fails before writing it.
            var buffer = new byte[81920];
            int lidos;
            while ((lidos = await fluxo.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // O Content-Length pode faltar ou mentir; o teto vale também durante a leitura.
                if (memoria.Length + lidos > TetoDeBytes) return Falhou("arquivo acima do teto");
                memoria.Write(buffer, 0, lidos);
            }

            // A success status with an empty body counts as a failure, not as a missing logo.
            return memoria.Length == 0 ? Falhou("arquivo vazio") : new DownloadDoLogo(StatusDownloadLogo.Baixado, memoria.ToArray(), "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token lands here. The HttpClient's own Timeout
            // also throws OperationCanceledException while ct is not cancelled, so it falls to the
            // generic catch.
            return Falhou("cancelado pelo limite do login");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any other error, such as a network failure, becomes Falhou with the exception's type
            // and message. OutOfMemoryException still propagates.
            return Falhou($"{e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>Lê a resposta da rota do logo. Função pura.</summary>
    internal static LogoDaLojaNaApi? Ler(string corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo)) return null;
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var raiz = doc.RootElement;
            // Every field is optional: idLoja defaults to 0, and the texts and logoLido default to
            // null, so even an empty object yields a LogoDaLojaNaApi.
            return new LogoDaLojaNaApi(Inteiro(raiz, "idLoja"), Texto(raiz, "urlLogo"), Texto(raiz, "dtaAlteracao"), Booleano(raiz, "logoLido"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static DownloadDoLogo Falhou(string motivo)
        => new(StatusDownloadLogo.Falhou, null, motivo);

    private static string? Texto(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.String) return null;
        var t = (v.GetString() ?? "").Trim();
        return t.Length == 0 ? null : t;
    }

    private static bool? Booleano(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v)) return null;
        // Only real JSON booleans count; the text "true" or the number 1 gives null.
        return v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
    }

    /// <summary>Aceita número ou texto; ausente, em branco ou fora de <c>int</c> vira 0.</summary>
    private static int Inteiro(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var v)) return 0;
        // Unlike the licence reader, a number outside the int range gives 0 here instead of being
        // cast.
        return v.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(v.GetString(), out var s) ? s : 0,
            JsonValueKind.Number => v.TryGetInt64(out var n) && n is >= int.MinValue and <= int.MaxValue ? (int)n : 0,
            _ => 0,
        };
    }
}
