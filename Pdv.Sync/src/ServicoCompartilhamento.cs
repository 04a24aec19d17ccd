/*
 * Builds and delivers sale receipts and financial statements through WhatsApp. UploadCupomAsync
 * sends a receipt PDF to the server and gets back a shareable link. The caller then either opens a
 * WhatsApp web link built from that link, or calls EnviarPelaApiAsync or EnviarExtratoPelaApiAsync
 * to send a text followed by the file. The static helpers clean server link bodies and phone
 * numbers and compose the message texts. Each instance operation clears UltimoErro at the start
 * and sets it on failure.
 */
using System.Globalization;
using System.Text.Json;

namespace Pdv.Sync.Api;

public sealed class ServicoCompartilhamento
{

    /// <summary>
    /// User-facing texts and the file caption used for statements.
    /// </summary>
    public const string AvisoVendaEnviada = "Comprovante de venda enviado com sucesso!";

    public const string AvisoCelularInvalido = "Numero de telefone celular incorreto!";

    public const string LegendaExtrato = "EXTRATO";

    public const string AvisoExtratoEnviado = "Extrato financeiro enviado com sucesso!";

    /// <summary>
    /// Error text from the last operation on this instance, or empty after a success.
    /// </summary>
    public string UltimoErro { get; private set; } = "";

    private readonly ClienteApi _api;

    private static readonly TimeSpan LimiteUpload = TimeSpan.FromSeconds(60);

