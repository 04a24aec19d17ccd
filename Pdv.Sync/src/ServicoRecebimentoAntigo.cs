/*
 * Reads and writes titles through the API's titles resource using ClienteApi. Two paged GET
 * readers fetch the titles of a customer and those of a cashier batch. Each page goes through
 * Conferir, which throws, and its HAL list "tituloVOes" is parsed by tolerant helpers that turn
 * missing or unreadable fields into 0, empty, false or null. Two writers send a whole title
 * record, one as an update that marks it settled and one as a post that creates it open. The
 * writers only return the response's Ok flag. Dates go out as "dd-MM-yyyy HH:mm" and are read back
 * in that pattern, with seconds, or as a bare date.
 */
using System.Globalization;
using System.Text.Json;
using Pdv.Dados.Repositorios;

namespace Pdv.Sync.Api;

/// <summary>
/// Recebimento de contas no backend antigo, que é quem guarda o título. O próprio PDV baixa os
/// títulos do cliente, atualiza o que foi recebido e manda o registro inteiro de volta, e também
/// cria o título quando ele nasce aqui.
/// </summary>
public sealed class ServicoRecebimentoAntigo
{
    /// <summary>
    /// Invariant culture keeps parsing and formatting independent of the machine's culture, so a
    /// string like "1.5" is read as one and a half rather than by local separators.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Per-request limit for the writers and for each batch page; the customer download uses two
    /// minutes per page instead.
    /// </summary>
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(20);

    /// <summary>O recurso de títulos, relativo à base da API.</summary>
    private const string Recurso = "/api/v1/auth/titulos";

    private readonly ClienteApi _api;

    public ServicoRecebimentoAntigo(ClienteApi api) => _api = api ?? throw new ArgumentNullException(nameof(api));

