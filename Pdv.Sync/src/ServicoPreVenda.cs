/*
 * Synchronises pre-sales (type "P") between the local table tb_pre_venda and the ERP REST
 * resource, in both directions. Sending runs under a per company and store lock: each pending row
 * is reloaded and validated, matched against the ERP by cupom when it has no ERP id, posted or
 * updated with the dictionary from MontarPayload, and marked sent only if it was not edited
 * meanwhile. Reading uses paged header listings through ListarCapasAsync, or a single document
 * through LerPorIdAsync and LerDocumento, which rebuild items and payments and reject another
 * company's or store's data. MesmoConteudo compares a local pre-sale with an ERP copy through
 * sorted canonical strings built by Item and Pag.
 */
using System.Globalization;
using System.Text.Json;
using Npgsql;
using Dapper;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Venda;

namespace Pdv.Sync.Api;

/// <summary>Envia e lê pré-vendas compartilhadas com o ERP pela Rest API.</summary>
public sealed class ServicoPreVenda
{
    /// <summary>
    /// Base path for every call here: listings append /capa or /cupom segments, single reads append
    /// the ERP id, and POST and update use it bare.
    /// </summary>
    private const string Recurso = "/api/v1/auth/preVendas";
    /// <summary>
    /// Every number and date sent or parsed uses the invariant culture, so decimals always use a
    /// dot whatever the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// One 20 second limit shared by all GET, POST and update calls in this class.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private readonly ClienteApi api;
    private readonly FabricaConexao fabrica;
    /// <summary>
    /// Company and store scope every SQL query and every check on ERP rows; usuario is written as
    /// creator and last editor in payloads.
    /// </summary>
    private readonly int empresa, loja, usuario;

    public ServicoPreVenda(ClienteApi api, FabricaConexao fabrica, int empresa, int loja, int usuario)
    { this.api = api; this.fabrica = fabrica; this.empresa = empresa; this.loja = loja; this.usuario = usuario; }

