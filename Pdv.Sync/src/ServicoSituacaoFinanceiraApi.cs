using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Pdv.Nucleo.Login;

namespace Pdv.Sync.Api;

/// <summary>
/// Leitura da situação financeira pela trilha HTTP. Mesma estrutura do
/// <see cref="ServicoAutenticacao"/>: recurso, relógio, acusação legível, e nenhum tombo — o
/// caller decide o que fazer quando a resposta não traz certeza.
///
/// <para><b>Caminho</b>: <c>GET /api/v1/auth/licenca/situacao-financeira</c>, relativo à base da API.</para>
///
/// <para><b>Resposta</b> (o <c>bloquear</c> deve ser booleano real):
/// <code>{"bloquear":true,"verificado":true,"motivo":"...","vencimento":"2026-01-10","diasEmAtraso":124,"mensagem":"..."}</code></para>
/// </summary>
public sealed class ServicoSituacaoFinanceiraApi
{
    /// <summary>O recurso da situação financeira, relativo à base da API.</summary>
    internal const string Recurso = "/api/v1/auth/licenca/situacao-financeira";

    /// <summary>Só faz o login pausar enquanto a rede pensa; estourou, segue como se nunca tivesse
    /// pensado.</summary>
    internal static readonly TimeSpan Limite = TimeSpan.FromSeconds(5);

    private readonly ClienteApi _cliente;

    public ServicoSituacaoFinanceiraApi(ClienteApi cliente) => _cliente = cliente ?? throw new ArgumentNullException(nameof(cliente));

    public async Task<ConsultaSituacaoFinanceira> BuscarAsync(CancellationToken ct = default)
    {
        var cronometro = Stopwatch.StartNew();
        try
        {
            var resposta = await _cliente.ObterAsync(Recurso, Limite, ct).ConfigureAwait(false);
            cronometro.Stop();

            if (!resposta.Ok)
            {
                return new ConsultaSituacaoFinanceira(null, ServicoAutenticacao.Descrever(resposta, cronometro.Elapsed));
            }

            var situacao = Ler(resposta.Corpo);
            return situacao is null
                ? new ConsultaSituacaoFinanceira(null, ServicoAutenticacao.Descrever(resposta, cronometro.Elapsed) + " (corpo nao e' a situacao financeira)")
                : new ConsultaSituacaoFinanceira(situacao, "");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is not OutOfMemoryException)
        {
            cronometro.Stop();
            var seg = cronometro.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"));
            return new ConsultaSituacaoFinanceira(null, $"falha em {seg} s: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// O corpo é a própria situação — sem envelope nem aspas.
    /// </summary>
    internal static SituacaoFinanceiraDaApi? Ler(string corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Sem `bloquear` nem `verificado` não há o que ler (corpo que não é o nosso).
            if (!raiz.TryGetProperty("bloquear", out _) && !raiz.TryGetProperty("verificado", out _))
            {
                return null;
            }

            return new SituacaoFinanceiraDaApi(
                Bloquear: ServicoLicencaApi.Booleano(raiz, "bloquear"),
                Verificado: ServicoLicencaApi.Booleano(raiz, "verificado"),
                Motivo: ServicoLicencaApi.Texto(raiz, "motivo"),
                Vencimento: ServicoLicencaApi.Texto(raiz, "vencimento"),
                DiasEmAtraso: InteiroOuNulo(raiz, "diasEmAtraso"),
                Mensagem: ServicoLicencaApi.Texto(raiz, "mensagem"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Número que o servidor mande como número <i>ou</i> como texto. Ausente ou ilegível → <c>null</c>,
    /// que significa "não li", bem diferente de zero dia.
    /// </summary>
    private static int? InteiroOuNulo(JsonElement raiz, string nome)
    {
        if (!raiz.TryGetProperty(nome, out var el))
        {
            return null;
        }

        return el.ValueKind switch
        {
            JsonValueKind.Number => el.TryGetInt32(out var n) ? n : null,
            JsonValueKind.String => int.TryParse((el.GetString() ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t : null,
            _ => null
        };
    }
}