    /// <summary>
    /// Todos os títulos do cliente, paginando de mil em mil (<c>page=i</c>, <c>limit=1000</c>).
    /// Para na página que vier vazia ou incompleta.
    /// </summary>
    public async Task<IReadOnlyList<TituloDoErpAntigo>> BaixarTitulosAsync(long codPessoa, CancellationToken ct = default)
    {
        var todos = new List<TituloDoErpAntigo>();
        // Pages start at 0 and the loop ends on an empty page or one shorter than 1000. Example:
        // 2,350 titles gives pages 0 and 1 full, and page 2 brings 350 and stops. Exactly 2,000
        // titles needs a third request that comes back empty.
        for (var pagina = 0; ; pagina++)
        {
            // Cancellation is checked before each page request, not only inside the HTTP call.
            ct.ThrowIfCancellationRequested();
            var resposta = await _api.ObterAsync($"{Recurso}/findByIdCliente/{codPessoa}?page={pagina}&limit=1000",
                TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
            // A failed page throws, so the titles already collected are discarded rather than
            // returned as a partial list.
            Conferir(resposta, "a consulta de títulos");

            var pagina_ = LerTitulos(resposta.Corpo);
            if (pagina_.Count == 0)
            {
                break;
            }

            todos.AddRange(pagina_);

            if (pagina_.Count < 1000)
            {
                break;
            }
        }

        return todos;
    }

    /// <summary>
    /// Quitação — reenvia o título com o que foi recebido e marca quitado, levando empresa, loja,
    /// lote e caixa no próprio objeto.
    /// </summary>
    public async Task<bool> QuitarAsync(PendenteAntigo p, int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(p);

        // Amounts are rounded with decimal.Round, which rounds midpoints to even (10.125 goes out
        // as 10.12). Null dates, including DtaQuitacao, are sent as the current time by the Data
        // writer. A missing batch or cashier is sent as 0.
        var corpo = new Dictionary<string, object?>
        {
            ["idTitulo"] = p.CodTitulo,
            ["idFormaPagamentoQuitado"] = p.CodFormaPagamento,
            ["desTitulo"] = p.DesTitulo,
            ["tpoTitulo"] = p.TpoTitulo,
            ["qtdParcelas"] = p.QtdMeses,
            ["numParcela"] = p.NumParcela,
            ["idCliente"] = p.CodParceiro,
            ["dtaEntrada"] = Data(p.DtaEntrada),
            ["dtaVencimento"] = Data(p.DtaVencimento),
            ["valRecebido"] = decimal.Round(p.ValRecebido, 2),
            ["valDesconto"] = decimal.Round(p.ValDesconto, 2),
            ["valAcrescimo"] = decimal.Round(p.ValAcrescimo, 2),
            ["valTitulo"] = decimal.Round(p.ValTitulo, 2),
            ["valParcela"] = decimal.Round(p.ValParcela, 2),
            ["flgQuitado"] = true,
            ["obsTitulo"] = p.ObsTitulo,
            ["tpoParcela"] = p.TpoParcela,
            ["idConta"] = p.CodConta,
            ["dtaQuitacao"] = Data(p.DtaQuitacao),
            ["dtaCadastro"] = Data(p.DtaCadastro),
            ["dtaAlteracao"] = Data(DateTime.Now),
            ["empresa"] = codEmpresa,
            ["loja"] = codLoja,
            ["numLote"] = p.NumLotePdv ?? 0L,
            ["numCaixa"] = p.NumCaixa ?? 0
        };

        // Unlike the readers, a refusal or lost connection does not throw here; the caller only
        // sees false.
        var r = await _api.AtualizarAsync(Recurso, corpo, Limite, ct).ConfigureAwait(false);
        return r.Ok;
    }

    /// <summary>
    /// Cria o título de parcela única, ainda em aberto, para o cliente.
    /// </summary>
    public async Task<bool> CriarTituloAsync(PendenteAntigo p, int codEmpresa, int codLoja, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(p);

        // The record is forced to a single open installment: 1 of 1, nothing received, not
        // settled. The payment method goes under idFormaPagamentoLancamento. No title id,
        // settlement date, batch or cashier is sent.
        var corpo = new Dictionary<string, object?>
        {
            ["desTitulo"] = p.DesTitulo,
            ["idFormaPagamentoLancamento"] = p.CodFormaPagamento,
            ["tpoTitulo"] = p.TpoTitulo,
            ["qtdParcelas"] = 1,
            ["numParcela"] = 1,
            ["idCliente"] = p.CodParceiro,
            ["dtaEntrada"] = Data(p.DtaEntrada),
            ["dtaVencimento"] = Data(p.DtaVencimento),
            ["valRecebido"] = 0m,
            ["valTitulo"] = decimal.Round(p.ValTitulo, 2),
            ["valDesconto"] = decimal.Round(p.ValDesconto, 2),
            ["valAcrescimo"] = decimal.Round(p.ValAcrescimo, 2),
            ["valParcela"] = decimal.Round(p.ValParcela, 2),
            ["flgQuitado"] = false,
            ["obsTitulo"] = p.ObsTitulo,
            ["tpoParcela"] = p.TpoParcela,
            ["idConta"] = p.CodConta,
            ["dtaCadastro"] = Data(p.DtaCadastro),
            ["dtaAlteracao"] = Data(DateTime.Now),
            ["empresa"] = codEmpresa,
            ["loja"] = codLoja
        };

        // Creation uses POST on the same resource, while QuitarAsync uses AtualizarAsync.
        var r = await _api.PostarAsync(Recurso, corpo, Limite, ct).ConfigureAwait(false);
        return r.Ok;
    }

    /// <summary>
    /// Os títulos gravados num lote de um caixa (<c>GET {numCaixa}/{numLote}/lote</c>), paginado
    /// de mil em mil como o resto — para conferir o que a transmissão gravou.
    /// </summary>
    public async Task<IReadOnlyList<TituloDoLoteErp>> TitulosDoLoteAsync(int numCaixa, long numLote, CancellationToken ct = default)
    {
        var todos = new List<TituloDoLoteErp>();
        for (var pagina = 0; ; pagina++)
        {
            ct.ThrowIfCancellationRequested();
            // Same paging rules as BaixarTitulosAsync, but each page uses the twenty-second limit.
            var resposta = await _api.ObterAsync($"{Recurso}/{numCaixa}/{numLote}/lote?page={pagina}&limit=1000",
                Limite, ct).ConfigureAwait(false);
            Conferir(resposta, "a conferência do lote");

            var pagina_ = LerLote(resposta.Corpo);
            if (pagina_.Count == 0)
            {
                break;
            }

            todos.AddRange(pagina_);

            if (pagina_.Count < 1000)
            {
                break;
            }
        }

        return todos;
    }

    /// <summary>
    /// SemResposta is tested first, so a lost connection gets its own message instead of a status
    /// code.
    /// </summary>
    private static void Conferir(RespostaApi resposta, string oQue)
    {
        if (resposta.SemResposta || !resposta.Ok)
        {
            throw new InvalidOperationException(resposta.SemResposta
                ? "Sem conexão com o servidor."
                : $"O servidor recusou {oQue} (HTTP {resposta.Status}).");
        }
    }

    // =====================================================================
    //  O que vem: a lista de títulos no envelope HAL "tituloVOes".
    // =====================================================================
    private static List<TituloDoErpAntigo> LerTitulos(string corpo)
    {
        var lista = new List<TituloDoErpAntigo>();
        // The extractor reports why the body did not fit. That reason goes into the exception,
        // which aborts the whole download.
        var ok = EnvelopeHal.TentarExtrairLista(corpo, "tituloVOes", out var itens, out var motivo);
        if (!ok)
        {
            throw new InvalidOperationException($"O servidor respondeu a consulta de títulos em formato inesperado: {motivo}");
        }

        // An absent list becomes an empty page, which ends the paging loop.
        if (itens is null)
        {
            return lista;
        }

        foreach (var no in itens.Value.EnumerateArray())
        {
            // The (int) casts take long values from Inteiro. Every field falls back to its
            // tolerant default, so a malformed item still produces a title.
            lista.Add(new TituloDoErpAntigo(
                IdTitulo: Inteiro(no, "idTitulo"),
                DesTitulo: Texto(no, "desTitulo"),
                TpoTitulo: Texto(no, "tpoTitulo"),
                QtdParcelas: (int)Inteiro(no, "qtdParcelas"),
                NumParcela: (int)Inteiro(no, "numParcela"),
                TpoParcela: Texto(no, "tpoParcela"),
                IdCliente: Inteiro(no, "idCliente"),
                DtaCadastro: Data(no, "dtaCadastro"),
                DtaAlteracao: Data(no, "dtaAlteracao"),
                DtaEntrada: Data(no, "dtaEntrada"),
                DtaVencimento: Data(no, "dtaVencimento"),
                ValRecebido: Numero(no, "valRecebido"),
                ValTitulo: Numero(no, "valTitulo"),
                ValDesconto: Numero(no, "valDesconto"),
                ValAcrescimo: Numero(no, "valAcrescimo"),
                ValParcela: Numero(no, "valParcela"),
                FlgQuitado: Logico(no, "flgQuitado"),
                ObsTitulo: Texto(no, "obsTitulo"),
                IdConta: Inteiro(no, "idConta"),
                IdFormaPagamentoLancamento: Inteiro(no, "idFormaPagamentoLancamento"),
                Empresa: (int)Inteiro(no, "empresa"),
                Loja: (int)Inteiro(no, "loja")));
        }

        return lista;
    }

    private static List<TituloDoLoteErp> LerLote(string corpo)
    {
        var lista = new List<TituloDoLoteErp>();
        // Unlike LerTitulos, this uses ExtrairLista, which gives no reason; a null result is
        // treated as an empty batch.
        var itens = EnvelopeHal.ExtrairLista(corpo, "tituloVOes");
        if (itens is null)
        {
            return lista;   // lote sem títulos
        }

        foreach (var no in itens.Value.EnumerateArray())
        {
            lista.Add(new TituloDoLoteErp(
                IdTitulo: Inteiro(no, "idTitulo"),
                ValTitulo: Numero(no, "valTitulo"),
                FlgQuitado: Logico(no, "flgQuitado")));
        }

        return lista;
    }

    // ---- leitura tolerante ------------------------------------------------

    private static string Texto(JsonElement no, string campo)
        => no.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// A number that fits a long is taken as is. A fractional or oversized number goes through
    /// double and is truncated toward zero (12.9 becomes 12). Strings are parsed with
    /// NumberStyles.Any in invariant culture, so "1,000" becomes 1000. Anything else becomes 0.
    /// </summary>
    private static long Inteiro(JsonElement no, string campo)
    {
        if (!no.TryGetProperty(campo, out var v))
        {
            return 0L;
        }

        return v.ValueKind switch
        {
            JsonValueKind.Number when v.TryGetInt64(out var i) => i,
            JsonValueKind.Number => (long)v.GetDouble(),
            JsonValueKind.String when long.TryParse(v.GetString(), NumberStyles.Any, Inv, out var i) => i,
            _ => 0L
        };
    }

    /// <summary>
    /// A number that does not fit a decimal falls to 0. Strings accept invariant thousands
    /// separators and signs, so "1,234.50" becomes 1234.50.
    /// </summary>
    private static decimal Numero(JsonElement no, string campo)
    {
        if (!no.TryGetProperty(campo, out var v))
        {
            return 0m;
        }

        return v.ValueKind switch
        {
            JsonValueKind.Number when v.TryGetDecimal(out var d) => d,
            JsonValueKind.String when decimal.TryParse(v.GetString(), NumberStyles.Any, Inv, out var d) => d,
            _ => 0m
        };
    }

    /// <summary>
    /// Only JSON true or the string "true" in any case counts as true. A numeric 1 or the string
    /// "1" reads as false.
    /// </summary>
    private static bool Logico(JsonElement no, string campo)
    {
        if (!no.TryGetProperty(campo, out var v))
        {
            return false;
        }

        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => string.Equals(v.GetString(), "true", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// The formats are exact and day-first: "10-01-2026" reads as the tenth of January at midnight.
    /// A year-first or otherwise different layout, or a non-string field, gives null.
    /// </summary>
    private static DateTime? Data(JsonElement no, string campo)
        => DateTime.TryParseExact(Texto(no, campo).Trim(),
            ["dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy"],
            Inv, DateTimeStyles.None, out var d)
            ? d
            : null;

    /// <summary>
    /// Null becomes the current local time, so this writer never sends an empty date. Seconds are
    /// dropped.
    /// </summary>
    private static string Data(DateTime? quando)
        => (quando ?? DateTime.Now).ToString("dd-MM-yyyy HH:mm", Inv);
}
