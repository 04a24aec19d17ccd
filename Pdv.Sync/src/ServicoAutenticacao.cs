using Pdv.Nucleo.Login;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Pdv.Sync.Api;

/// <summary>Retorno de <see cref="ServicoAutenticacao"/>. <c>Token</c> vem da Api Oficial e os demais da verificação.</summary>
/// <param name="Resultado">Veredito da verificação em <see cref="ResultadoAutenticacao"/>.</param>
/// <param name="Token">Token <c>Bearer</c> da Api Oficial, vazio quando a verificação barrou o login.</param>
/// <param name="DataDoServidor">Data do servidor informada pelo cliente, nula quando não houve resposta.</param>
/// <param name="ServidorOficial">Indica se o veredito veio de fato da Api Oficial.</param>
/// <param name="Detalhe">Para o motivo quando <c>Resultado</c> é uma falha.</param>
public readonly record struct RetornoAutenticacao(
    ResultadoAutenticacao Resultado,
    string Token,
    DateTime? DataDoServidor,
    bool ServidorOficial,
    string Detalhe = "");

/// <summary>
/// Autentica as credenciais na Api Oficial pelo <c>/auth/signin</c>.
/// </summary>
public sealed class ServicoAutenticacao
{
    /// <summary>Teto do <c>/auth/signin</c>.</summary>
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Also supplies the server date and whether the host is the official one, read after each
    /// call.
    /// </summary>
    private readonly ClienteApi _cliente;

    public ServicoAutenticacao(ClienteApi cliente) =>
        _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));

    /// <summary>Confere as credenciais na Api Oficial e devolve o token quando aceitam o login.</summary>
    /// <param name="email">Chave de acesso, enviada sem espaços nas pontas.</param>
    /// <param name="senhaMd5">Hexadecimal minúsculo de 32 caracteres. Nunca chega aqui em claro.</param>
    /// <param name="ct">Cancelamento da espera pela Api Oficial, além do teto de <see cref="Limite"/>.</param>
    /// <returns>
    /// O que virou do login lado a lado com a data do servidor, para o administrador comparar o
    /// relógio com o da Oficial.
    /// </returns>
    public async Task<RetornoAutenticacao> AutenticarAsync(string email, string senhaMd5, CancellationToken ct = default)
    {
        // Measures the whole call, including timeouts, so failure details report how long the wait
        // took.
        var cronometro = System.Diagnostics.Stopwatch.StartNew();
        var resposta = await _cliente.PostarAsync(
                "/auth/signin",
                new { userName = email?.Trim() ?? "", password = senhaMd5 ?? "" },
                Limite,
                ct)
            .ConfigureAwait(false);
        cronometro.Stop();

        // Server date is only reported when a response arrived; with no response it stays null
        // rather than stale.
        var data = resposta.SemResposta ? (DateTime?)null : _cliente.DataDoServidor;

        if (resposta.Ok)
        {
            var token = ExtrairToken(resposta.Corpo);
            // A 200 with no usable token is treated as a communication failure, not a valid login,
            // so callers never get Valido with an empty token.
            return string.IsNullOrWhiteSpace(token)
                ? new RetornoAutenticacao(
                    ResultadoAutenticacao.FalhaDeRede,
                    "",
                    data,
                    _cliente.HostOficial,
                    Descrever(resposta, cronometro.Elapsed) + " (200 sem token)")
                : new RetornoAutenticacao(ResultadoAutenticacao.Ok, token, data, _cliente.HostOficial);
        }

        // Only recognised rejections become CredencialInvalida; everything else, including
        // timeouts and other 500s, is a communication failure so the user is not told the password
        // is wrong.
        var veredito = EhCredencialInvalida(resposta)
            ? ResultadoAutenticacao.CredencialInvalida
            : ResultadoAutenticacao.FalhaDeRede;
        return new RetornoAutenticacao(veredito, "", data, _cliente.HostOficial, Descrever(resposta, cronometro.Elapsed));
    }

    /// <summary>Resumo curto da resposta.</summary>
    internal static string Descrever(RespostaApi resposta, TimeSpan tempo)
    {
        // Fixed pt-BR culture so the decimal separator is a comma regardless of machine settings,
        // e.g. 1.234 s becomes "1,2".
        var segundos = tempo.TotalSeconds.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"));
        if (resposta.SemResposta)
            return $"sem resposta em {segundos} s: {resposta.Erro}";

        var mensagem = "";
        try
        {
            // Non-JSON bodies fall through to the raw body text below.
            using var doc = JsonDocument.Parse(resposta.Corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("message", out var m) &&
                m.ValueKind == JsonValueKind.String)
                mensagem = m.GetString() ?? "";
        }
        catch (JsonException) { }

        if (mensagem.Length == 0)
            mensagem = (resposta.Corpo ?? "").ReplaceLineEndings(" ").Trim();
        // Caps the message at 200 characters plus "..." to keep the detail short.
        if (mensagem.Length > 200)
            mensagem = mensagem[..200] + "...";

        return $"HTTP {resposta.Status} em {segundos} s: {mensagem}";
    }

    /// <summary>
    /// A Api não diz 401 para senha errada; responde 500 com a mensagem abaixo. Sem resposta não é credencial inválida.
    /// </summary>
    private static bool EhCredencialInvalida(RespostaApi resposta)
    {
        if (resposta.NaoAutorizado) return true;
        if (resposta.SemResposta || resposta.Status != 500) return false;
        // Lower-cased and stripped of accents so "Usuário ou Senha inválidos" matches "usuario ou
        // senha".
        var corpo = Normalizar(resposta.Corpo);
        return corpo.Contains("senha invalido", StringComparison.Ordinal)
            || corpo.Contains("senha invalidos", StringComparison.Ordinal)
            || corpo.Contains("usuario ou senha", StringComparison.Ordinal);
    }

    private static string Normalizar(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        var semAcento = new StringBuilder(texto.Length);
        // FormD splits accented letters into base letter plus combining mark; dropping
        // NonSpacingMark keeps just the base letter.
        foreach (var c in texto.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) semAcento.Append(c);
        return semAcento.ToString();
    }

    /// <summary>
    /// Lê o token nos campos usuais da resposta, sem acoplar o tronco a uma classe da Api Oficial. Campo ausente ou resposta
    /// inválida resultam em token vazio.
    /// </summary>
    private static string ExtrairToken(string corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo)) return "";
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            // First present field wins, in this order.
            foreach (var campo in new[] { "token", "accessToken", "access_token" })
                if (doc.RootElement.TryGetProperty(campo, out var valor))
                    return (valor.GetString() ?? "").Replace("\"", "").Trim();
            return "";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return "";
        }
    }
}
