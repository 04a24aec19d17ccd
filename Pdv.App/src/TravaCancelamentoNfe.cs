using System.Globalization;
using Pdv.Fiscal.Nfe;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// Veredito da trava de cancelamento com NFC-e. Se não pode cancelar, carrega a mensagem a mostrar no PDV.
/// </summary>
internal sealed record DecisaoCancelamentoNfe(bool Liberada, string Mensagem)
{
    /// <summary>O pedido pode prosseguir.</summary>
    public static DecisaoCancelamentoNfe Liberar { get; } = new(true, "");

    /// <summary>O pedido fica bloqueado, com a mensagem a mostrar ao operador.</summary>
    public static DecisaoCancelamentoNfe Recusar(string mensagem) => new(false, mensagem);
}

/// <summary>
/// Trava do cancelamento: uma venda com NFC-e só cancela com a nota cancelada na SEFAZ,
/// confirmada pelo <c>ERP</c>.
/// </summary>
internal sealed class TravaCancelamentoNfe
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly Func<CancellationToken, Task<IReadOnlyList<PendenciaOutboxNfe>>> _pendencias;
    private readonly Func<int, long, DateTime, CancellationToken, Task<string?>> _localizarChave;
    private readonly Func<CancellationToken, Task<bool>> _temConexao;
    private readonly Func<string, CancellationToken, Task<ResultadoApiNfe<SituacaoNfeErp>>> _consultar;

    public TravaCancelamentoNfe(
        Func<CancellationToken, Task<IReadOnlyList<PendenciaOutboxNfe>>> pendencias,
        Func<int, long, DateTime, CancellationToken, Task<string?>> localizarChave,
        Func<CancellationToken, Task<bool>> temConexao,
        Func<string, CancellationToken, Task<ResultadoApiNfe<SituacaoNfeErp>>> consultar)
    {
        _pendencias = pendencias ?? throw new ArgumentNullException(nameof(pendencias));
        _localizarChave = localizarChave ?? throw new ArgumentNullException(nameof(localizarChave));
        _temConexao = temConexao ?? throw new ArgumentNullException(nameof(temConexao));
        _consultar = consultar ?? throw new ArgumentNullException(nameof(consultar));
    }

    /// <summary>
    /// Confere a NFC-e da venda no <c>ERP</c> antes do cancelamento nascer. A conferência só libera
    /// quando o <c>ERP</c> confirma a nota cancelada; qualquer outro caso (na fila, sem XML, sem
    /// conexão, erro, ausente, não cancelada) carrega a mensagem a mostrar.
    /// </summary>
    public async Task<DecisaoCancelamentoNfe> ConferirAsync(long numNfe, int serieNfe, DateTime dataVenda, CancellationToken ct = default)
    {
        // Invariant culture keeps the number free of group separators, so 12345 shows as "12345"
        // in every message.
        string numero = numNfe.ToString(Inv);

        // Na fila local: ainda não foi registrada no ERP.
        PendenciaOutboxNfe? pendencia = (await _pendencias(ct))
            .Where(p => !p.AInutilizar && p.Nivel is not NivelRegistroNfe.Denegada && p.Serie == serieNfe && p.NumNF == numNfe)
            .OrderByDescending(p => p.Idade)
            .FirstOrDefault();
        if (pendencia is not null)
        {
            return DecisaoCancelamentoNfe.Recusar(
                $"A NF-e nº {numero} ainda não foi registrada no ERP (aguardando há {OutboxRegistroNfe.TextoIdade(pendencia.Idade)}). Aguarde o registro, cancele a NF-e " +
                "pelo ERP e depois cancele a venda aqui, antes de fechar o caixa.");
        }

        // Fora da fila local: consulta o ERP pela chave. Sem o XML autorizado no PDV, a consulta não identifica a nota.
        string? chave = (await _localizarChave(serieNfe, numNfe, dataVenda, ct))?.Trim() ?? "";
        if (chave.Length is 0)
        {
            return DecisaoCancelamentoNfe.Recusar(
                "O XML da NF-e nº " + numero + " não está neste computador; não é possível conferir a NF-e no ERP. Chame o suporte antes de cancelar.");
        }

        bool temConexao;
        // A failing connectivity check counts as offline. Cancellation is not swallowed: when the
        // token is cancelled the exception propagates instead of turning into a refusal.
        try
        {
            temConexao = await _temConexao(ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            temConexao = false;
        }
        if (!temConexao)
        {
            return DecisaoCancelamentoNfe.Recusar(
                "Para cancelar uma venda com NF-e, o PDV consulta a nota no ERP. Verifique a internet e tente de novo.");
        }

        ResultadoApiNfe<SituacaoNfeErp> resposta;
        try
        {
            // Exceptions from the query become a refusal carrying the exception message, except
            // out-of-memory and cancellation, which propagate.
            resposta = await _consultar(chave, ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            return DecisaoCancelamentoNfe.Recusar("Não foi possível consultar a NF-e nº " + numero + " no ERP: " + ex.Message);
        }

        ErroApiNfe? erro = resposta.Erro;
        // SemResposta separates a timeout-like case, worth retrying later, from an error with its
        // own text.
        if (erro is not null)
        {
            return DecisaoCancelamentoNfe.Recusar(erro.SemResposta
                ? "O ERP não respondeu à consulta da NF-e nº " + numero + ". Tente de novo em alguns minutos."
                : "Não foi possível consultar a NF-e nº " + numero + " no ERP: " + erro.Texto);
        }
        SituacaoNfeErp? situacao = resposta.Valor;
        // A successful result with no value is still treated as unconfirmed, so it never reaches
        // Liberar.
        if (situacao is null)
        {
            return DecisaoCancelamentoNfe.Recusar("Não foi possível consultar a NF-e nº " + numero + " no ERP: resposta vazia.");
        }
        if (!situacao.Encontrada)
        {
            return DecisaoCancelamentoNfe.Recusar("A NF-e nº " + numero + " não foi encontrada no ERP. Chame o suporte.");
        }
        if (!situacao.Cancelada)
        {
            // A blank status reads "sem situação" so the sentence stays complete.
            string status = string.IsNullOrWhiteSpace(situacao.StatusNota) ? "sem situação" : situacao.StatusNota.Trim();
            return DecisaoCancelamentoNfe.Recusar(
                $"A NF-e nº {numero} está {status} no ERP. Cancele a NF-e pelo ERP (a SEFAZ aceita até " +
                "24 h depois da autorização) e depois cancele a venda aqui, antes de fechar o caixa.");
        }
        // Only reached when the ERP found the note and reports it cancelled.
        return DecisaoCancelamentoNfe.Liberar;
    }
}
