using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Pdv.Dados.Configuracao;

namespace Pdv.Sync.Api;

/// <summary>
/// Cliente HTTP da API do Gerenciador/nuvem, com cabeçalho X-Ixbemex-Client e autenticação Bearer.
/// </summary>
public sealed class ClienteApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly ApiConfig _config;

    /// <summary>Identifica o emissor no X-Ixbemex-Client.</summary>
    private const string ClientId = "pdv";

    /// <summary>Token de autenticação – enviado como Bearer quando preenchido.</summary>
    public string Token { get; set; } = "";

    public ClienteApi(ApiConfig config, string versao = "1.0.0", HttpMessageHandler? handler = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // An injected handler is left undisposed so a shared or test handler outlives this client;
        // the default handler is owned and disposed with _http.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(config.EnderecoEfetivo.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromMilliseconds(config.TimeoutMs);

        // Plain http on the official domain never counts as official, and neither does a
        // look-alike such as "xixbemex.com.br", because the suffix check needs the leading dot.
        HostOficial = EhHostOficial(_http.BaseAddress);
        // Trim keeps the header well formed when versao is empty: "pdv " becomes "pdv".
        _http.DefaultRequestHeaders.Add("X-Ixbemex-Client", $"{ClientId} {versao}".Trim());
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.ConnectionClose = false; // mantém keep-alive
    }

    /// <summary>Se o endereço configurado é o host oficial (domínio Ixbemex, em https).</summary>
    public bool HostOficial { get; }

    /// <summary>É o host oficial quando o endereço vem do domínio Ixbemex – em https.</summary>
    private static bool EhHostOficial(Uri? endereco)
    {
        if (endereco is null) return false;
        if (!string.Equals(endereco.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;

        var host = endereco.Host;
        return host.Equals("ixbemex.com.br", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".ixbemex.com.br", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Data e hora do servidor (cabeçalho Date da última resposta que o trouxe), em horário local.
    /// </summary>
    public DateTime? DataDoServidor { get; private set; }

    /// <summary>
    /// Quando o servidor respondeu pela última vez. Falha de conexão (0) NUNCA entra no cache.
    /// </summary>
    private DateTime? _ultimoOk;

    private static readonly TimeSpan CacheDaSonda = TimeSpan.FromSeconds(30);

    /// <summary>Se "/ping" responde.</summary>
    public async Task<bool> SondarAsync(DateTime agora, CancellationToken ct = default)
    {
        // A success within the last 30 s skips the network: a success at 10:00:00 answers true for
        // calls until 10:00:29.999. Failures are never cached, so every probe after a failure goes
        // out again.
        if (_ultimoOk is { } ultimo && agora - ultimo < CacheDaSonda) return true;

        // Sondagem curta: 8s de limite.
        var resposta = await EnviarAsync(HttpMethod.Get, "", conteudo: null,
                                         timeout: TimeSpan.FromSeconds(8), ct)
            .ConfigureAwait(false);
        // Any HTTP status counts as an answer here, including 404 or 500; only code 0 (no
        // connection, timeout) means the server is down.
        if (resposta.SemResposta) return false;

        _ultimoOk = agora;
        return true;
    }

    /// <summary>GET genérico.</summary>
    public async Task<RespostaApi> ObterAsync(string recurso, TimeSpan? timeout = null, CancellationToken ct = default)
        => await EnviarAsync(HttpMethod.Get, recurso, conteudo: null, timeout, ct).ConfigureAwait(false);

    /// <summary>POST de JSON.</summary>
    public Task<RespostaApi> PostarAsync(string recurso, object corpo, TimeSpan? timeout = null, CancellationToken ct = default)
        => EnviarJsonAsync(HttpMethod.Post, recurso, corpo, timeout, ct);

    /// <summary>PUT de JSON.</summary>
    public Task<RespostaApi> AtualizarAsync(string recurso, object corpo, TimeSpan? timeout = null, CancellationToken ct = default)
        => EnviarJsonAsync(HttpMethod.Put, recurso, corpo, timeout, ct);

    private async Task<RespostaApi> EnviarJsonAsync(HttpMethod metodo, string recurso, object? corpo,
                                                    TimeSpan? timeout, CancellationToken ct)
    {
        // A string would be serialized again as a JSON string literal, sending a quoted and
        // escaped body instead of the intended object.
        if (corpo is string)
            throw new ArgumentException("Passe o objeto do payload; a serialização é daqui.", nameof(corpo));

        var conteudo = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
        return await EnviarAsync(metodo, recurso, conteudo, timeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Envia o CONTEÚDO de um arquivo num POST multipart, como a parte "file".
    /// </summary>
    public async Task<RespostaApi> EnviarArquivoAsync(string recurso, string caminhoArquivo,
                                                      TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Faltar o arquivo vira um resultado com código 0 – o mesmo caminho de qualquer falha de envio.
        if (string.IsNullOrWhiteSpace(caminhoArquivo) || !File.Exists(caminhoArquivo))
            return new RespostaApi(0, "", "Arquivo não encontrado: " + caminhoArquivo);

        // Only read errors become code 0; other exceptions from building the content still
        // propagate.
        HttpContent conteudo;
        try { conteudo = MontarMultipart(caminhoArquivo); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RespostaApi(0, "", "Não foi possível ler o arquivo: " + ex.Message);
        }

        // The multipart content and the file bytes are released here once the send finishes,
        // success or failure.
        using (conteudo)
        {
            return await EnviarAsync(HttpMethod.Post, recurso, conteudo, timeout, ct,
                                     respostaEmTexto: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Multipart com a parte "file" contendo os bytes do arquivo e o nome dele.
    /// Separado de EnviarArquivoAsync para a forma ser testável sem HTTP de verdade.
    /// </summary>
    internal static MultipartFormDataContent MontarMultipart(string caminhoArquivo)
    {
        // Content-Type da PARTE conforme o arquivo.
        var nome = Path.GetFileName(caminhoArquivo);
        var ehPdf = string.Equals(Path.GetExtension(nome), ".pdf", StringComparison.OrdinalIgnoreCase);

        var parte = new ByteArrayContent(File.ReadAllBytes(caminhoArquivo));
        parte.Headers.ContentType = new MediaTypeHeaderValue(ehPdf ? "application/pdf" : "application/octet-stream");
        parte.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = $"\"{nome}\"",
        };

        return new MultipartFormDataContent { parte };
    }

    private async Task<RespostaApi> EnviarAsync(HttpMethod metodo, string recurso, HttpContent? conteudo,
                                                TimeSpan? timeout, CancellationToken ct,
                                                bool respostaEmTexto = false)
    {
        // The leading slash is stripped so the path stays relative to BaseAddress; "/ping" would
        // otherwise drop any base path.
        using var requisicao = new HttpRequestMessage(metodo, recurso.TrimStart('/'));
        if (conteudo is not null) requisicao.Content = conteudo;
        if (respostaEmTexto)
        {
            // Aceita também resposta em texto simples.
            requisicao.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
            requisicao.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
        }
        if (!string.IsNullOrWhiteSpace(Token))
            requisicao.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);

        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The per-call timeout only shortens the wait; HttpClient.Timeout from the config still
        // applies as an outer cap.
        if (timeout is { } t) limite.CancelAfter(t);

        try
        {
            using var resposta = await _http.SendAsync(requisicao, limite.Token).ConfigureAwait(false);
            CapturarDataDoServidor(resposta);
            var corpo = await resposta.Content.ReadAsStringAsync(limite.Token).ConfigureAwait(false);
            return new RespostaApi((int)resposta.StatusCode, corpo);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new RespostaApi(0, "", "Tempo esgotado ao falar com o servidor.");
        }
        catch (HttpRequestException ex)
        {
            return new RespostaApi(0, "", ex.Message);
        }
    }

    private void CapturarDataDoServidor(HttpResponseMessage resposta)
    {
        if (resposta.Headers.Date is { } data)
        {
            DataDoServidor = data.LocalDateTime;
        }

        // Any received response, even an error status, refreshes the probe cache, so a later
        // SondarAsync may skip the network.
        _ultimoOk = DateTime.Now;
    }

    public void Dispose() => _http.Dispose();
}
