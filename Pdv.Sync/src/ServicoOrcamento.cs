/*
 * Sends this store's locally saved quotes to the ERP API and reads them back from it, without
 * creating the same quote twice on the ERP. MontarPayload turns a local quote into the dictionary
 * that is POSTed or PUT. LerDocumento and BaixarCapasAsync turn ERP JSON back into
 * OrcamentoEspelho, and ListarCapasAsync pages through the remote list. EnviarSemTravaAsync runs
 * under the lock taken by EnviarAsync and ties these together: for each pending row it looks for
 * an existing remote copy, compares it with MesmoConteudo, sends if needed, and only then marks
 * the row as sent. The api client, connection factory, empresa, loja and usuario are fixed at
 * construction and used by every call.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Pdv.Dados;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Venda;

namespace Pdv.Sync.Api;

/// <summary>Envia ao ERP os orçamentos ainda não reconhecidos e baixa os do ERP sem criar duplicidade.</summary>
public sealed class ServicoOrcamento
{
    /// <summary>
    /// Invariant culture keeps dates and decimals independent of the machine locale, so "12.5"
    /// always parses as twelve and a half.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Every API call in this class uses this 20-second timeout.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The list queries append /capa/vendedor/{id} or /cliente/{id}, a single fetch appends /{id},
    /// and POST and PUT use this path as it stands.
    /// </summary>
    private const string Recurso = "/api/v1/auth/orcamentos";
    private readonly ClienteApi api;
    private readonly FabricaConexao fabrica;
    /// <summary>
    /// empresa and loja scope every database query and every remote validation; usuario is written
    /// as both creator and updater in payloads.
    /// </summary>
    private readonly int empresa, loja, usuario;
    public ServicoOrcamento(ClienteApi api, FabricaConexao fabrica, int empresa, int loja, int usuario)
    {
        this.api = api; this.fabrica = fabrica; this.empresa = empresa; this.loja = loja; this.usuario = usuario;
    }

    /// <summary>Payload no formato esperado pelo POST/PUT do orçamento.</summary>
    public static Dictionary<string, object?> MontarPayload(OrcamentoDetalhe o, int empresa, int loja, int usuario)
    {
        var r = o.Resumo;
        // This is true only when there is at least one item and every item is transformed, so an
        // empty item list sends both import flags as false.
        var itensOk = o.Itens.Count > 0 && o.Itens.All(i => i.Transformado);

        var itens = new List<Dictionary<string, object?>>();
        foreach (var i in o.Itens)
        {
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
                ["dtaCadastro"] = r.DataOrcamento.ToString("dd-MM-yyyy HH:mm", Inv),
                ["dataAlteracao"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm", Inv),
                ["flgTransformado"] = i.Transformado
            };
            // Only items the ERP already knows (CodItemErp > 0) carry an id, so new items are
            // created and existing ones updated.
            if (i.CodItemErp > 0) item["id"] = i.CodItemErp;
            itens.Add(item);
        }

        var doc = new Dictionary<string, object?>
        {
            ["idInterno"] = 0,
            ["empresa"] = empresa,
            ["loja"] = loja,
            ["codUserCadastro"] = usuario, ["codUserAlteracao"] = usuario,
            ["dtaCadastro"] = r.DataOrcamento.ToString("dd-MM-yyyy HH:mm", Inv),
            ["dataAlteracao"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm", Inv),
            ["dtaVenda"] = r.DataOrcamento.ToString("dd-MM-yyyy HH:mm", Inv),
            ["numCaixa"] = r.NumCaixa,
            ["numCupom"] = r.NumOrcamento,
            ["numDocumento"] = r.NumOrcamento,
            ["tpoVenda"] = "O",
            ["numCPFCNPJ"] = "", ["numEndereco"] = "", ["desBairro"] = "", ["desComplemento"] = "", ["numCep"] = "",
            ["valAcrescimo"] = o.ValAcrescimo,
            ["valDesconto"] = o.ValDesconto,
            ["valTotal"] = r.ValTotal,
            ["flagCancelado"] = false,
            ["valTroco"] = 0,
            ["valTotalPagamento"] = 0,
            ["qtdItem"] = o.Itens.Sum(i => i.Qtd),
            ["flgImpVenda"] = itensOk,
            ["flgImportaPreVenda"] = itensOk,
            ["desObservacao"] = r.Observacao,
            ["desObservacaoInterna"] = r.ObservacaoInterna,
            ["itens"] = itens
        };
        // Optional keys are added only when positive; EnviarSemTravaAsync later overwrites idVenda
        // with the destination it resolved.
        if (r.CodVendaErp > 0) doc["idVenda"] = r.CodVendaErp;
        if (r.CodCliente > 0) doc["idCliente"] = r.CodCliente;
        if (r.CodVendedor > 0) doc["codVendedor"] = r.CodVendedor;
        // LerDocumento and BaixarCapasAsync read the validity date back under this same key name.
        if (r.ValidadeProposta is { } d) doc["dtaValidadProposta"] = d.ToString("dd-MM-yyyy HH:mm", Inv);

        // The formas key is left out entirely when the list is null or empty.
        if (o.Formas is { Count: > 0 } fs)
            doc["formas"] = fs.Select(f => MontarForma(f, r.CodCliente)).ToArray();

        return doc;
    }

    private static Dictionary<string, object?> MontarForma(PagamentoOrcamento f, long codCliente)
    {
        var d = new Dictionary<string, object?>
        {
            ["formaPagamento"] = f.CodForma,
            ["valPagamento"] = decimal.Round(f.ValPagamento, 2),
            ["dtaVencimento"] = f.DtaVencimento.ToString("dd-MM-yyyy", Inv),
            ["numDias"] = f.NumDias, ["numParcelas"] = f.NumParcela, ["qtdParcelas"] = f.QtdMeses,
            ["valTroco"] = f.ValTroco,
            ["tpoForma"] = f.TpoForma
        };
        // When the header has a client, its id is repeated on every payment.
        if (codCliente > 0) d["idCliente"] = codCliente;
        return d;
    }

    /// <summary>
    /// A missing property yields "", which the helpers below turn into 0, false or null, so absent
    /// fields never throw here.
    /// </summary>
    private static string Texto(JsonElement j, string nome) =>
        j.TryGetProperty(nome, out var v) ? v.ToString() : "";
    private static decimal Numero(JsonElement j, string nome) =>
        decimal.TryParse(Texto(j, nome), NumberStyles.Float, Inv, out var v) ? v : 0m;
    private static bool Flag(JsonElement j, string nome) =>
        Texto(j, nome).Equals("true", StringComparison.OrdinalIgnoreCase);
    private static DateTime? Data(JsonElement j, string nome) =>
        DateTime.TryParseExact(Texto(j, nome),
            new[] { "dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" },
            Inv, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Valida e converte o documento confirmado pelo ERP para o formato imposto pelo pré-caixa.</summary>
    public static OrcamentoEspelho LerDocumento(JsonElement j, int empresa, int loja, bool exigirItens = true,
        bool aceitarTransformado = false)
    {
        // A missing empresa or loja parses as 0 and is rejected unless the configured value is
        // also 0.
        if (Numero(j, "empresa") != empresa || Numero(j, "loja") != loja)
            throw new InvalidOperationException("Orçamento pertence a outra empresa ou loja.");
        // Only quotes ("O") that are not cancelled pass. An imported quote also passes when
        // aceitarTransformado is set, as on the send path, where the ERP copy may already carry
        // that flag.
        if (Texto(j, "tpoVenda") != "O" || Flag(j, "flagCancelado") ||
            (!aceitarTransformado && Flag(j, "flgImportaPreVenda")))
            throw new InvalidOperationException("Orçamento cancelado ou já transformado não pode ser importado.");

        var codigo = (long)Numero(j, "idVenda");
        // The cast drops any fraction, and a missing or non-positive id is rejected.
        if (codigo <= 0) throw new InvalidOperationException("A API retornou um orçamento sem identificação.");
        var emissao = Data(j, "dtaVenda") ?? throw new InvalidOperationException("Data do orçamento inválida.");

        var itens = new List<ItemOrcamentoEspelho>();
        if (j.TryGetProperty("itens", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var i in arr.EnumerateArray())
            {
                var qtd = Numero(i, "quantidade");
                var unit = Numero(i, "valUnitario");
                var desconto = Numero(i, "valDesconto");
                // The net value is quantity times (unit minus item discount), with both steps
                // rounded to 2 places: quantity 3, unit 10.00 and discount 1.50 give 8.50 × 3 =
                // 25.50.
                var liquido = RoundAbnt.Arredondar(qtd * RoundAbnt.Arredondar(unit - desconto, 2), 2);
                // An item must have a positive product, quantity and unit price and no negative
                // discounts or surcharge, and its net value minus the sale discount plus the
                // surcharge must stay above zero: 25.50 − 30 + 0 fails.
                if (Numero(i, "produto") <= 0 || qtd <= 0 || unit <= 0 || desconto < 0 ||
                    Numero(i, "valDescontoVenda") < 0 || Numero(i, "valAcrescimo") < 0 ||
                    liquido - Numero(i, "valDescontoVenda") + Numero(i, "valAcrescimo") <= 0)
                    throw new InvalidOperationException("Orçamento contém um item inválido.");
                // An item without an id gets 0.
                itens.Add(new ItemOrcamentoEspelho((long)Numero(i, "id"), (long)Numero(i, "produto"), qtd, unit,
                    Numero(i, "valCusto"), desconto, Numero(i, "valDescontoVenda"), Numero(i, "valAcrescimo"), liquido,
                    Texto(i, "descricaoProduto"), Flag(i, "flgTransformado")));
            }
        // When items are required, at least one item must still be untransformed; a document with
        // no items array fails here too.
        if (exigirItens && !aceitarTransformado && !itens.Any(i => !i.Transformado))
            throw new InvalidOperationException("Orçamento sem itens disponíveis para importar.");

        var formas = new List<PagamentoOrcamento>();
        if (j.TryGetProperty("formas", out var fa) && fa.ValueKind == JsonValueKind.Array)
            foreach (var f in fa.EnumerateArray())
            {
                var cod = (long)Numero(f, "formaPagamento");
                var valor = Numero(f, "valPagamento");
                // Payments with a non-positive code or value are skipped silently, not rejected.
                if (cod <= 0 || valor <= 0) continue;
                // A payment without a due date falls back to the quote's emission date, and its
                // description is left empty.
                formas.Add(new PagamentoOrcamento(cod, "", (int)Numero(f, "tpoForma"), valor,
                    Data(f, "dtaVencimento")?.Date ?? emissao.Date, (int)Numero(f, "numDias"),
                    (int)Numero(f, "numParcelas"), (int)Numero(f, "qtdParcelas"), Numero(f, "valTroco"), false, false,
                    false, (long)Numero(f, "idVendaFinanceiro")));
            }

        // With exigirItens false, items and payments are returned as null, leaving only the
        // header.
        return new OrcamentoEspelho(codigo, (long)Numero(j, "numCupom"), (int)Numero(j, "numCaixa"), emissao,
            Data(j, "dtaValidadProposta"), (long)Numero(j, "idCliente"), (long)Numero(j, "codVendedor"),
            Texto(j, "desObservacao"), Texto(j, "desObservacaoInterna"), Numero(j, "valDesconto"),
            Numero(j, "valAcrescimo"), Numero(j, "valTotal"), false, exigirItens ? itens : null,
            exigirItens ? formas : null);
    }

    /// <summary>
    /// Lista o resumo remoto, por vendedor, por cliente ou geral, percorrendo páginas de 10 registros.
    /// </summary>
    public async Task<IReadOnlyList<OrcamentoEspelho>> BaixarCapasAsync(long? codCliente, long? codVendedor,
        CancellationToken ct = default)
    {
        // Unlike LerDocumento, entries that are not quotes, have no id or have an unreadable date
        // are skipped instead of failing, and cancelled quotes are kept with their flag set.
        var itens = await ListarCapasAsync(codCliente, codVendedor, ct).ConfigureAwait(false);
        var resultado = new List<OrcamentoEspelho>();
        foreach (var j in itens)
            if (Texto(j, "tpoVenda") != "O" || Numero(j, "idVenda") <= 0) continue;
            else if (Data(j, "dtaVenda") is { } emissao)
                resultado.Add(new OrcamentoEspelho((long)Numero(j, "idVenda"), (long)Numero(j, "numCupom"),
                    (int)Numero(j, "numCaixa"), emissao, Data(j, "dtaValidadProposta"), (long)Numero(j, "idCliente"),
                    (long)Numero(j, "codVendedor"), Texto(j, "desObservacao"), Texto(j, "desObservacaoInterna"),
                    Numero(j, "valDesconto"), Numero(j, "valAcrescimo"), Numero(j, "valTotal"), Flag(j, "flagCancelado"), null));
        return resultado;
    }

    /// <summary>Compara o documento baixado com o espelho confirmado da consulta completa.</summary>
    public static bool MesmoConteudo(OrcamentoDetalhe local, OrcamentoEspelho remoto)
    {
        // Each item becomes a canonical JSON string and both lists are sorted ordinally, so item
        // order is ignored while counts and duplicates still matter.
        static string Item(ItemOrcamento i) => JsonSerializer.Serialize(new
        {
            i.CodPlu, Qtd = Inteiro(i.Qtd), Unit = Inteiro(i.ValUnitarioBruto), Custo = Inteiro(i.ValCusto),
            Desc = Inteiro(i.ValDescontoItem), DescVenda = Inteiro(i.ValDescontoVenda),
            Acresc = Inteiro(i.ValAcrescimoVenda), Descricao = i.Descricao[..Math.Min(120, i.Descricao.Length)],
            i.Transformado
        });
        // The anonymous type must keep the same property names and order as Item, otherwise the
        // strings never match.
        static string ItemRemoto(ItemOrcamentoEspelho i) => JsonSerializer.Serialize(new
        {
            i.CodPlu, Qtd = Inteiro(i.Qtd), Unit = Inteiro(i.ValUnitario), Custo = Inteiro(i.ValCusto),
            Desc = Inteiro(i.ValDescontoItem), DescVenda = Inteiro(i.ValDescontoVenda),
            Acresc = Inteiro(i.ValAcrescimoVenda), Descricao = i.DescricaoProduto[..Math.Min(120, i.DescricaoProduto.Length)],
            i.Transformado
        });
        // Only code, value, due date and installment number are compared; the type, days and
        // change are not.
        static string Forma(long cod, decimal valor, DateTime vencimento, int parcela) =>
            JsonSerializer.Serialize(new { cod, Valor = Inteiro(valor), Venc = vencimento.ToString("yyyy-MM-dd", Inv), parcela });

        // Trailing zeros are dropped before comparing: 2.50 gives "2.5" and 3.000 gives "3".
        // Digits beyond six decimal places are rounded away.
        static string Inteiro(decimal v) => v.ToString("0.######", Inv);
        var itensNovos = local.Itens.Select(Item).Order(StringComparer.Ordinal);
        var itensBaixados = (remoto.Itens ?? Array.Empty<ItemOrcamentoEspelho>()).Select(ItemRemoto).Order(StringComparer.Ordinal);
        var formasNovas = (local.Formas ?? Array.Empty<PagamentoOrcamento>())
            .Select(f => Forma(f.CodForma, f.ValPagamento, f.DtaVencimento, f.NumParcela)).Order(StringComparer.Ordinal);
        var formasBaixadas = (remoto.Formas ?? Array.Empty<PagamentoOrcamento>())
            .Select(f => Forma(f.CodForma, f.ValPagamento, f.DtaVencimento, f.NumParcela)).Order(StringComparer.Ordinal);
        var atual = local.Resumo;
        // decimal equality ignores scale, so 10.0 equals 10.00. Both observations go through
        // TextoApi.ComoOErpCompara first, validity compares by date only (two nulls count as
        // equal), and the header discount and surcharge are not compared.
        return atual.CodCliente == remoto.CodCliente && atual.CodVendedor == remoto.CodVendedor &&
               atual.ValTotal == remoto.ValTotal &&
               TextoApi.ComoOErpCompara(atual.Observacao) == TextoApi.ComoOErpCompara(remoto.Observacao) &&
               TextoApi.ComoOErpCompara(atual.ObservacaoInterna) == TextoApi.ComoOErpCompara(remoto.ObservacaoInterna) &&
               atual.ValidadeProposta?.Date == remoto.ValidadeProposta?.Date && itensNovos.SequenceEqual(itensBaixados) &&
               formasNovas.SequenceEqual(formasBaixadas);
    }

    private async Task<List<JsonElement>> ListarCapasAsync(long? cliente, long? vendedor, CancellationToken ct)
    {
        var resultado = new List<JsonElement>();
        var ids = new HashSet<long>();
        // The seller filter wins over the client filter; a null or non-positive value falls
        // through to the next choice, and with neither the unfiltered list is used.
        var recurso = vendedor > 0
            ? $"{Recurso}/capa/vendedor/{vendedor}"
            : cliente > 0 ? $"{Recurso}/cliente/{cliente}" : Recurso;
        const int limite = 10;
        // At 10 records per page, the loop stops after 1000 pages, about 10,000 records, and then
        // fails.
        for (var pagina = 0; pagina < 1000; pagina++)
        {
            var r = await api.ObterAsync($"{recurso}?page={pagina}&limit={limite}", Timeout, ct).ConfigureAwait(false);
            ExigirOk(r);
            // If no list can be extracted, a body that mentions _embedded is treated as a
            // malformed list and fails; any other body ends the listing with what was already
            // collected.
            if (!EnvelopeHal.TentarExtrairLista(r.Corpo, "vendaVOes", out var lista, out var erro))
            {
                if (r.Corpo.Contains("_embedded", StringComparison.Ordinal))
                    throw new InvalidOperationException("Não foi possível ler os orçamentos: " + erro);
                return resultado;
            }
            if (lista is null || lista.Value.GetArrayLength() == 0) return resultado;
            foreach (var item in lista.Value.EnumerateArray())
            {
                // Every record must belong to this empresa and loja, so one stray record fails the
                // whole listing.
                if (Numero(item, "empresa") != empresa || Numero(item, "loja") != loja)
                    throw new InvalidOperationException("A consulta retornou orçamento de outra empresa ou loja.");
                var id = (long)Numero(item, "idVenda");
                // The id set spans all pages, so a record repeated on a later page, for example
                // because pages shifted between requests, fails instead of being counted twice.
                if (id <= 0 || !ids.Add(id))
                    throw new InvalidOperationException("Paginação de orçamentos inválida.");
                // Clone keeps the element valid after the document it came from is disposed.
                resultado.Add(item.Clone());
            }
            using var doc = JsonDocument.Parse(r.Corpo);
            // The listing stops once the page reported as totalPages is reached: with 3 pages,
            // after page index 2. A body with no page info keeps going until an empty page.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("page", out var page) &&
                page.TryGetProperty("totalPages", out _) && Numero(page, "totalPages") <= pagina + 1) return resultado;
            // A plain array root has no paging, so one request is all there is.
            if (doc.RootElement.ValueKind == JsonValueKind.Array) return resultado;
        }
        throw new InvalidOperationException("Consulta muito extensa. Filtre por cliente ou vendedor.");
    }

    /// <summary>Busca e valida um orçamento específico antes de importá-lo.</summary>
    public Task<OrcamentoEspelho> BuscarAsync(long id, CancellationToken ct = default) => BuscarAsync(id, false, ct);

    /// <summary>
    /// The send path accepts quotes already marked as imported, because the ERP copy of a quote
    /// being updated may carry that flag.
    /// </summary>
    internal Task<OrcamentoEspelho> BuscarParaEnvioAsync(long id, CancellationToken ct = default) =>
        BuscarAsync(id, true, ct);

    private async Task<OrcamentoEspelho> BuscarAsync(long id, bool aceitarTransformado, CancellationToken ct)
    {
        var r = await api.ObterAsync(Recurso + "/" + id, Timeout, ct).ConfigureAwait(false);
        ExigirOk(r);
        using var doc = JsonDocument.Parse(r.Corpo);
        var espelho = LerDocumento(doc.RootElement, empresa, loja, true, aceitarTransformado);
        // A document whose id differs from the one requested is refused, even if it is otherwise
        // valid.
        if (espelho.CodVendaErp != id) throw new InvalidOperationException("A API retornou outro orçamento.");
        return espelho;
    }

    /// <summary>Executa o envio manual sob a trava da empresa e loja.</summary>
    public Task<ResultadoEnvioOrcamento> EnviarAsync(CancellationToken ct = default) =>
        TravaOutboxTenant.ExecutarAsync(fabrica, empresa, loja,
            () => EnviarSemTravaAsync(ct),
            new ResultadoEnvioOrcamento(0, 0, 0, "A sincronização já está em andamento. Aguarde e tente novamente."), ct);

    internal async Task<ResultadoEnvioOrcamento> EnviarSemTravaAsync(CancellationToken ct)
    {
        await using var db = await fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // Pending codes are read once up front, and each row is read again inside the loop because
        // it may be sent or edited in the meantime.
        var codigos = (await db.QueryAsync<long>(new CommandDefinition(
            "select cod_venda from tb_pre_venda where cod_empresa = @empresa and cod_loja = @loja\r\n" +
            "  and tpo_venda = 'O' and coalesce(flg_enviado, false) = false order by cod_venda",
            new { empresa, loja }, cancellationToken: ct))).AsList();
        var enviados = 0;
        var ignorados = 0;
        var pulados = 0;
        foreach (var id in codigos)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The DtaAlteracao captured here is the version checked by the final update.
                var linha = await db.QueryFirstOrDefaultAsync<LinhaPendente>(new CommandDefinition(
                    "select cast(cod_venda as bigint) as CodVenda, dta_alteracao as DtaAlteracao\r\n" +
                    "from tb_pre_venda where cod_empresa = @empresa and cod_loja = @loja\r\n" +
                    "  and cod_venda = @codigo and tpo_venda = 'O' and coalesce(flg_enviado, false) = false",
                    new { empresa, loja, codigo = id }, cancellationToken: ct));
                // A row that is no longer pending counts as ignored and is not sent.
                if (linha is null) { ignorados++; continue; }
                var local = await new OrcamentoRepositorio(fabrica, empresa, loja, 0, usuario).DetalharAsync(id, true, ct)
                    ?? throw new InvalidOperationException("Orçamento pendente não está disponível para envio.");
                // The quote must pass the same validation as when it is saved; a failure ends the
                // whole batch through the catch below.
                OrcamentoRepositorio.Validar(new OrcamentoParaGravar(local.Resumo.CodCliente, local.Resumo.CodVendedor,
                    local.Resumo.Observacao, local.Resumo.ObservacaoInterna, local.Resumo.ValidadeProposta,
                    local.Itens, 0, local.Formas));
                if (local.Resumo.Cancelado) throw new InvalidOperationException("Orçamento cancelado não pode ser enviado.");

                // An ERP id of 0 means this quote has no remote copy recorded yet.
                long destino = local.Resumo.CodVendaErp;
                var jaEnviado = false;
                var confirmadoEnvio = false;
                // Identificador já salvo atualiza; sem ele, busca o mesmo caixa e cupom antes de criar.
                if (destino == 0)
                {
                    // Without a stored id, the full list is searched for the same till, coupon and
                    // date, so a quote whose earlier POST succeeded without its id being saved is
                    // updated, not created again.
                    var capas = await ListarCapasAsync(null, null, ct);
                    var existentes = capas.Where(j => Numero(j, "numCaixa") == local.Resumo.NumCaixa &&
                        Numero(j, "numCupom") == local.Resumo.NumOrcamento &&
                        Data(j, "dtaVenda")?.Date == local.Resumo.DataOrcamento.Date).ToArray();
                    // More than one match is ambiguous and stops the batch rather than picking
                    // one.
                    if (existentes.Length > 1)
                        throw new InvalidOperationException("Mais de um orçamento no ERP possui esse caixa e cupom. Confira antes de reenviar.");
                    if (existentes.Length == 1)
                    {
                        var confirmado = await BuscarParaEnvioAsync((long)Numero(existentes[0], "idVenda"), ct);
                        destino = confirmado.CodVendaErp;
                        confirmadoEnvio = true;
                        // If the remote copy already matches, nothing is sent and the row is only
                        // marked.
                        jaEnviado = MesmoConteudo(local, confirmado);
                    }
                }
                if (!jaEnviado)
                {
                    // A stored id is fetched first, so a remote quote that is cancelled, belongs
                    // to another store or no longer exists fails before the PUT.
                    if (!confirmadoEnvio && destino > 0) await BuscarParaEnvioAsync(destino, ct);
                    var doc = MontarPayload(local, empresa, loja, usuario);
                    if (destino > 0) doc["idVenda"] = destino;
                    var r = destino > 0
                        ? await api.AtualizarAsync(Recurso, doc, Timeout, ct)
                        : await api.PostarAsync(Recurso, doc, Timeout, ct);
                    ExigirOk(r);
                    if (destino == 0)
                    {
                        using var resposta = JsonDocument.Parse(r.Corpo);
                        // After a POST, the response must carry the new idVenda, otherwise the row
                        // stays pending.
                        destino = (long)Numero(resposta.RootElement, "idVenda");
                        if (destino <= 0) throw new InvalidOperationException("A API não confirmou o número do orçamento. A pendência foi mantida.");
                    }
                }
                // A pendência só é baixada se o orçamento não foi alterado durante o envio.
                if (await db.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "update tb_pre_venda\r\nset cod_venda_origem = @origem,\r\n    flg_enviado = (dta_alteracao is not distinct from cast(@dtaAlteracao as timestamp))\r\n" +
                    "where cod_empresa = @empresa and cod_loja = @loja and cod_venda = @codigo and tpo_venda = 'O'\r\nreturning coalesce(flg_enviado, false)",
                    new { empresa, loja, codigo = id, origem = destino, dtaAlteracao = linha.DtaAlteracao },
                    cancellationToken: ct))) enviados++; else pulados++;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is not OutOfMemoryException)
            { return new ResultadoEnvioOrcamento(codigos.Count, enviados, codigos.Count - enviados - ignorados, ex.Message); }
        }
        // On a normal finish only the skipped rows are reported as the third count; ignored rows
        // are not counted in it.
        return new ResultadoEnvioOrcamento(codigos.Count, enviados, pulados, "");
    }

    /// <summary>
    /// Dapper fills these properties from the column aliases in the re-read query.
    /// </summary>
    private sealed class LinhaPendente
    {
        public long CodVenda { get; init; }
        public DateTime? DtaAlteracao { get; init; }
    }

    private static void ExigirOk(RespostaApi r)
    {
        if (r.Ok) return;
        // An unauthorized response is checked first, then no response, and any other failure
        // reports its status code.
        throw new InvalidOperationException(
            r.NaoAutorizado ? "Sessão expirada. Faça login novamente para sincronizar."
            : r.SemResposta ? "Sem conexão com o ERP. O orçamento permanece salvo neste caixa."
            : $"Erro {r.Status} ao consultar ou enviar o orçamento.");
    }
}
