using System.Text.Json;
using System.Text.Json.Serialization;
using Pdv.Dados.Repositorios;

namespace Pdv.Sync.Api;

/// <summary>
/// Quitação de títulos a receber: baixa os títulos em aberto do cliente e
/// envia a quitação ao servidor, um POST por parcela.
/// </summary>
public sealed class ServicoRecebimento
{
    private readonly ClienteApi _api;

    public ServicoRecebimento(ClienteApi api)
        => _api = api ?? throw new ArgumentNullException(nameof(api));

    /// <summary>
    /// Baixa os títulos em aberto do cliente. Pede uma página grande
    /// (limit=1000) e percorre as páginas até esgotar — quem tem 20 títulos
    /// ainda é 1 requisição; o laço só pagina em conta de novo.
    /// </summary>
    public async Task<IReadOnlyList<TituloImportado>> BaixarTitulosAsync(
        long codPessoa, CancellationToken ct = default)
    {
        var titulos = new List<TituloImportado>();
        var pagina = 0;
        while (true)
        {
            // Cancellation is checked once per page, before each request; a request already sent
            // is covered only by the token passed to ObterAsync.
            ct.ThrowIfCancellationRequested();
            var resp = await _api.ObterAsync(
                $"/api/v1/auth/contasReceber/findByIdCliente/{codPessoa}?page={pagina}&limit=1000",
                timeout: TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
            // Any failed page throws and discards the pages already read, so the caller never gets
            // a partial list.
            if (resp.SemResposta || !resp.Ok)
                throw new InvalidOperationException(resp.SemResposta
                    ? "Sem conexão com o servidor."
                    : $"O servidor recusou a consulta de títulos (HTTP {resp.Status}).");

            // The instalments are read from the "financeiroTituloItemVOes" collection inside the
            // HAL envelope.
            var lidos = EnvelopeHal.Ler<TituloImportado>(resp.Corpo, Opcoes, "financeiroTituloItemVOes");
            if (lidos.Count == 0)
                break;
            titulos.AddRange(lidos);
            // A page shorter than the 1000 requested is taken as the last one, which saves one
            // request. With exactly 2000 titles, pages 0 and 1 are full and page 2 comes back
            // empty, ending the loop at the Count == 0 check.
            if (lidos.Count < 1000)
                break;
            pagina++;
        }
        return titulos;
    }

    /// <summary>
    /// Confirma a quitação de uma parcela no servidor. Retorna false quando
    /// não houve confirmação — o chamador deixa o item na fila.
    /// </summary>
    public async Task<bool> EnviarQuitacaoAsync(QuitacaoParaEnvio q, CancellationToken ct = default)
    {
        // Dates are sent as dd-MM-yyyy HH:mm in local time, so seconds are dropped. Both card-fee
        // fields are always sent as zero.
        var corpo = new Dictionary<string, object?>
        {
            ["idTituloItem"] = q.CodFinanceiroTituloItem,
            ["idTituloCapa"] = q.CodFinanceiroTituloCapa,
            ["numParcela"] = q.NumParcela,
            ["valRecebido"] = q.ValRecebido,
            ["valJuros"] = q.ValJuros,
            ["valDesconto"] = q.ValDesconto,
            ["perTaxaCartao"] = 0m,
            ["valTaxaCartao"] = 0m,
            ["dtaPagamento"] = q.DtaPagamento.ToString("dd-MM-yyyy HH:mm"),
            ["idFormaPagamento"] = q.CodFormaPagamento,
            ["desObservacao"] = q.DesObservacao,
            ["flgRecebimentoEstornado"] = q.FlgRecebimentoEstornado,
            ["dtaCadastro"] = q.DtaCadastro.ToString("dd-MM-yyyy HH:mm"),
            ["dtaAlteracao"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm"),
            ["empresa"] = q.CodEmpresa,
            ["loja"] = q.CodLoja,
            ["idUsuarioCadastro"] = q.CodUsuarioCadastro,
            ["idUsuarioAlteracao"] = q.CodUsuarioAlteracao,
        };
        var resp = await _api.PostarAsync("/api/v1/auth/contasReceber", corpo,
            timeout: TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        // Any response that is not Ok returns false rather than throwing, so the instalment stays
        // queued for another attempt.
        return resp.Ok;
    }

    /// <summary>
    /// This accepts numbers sent as JSON strings and property names in any letter case.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}

/// <summary>
/// Quitação de título enviada em /contasReceber (um POST por parcela).
/// </summary>
public sealed record QuitacaoParaEnvio(
    long Id,
    long CodFinanceiroTituloItem,
    long CodFinanceiroTituloCapa,
    int NumParcela,
    decimal ValRecebido,
    decimal ValJuros,
    decimal ValDesconto,
    DateTime DtaPagamento,
    int CodFormaPagamento,
    string DesObservacao,
    bool FlgRecebimentoEstornado,
    DateTime DtaCadastro,
    int CodEmpresa,
    int CodLoja,
    int CodUsuarioCadastro,
    int CodUsuarioAlteracao);