    /// <summary>Monta o documento esperado por <c>VendaVO</c>, com os itens enviados em <c>itens</c>.</summary>
    public static Dictionary<string, object?> MontarPayload(OrcamentoDetalhe o, int empresa, int loja, int usuario)
    {
        // Null is rejected up front, before the payload is built.
        ArgumentNullException.ThrowIfNull(o);
        var c = o.Resumo;
        // An empty item list gives false, because All alone would be true on an empty sequence;
        // the same value fills both flgImpVenda and flgImportaPreVenda below.
        bool todosTransformados = o.Itens.Count > 0 && o.Itens.All(i => i.Transformado);
        var itens = new List<Dictionary<string, object?>>();
        foreach (var i in o.Itens)
        {
            // Each item is sent with the same date formatting as the header: creation date from
            // the quote date, alteration date from the current local clock.
            var item = new Dictionary<string, object?>
            {
                ["quantidade"] = i.Qtd,
                ["valUnitario"] = i.ValUnitarioBruto,
                ["valCusto"] = i.ValCusto,
                ["valDesconto"] = i.ValDescontoItem,
                ["valDescontoVenda"] = i.ValDescontoVenda,
                ["valAcrescimo"] = i.ValAcrescimoVenda,
                ["subtotal"] = i.Subtotal,
                ["produto"] = i.CodPlu,
                ["descricaoProduto"] = i.Descricao[..Math.Min(120, i.Descricao.Length)],
                ["dtaCadastro"] = c.DataOrcamento.ToString("dd-MM-yyyy HH:mm", Inv),
                ["dataAlteracao"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm", Inv),
                ["flgTransformado"] = i.Transformado,
            };
            // The id key is added only for items already known to the ERP, so new items go without
            // it.
            if (i.CodItemErp > 0) item["id"] = i.CodItemErp;
            itens.Add(item);
        }
        // The header is fixed as a pre-sale ("P") with placeholder address and document fields and
        // zero change and paid totals. qtdItem sums quantities rather than counting lines: items
        // of 1.5 and 2 give 3.5.
        var venda = new Dictionary<string, object?>
        {
            ["idInterno"] = 0, ["empresa"] = empresa, ["loja"] = loja,
            ["codUserCadastro"] = usuario, ["codUserAlteracao"] = usuario,
            ["dtaCadastro"] = c.DataOrcamento.ToString("dd-MM-yyyy HH:mm", Inv),
            ["dataAlteracao"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm", Inv),
            ["dtaVenda"] = c.DataOrcamento.ToString("dd-MM-yyyy HH:mm", Inv),
            ["numCaixa"] = c.NumCaixa, ["numCupom"] = c.NumOrcamento, ["numDocumento"] = c.NumOrcamento,
            ["tpoVenda"] = "P", ["numCPFCNPJ"] = "", ["numEndereco"] = "", ["desBairro"] = "",
            ["desComplemento"] = "", ["numCep"] = "", ["valAcrescimo"] = o.ValAcrescimo,
            ["valDesconto"] = o.ValDesconto, ["valTotal"] = c.ValTotal, ["flagCancelado"] = false,
            ["valTroco"] = 0, ["valTotalPagamento"] = 0,
            ["qtdItem"] = o.Itens.Sum(i => i.Qtd),
            ["flgImpVenda"] = todosTransformados, ["flgImportaPreVenda"] = todosTransformados,
            ["desObservacao"] = c.Observacao, ["desObservacaoInterna"] = c.ObservacaoInterna,
            ["itens"] = itens,
        };
        // The three optional keys are added only when the value is positive; otherwise the key is
        // left out of the document entirely.
        if (c.CodVendaErp > 0) venda["idVenda"] = c.CodVendaErp;
        if (c.CodCliente > 0) venda["idCliente"] = c.CodCliente;
        if (c.CodVendedor > 0) venda["codVendedor"] = c.CodVendedor;
        var formas = o.Formas;
        // The formas key is set only for a non-null, non-empty list; a null or empty list leaves
        // it out.
        if (formas is { Count: > 0 })
        {
            venda["formas"] = formas.Select(f => MontarForma(f, c.CodCliente)).ToArray();
        }
        return venda;
    }

    /// <summary>
    /// Builds one payment entry. The customer id is repeated on each payment when known.
    /// </summary>
    private static Dictionary<string, object?> MontarForma(PagamentoOrcamento f, long codCliente)
    {
        // decimal.Round with no mode rounds half to even, so 10.125 becomes 10.12 and 10.135
        // becomes 10.14; the due date goes without a time part.
        var pagina = new Dictionary<string, object?>
        {
            ["formaPagamento"] = f.CodForma, ["valPagamento"] = decimal.Round(f.ValPagamento, 2),
            ["dtaVencimento"] = f.DtaVencimento.ToString("dd-MM-yyyy", Inv),
            ["numDias"] = f.NumDias, ["numParcelas"] = f.NumParcela,
            ["qtdParcelas"] = f.QtdMeses, ["valTroco"] = f.ValTroco, ["tpoForma"] = f.TpoForma,
        };
        if (codCliente > 0) pagina["idCliente"] = codCliente;
        return pagina;
    }

    /// <summary>
    /// A missing property yields an empty string; numbers come back as raw JSON text and strings as
    /// their value, which lets the readers below accept both 12.5 and "12.5".
    /// </summary>
    private static string Texto(JsonElement j, string nome) => j.TryGetProperty(nome, out var p) ? p.ToString() : "";
    /// <summary>
    /// Missing, null or unparsable values become 0, so the positive checks further down treat them
    /// as absent. Float style allows a sign, an exponent and surrounding spaces, but not thousands
    /// separators.
    /// </summary>
    private static decimal Numero(JsonElement j, string nome) =>
        decimal.TryParse(Texto(j, nome), NumberStyles.Float, Inv, out var v) ? v : 0;
    /// <summary>
    /// The case-insensitive compare accepts a JSON true and the string "true" in any casing;
    /// anything else, including a missing property, is false.
    /// </summary>
    private static bool Flag(JsonElement j, string nome) =>
        Texto(j, nome).Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries the listed day-first and ISO layouts in order and returns null when none matches
    /// exactly, so an empty or differently formatted value never throws here.
    /// </summary>
    private static DateTime? Data(JsonElement j, string nome) =>
        DateTime.TryParseExact(Texto(j, nome), ["dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy",
                                "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd"], Inv, DateTimeStyles.None, out var d)
            ? d : null;

    /// <summary>Confere o envelope e reconstrói itens e pagamentos em memória.</summary>
    public static OrcamentoEspelho LerDocumento
        (JsonElement j, int empresa, int loja, bool exigirItens = true, bool aceitarTransformado = false)
    {
        // A missing empresa or loja reads as 0, so it fails this check unless the configured value
        // is itself 0.
        if (Numero(j, "empresa") != empresa || Numero(j, "loja") != loja)
            throw new InvalidOperationException("Pré-venda pertence a outra empresa ou loja.");
        // Only open pre-sales pass. The flgImportaPreVenda check is skipped when
        // aceitarTransformado is set, which lets the send path read a copy that was already
        // imported.
        if (Texto(j, "tpoVenda") != "P" || Flag(j, "flagCancelado")
            || (!aceitarTransformado && Flag(j, "flgImportaPreVenda")))
            throw new InvalidOperationException("Pré-venda cancelada ou já transformada não pode ser importada.");
        // The id, a parseable dtaVenda and the later checks must all pass before any item is read,
        // so a bad header fails fast.
        long venda = (long)Numero(j, "idVenda");
        if (venda <= 0) throw new InvalidOperationException("A API retornou uma pré-venda sem identificação.");
        DateTime data = Data(j, "dtaVenda") ?? throw new InvalidOperationException("Data da pré-venda inválida.");

        var itens = new List<ItemOrcamentoEspelho>();
        if (j.TryGetProperty("itens", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var it in arr.EnumerateArray())
            {
                // Quantity, price and discount are each read once here and reused in the checks
                // and in the record below.
                decimal qtd = Numero(it, "quantidade"), unit = Numero(it, "valUnitario");
                decimal desc = Numero(it, "valDesconto"), acresc = Numero(it, "valAcrescimo");
                // Net line value with two ABNT roundings: first the discounted unit price, then
                // the line. Quantity 3, price 10.00, discount 0.50 gives 9.50 × 3 = 28.50.
                decimal bruto = RoundAbnt.Arredondar(qtd * RoundAbnt.Arredondar(unit - desc, 2), 2);
                // The product, quantity and price must be positive and every discount and
                // surcharge non-negative. The line must stay positive after the sale-level
                // discount and surcharge: 28.50 − 30.00 + 0 = −1.50 is rejected. One bad item
                // rejects the whole document.
                if (Numero(it, "produto") <= 0 || qtd <= 0 || unit <= 0 || desc < 0 || Numero(it, "valDescontoVenda") < 0
                    || acresc < 0 || bruto - Numero(it, "valDescontoVenda") + acresc <= 0)
                    throw new InvalidOperationException("Pré-venda contém um item inválido.");
                // The ERP item id and the product code come from the numeric reader, so a missing
                // id becomes 0. The last two arguments are filled with empty and zero values.
                itens.Add(new ItemOrcamentoEspelho(
                    (long)Numero(it, "id"), (long)Numero(it, "produto"), qtd, unit, Numero(it, "valCusto"),
                    desc, Numero(it, "valDescontoVenda"), Numero(it, "valAcrescimo"), bruto,
                    Texto(it, "descricaoProduto"), Flag(it, "flgTransformado"), "", 0));
            }
        // When items are required and transformed ones are not accepted, at least one item must
        // still be open; an empty item list also fails here.
        if (exigirItens && !aceitarTransformado && !itens.Any(i => !i.Transformado))
            throw new InvalidOperationException("Pré-venda sem itens disponíveis para importar.");
        // Payments without a code or with a non-positive value are dropped silently rather than
        // rejected.
        var pagamentos = new List<PagamentoOrcamento>();
        if (j.TryGetProperty("formas", out var formas) && formas.ValueKind == JsonValueKind.Array)
            foreach (var f in formas.EnumerateArray())
            {
                long cod = (long)Numero(f, "formaPagamento");
                decimal valor = Numero(f, "valPagamento");
                // A missing or unreadable due date falls back to the sale date, truncated to the
                // day.
                if (cod > 0 && valor > 0) pagamentos.Add(new PagamentoOrcamento(
                    cod, "", (int)Numero(f, "tpoForma"), valor, (Data(f, "dtaVencimento") ?? data).Date,
                    (int)Numero(f, "numDias"), (int)Numero(f, "numParcelas"), (int)Numero(f, "qtdParcelas"),
                    Numero(f, "valTroco"), false, false, false, (long)Numero(f, "idVendaFinanceiro")));
            }
        // The cancelled flag is always false here, since cancelled documents were rejected above.
        // When exigirItens is false, the item and payment lists come back null, not empty.
        return new OrcamentoEspelho(venda, (long)Numero(j, "numCupom"), (int)Numero(j, "numCaixa"), data,
            Data(j, "dtaValidadProposta"), (long)Numero(j, "idCliente"), (long)Numero(j, "codVendedor"),
            Texto(j, "desObservacao"), Texto(j, "desObservacaoInterna"), Numero(j, "valDesconto"),
            Numero(j, "valAcrescimo"), Numero(j, "valTotal"), false,
            exigirItens ? itens : null, exigirItens ? pagamentos : null, "");
    }

    /// <summary>Baixa capas das pré-vendas. Filtros ficam na borda e a verdade continua no ERP.</summary>
    public async Task<IReadOnlyList<OrcamentoEspelho>> BaixarCapasAsync(
        long? codCliente, long? codVendedor, long? numero, bool semCliente, CancellationToken ct = default)
    {
        // Listing filters are chosen inside ListarCapasAsync; this method only narrows the rows it
        // returns.
        var linhas = await ListarCapasAsync(codCliente, codVendedor, numero, semCliente, ct).ConfigureAwait(false);
        // Rows that are not pre-sales or have no id are skipped instead of failing. A row whose
        // dtaVenda cannot be parsed becomes null and is removed by OfType. Unlike LerDocumento,
        // the cancelled flag is kept and no items are loaded.
        return linhas.Where(j => Texto(j, "tpoVenda") == "P" && Numero(j, "idVenda") > 0)
            .Select(j => Data(j, "dtaVenda") is not { } data ? null
                : new OrcamentoEspelho((long)Numero(j, "idVenda"), (long)Numero(j, "numCupom"), (int)Numero(j, "numCaixa"),
                    data, Data(j, "dtaValidadProposta"), (long)Numero(j, "idCliente"), (long)Numero(j, "codVendedor"),
                    Texto(j, "desObservacao"), Texto(j, "desObservacaoInterna"), Numero(j, "valDesconto"),
                    Numero(j, "valAcrescimo"), Numero(j, "valTotal"), Flag(j, "flagCancelado"), null, null, ""))
            .OfType<OrcamentoEspelho>().ToArray();
    }

    /// <summary>
    /// Capas do ERP para a busca da importação: pré-vendas ("P") ou orçamentos ("O") do período
    /// (dias inclusivos), do cliente ou vendedor, mais recentes primeiro, até o limite. Situação 0
    /// é em aberto e 1 cancelada; o texto é o número ou parte da observação.
    /// </summary>
    public async Task<IReadOnlyList<OrcamentoEspelho>> BuscarListaAsync(DateTime inicio, DateTime fim, long? codCliente,
        long? codVendedor, string tpoVenda, int? situacao, int limite, string? texto, CancellationToken ct = default)
    {
        // Type "O" is handed to ServicoOrcamento with the same connection and scope; any other
        // value lists pre-sales with no number filter. Period, status and text are filtered after
        // download.
        var capas = tpoVenda == "O"
            ? await new ServicoOrcamento(api, fabrica, empresa, loja, usuario).BaixarCapasAsync(codCliente, codVendedor, ct).ConfigureAwait(false)
            : await BaixarCapasAsync(codCliente, codVendedor, null, false, ct).ConfigureAwait(false);
        // A null or blank text disables the text filter.
        var t = (texto ?? "").Trim();
        // Dates compare by day, so both ends are inclusive. Status null keeps all, 1 keeps only
        // cancelled, and any other value keeps only open ones. Text matches the exact number or,
        // case-insensitively, part of the observation. A limit of 0 or less returns an empty list.
        return capas.Where(c => c.DataOrcamento.Date >= inicio.Date && c.DataOrcamento.Date <= fim.Date
                && (situacao is null || c.Cancelado == (situacao == 1))
                && (t.Length == 0 || c.NumOrcamento.ToString(Inv) == t || c.Observacao.Contains(t, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(c => c.DataOrcamento).Take(limite).ToList();
    }

    /// <summary>Comparação exata dos campos que o espelho expõe.</summary>
    public static bool MesmoConteudo(OrcamentoDetalhe local, OrcamentoEspelho remoto)
    {
        // Both sides must be non-null; a null item or payment list on either side counts as empty.
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remoto);

        // Items become canonical strings and are sorted ordinally, so line order does not matter
        // but repeated lines must occur the same number of times. The product code fills the id
        // slot.
        var itensL = local.Itens.Select(i => Item(i.CodPlu, i.Qtd, i.ValUnitarioBruto, i.ValCusto,
            i.ValDescontoItem, i.ValDescontoVenda, i.ValAcrescimoVenda, i.Descricao, i.Transformado)).Order(StringComparer.Ordinal);
        var itensR = (remoto.Itens ?? []).Select(i => Item(i.CodPlu, i.Qtd, i.ValUnitario, i.ValCusto,
            i.ValDescontoItem, i.ValDescontoVenda, i.ValAcrescimoVenda, i.DescricaoProduto, i.Transformado)).Order(StringComparer.Ordinal);
        // Payments compare by code, value, due day and installment number only; the other payment
        // fields are ignored.
        var pagL = (local.Formas ?? []).Select(f => Pag(f.CodForma, f.ValPagamento, f.DtaVencimento, f.NumParcela)).Order(StringComparer.Ordinal);
        var pagR = (remoto.Formas ?? []).Select(f => Pag(f.CodForma, f.ValPagamento, f.DtaVencimento, f.NumParcela)).Order(StringComparer.Ordinal);
        var c = local.Resumo;
        // Header discount and surcharge are not compared, only customer, seller, exact total and
        // both observations after TextoApi.ComoOErpCompara normalises them.
        return c.CodCliente == remoto.CodCliente && c.CodVendedor == remoto.CodVendedor
            && c.ValTotal == remoto.ValTotal
            && TextoApi.ComoOErpCompara(c.Observacao) == TextoApi.ComoOErpCompara(remoto.Observacao)
            && TextoApi.ComoOErpCompara(c.ObservacaoInterna) == TextoApi.ComoOErpCompara(remoto.ObservacaoInterna)
            && itensL.SequenceEqual(itensR) && pagL.SequenceEqual(pagR);
    }

    /// <summary>
    /// Collects every header row of one listing, page by page. It throws on a wrong company or
    /// store, a missing or repeated id, a malformed HAL envelope, or more than 1,000 pages.
    /// </summary>
    private async Task<List<JsonElement>> ListarCapasAsync(
        long? cliente, long? vendedor, long? numero, bool semCliente, CancellationToken ct)
    {
        // The id set spans all pages, so a server that ignores the page parameter and repeats rows
        // fails instead of looping.
        var resultado = new List<JsonElement>();
        var ids = new HashSet<long>();
        // Only one filter is used, in this order of precedence: number, then seller, then
        // customer, then the no-customer listing, then all headers.
        string recurso = numero is > 0 ? $"{Recurso}/cupom/{numero}"
            : vendedor is > 0 ? $"{Recurso}/capa/vendedor/{vendedor}"
            : cliente is > 0 ? $"{Recurso}/capa/cliente/{cliente}"
            : semCliente ? $"{Recurso}/capa/semCliente" : $"{Recurso}/capa";
        // Pages of 10 rows, so at most 10,000 rows before the error after the loop.
        for (int pagina = 0; pagina < 1_000; pagina++)
        {
            var r = await api.ObterAsync($"{recurso}?page={pagina}&limit=10", Timeout, ct).ConfigureAwait(false);
            // The ERP's "no records" answer ends the listing with what has been gathered so far,
            // even on a later page.
            if (NaoListavel(r)) return resultado;
            ExigirOk(r);
            // An envelope that cannot be read fails only when it visibly carries _embedded data; a
            // body without it is taken as the end of the list.
            if (!EnvelopeHal.TentarExtrairLista(r.Corpo, "vendaVOes", out var lista, out var erroEnvelope))
            {
                if (r.Corpo.Contains("_embedded", StringComparison.Ordinal)) throw new InvalidOperationException(
                    $"Não foi possível ler as pré-vendas: {erroEnvelope}");
                return resultado;
            }
            if (lista is null || lista.Value.GetArrayLength() == 0) return resultado;
            foreach (var item in lista.Value.EnumerateArray())
            {
                if (Numero(item, "empresa") != empresa || Numero(item, "loja") != loja)
                    throw new InvalidOperationException("A consulta retornou pré-venda de outra empresa ou loja.");
                long codigo = (long)Numero(item, "idVenda");
                // A missing or duplicated idVenda aborts the whole listing rather than skipping
                // the row.
                if (codigo <= 0 || !ids.Add(codigo)) throw new InvalidOperationException("Paginação de pré-vendas inválida.");
                // Clone detaches the element from the parsed body, so it stays valid after this
                // page's document is released.
                resultado.Add(item.Clone());
            }
            // The body is parsed again to read the paging block. totalPages 3 stops after page 2
            // (2 + 1 = 3).
            using var doc = JsonDocument.Parse(r.Corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("page", out var page)
                && page.TryGetProperty("totalPages", out _)
                && Numero(page, "totalPages") <= pagina + 1) return resultado;
            // A bare array carries no paging data and is treated as the only page. Any other body
            // goes on to the next page until an empty one is returned.
            if (doc.RootElement.ValueKind == JsonValueKind.Array) return resultado;
        }
        throw new InvalidOperationException("Consulta muito extensa. Filtre por cliente ou vendedor.");
    }

    /// <summary>Abre a pré-venda para importação; ausente no ERP gera <see cref="PreVendaForaDoErpException"/>.</summary>
    public async Task<OrcamentoEspelho> BuscarAsync(long id, CancellationToken ct = default)
        => await LerPorIdAsync(id, aceitarTransformado: false, ct).ConfigureAwait(false)
            ?? throw new PreVendaForaDoErpException(
                "A pré-venda já foi faturada ou cancelada no ERP e não pode mais ser importada.");

    /// <summary>Relê a pré-venda no ERP aceitando itens já transformados.</summary>
    internal Task<OrcamentoEspelho?> BuscarParaEnvioAsync(long id, CancellationToken ct = default)
        => LerPorIdAsync(id, aceitarTransformado: true, ct);

    /// <summary>
    /// Returns null only for the ERP's "no records" answer; other HTTP failures throw through
    /// ExigirOk. Validation and item rules come from LerDocumento, with items always required.
    /// </summary>
    private async Task<OrcamentoEspelho?> LerPorIdAsync(long id, bool aceitarTransformado, CancellationToken ct)
    {
        var resposta = await api.ObterAsync($"{Recurso}/{id}", Timeout, ct).ConfigureAwait(false);
        if (NaoListavel(resposta)) return null;
        ExigirOk(resposta);
        using var doc = JsonDocument.Parse(resposta.Corpo);
        // Items are required here, so an ERP copy with no open item fails unless transformed items
        // are accepted.
        var espelho = LerDocumento(doc.RootElement, empresa, loja, aceitarTransformado: aceitarTransformado);
        // The returned id must match the requested one; a different pre-sale is an error, not a
        // null result.
        if (espelho.CodVendaErp != id) throw new InvalidOperationException("A API retornou outra pré-venda.");
        return espelho;
    }

    /// <summary>Envia pré-vendas pendentes do mesmo caixa ao ERP.</summary>
    public Task<ResultadoEnvioPreVenda> EnviarAsync(CancellationToken ct = default)
        => TravaOutboxTenant.ExecutarAsync(fabrica, empresa, loja,
            () => EnviarSemTravaAsync(ct),
            new ResultadoEnvioPreVenda(0, 0, 0, "A sincronização já está em andamento. Aguarde e tente novamente.", ""), ct);

    /// <summary>
    /// Runs only inside the lock taken by EnviarAsync. Rows are processed one by one and a failure
    /// on one row is recorded without stopping the rest.
    /// </summary>
    internal async Task<ResultadoEnvioPreVenda> EnviarSemTravaAsync(CancellationToken ct)
    {
        // One connection serves both the pending-row queries and the final update of each row; the
        // repositories open their own.
        await using var conexao = await fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Ids are buffered first, in ascending order, so each one can then be rechecked
        // individually.
        var pendentes = (await conexao.QueryAsync<long>(new CommandDefinition(
            @"select cod_venda from tb_pre_venda where cod_empresa = @empresa and cod_loja = @loja
  and tpo_venda = 'P' and coalesce(flg_enviado, false) = false order by cod_venda",
            new { empresa, loja }, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .ToList();
        var enviados = 0; int sincronizados = 0; var falhas = new List<string>();
        foreach (var codigo in pendentes)
        {
            // Cancellation is checked between rows, and the catch below lets a cancelled operation
            // propagate instead of recording it as a failure.
            ct.ThrowIfCancellationRequested();
            // Rechecks that the row is still pending and captures its alteration stamp; the final
            // update uses the stamp to detect edits made during the send.
            var linha = await conexao.QueryFirstOrDefaultAsync<LinhaPendente>(new CommandDefinition(
                @"select cast(cod_venda as bigint) as CodVenda, dta_alteracao as DtaAlteracao
from tb_pre_venda where cod_empresa = @empresa and cod_loja = @loja
  and cod_venda = @codigo and tpo_venda = 'P' and coalesce(flg_enviado, false) = false",
                new { empresa, loja, codigo }, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
            // A row that is no longer pending counts as already synchronised.
            if (linha is null) { sincronizados++; continue; }
            try
            {
                // The repository is built for type "P" and loads the full pre-sale with items and
                // payments; a null result becomes a per-row failure.
                var orcamento = await new OrcamentoRepositorio(fabrica, empresa, loja, 0, usuario, "P")
                    .DetalharAsync(codigo, true, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Pré-venda pendente não está disponível para envio.");
                if (orcamento.Itens.Count == 0) throw new InvalidOperationException(
                    "A pré-venda pendente não tem itens e não pode ser enviada ao ERP.");
                // Payment lines without a payment code are dropped before validation and before
                // building the payload.
                orcamento = orcamento with { Formas = (orcamento.Formas ?? [])
                    .Where(f => f.CodForma > 0).ToArray() };
                OrcamentoRepositorio.Validar(new OrcamentoParaGravar(
                    orcamento.Resumo.CodCliente, orcamento.Resumo.CodVendedor, orcamento.Resumo.Observacao,
                    orcamento.Resumo.ObservacaoInterna, orcamento.Resumo.ValidadeProposta, orcamento.Itens, 0,
                    orcamento.Formas));
                if (orcamento.Resumo.Cancelado) throw new InvalidOperationException(
                    "Pré-venda cancelada não pode ser enviada.");

                // An ERP id of 0 means there is no recorded ERP copy, which triggers the search by
                // cupom below.
                long codigoErp = orcamento.Resumo.CodVendaErp;
                bool reconciliar = false, espelhoConfirmaado = false;
                // The search keeps only pre-sales from the ERP with the same number, cash register
                // and day. More than one match aborts this row; exactly one gives its id, and the
                // send is skipped when the ERP copy has the same content.
                if (codigoErp == 0)
                {
                    // Se o envio anterior chegou antes de a confirmação ser gravada, tenta reconciliar via cupom conhecido.
                    var correspondentes = (await ListarCapasAsync(null, null, orcamento.Resumo.NumOrcamento, false, ct)
                        .ConfigureAwait(false)).Where(j => Texto(j, "tpoVenda") == "P"
                        && Numero(j, "numCaixa") == orcamento.Resumo.NumCaixa
                        && Data(j, "dtaVenda") is { } data && data.Date == orcamento.Resumo.DataOrcamento.Date).ToArray();
                    if (correspondentes.Length > 1) throw new InvalidOperationException(
                        "Mais de uma pré-venda no ERP possui esse caixa e cupom. Confira antes de reenviar.");
                    if (correspondentes.Length == 1)
                    {
                        codigoErp = (long)Numero(correspondentes[0], "idVenda");
                        // Null here means the ERP has no readable copy; reconciliar stays false
                        // and the row goes on to an update using this id.
                        var existente = await BuscarParaEnvioAsync(codigoErp, ct).ConfigureAwait(false);
                        espelhoConfirmaado = true;
                        reconciliar = existente is not null && MesmoConteudo(orcamento, existente);
                    }
                }
                // With reconciliation, nothing is sent and the row is only marked below with the
                // matched ERP id.
                if (!reconciliar)
                {
                    // Confere o documento atual no ERP antes de atualizá-lo.
                    if (codigoErp > 0 && !espelhoConfirmaado)
                        await BuscarParaEnvioAsync(codigoErp, ct).ConfigureAwait(false);

                    // idVenda is set again because the id may come from reconciliation and not
                    // from the local header.
                    var payload = MontarPayload(orcamento, empresa, loja, usuario);
                    if (codigoErp > 0) payload["idVenda"] = codigoErp;
                    bool semConfirmacao = codigoErp == 0;
                    // An update when the ERP id is known, a POST otherwise; either response must
                    // succeed.
                    var resposta = codigoErp > 0
                        ? await api.AtualizarAsync(Recurso, payload, Timeout, ct).ConfigureAwait(false)
                        : await api.PostarAsync(Recurso, payload, Timeout, ct).ConfigureAwait(false);
                    ExigirOk(resposta);
                    // POST = inclusão nova, logo a ausência do ID confirmado aqui significa que o ERP é incompatível.
                    if (semConfirmacao)
                    {
                        using var doc = JsonDocument.Parse(resposta.Corpo);
                        // The new ERP id must come back in the POST response; without it the row
                        // stays pending and is reported as a failure.
                        codigoErp = (long)Numero(doc.RootElement, "idVenda");
                        if (codigoErp <= 0) throw new InvalidOperationException(
                            "A API não confirmou o número da pré-venda. A pendência foi mantida.");
                        // When every item is already transformed, a warning goes into the failure
                        // text without counting as a failure, and an audit entry is written. Audit
                        // errors are swallowed so the send is still marked.
                        if (orcamento.Itens.Count > 0 && orcamento.Itens.All(i => i.Transformado))
                        {
                            string aviso = $"Pré-venda {orcamento.Resumo.NumOrcamento} enviada sem reconciliação: "
                                + "se o envio anterior chegou ao ERP, confira duplicidade.";
                            falhas.Add(aviso);
                            try
                            {
                                // Texto conservador: o PDV sabe que mandou sem confirmação, mas não que duplicou.
                                await new VendaRepositorio(fabrica, empresa, loja, orcamento.Resumo.NumCaixa, usuario)
                                    .RegistrarAuditoriaAsync("PRE-VENDA SEM RECONCILIACAO", aviso,
                                        orcamento.Resumo.ValTotal, orcamento.Resumo.NumOrcamento, ct: ct).ConfigureAwait(false);
                            }
                            catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested) { }
                        }
                    }
                }
                // Always stores the ERP id. The sent flag becomes true only if the alteration
                // stamp still equals the one read earlier (two nulls count as equal); an edit made
                // meanwhile leaves the row pending for the next run.
                var marcado = await conexao.ExecuteScalarAsync<bool>(new CommandDefinition(
                    @"update tb_pre_venda
set cod_venda_origem = @origem,
    flg_enviado = (dta_alteracao is not distinct from cast(@dtaAlteracao as timestamp))
where cod_empresa = @empresa and cod_loja = @loja and cod_venda = @codigo and tpo_venda = 'P'
returning coalesce(flg_enviado, false)",
                    new { empresa, loja, codigo, origem = codigoErp, linha.DtaAlteracao }, flags: CommandFlags.Buffered, cancellationToken: ct)).ConfigureAwait(false);
                // A row whose flag stays false is counted as synchronised, not as sent or failed.
                if (marcado) enviados++; else sincronizados++;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
            { falhas.Add($"Pré-venda {codigo}: {ex.Message}"); }
        }
        // Failures are derived: 5 pending, 3 sent and 1 synchronised gives 1 failure. Warnings and
        // errors are joined into one text.
        return new ResultadoEnvioPreVenda(pendentes.Count, enviados, pendentes.Count - enviados - sincronizados, "",
            string.Join(" ", falhas));
    }

    /// <summary>
    /// Only the ERP's "no records" message on 400 or 404 counts as an empty result; other 400 or
    /// 404 bodies still go to ExigirOk.
    /// </summary>
    private static bool NaoListavel(RespostaApi r)
        => r.Status is 400 or 404 && r.Corpo.Contains("Nenhum registro encontrado", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws for any response that is not OK. The message checks expired authorisation first, then
    /// a missing response, then falls back to the status code.
    /// </summary>
    private static void ExigirOk(RespostaApi r)
    {
        if (!r.Ok) throw new InvalidOperationException(
            r.NaoAutorizado ? "Sessão expirada. Faça login novamente para sincronizar."
            : r.SemResposta ? "Sem conexão com o ERP. A pré-venda permanece salva neste caixa."
            : $"Erro {r.Status} ao consultar ou enviar a pré-venda.");
    }

    /// <summary>
    /// At most six decimal places, trailing zeros dropped and no grouping: 2.500 gives "2.5" and
    /// 3.0 gives "3", so scale differences do not break comparisons.
    /// </summary>
    internal static string Ti(decimal v) => v.ToString("0.######", Inv);
    /// <summary>
    /// Builds a fixed-order JSON string of the compared item fields; the description is cut to 120
    /// characters, as in MontarPayload, so both sides compare the same text.
    /// </summary>
    internal static string Item(long id, decimal qtd, decimal unit, decimal custo, decimal desc,
                                decimal descVenda, decimal acresc, string descricao, bool transformado) =>
        JsonSerializer.Serialize(new
        {
            id, q = Ti(qtd), u = Ti(unit), c = Ti(custo), d = Ti(desc),
            dv = Ti(descVenda), a = Ti(acresc), t = descricao[..Math.Min(120, descricao.Length)], x = transformado,
        });
    /// <summary>
    /// The due date keeps only the day, so time differences between local and ERP dates are
    /// ignored.
    /// </summary>
    internal static string Pag(long cod, decimal valor, DateTime vencimento, int parcela) =>
        JsonSerializer.Serialize(new { cod, valor = Ti(valor), vencimento = vencimento.ToString("yyyy-MM-dd", Inv), parcela });

    /// <summary>
    /// Row shape for the pending recheck query; the property names match its column aliases, and
    /// the alteration stamp may be null.
    /// </summary>
    private sealed class LinhaPendente
    {
        public required long CodVenda { get; init; }
        public DateTime? DtaAlteracao { get; init; }
    }
}
