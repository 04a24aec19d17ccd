/*
 * Client queries against the server API: credit and balance reads, birth date, overdue-title
 * checks, document lookup, and create or update calls. Each query goes through the shared
 * ClienteApi with its own timeout. A lost connection or non-success status becomes an
 * InvalidOperationException, so callers catch exceptions rather than inspect responses. Create and
 * update return the raw RespostaApi and leave status handling to the caller. Money fields share
 * LerMoeda, which defaults to zero.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace Pdv.Sync.Api;

public sealed class ServicoCliente
{
    private readonly ClienteApi _api;

    public ServicoCliente(ClienteApi api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>
    /// Reads the client record with a 30-second timeout and returns the current credit and balance
    /// fields, each 0 when absent or unreadable.
    /// </summary>
    public async Task<(decimal Credito, decimal Haver)> SaldoAsync(
        long codPessoa, CancellationToken ct = default)
    {
        var resp = await _api.ObterAsync($"/api/v1/auth/clientes/{codPessoa}",
            TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);

        if (resp.SemResposta || !resp.Ok)
            throw new InvalidOperationException(resp.SemResposta
                ? "Sem conexão com o servidor."
                : $"O servidor recusou a consulta (HTTP {resp.Status}).");

        using var doc = JsonDocument.Parse(resp.Corpo);
        return (LerMoeda(doc, "valSaldoCreditoAtual"), LerMoeda(doc, "valSaldoHaver"));
    }

    /// <summary>
    /// Same record as SaldoAsync, but with a 20-second timeout, plus an optional birth date.
    /// </summary>
    public async Task<(decimal Credito, decimal Haver, DateTime? Nascimento)> SaldoCompletoAsync(
        long codPessoa, CancellationToken ct = default)
    {

        var resp = await _api.ObterAsync($"/api/v1/auth/clientes/{codPessoa}",
            TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);

        // This runs before the generic check, so a refused session reaches callers as
        // SessaoDoErpRecusadaException and they can tell it apart from other failures.
        if (ServicoOrdemServico.SessaoRecusada(resp))
            throw new SessaoDoErpRecusadaException($"O servidor recusou a consulta (HTTP {resp.Status}).");

        if (resp.SemResposta || !resp.Ok)
            throw new InvalidOperationException(resp.SemResposta
                ? "Sem conexão com o servidor."
                : $"O servidor recusou a consulta (HTTP {resp.Status}).");

        using var doc = JsonDocument.Parse(resp.Corpo);
        DateTime? nasc = null;
        if (doc.RootElement.TryGetProperty("dtaNascimento", out var dn)
            && dn.ValueKind == JsonValueKind.String)
        {
            var s = (dn.GetString() ?? "").Trim();
            // Accepts only day-month-year with slash or dash separators; a year of 1900 or
            // earlier, or any other format, leaves the date null.
            if (DateTime.TryParseExact(s, new[] { "dd/MM/yyyy", "dd-MM-yyyy" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                && t.Year > 1900)
                nasc = t;
        }
        return (LerMoeda(doc, "valSaldoCreditoAtual"), LerMoeda(doc, "valSaldoHaver"), nasc);
    }

    /// <summary>
    /// Walks the client's titles in pages of 1000 and returns true on the first unpaid title whose
    /// due date is before today.
    /// </summary>
    public async Task<bool> TemTituloVencidoAsync(long codPessoa, CancellationToken ct = default)
    {
        var pagina = 0;
        while (true)
        {
            var caminho = $"/api/v1/auth/titulos/findByIdCliente/{codPessoa}?page={pagina}&limit=1000";
            var resp = await _api.ObterAsync(
                caminho, TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);

            if (resp.SemResposta || !resp.Ok)
                throw new InvalidOperationException(resp.SemResposta
                    ? "Sem conexão com o servidor."
                    : $"O servidor recusou a consulta (HTTP {resp.Status}).");

            // A body without the _embedded text means there are no titles, so the JSON is not
            // parsed.
            if (!resp.Corpo.Contains("_embedded", StringComparison.Ordinal))
                return false;

            using var doc = JsonDocument.Parse(resp.Corpo);
            if (!doc.RootElement.TryGetProperty("_embedded", out var embedded))
                return false;

            foreach (var prop in embedded.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Array) continue;

                // An empty array means no titles on this page, so nothing is overdue.
                if (prop.Value.GetArrayLength() == 0)
                    return false;

                foreach (var t in prop.Value.EnumerateArray())
                {
                    // A title counts as paid when flgQuitado is the JSON literal true or the
                    // string "true" in any case.
                    if (t.TryGetProperty("flgQuitado", out var q)
                        && (q.ValueKind == JsonValueKind.True
                            || (q.ValueKind == JsonValueKind.String
                                && string.Equals(q.GetString(), "true", StringComparison.OrdinalIgnoreCase))))
                        continue;

                    if (t.TryGetProperty("dtaVencimento", out var v)
                        && v.ValueKind == JsonValueKind.String)
                    {
                        // Keeps only the part before the first space, so a value like "dd-MM-yyyy
                        // hh:mm" parses on its date alone.
                        var bruto = (v.GetString() ?? "").Split(' ')[0];
                        if (DateTime.TryParseExact(bruto, new[] { "dd-MM-yyyy", "dd/MM/yyyy" },
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                            && dt.Date < DateTime.Today)
                            return true;
                    }
                }
                // A page with fewer than 1000 items is the last one, so the search ends there
                // without asking for the next page.
                if (prop.Value.GetArrayLength() < 1000) return false;
            }
            pagina++;
        }
    }

    /// <summary>
    /// Looks the document up after trimming and URL-escaping it; true means the response contains
    /// _embedded.
    /// </summary>
    public async Task<bool> ExisteDocumentoAsync(string documento, CancellationToken ct = default)
    {
        var caminho = "/api/v1/auth/clientes/documento/" + Uri.EscapeDataString(documento.Trim());
        var resp = await _api.ObterAsync(caminho, TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        if (resp.SemResposta || !resp.Ok)
            throw new InvalidOperationException(resp.SemResposta
                ? "Sem conexão com o servidor."
                : $"O servidor recusou a consulta (HTTP {resp.Status}).");

        return resp.Corpo.Contains("_embedded", StringComparison.Ordinal);
    }

    /// <summary>
    /// Posts the payload with a 30-second timeout and returns the response unchecked.
    /// </summary>
    public Task<RespostaApi> CadastrarAsync(
        IReadOnlyDictionary<string, object?> payload, CancellationToken ct = default)
        => _api.PostarAsync("/api/v1/auth/clientes", payload,
            TimeSpan.FromSeconds(30), ct);

    /// <summary>
    /// Sends the payload through the update call on the same path and returns the response
    /// unchecked.
    /// </summary>
    public Task<RespostaApi> AtualizarAsync(
        IReadOnlyDictionary<string, object?> payload, CancellationToken ct = default)
        => _api.AtualizarAsync("/api/v1/auth/clientes", payload,
            TimeSpan.FromSeconds(30), ct);

    /// <summary>
    /// Money field reader: a missing property gives 0, a string is parsed with the invariant
    /// culture and NumberStyles.Any, a JSON number is read directly, and any other kind gives 0.
    /// </summary>
    private static decimal LerMoeda(JsonDocument doc, string nome)
    {
        if (!doc.RootElement.TryGetProperty(nome, out var v))
            return 0m;

        // With the invariant culture, a string such as "1,234.50" reads as 1234.50 because the
        // comma is a thousands separator.
        if (v.ValueKind == JsonValueKind.String
            && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var s))
            return s;

        if (v.ValueKind == JsonValueKind.Number)
            return v.GetDecimal();

        return 0m;
    }
}
