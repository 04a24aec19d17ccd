using System.Text.Json;

namespace Pdv.Sync.Api;

/// <summary>
/// Tira a lista de dentro do envelope da API.
///
/// A API devolve lista em envelope (HAL) e objeto único com metadados HAL
/// (_links/_embedded/page). O array e o objeto puro também são aceitos na leitura.
/// </summary>
public static class EnvelopeHal
{
    /// <summary>Elemento com os itens – ou null quando o corpo não traz lista reconhecível.</summary>
    public static JsonElement? ExtrairLista(string corpo, string? nomeEsperado = null)
        => TentarExtrairLista(corpo, nomeEsperado, out var lista, out _) ? lista : null;

    /// <summary>
    /// Como <see cref="ExtrairLista"/>, mas informa o motivo quando o corpo não é lista. Objeto
    /// vazio ou só com metadados conta como lista vazia (sucesso, sem elemento).
    /// </summary>
    public static bool TentarExtrairLista(string? corpo, string? nomeEsperado,
        out JsonElement? lista, out string? erro)
    {
        lista = null;
        erro = null;

        // Empty or whitespace-only bodies fail instead of counting as an empty list.
        if (string.IsNullOrWhiteSpace(corpo)) { erro = "corpo vazio"; return false; }

        JsonDocument doc;
        try { doc = JsonDocument.Parse(corpo); }
        catch (JsonException ex) { erro = "JSON inválido: " + ex.Message; return false; }

        // The document is disposed on every return path, which is why every element handed out is
        // cloned first.
        using var doc_ = doc;
        var raiz = doc.RootElement;

        // A bare array is accepted as the list itself, without any envelope.
        if (raiz.ValueKind == JsonValueKind.Array) { lista = Clonar(raiz); return true; }

        if (raiz.ValueKind != JsonValueKind.Object)
        {
            erro = "a raiz não é objeto nem array";
            return false;
        }

        if (!raiz.TryGetProperty("_embedded", out var embedded))
        {
            // Só metadados (_links/page) ou objeto vazio: lista vazia.
            if (raiz.TryGetProperty("_links", out _)
            || raiz.TryGetProperty("page", out _)
            || !raiz.EnumerateObject().Any())
                return true;

            // Only the first six property names go into the message, to keep it short for large
            // unexpected objects.
            var nomes = string.Join(", ",
                raiz.EnumerateObject().Take(6).Select(pr => pr.Name));
            erro = "envelope HAL sem _embedded ou metadados de lista vazia (veio: " + nomes + ")";
            return false;
        }

        if (embedded.ValueKind != JsonValueKind.Object)
        {
            erro = "_embedded não é um objeto";
            return false;
        }

        // When the expected collection exists it wins even if _embedded holds other collections.
        if (nomeEsperado is not null && embedded.TryGetProperty(nomeEsperado, out var esperada))
        {
            if (esperada.ValueKind != JsonValueKind.Array)
            {
                erro = "a coleção " + nomeEsperado + " não é um array";
                return false;
            }

            lista = Clonar(esperada);
            return true;
        }

        if (nomeEsperado is not null)
        {
            // Coleção esperada ausente num _embedded preenchido é erro.
            if (embedded.EnumerateObject().Any())
            {
                var presentes = string.Join(", ",
                    embedded.EnumerateObject().Select(p => p.Name));
                erro = $"a coleção esperada {nomeEsperado} não existe no _embedded (veio: {presentes})";
                return false;
            }

            // An empty _embedded yields success with lista null, which callers must read as an
            // empty list.
            return true; // _embedded vazio: lista vazia
        }

        // Sem nome conhecido: vale a coleção única, em qualquer nome; mais de uma é ambíguo.
        JsonElement? candidata = null;
        foreach (var arg in embedded.EnumerateObject())
        {
            // Non-array members of _embedded, such as a nested object, are ignored when looking
            // for the single collection.
            if (arg.Value.ValueKind != JsonValueKind.Array) continue;

            if (candidata is not null)
            {
                erro = "mais de uma coleção no _embedded e nenhuma corresponde ao nome esperado";
                return false;
            }

            candidata = Clonar(arg.Value);
        }

        if (candidata is not null)
        {
            lista = candidata;
            return true;
        }

        // A non-empty _embedded whose members are all non-arrays is an error, not an empty list.
        if (!embedded.EnumerateObject().Any())
            return true; // objeto vazio: lista vazia

        erro = "_embedded sem coleção em formato de array";
        return false;
    }

    /// <summary>Deserializa a lista; corpo inválido vira lista vazia.</summary>
    public static List<T> Ler<T>(string corpo, JsonSerializerOptions opcoes, string? nomeEsperado = null)
    {
        // A failed extraction and a valid empty envelope both yield null here, so both become an
        // empty list.
        var lista = ExtrairLista(corpo, nomeEsperado);
        if (lista is null) return [];

        try
        {
            // A JSON null array deserializes to null; the ?? turns it into an empty list as well.
            return JsonSerializer.Deserialize<List<T>>(lista.Value.GetRawText(), opcoes) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Elemento do objeto único da resposta – ou null quando o corpo NÃO é um objeto com dados.
    /// Um objeto que SÓ traz metadados HAL (_links/_embedded/page) é resposta, sem entidade.
    /// </summary>
    public static JsonElement? ExtrairObjeto(string? corpo)
        => TentarExtrairObjeto(corpo, out var objeto, out _) ? objeto : null;

    /// <summary>Ver <see cref="ExtrairObjeto(string)"/> – informa também o motivo da falha.</summary>
    public static bool TentarExtrairObjeto(string? corpo, out JsonElement? objeto, out string? erro)
    {
        objeto = null;
        erro = null;

        if (string.IsNullOrWhiteSpace(corpo)) { erro = "corpo vazio"; return false; }

        JsonDocument doc;
        try { doc = JsonDocument.Parse(corpo); }
        catch (JsonException ex) { erro = "JSON inválido: " + ex.Message; return false; }

        using var doc_ = doc;
        var raiz = doc.RootElement;

        if (raiz.ValueKind != JsonValueKind.Object)
        {
            erro = "a raiz não é um objeto";
            return false;
        }

        // Dado = qualquer membro que não seja metadado HAL (começa com "_") nem "page".
        foreach (var arg in raiz.EnumerateObject())
        {
            // Any member starting with "_" counts as metadata, not only _links and _embedded.
            if (!arg.Name.StartsWith('_') && arg.Name != "page")
            {
                // The whole root is returned, metadata included, not just the data members.
                objeto = Clonar(raiz);
                return true;
            }
        }

        // Success with objeto null means an envelope without an entity; callers must tell this
        // apart from failure by the return value.
        if (raiz.TryGetProperty("_links", out _)
         || raiz.TryGetProperty("_embedded", out _)
         || raiz.TryGetProperty("page", out _))
            return true; // envelope presente, mas sem dados – resposta, sem entidade

        erro = "objeto sem dados nem metadados HAL";
        return false;
    }

    // O elemento devolvido não pode depender do documento descartado aqui: quem chama usa o
    // resultado depois do using.
    private static JsonElement Clonar(JsonElement elemento) => elemento.Clone();
}
