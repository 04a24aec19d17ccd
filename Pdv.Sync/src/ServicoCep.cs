using System.Net.Http;
using System.Text.Json;

namespace Pdv.Sync.Api;

/// <summary>Endereço resolvido pelo CEP. Campos ausentes na resposta saem vazios.</summary>
/// <param name="Ibge">Código IBGE do município, com os sete dígitos. Vazio quando o ViaCEP não o informa.</param>
public sealed record EnderecoCep(
    string Logradouro,
    string Bairro,
    string Cidade,
    string Uf,
    string Ibge = "");

/// <summary>
/// Resolve o endereço de um CEP no ViaCEP sem exigir chave. Devolve nulo para CEP mal
/// formado, CEP inexistente ou indisponibilidade do serviço.
/// </summary>
public sealed class ServicoCep
{
    /// <summary>
    /// Shared static client reused across calls; the 10-second timeout applies to every lookup.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>O serviço de CEP; o início do programa o aponta para o de Enderecos:Cep quando configurado.</summary>
    public static string Endereco { get; set; } = "https://viacep.com.br/ws";

    public async Task<EnderecoCep?> BuscarAsync(string cep, CancellationToken ct = default)
    {
        // Accepts formatted input such as "01001-000" by keeping only digits; anything not exactly
        // 8 digits yields null without a request.
        var digitos = new string(cep.Where(char.IsDigit).ToArray());
        if (digitos.Length != 8) return null;
        try
        {
            var corpo = await Http.GetStringAsync($"{Endereco.TrimEnd('/')}/{digitos}/json/", ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(corpo);
            // ViaCEP answers a nonexistent CEP with an object carrying "erro", which maps to null
            // rather than an empty address.
            if (doc.RootElement.TryGetProperty("erro", out _)) return null;
            return new EnderecoCep(
                Campo(doc, "logradouro"),
                Campo(doc, "bairro"),
                Campo(doc, "localidade"),
                Campo(doc, "uf"),
                Ibge(doc.RootElement));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Network errors, timeouts, cancellation and bad JSON all end as null, so callers
            // cannot tell them apart.
            return null;
        }
    }

    /// <summary>
    /// Accepts the code as string or number; a number is returned as its raw JSON text, and any
    /// other kind yields empty.
    /// </summary>
    public static string Ibge(JsonElement raiz)
    {
        if (!raiz.TryGetProperty("ibge", out var valor)) return "";
        return valor.ValueKind switch
        {
            JsonValueKind.String => (valor.GetString() ?? "").Trim(),
            JsonValueKind.Number => valor.GetRawText(),
            _ => ""
        };
    }

    /// <summary>
    /// Missing fields and JSON null both give empty; a non-string value throws and makes the whole
    /// lookup return null.
    /// </summary>
    private static string Campo(JsonDocument doc, string nome) =>
        doc.RootElement.TryGetProperty(nome, out var v) ? v.GetString() ?? "" : "";
}