    public ServicoCompartilhamento(ClienteApi api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>
    /// Takes the link from an upload response body, which can be a JSON object, a quoted JSON
    /// string or plain text.
    /// </summary>
    public static string NormalizarLink(string corpo)
    {
        var t = corpo.Trim();
        if (t.Length == 0) return "";
        if (t[0] == '{')
        {
            try
            {
                using var doc = JsonDocument.Parse(t);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Returns the first string property named url or link, in any case, trimmed;
                    // an object without one gives an empty string.
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if (prop.Value.ValueKind != JsonValueKind.String) continue;
                        if (prop.Name.Equals("url", StringComparison.OrdinalIgnoreCase)
                            || prop.Name.Equals("link", StringComparison.OrdinalIgnoreCase))
                            return (prop.Value.GetString() ?? "").Trim();
                    }
                    return "";
                }
            }
            catch (JsonException)
            {
            }
        }
        // Strips one pair of surrounding quotes, so the body "\"abc\"" becomes abc.
        if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') t = t[1..^1].Trim();
        return t;
    }

    public static string SoDigitos(string fone)
        => new string(fone.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Keeps digits only and drops a leading 55 country code when 12 or 13 digits remain, so 13
    /// digits become 11. Fewer than 10 digits then give an empty string.
    /// </summary>
    public static string NormalizarCelular(string fone)
    {
        var d = SoDigitos(fone);

        if (d.StartsWith("55", StringComparison.Ordinal) && (d.Length is 12 or 13))
            d = d[2..];
        return d.Length >= 10 ? d : "";
    }

    public static string Saudacao(string nomeCliente)
    {
        // A null or blank name falls back to the generic greeting.
        var nome = nomeCliente?.Trim() ?? "";
        return nome.Length > 0 ? $"Olá, {nome}!" : "Olá, Cliente!";
    }

    public static string MensagemVendaNavegador(string saudacao, string fantasia, string link)
        => $"{saudacao} Você acabou de comprar na loja *{fantasia}*, então segue o comprovante de VENDA: {link}";

    /// <summary>
    /// Ends at the colon because the API path sends the receipt as a separate file after this text.
    /// </summary>
    public static string MensagemVendaTexto(string saudacao, string fantasia)
        => $"{saudacao}\r\nVocê acabou de comprar na loja *{fantasia}*, então segue o comprovante de VENDA: ";

    public static string MensagemExtratoTexto(string saudacao, string fantasia)
        => $"{saudacao}\r\nSegue o seu extrato financeiro gerado pela empresa: *{fantasia}*";

    public static string MensagemExtratoNavegador(string saudacao, string fantasia, string link)
        => $"{saudacao} Segue o seu extrato financeiro gerado pela empresa: *{fantasia}* - {link}";

    /// <summary>
    /// Adds the 55 country code itself, so celular must come without it, as NormalizarCelular
    /// returns it.
    /// </summary>
    public static string LinkWhatsApp(string celular, string mensagem)
        => "https://api.whatsapp.com/send/"
           + "?phone=55" + celular
           + "&text=" + Uri.EscapeDataString(mensagem);

    /// <summary>
    /// Uploads the receipt PDF under the register number with a 60-second limit and returns the
    /// link, or null with UltimoErro set.
    /// </summary>
    public async Task<string?> UploadCupomAsync(
        int numCaixa, string caminhoPdf, CancellationToken ct = default)
    {
        UltimoErro = "";
        var resp = await _api.EnviarArquivoAsync(
            "/api/v1/auth/cupons/uploadFile/" + numCaixa.ToString(CultureInfo.InvariantCulture),
            caminhoPdf, LimiteUpload, ct).ConfigureAwait(false);

        // Checks run in order: no response, then unauthorized, then any other non-success status,
        // then a success that carries no link.
        if (resp.SemResposta)
        {
            UltimoErro = resp.Erro ?? "Sem resposta do servidor.";
            return null;
        }
        if (resp.NaoAutorizado)
        {
            UltimoErro = "Sessão expirada: faça login novamente para compartilhar o comprovante.";
            return null;
        }
        if (!resp.Ok)
        {
            UltimoErro = $"Erro {resp.Status} ao enviar o comprovante: {resp.Corpo}";
            return null;
        }

        var link = NormalizarLink(resp.Corpo);
        if (link.Length == 0)
        {
            UltimoErro = "A API não devolveu o link do comprovante.";
            return null;
        }
        return link;
    }

    /// <summary>
    /// Sends the sale text and then the receipt file captioned VENDA- plus the sale code. It stops
    /// at the first failed send and copies that error into UltimoErro.
    /// </summary>
    public async Task<bool> EnviarPelaApiAsync(
        ServicoWhatsAppIxbemex whats, int codEmpresa, int codLoja,
        string celular, string saudacao, string fantasia,
        long codVenda, string link, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(whats);
        UltimoErro = "";
        var numero = "55" + celular;

        if (!await whats.EnviarTextoAsync(codEmpresa, codLoja, numero,
                MensagemVendaTexto(saudacao, fantasia), ct).ConfigureAwait(false))
        {
            UltimoErro = whats.UltimoErro;
            return false;
        }

        if (!await whats.EnviarArquivoAsync(codEmpresa, codLoja, numero,
                "VENDA-" + codVenda.ToString(CultureInfo.InvariantCulture), link, ct).ConfigureAwait(false))
        {
            UltimoErro = whats.UltimoErro;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same two-step send as the sale path, but with the statement text and the EXTRATO caption.
    /// </summary>
    public async Task<bool> EnviarExtratoPelaApiAsync(
        ServicoWhatsAppIxbemex whats, int codEmpresa, int codLoja,
        string celular, string saudacao, string fantasia,
        string link, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(whats);
        UltimoErro = "";
        var numero = "55" + celular;

        if (!await whats.EnviarTextoAsync(codEmpresa, codLoja, numero,
                MensagemExtratoTexto(saudacao, fantasia), ct).ConfigureAwait(false))
        {
            UltimoErro = whats.UltimoErro;
            return false;
        }

        if (!await whats.EnviarArquivoAsync(codEmpresa, codLoja, numero,
                LegendaExtrato, link, ct).ConfigureAwait(false))
        {
            UltimoErro = whats.UltimoErro;
            return false;
        }
        return true;
    }
}
