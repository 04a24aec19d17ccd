using System.Globalization;
using System.Text.Json;

namespace Pdv.Sync.Api;

/// <summary>O cupom de troca como o ERP o traz na consulta, na raiz do corpo, por exemplo
/// <c>{"idTrocaMercadoria":18675,"bolQuitado":false,"valCupom":0.68,"numCaixa":13106}</c>.
/// O <c>bolQuitado</c> vale como booleano real ou como a string <c>"true"</c>.</summary>
public sealed record VoucherErp(long IdTroca, bool Quitado, decimal ValCupom, long NumCaixa);

/// <summary>
/// Consulta o recibo de troca pelo número do cupom.
/// </summary>
public sealed class ServicoTroca
{
    private readonly ClienteApi _api;

    public ServicoTroca(ClienteApi api) => _api = api ?? throw new ArgumentNullException(nameof(api));

    /// <summary>A consulta é o saldo do cupom. Um corpo com <c>message</c> na raiz é a resposta de
    /// erro do servidor (cupom não encontrado) e devolve <c>null</c>, que o chamador trata como
    /// <b>nada a abater</b>. Sem conexão ou HTTP de falha lança.</summary>
    public async Task<VoucherErp?> ConsultarAsync(string numCupom, CancellationToken ct = default)
    {
        // Trimming before escaping keeps surrounding spaces out of the path, and a slash inside
        // the number stays in one segment. A null number throws here.
        var resposta = await _api.ObterAsync("/api/v1/auth/trocaMercadoria/cupom/" + Uri.EscapeDataString(numCupom.Trim()), TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        // Falha de transporte ≠ corpo vazio: a finalização lida diferente (recibo adiado) em cada caso.
        if (resposta.SemResposta || !resposta.Ok)
        {
            throw new InvalidOperationException(resposta.SemResposta
                ? "Sem conexão com o servidor."
                : $"O servidor recusou a consulta (HTTP {resposta.Status}).");
        }

        // An empty or malformed body throws from Parse and is not caught. Only a "message" body
        // becomes null.
        using var doc = JsonDocument.Parse(resposta.Corpo);
        var raiz = doc.RootElement;
        // This is checked first, so a "message" wins even when voucher fields come with it. A root
        // that is not an object makes TryGetProperty throw.
        if (raiz.TryGetProperty("message", out _))
        {
            return null;
        }

        // Missing, null, the number 1 or any other string count as not paid. "TRUE" counts as
        // paid.
        var quitado = raiz.TryGetProperty("bolQuitado", out var q) &&
                      (q.ValueKind == JsonValueKind.True ||
                       (q.ValueKind == JsonValueKind.String && string.Equals(q.GetString(), "true", StringComparison.OrdinalIgnoreCase)));
        return new VoucherErp(
            IdTroca: Inteiro("idTrocaMercadoria"),
            Quitado: quitado,
            ValCupom: Numero("valCupom"),
            NumCaixa: Inteiro("numCaixa"));

        // 0 covers a field that is missing, fractional or unparseable; 13106.5 gives 0.
        long Inteiro(string nome) => raiz.TryGetProperty(nome, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.Number => v.TryGetInt64(out var i) ? i : 0,
                JsonValueKind.String => long.TryParse(v.GetString(), out var i) ? i : 0,
                _ => 0
            }
            : 0;

        // Strings use the invariant culture, so "0.68" gives 0.68.
        decimal Numero(string nome) => raiz.TryGetProperty(nome, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.Number => v.GetDecimal(),
                JsonValueKind.String => decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m,
                _ => 0m
            }
            : 0m;
    }
}
