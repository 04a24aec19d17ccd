/*
 * Exchanges consignment sales (sale type "C") between the local tb_pre_venda table and the ERP's
 * consignment API, in both directions. On the way out, EnviarAsync and EmpurrarAgoraAsync run
 * EnviarSemTravaAsync under TravaOutboxTenant. It loads each pending row, looks for an existing
 * ERP header by coupon or id, and compares contents with MesmoConteudo and DescreverAlteracaoNova.
 * It then discards, reports a divergence, or posts/updates the body built by MontarPayload. On the
 * way in, BaixarCapasAsync lists headers through the paged ListarCapasAsync, and BuscarAsync reads
 * one full document through LerDocumento. The empresa, loja and usuario values given to the
 * constructor scope every SQL filter and every tenant check on returned documents.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Venda;

namespace Pdv.Sync.Api;

/// <summary>
/// Consignados do caixa: ficam em tb_pre_venda, separados pelo tipo de venda C,
/// e são sincronizados com o ERP.
/// </summary>
public sealed class ServicoConsignado
{
    /// <summary>
    /// Endpoint used for both creating (POST) and updating a header; list and read calls build
    /// their own paths under the same prefix.
    /// </summary>
    private const string Recurso = "/api/v1/auth/consignado";
    /// <summary>
    /// Collection name looked up inside the HAL envelope by EnvelopeHal.TentarExtrairLista.
    /// </summary>
    private const string Colecao = "vendaVOes";
    /// <summary>
    /// Compared with the normalized header status from StatusCapaLido, both on reads and in
    /// conflict detection while sending.
    /// </summary>
    private const string StatusCapaAberta = "Em Aberto";
    /// <summary>
    /// Default for a blank item status in StatusDoItem, and one of the two statuses ItemAberto
    /// accepts.
    /// </summary>
    private const string StatusItemAberto = "Em Aberto";

    /// <summary>
    /// Every date format and number parse goes through the invariant culture, so "dd-MM-yyyy HH:mm"
    /// and the decimal point do not depend on the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Per-request limit shared by every ObterAsync, PostarAsync and AtualizarAsync call in this
    /// class.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// API client used for every request this instance makes.
    /// </summary>
    private readonly ClienteApi _api;
    /// <summary>
    /// Connection factory shared with the repositories and with TravaOutboxTenant.
    /// </summary>
    private readonly FabricaConexao _fabrica;
    /// <summary>
    /// Tenant key: filters the pending-row queries and is checked against each document the API
    /// returns.
    /// </summary>
    private readonly int _empresa;
    private readonly int _loja;
    /// <summary>
    /// Written into codUserCadastro and codUserAlteracao and passed to the repositories and the
    /// audit.
    /// </summary>
    private readonly int _usuario;

    /// <summary>
    /// Holds no mutable state beyond these fields, so each send run re-reads everything from the
    /// database and the API.
    /// </summary>
    public ServicoConsignado(ClienteApi api, FabricaConexao fabrica, int empresa, int loja, int usuario)
    { _api = api; _fabrica = fabrica; _empresa = empresa; _loja = loja; _usuario = usuario; }

    /// <summary>
    /// Builds the request body as nested dictionaries, which the API client serializes. Amounts
    /// stay decimal. Optional ids are added only when positive, so a header never synced goes out
    /// without idVenda. EnviarSemTravaAsync then overrides idVenda with the code it found or
    /// already had.
    /// </summary>
    public static Dictionary<string, object> MontarPayload(
        OrcamentoDetalhe o,
        int empresa,
        int loja,
        int usuario)
    {
        // o.Resumo and o.Itens are read without further null checks, so a null document is
        // rejected here.
        ArgumentNullException.ThrowIfNull(o);
        var r = o.Resumo;
        // A capa só é marcada como importada quando todos os itens foram
        // transformados; com itens parciais ela continua aberta.
        bool inteiro = o.Itens.Count > 0 && o.Itens.All(i => i.Transformado);
        // Example for flgImpVenda: 3 items with 2 transformed gives false; 3 of 3 gives true; an
        // empty item list gives false.
        var itens = new List<Dictionary<string, object?>>();
        foreach (var i in o.Itens)
        {
            // decimal.Round uses banker's rounding by default, so 1.2345 becomes 1.234 and 1.2355
            // becomes 1.236. The description is cut to 120 characters, the same limit
            // AssinaturaItem applies. dataAlteracao is the current local time, so two bodies built
            // from the same data differ in that field.
            var it = new Dictionary<string, object?>
            {
                ["quantidade"] = decimal.Round(i.Qtd, 3),
                ["qtdDevolvidoCondicional"] = decimal.Round(i.QtdDevolvida, 3),
                ["desStatusCondicional"] = StatusDoItem(i.StatusCondicional),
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
                ["flgTransformado"] = i.Transformado,
            };
            // Only items the ERP already knows carry an id. DescreverAlteracaoNova treats the
            // items without one as new.
            if (i.CodItemErp > 0)
                it["id"] = i.CodItemErp;
            itens.Add(it);
        }
        // Address fields go blank and troco/pagamento zero. numCupom and numDocumento both take
        // NumOrcamento. qtdItem sums the quantities, e.g. 2 + 1.5 = 3.5.
        var corpo = new Dictionary<string, object?>
        {
            ["idInterno"] = 0,
            ["empresa"] = empresa,
            ["loja"] = loja,
            ["codUserCadastro"] = usuario,
            ["codUserAlteracao"] = usuario,
            ["dtaCadastro"] = r.DataOrcamento.ToString("dd-MM-yyyy HH:mm", Inv),
            ["dataAlteracao"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm", Inv),
            ["dtaVenda"] = r.DataOrcamento.ToString("dd-MM-yyyy HH:mm", Inv),
            ["numCaixa"] = r.NumCaixa,
            ["numCupom"] = r.NumOrcamento,
            ["numDocumento"] = r.NumOrcamento,
            ["tpoVenda"] = "C",
            ["desStatusCondicional"] = OrcamentoRepositorio.StatusCapaLido(r.StatusCondicional),
            ["numCPFCNPJ"] = r.CpfCliente,
            ["desEndereco"] = "",
            ["numEndereco"] = "",
            ["desBairro"] = "",
            ["desComplemento"] = "",
            ["numCep"] = "",
            ["valAcrescimo"] = o.ValAcrescimo,
            ["valDesconto"] = o.ValDesconto,
            ["valTotal"] = r.ValTotal,
            ["flagCancelado"] = false,
            ["valTroco"] = 0,
            ["valTotalPagamento"] = 0,
            ["qtdItem"] = o.Itens.Sum(i => i.Qtd),
            ["flgImpVenda"] = inteiro,
            ["flgImportaPreVenda"] = inteiro,
            ["desObservacao"] = r.Observacao,
            ["itens"] = itens,
        };
        // Same positive-only rule as the item id: zero or negative codes are omitted instead of
        // sent as 0.
        if (r.CodVendaErp > 0)
            corpo["idVenda"] = r.CodVendaErp;
        if (r.CodCliente > 0)
            corpo["idCliente"] = r.CodCliente;
        if (r.CodVendedor > 0)
            corpo["codVendedor"] = r.CodVendedor;
        return corpo;
    }

    /// <summary>
    /// Null, empty or whitespace becomes "Em Aberto"; anything else is returned trimmed. Sending,
    /// reading and signatures all use it, so a blank status and "Em Aberto" count as the same.
    /// </summary>
    private static string StatusDoItem(string bruto)
    {
        var s = (bruto ?? "").Trim();
        return s.Length == 0 ? StatusItemAberto : s;
    }

    /// <summary>
    /// A missing property yields an empty string. A present one yields JsonElement.ToString, which
    /// returns a string's value, a number's raw text, or "True"/"False" for booleans.
    /// </summary>
    private static string Texto(JsonElement j, string nome)
        => j.TryGetProperty(nome, out var x) ? x.ToString() : "";

    /// <summary>
    /// Missing or unparsable values yield 0, and most callers then reject 0 through their "&lt;= 0"
    /// checks. NumberStyles.Float accepts "12.5" and "1e2", but "1,5" fails and becomes 0.
    /// </summary>
    private static decimal Numero(JsonElement j, string nome)
        => decimal.TryParse(Texto(j, nome), NumberStyles.Float, Inv, out var v)
            ? v
            : 0m;

    /// <summary>
    /// Case-insensitive, so both a JSON true (text "True") and the string "true" count; anything
    /// else, including a missing property, is false.
    /// </summary>
    private static bool Flag(JsonElement j, string nome)
        => Texto(j, nome).Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only these five exact layouts are accepted, with "T" taken literally. A value with
    /// fractional seconds or an offset matches none and yields null.
    /// </summary>
    private static DateTime? Data(JsonElement j, string nome)
        => DateTime.TryParseExact(
            Texto(j, nome),
            ["dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy",
                "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd"],
            Inv,
            DateTimeStyles.None,
            out var v) ? v : null;

    /// <summary>Lê um documento da API aplicando as mesmas regras de tenant e consignado.</summary>
    public static OrcamentoEspelho LerDocumento(
        JsonElement j,
        int empresa,
        int loja,
        bool exigirItens = true,
        bool aceitarTransformado = false)
    {
        // Numero returns decimal, so empresa "3" and 3.0 both match 3; a missing field becomes 0
        // and fails unless the tenant code is 0.
        if (Numero(j, "empresa") != empresa || Numero(j, "loja") != loja)
            throw new InvalidOperationException("Consignado pertence a outra empresa ou loja.");
        if (Texto(j, "tpoVenda") != "C")
            throw new InvalidOperationException("A API retornou outro documento no lugar do consignado.");
        // In lenient mode (aceitarTransformado) a cancelled header is still read and returned with
        // its Cancelado flag, so the sender can tell it was cancelled.
        var cancelado = Flag(j, "flagCancelado");
        if (cancelado && !aceitarTransformado)
            throw new InvalidOperationException(
                "Consignado cancelado ou já finalizado não pode ser importado.");
        // The cast truncates a fractional id, e.g. 12.9 becomes 12.
        long cod = (long)Numero(j, "idVenda");
        if (cod <= 0)
            throw new InvalidOperationException("A API retornou um consignado sem identificação.");
        // A header without a parsable sale date is rejected in both modes.
        var data = Data(j, "dtaVenda")
            ?? throw new InvalidOperationException("Data do consignado inválida.");

        // In strict mode a header that is not open, or is already flagged as imported, raises
        // ConsignadoForaDoErpException, a separate type from the InvalidOperationException used
        // for malformed data.
        var status = OrcamentoRepositorio.StatusCapaLido(Texto(j, "desStatusCondicional"));
        // Uma capa continua disponível no ERP enquanto o status macro for Em
        // Aberto, mesmo com itens parciais. Só o status macro define se a capa
        // sumiu por ter sido finalizada.
        if (!aceitarTransformado && (status != StatusCapaAberta || Flag(j, "flgImpVenda")))
            throw new ConsignadoForaDoErpException(
                "O consignado já foi finalizado ou cancelado no ERP e não pode mais ser importado.");

        // A missing or non-array "itens" leaves the list empty; strict mode then fails on the
        // check after the loop.
        var itens = new List<ItemOrcamentoEspelho>();
        if (j.TryGetProperty("itens", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var ji in arr.EnumerateArray())
            {
                var qtd = Numero(ji, "quantidade");
                var devolvido = Numero(ji, "qtdDevolvidoCondicional");
                var unit = Numero(ji, "valUnitario");
                var desc = Numero(ji, "valDesconto");
                var descVenda = Numero(ji, "valDescontoVenda");
                var acresVenda = Numero(ji, "valAcrescimo");
                // Example: qtd 3, devolvido 1, unit 10.00, desc 0.50, descVenda 1.00, acres 0.
                // That gives restante 2, net unit 9.50, subtotal 19.00 and total 18.00, with each
                // step rounded to 2 places by RoundAbnt.Arredondar.
                var restante = qtd - devolvido;
                var subtotal = RoundAbnt.Arredondar(restante * RoundAbnt.Arredondar(unit - desc, 2), 2);
                var total = RoundAbnt.Arredondar(subtotal - descVenda + acresVenda, 2);
                // Product, quantity and unit price must be positive, and discounts and surcharge
                // non-negative. Returns must stay within 0..qtd. The total may be zero only when
                // everything came back: qtd 2 with devolvido 2 passes, qtd 2 with devolvido 1 and
                // a zero total fails.
                if (Numero(ji, "produto") <= 0 || qtd <= 0 || unit <= 0
                    || desc < 0 || descVenda < 0 || acresVenda < 0 || devolvido < 0 || devolvido > qtd
                    || total < 0 || (total == 0 && restante > 0))
                    throw new InvalidOperationException("Consignado contém um item inválido.");
                // Stores the subtotal computed above (net of returns), not the API's "subtotal"
                // field. An item without "id" gets 0.
                itens.Add(new(
                    (long)Numero(ji, "id"),
                    (long)Numero(ji, "produto"),
                    qtd,
                    unit,
                    Numero(ji, "valCusto"),
                    desc,
                    descVenda,
                    acresVenda,
                    subtotal,
                    Texto(ji, "descricaoProduto"),
                    Flag(ji, "flgTransformado"),
                    StatusDoItem(Texto(ji, "desStatusCondicional")),
                    devolvido));
            }
        // Strict reads require at least one item still open (see ItemAberto). Lenient reads and
        // reads with exigirItens false skip this check.
        if (exigirItens && !aceitarTransformado
            && !itens.Any(ItemAberto))
            throw new InvalidOperationException("Consignado sem itens disponíveis para importar.");
        // Items are attached only when exigirItens is set; otherwise the mirror carries null,
        // which MesmoConteudo and DescreverAlteracaoNova treat as an empty list.
        return new OrcamentoEspelho(
            cod,
            (long)Numero(j, "numCupom"),
            (int)Numero(j, "numCaixa"),
            data,
            null,
            (long)Numero(j, "idCliente"),
            (long)Numero(j, "codVendedor"),
            Texto(j, "desObservacao"),
            Texto(j, "desObservacaoInterna"),
            Numero(j, "valDesconto"),
            Numero(j, "valAcrescimo"),
            Numero(j, "valTotal"),
            cancelado,
            exigirItens ? itens : null,
            null,
            status);
    }

    /// <summary>
    /// The "or" is a pattern combinator, so an item counts when it is not transformed and its
    /// status is exactly "Em Aberto" or "Devolvido Parcial", case-sensitive.
    /// </summary>
    private static bool ItemAberto(ItemOrcamentoEspelho i)
        => !i.Transformado
           && i.StatusCondicional is StatusItemAberto
               or "Devolvido Parcial";

    /// <summary>
    /// Returns header-only mirrors (items null) for a listing. Cancelled and finalized headers are
    /// kept, with their flags and status, rather than rejected as in LerDocumento.
    /// </summary>
    public async Task<IReadOnlyList<OrcamentoEspelho>> BaixarCapasAsync(
        long? codCliente,
        long? codVendedor,
        long? numero,
        bool semCliente,
        CancellationToken ct = default)
    {
        // Tenant checks and duplicate-id checks already happen inside ListarCapasAsync; only type,
        // vendor and date filtering remain here.
        var capas = await ListarCapasAsync(codCliente, numero, semCliente, ct)
            .ConfigureAwait(false);
        var resultado = new List<OrcamentoEspelho>();
        foreach (var j in capas)
        {
            // Uma venda normal ou condicional vizinha pode ter o mesmo caixa e
            // cupom. Nunca importar esse documento como consignado.
            if (Texto(j, "tpoVenda") != "C" || Numero(j, "idVenda") <= 0)
                continue;
            // The vendor filter is applied on the client side and only for a positive code; the
            // API query itself never filters by vendor.
            if (codVendedor is { } vendedor && vendedor > 0 && Numero(j, "codVendedor") != vendedor)
                continue;
            // A header with an unreadable date is skipped silently here, whereas LerDocumento
            // throws for the same input.
            var data = Data(j, "dtaVenda");
            if (data is not { } dataVenda)
                continue;
            resultado.Add(new OrcamentoEspelho(
                (long)Numero(j, "idVenda"),
                (long)Numero(j, "numCupom"),
                (int)Numero(j, "numCaixa"),
                dataVenda,
                null,
                (long)Numero(j, "idCliente"),
                (long)Numero(j, "codVendedor"),
                Texto(j, "desObservacao"),
                Texto(j, "desObservacaoInterna"),
                Numero(j, "valDesconto"),
                Numero(j, "valAcrescimo"),
                Numero(j, "valTotal"),
                Flag(j, "flagCancelado"),
                null,
                null,
                OrcamentoRepositorio.StatusCapaLido(Texto(j, "desStatusCondicional"))));
        }
        return resultado;
    }

    /// <summary>
    /// Compara cabeçalho e itens sem considerar dados de envio ou
    /// identificadores remotos.
    /// </summary>
    public static bool MesmoConteudo(OrcamentoDetalhe local, OrcamentoEspelho remoto)
    {
        // Each item becomes a canonical JSON string, and the strings are sorted ordinally, so item
        // order does not matter but multiplicity does. Local [A, B] equals remote [B, A], while
        // [A, A] does not equal [A]. ERP item ids are not part of the signature. The header
        // comparison covers client, vendor, total and observation, with the observation normalized
        // by TextoApi.ComoOErpCompara.
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remoto);
        var locais = local.Itens
            .Select(i => AssinaturaItem(i.CodPlu, i.Qtd, i.ValUnitarioBruto, i.ValCusto, i.ValDescontoItem,
                i.ValDescontoVenda, i.ValAcrescimoVenda, i.Descricao, i.Transformado, i.StatusCondicional,
                i.QtdDevolvida))
            .Order(StringComparer.Ordinal);
        var remotos = (remoto.Itens ?? [])
            .Select(i => AssinaturaItem(i.CodPlu, i.Qtd, i.ValUnitario, i.ValCusto, i.ValDescontoItem,
                i.ValDescontoVenda, i.ValAcrescimoVenda, i.DescricaoProduto, i.Transformado, i.StatusCondicional,
                i.QtdDevolvida))
            .Order(StringComparer.Ordinal);
        var r = local.Resumo;
        return r.CodCliente == remoto.CodCliente
               && r.CodVendedor == remoto.CodVendedor
               && r.ValTotal == remoto.ValTotal
               && TextoApi.ComoOErpCompara(r.Observacao) == TextoApi.ComoOErpCompara(remoto.Observacao)
               && locais.SequenceEqual(remotos);
    }

    /// <summary>
    /// Indica se o caixa registrou itens novos ou devoluções além das que o
    /// ERP já conhece.
    /// </summary>
    public static bool TemAlteracaoNova(OrcamentoDetalhe local, OrcamentoEspelho remoto)
        => DescreverAlteracaoNova(local, remoto).Length > 0;

    /// <summary>
    /// Lists what the local copy adds beyond the ERP. A local item without an ERP id is listed with
    /// its quantity. A known item is listed with its returned quantity when that exceeds the ERP's.
    /// Example: the ERP has item 7 with 1 returned and the local copy has 2.500, giving "PLU 2.5".
    /// An empty string means nothing new.
    /// </summary>
    public static string DescreverAlteracaoNova(OrcamentoDetalhe local, OrcamentoEspelho remoto)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remoto);
        // ToDictionary throws if two remote items share the same ERP id. Remote items without an
        // id are ignored.
        var baseline = (remoto.Itens ?? [])
            .Where(i => i.CodItemErp > 0)
            .ToDictionary(i => i.CodItemErp, i => i.QtdDevolvida);
        var partes = new List<string>();
        foreach (var item in local.Itens)
        {
            if (item.CodItemErp <= 0)
            {
                partes.Add($"{item.CodPlu} {item.Qtd.ToString("0.###", Inv)}");
                continue;
            }
            // A local item whose ERP id is not among the remote items adds nothing to the list.
            if (baseline.TryGetValue(item.CodItemErp, out var qtdBase)
                && item.QtdDevolvida > qtdBase)
            {
                partes.Add($"{item.CodPlu} {item.QtdDevolvida.ToString("0.###", Inv)}");
            }
        }
        return string.Join("; ", partes);
    }

    /// <summary>
    /// Chooses the endpoint by priority: coupon number, then client, then headers without client,
    /// then all headers. It pages 10 at a time for at most 1000 pages (10,000 headers) before
    /// throwing. Each header must belong to this tenant and have a positive idVenda not seen on an
    /// earlier page.
    /// </summary>
    private async Task<List<JsonElement>> ListarCapasAsync(
        long? cliente,
        long? numero,
        bool semCliente,
        CancellationToken ct)
    {
        var resultado = new List<JsonElement>();
        var ids = new HashSet<long>();
        // A consulta é feita por cupom, por cliente ou pelas capas sem cliente,
        // sempre paginada.
        var recurso = numero is { } n && n > 0
            ? "/api/v1/auth/consignado/numCupom/" + n
            : cliente is { } c && c > 0
                ? "/api/v1/auth/consignado/capa/cliente/" + c
                : semCliente
                    ? "/api/v1/auth/consignado/capa/semCliente"
                    : "/api/v1/auth/consignado/capa";
        int pagina = 0;
        while (pagina < 1000)
        {
            var r = await _api.ObterAsync(
                $"{recurso}?page={pagina}&limit=10",
                Timeout,
                ct).ConfigureAwait(false);
            // A "not found" reply ends the listing with whatever was collected, e.g. a first page
            // with no matches yields an empty list.
            if (NaoListavel(r))
                return resultado;
            ExigirOk(r);
            // An unreadable body that mentions "_embedded" is a broken envelope and fails; any
            // other unreadable body is taken as having no records.
            if (!EnvelopeHal.TentarExtrairLista(r.Corpo, Colecao, out var arr, out var motivo))
            {
                if (r.Corpo.Contains("_embedded", StringComparison.Ordinal))
                    throw new InvalidOperationException("Não foi possível ler os consignados: " + motivo);
                return resultado;
            }
            // An empty page also ends the listing normally.
            if (arr is null || arr.Value.GetArrayLength() == 0)
                return resultado;
            foreach (var j in arr.Value.EnumerateArray())
            {
                if (Numero(j, "empresa") != _empresa || Numero(j, "loja") != _loja)
                    throw new InvalidOperationException(
                        "A consulta retornou consignado de outra empresa ou loja.");
                var cod = (long)Numero(j, "idVenda");
                if (cod <= 0 || !ids.Add(cod))
                    throw new InvalidOperationException("Paginação de consignados inválida.");
                // Clone detaches the element from the document it was read from, so it stays
                // usable after that document is released.
                resultado.Add(j.Clone());
            }
            // The body is parsed again only for the page metadata. With totalPages 3, the loop
            // stops after page index 2. Without totalPages it continues until an empty or
            // not-found page.
            using var doc = JsonDocument.Parse(r.Corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("page", out var page)
                && page.TryGetProperty("totalPages", out _)
                && Numero(page, "totalPages") <= pagina + 1)
                return resultado;
            // Uma lista sem envelope vem inteira numa só resposta.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                return resultado;
            pagina++;
        }
        // Reached only after 1000 full pages without an end marker.
        throw new InvalidOperationException("Consulta muito extensa. Filtre por cliente.");
    }

    /// <summary>
    /// Strict read. A header the API no longer returns becomes the same
    /// ConsignadoForaDoErpException that LerDocumento raises for a finalized one, so both cases
    /// reach the caller as one exception type.
    /// </summary>
    public async Task<OrcamentoEspelho> BuscarAsync(
        long id,
        CancellationToken ct = default)
        => await LerPorIdAsync(id, false, ct).ConfigureAwait(false)
           ?? throw new ConsignadoForaDoErpException(
               "O consignado já foi finalizado ou cancelado no ERP e não pode mais ser importado.");

    /// <summary>
    /// Lenient read used while sending: returns cancelled or finalized headers, and null when the
    /// ERP reports nothing found.
    /// </summary>
    internal Task<OrcamentoEspelho?> BuscarParaEnvioAsync(long id, CancellationToken ct = default)
        => LerPorIdAsync(id, true, ct);

    private async Task<OrcamentoEspelho?> LerPorIdAsync(
        long id,
        bool aceitarTransformado,
        CancellationToken ct)
    {
        var r = await _api.ObterAsync(
            "/api/v1/auth/consignado/" + id,
            Timeout,
            ct).ConfigureAwait(false);
        if (NaoListavel(r))
            return null;
        ExigirOk(r);
        // The document is disposed when the method ends, but the mirror is built from extracted
        // strings and decimals, so it does not depend on it.
        using var doc = JsonDocument.Parse(r.Corpo);
        var o = LerDocumento(doc.RootElement, _empresa, _loja, exigirItens: true, aceitarTransformado);
        // Guards against the API answering with a different consignment than the id requested.
        if (o.CodVendaErp != id)
            throw new InvalidOperationException("A API retornou outro consignado.");
        return o;
    }

    /// <summary>
    /// Sends the whole pending queue under TravaOutboxTenant for this empresa and loja. The fixed
    /// result with zero counts carries the message shown when the queue is busy.
    /// </summary>
    public Task<ResultadoEnvioConsignado> EnviarAsync(CancellationToken ct = default)
        => TravaOutboxTenant.ExecutarAsync(
            _fabrica,
            _empresa,
            _loja,
            () => EnviarSemTravaAsync(null, ct),
            new ResultadoEnvioConsignado(
                0,
                0,
                0,
                "A sincronização já está em andamento. Aguarde e tente novamente.",
                ""),
            ct,
            // Com a fila ocupada, retorna logo; a tentativa seguinte pega a
            // fila quando a sincronização atual terminar.
            aguardar: false);

    /// <summary>
    /// Tenta enviar já um único consignado pendente, com a mesma trava e o
    /// mesmo tratamento de conflito do envio automático; retorna true apenas
    /// se este item foi efetivamente enviado ao ERP agora.
    /// </summary>
    public async Task<bool> EmpurrarAgoraAsync(long codVenda, CancellationToken ct = default)
    {
        // Invalid codes return false without touching the lock or the database.
        if (codVenda <= 0)
            return false;
        try
        {
            var resultado = await TravaOutboxTenant.ExecutarAsync(
                _fabrica,
                _empresa,
                _loja,
                () => EnviarSemTravaAsync(codVenda, ct),
                new ResultadoEnvioConsignado(
                    0,
                    0,
                    0,
                    "A sincronização já está em andamento. Aguarde e tente novamente.",
                    ""),
                ct,
                aguardar: false).ConfigureAwait(false);
            // True only when this item ends up counted as sent. A busy lock, a conflict, an edit
            // made during the send (counted in alteradas), or a failure that EnviarSemTravaAsync
            // turned into a result all give false.
            return resultado.Enviados > 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            // Nunca travar a confirmação do cliente por causa de uma tentativa
            // imediata de envio: o ciclo seguinte entrega o mesmo item depois.
            return false;
        }
    }

    internal Task<ResultadoEnvioConsignado> EnviarSemTravaAsync(CancellationToken ct)
        => EnviarSemTravaAsync(null, ct);

    /// <summary>
    /// Processes pending rows in code order, stopping at the first item that throws. Rows that are
    /// skipped, discarded or divergent only bump counters. somente restricts the run to one code.
    /// </summary>
    private async Task<ResultadoEnvioConsignado> EnviarSemTravaAsync(
        long? somente,
        CancellationToken ct)
    {
        var repo = new OrcamentoRepositorio(_fabrica, _empresa, _loja, 0, _usuario, "C");
        await using var conn = await _fabrica.AbrirAsync(ct).ConfigureAwait(false);
        // A null flg_enviado counts as not sent. The list is taken once, so rows that become
        // pending during the run wait for the next run.
        var codigos = (await conn.QueryAsync<long>(new CommandDefinition(
            "select cod_venda from tb_pre_venda where cod_empresa = @empresa and cod_loja = @loja\r\n" +
            "  and tpo_venda = 'C' and coalesce(flg_enviado, false) = false order by cod_venda",
            new { empresa = _empresa, loja = _loja }, cancellationToken: ct))).AsList();
        // If the requested code is not pending, the list becomes empty and the result has all
        // counts at zero.
        if (somente is { } unico)
            codigos = codigos.Where(v => v == unico).ToList();
        // Counters: puladas counts rows no longer pending or discarded after a conflict; alteradas
        // counts rows sent but edited meanwhile; divergentes counts conflicts left pending.
        int enviados = 0, puladas = 0, alteradas = 0, divergentes = 0;
        var mensagens = new List<string>();
        // Divergências com o ERP são relatadas à parte das demais mensagens.
        var mensagensDivergencia = new List<string>();
        foreach (var codigo in codigos)
        {
            // Cancellation is rethrown rather than turned into a result, because the catch below
            // excludes a cancelled token.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Re-reads the row individually to capture dta_alteracao at this moment, which
                // becomes the baseline for the conditional update at the end. A row marked sent or
                // deleted since the list query is skipped.
                var linha = await conn.QueryFirstOrDefaultAsync<LinhaPendente>(new CommandDefinition(
                    "select cast(cod_venda as bigint) as CodVenda, dta_alteracao as DtaAlteracao\r\n" +
                    "from tb_pre_venda where cod_empresa = @empresa and cod_loja = @loja\r\n" +
                    "  and cod_venda = @codigo and tpo_venda = 'C' and coalesce(flg_enviado, false) = false",
                    new { empresa = _empresa, loja = _loja, codigo }, cancellationToken: ct));
                if (linha is null)
                {
                    puladas++;
                    continue;
                }
                // Any throw from here on lands in the catch below, which ends the whole run and
                // returns partial counts.
                var o = await repo.DetalharAsync(codigo, true, ct).ConfigureAwait(false)
                        ?? throw new InvalidOperationException(
                            "Consignado pendente não está disponível para envio.");
                // A capa de consignado no ERP promete uma saída física pendente.
                // Um registro vazio não pode virar reserva.
                if (o.Itens.Count == 0)
                    throw new InvalidOperationException(
                        "O consignado pendente não tem itens e não pode ser enviado ao ERP.");
                // Runs the same validation used when the draft is saved, so an invalid local
                // record stops the run before anything reaches the ERP.
                OrcamentoRepositorio.Validar(new OrcamentoParaGravar(
                    o.Resumo.CodCliente,
                    o.Resumo.CodVendedor,
                    o.Resumo.Observacao,
                    o.Resumo.ObservacaoInterna,
                    o.Resumo.ValidadeProposta,
                    o.Itens));
                if (o.Resumo.Cancelado)
                    throw new InvalidOperationException(
                        "Consignado cancelado não pode ser enviado.");

                // Uma pendência sem código remoto pode já ter chegado ao ERP num
                // envio anterior sem confirmação. Sem esta consulta, o próximo
                // ciclo criaria outra capa e duplicaria a saída física.
                var codRemoto = o.Resumo.CodVendaErp;
                // conteudoConfirmado skips the POST when the ERP already holds identical content;
                // espelhoConsultado prevents reading the same id twice; espelhoDoConflito holds
                // the ERP copy used for the conflict check.
                bool conteudoConfirmado = false;
                bool espelhoConsultado = false;
                OrcamentoEspelho? espelhoDoConflito = null;
                if (codRemoto == 0)
                {
                    // Searches by coupon and then keeps only type "C" headers from the same
                    // register, because coupon numbers repeat across registers.
                    var capasErp = await ListarCapasAsync(
                        null,
                        o.Resumo.NumOrcamento,
                        false,
                        ct);
                    var duplicados = capasErp.Where(j =>
                        Texto(j, "tpoVenda") == "C"
                        && Numero(j, "numCaixa") == o.Resumo.NumCaixa).ToArray();
                    // Example: two headers with coupon 15 on register 2, only one dated on the
                    // local sale's date, leaves that one. If none share the date, the list becomes
                    // empty and the item is posted as new.
                    if (duplicados.Length > 1)
                    {
                        // Desempata pela data da venda.
                        duplicados = duplicados
                            .Where(j => Data(j, "dtaVenda") is { } d
                                        && d.Date == o.Resumo.DataOrcamento.Date).ToArray();
                    }
                    if (duplicados.Length > 1)
                        throw new InvalidOperationException(
                            "Mais de um consignado no ERP possui esse caixa e cupom. Confira antes de reenviar.");
                    if (duplicados.Length == 1)
                    {
                        // Adopts the ERP id found by coupon. A null lenient read leaves the
                        // content unconfirmed and no conflict copy, so the code goes on to an
                        // update with that id.
                        codRemoto = (long)Numero(duplicados[0], "idVenda");
                        var existente = await BuscarParaEnvioAsync(codRemoto, ct);
                        espelhoDoConflito = existente;
                        espelhoConsultado = true;
                        conteudoConfirmado = existente is not null
                            && !existente.Cancelado
                            && MesmoConteudo(o, existente);
                    }
                }

                // Quando a API já absorveu este payload, pode ter havido uma queda
                // entre o envio e a confirmação da fila local. Concluir sem montar
                // outro POST evita duplicar a saída física.
                if (!conteudoConfirmado)
                {
                    // A row that already had an ERP id is read now, so the conflict check also
                    // applies to updates.
                    if (codRemoto > 0 && !espelhoConsultado)
                    {
                        espelhoDoConflito = await BuscarParaEnvioAsync(codRemoto, ct);
                    }

                    // O consignado pode ter sido finalizado/cancelado no ERP por
                    // outro terminal enquanto este aparelho estava offline.
                    // Comparar com o ERP evita apagar devoluções, itens ou
                    // cancelamentos ainda não importados.
                    if (espelhoDoConflito is not null
                        && (espelhoDoConflito.Cancelado
                            || (espelhoDoConflito.StatusCondicional != StatusCapaAberta
                                && LocalAindaAberto(o))))
                    {
                        // For a cancelled header nothing counts as lost and the local change is
                        // always discarded. For a finalized one, the local additions unknown to
                        // the ERP decide between discarding and reporting a divergence.
                        var perda = espelhoDoConflito.Cancelado
                            ? ""
                            : DescreverAlteracaoNova(o, espelhoDoConflito);
                        if (perda.Length == 0)
                        {
                            var msg = espelhoDoConflito.Cancelado
                                ? $"Consignado {o.Resumo.NumOrcamento} foi cancelado no ERP; a alteração local foi descartada."
                                : $"Consignado {o.Resumo.NumOrcamento} já foi finalizado no ERP por outro terminal; a alteração local foi descartada.";
                            // Discard path: closes the local mirror and marks the row sent without
                            // comparing dta_alteracao, then records the message and audit and
                            // counts it as skipped.
                            await repo.FecharEspelhoAsync(codigo, ct).ConfigureAwait(false);
                            await conn.ExecuteAsync(new CommandDefinition(
                                "update tb_pre_venda set flg_enviado = true\r\n" +
                                "where cod_empresa = @empresa and cod_loja = @loja and cod_venda = @codigo and tpo_venda = 'C'",
                                new { empresa = _empresa, loja = _loja, codigo }, cancellationToken: ct)).ConfigureAwait(false);
                            mensagens.Add(msg);
                            await AuditarAsync(o, "CONSIGNADO DESCARTADO", msg, ct).ConfigureAwait(false);
                            puladas++;
                            continue;
                        }
                        // Divergence path: flg_enviado is left untouched, so the row stays pending
                        // and is reported again on every run until resolved.
                        var divergencia = $"Consignado {o.Resumo.NumOrcamento} foi finalizado no ERP por outro terminal, mas este caixa registrou devolução/itens depois: {perda}";
                        mensagensDivergencia.Add(divergencia);
                        await AuditarAsync(o, "CONSIGNADO DIVERGENTE", divergencia, ct).ConfigureAwait(false);
                        divergentes++;
                        continue;
                    }

                    // Update when an ERP id is known, create otherwise; idVenda is forced to the
                    // id found, even if the local header lacked it.
                    var corpo = MontarPayload(o, _empresa, _loja, _usuario);
                    if (codRemoto > 0)
                        corpo["idVenda"] = codRemoto;
                    var criacao = codRemoto == 0;
                    var r = codRemoto > 0
                        ? await _api.AtualizarAsync(Recurso, corpo, Timeout, ct)
                        : await _api.PostarAsync(Recurso, corpo, Timeout, ct);
                    ExigirOk(r);
                    // After a create, the ERP id must come back in the response. Otherwise the row
                    // stays pending, and the coupon search on the next run can find the header
                    // created now.
                    if (criacao)
                    {
                        using var doc = JsonDocument.Parse(r.Corpo);
                        codRemoto = (long)Numero(doc.RootElement, "idVenda");
                        if (codRemoto <= 0)
                            throw new InvalidOperationException(
                                "A API não confirmou o número do consignado. A pendência foi mantida.");
                    }
                }
                // Marca enviada só se a alteração local não mudou durante o
                // envio. Sem isso, uma edição feita no meio do POST seria
                // apagada: a fila nunca mais a reconheceria como pendente.
                var enviadoLimpo = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "update tb_pre_venda\r\n" +
                    "set cod_venda_origem = @origem,\r\n" +
                    "    flg_enviado = (dta_alteracao is not distinct from cast(@dtaAlteracao as timestamp))\r\n" +
                    "where cod_empresa = @empresa and cod_loja = @loja and cod_venda = @codigo and tpo_venda = 'C'\r\n" +
                    "returning coalesce(flg_enviado, false)",
                    new
                    {
                        empresa = _empresa,
                        loja = _loja,
                        codigo,
                        origem = codRemoto,
                        dtaAlteracao = linha.DtaAlteracao,
                    },
                    cancellationToken: ct));
                // The update stores the ERP id in cod_venda_origem in every case, but sets
                // flg_enviado only if dta_alteracao still equals the value read earlier ("is not
                // distinct from" also matches two nulls). Example: read at 10:00, edited at 10:01
                // during the POST, so the row stays pending and is counted in alteradas.
                if (enviadoLimpo)
                    enviados++;
                else
                    alteradas++;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
            {
                // Partial result for the first failure. Example: 5 codes with 2 sent and 1 skipped
                // before a failure gives 5 - 2 - 1 = 2 as the third value. The exception text goes
                // in the fourth slot and the discard messages in the fifth.
                return new ResultadoEnvioConsignado(
                    codigos.Count,
                    enviados,
                    codigos.Count - enviados - puladas,
                    ex.Message,
                    string.Join(" ", mensagens));
            }
        }

        // On a complete run the third value counts edited plus divergent rows, the fourth carries
        // only divergence messages, and the fifth carries the discard messages.
        return new ResultadoEnvioConsignado(
            codigos.Count,
            enviados,
            alteradas + divergentes,
            string.Join(" ", mensagensDivergencia),
            string.Join(" ", mensagens));
    }

    /// <summary>
    /// The local copy counts as open when its normalized header status is "Em Aberto" and no item
    /// status, trimmed and case-sensitive, is exactly "Vendido". A finalized ERP header conflicts
    /// only with a copy that is still open.
    /// </summary>
    private static bool LocalAindaAberto(OrcamentoDetalhe o)
        => OrcamentoRepositorio.StatusCapaLido(o.Resumo.StatusCondicional) == StatusCapaAberta
           && !o.Itens.Any(i => i.StatusCondicional.Trim() == "Vendido");

    /// <summary>
    /// Up to six decimals with trailing zeros dropped, so 1.500 and 1.5 both give "1.5" and
    /// signatures do not depend on decimal scale.
    /// </summary>
    internal static string Formatar(decimal v) => v.ToString("0.######", Inv);

    /// <summary>
    /// Serializes an anonymous object whose property order is fixed by its declaration, so equal
    /// values always produce equal strings. The description is cut to 120 characters and the status
    /// normalized, matching what MontarPayload sends.
    /// </summary>
    internal static string AssinaturaItem(long id, decimal qtd, decimal unit, decimal custo,
        decimal desc, decimal descVenda, decimal acresc, string descricao, bool transformado,
        string status, decimal devolvida)
        => JsonSerializer.Serialize(new
        {
            id,
            qtd = Formatar(qtd),
            unit = Formatar(unit),
            custo = Formatar(custo),
            desc = Formatar(desc),
            descVenda = Formatar(descVenda),
            acresc = Formatar(acresc),
            descricao = descricao[..Math.Min(120, descricao.Length)],
            transformado,
            status = StatusDoItem(status),
            devolvida = Formatar(devolvida),
        });

    /// <summary>
    /// Writes an audit entry through VendaRepositorio for the register that owns the sale, with its
    /// total and number.
    /// </summary>
    private async Task AuditarAsync(
        OrcamentoDetalhe o,
        string tipo,
        string frase,
        CancellationToken ct)
    {
        // Errors are swallowed, except out-of-memory and cancellation, so a failed audit never
        // reverses the discard or divergence decision already made.
        try
        {
            await new VendaRepositorio(
                    _fabrica, _empresa, _loja, o.Resumo.NumCaixa, _usuario)
                .RegistrarAuditoriaAsync(
                    tipo,
                    frase,
                    o.Resumo.ValTotal,
                    o.Resumo.NumOrcamento,
                    0,
                    ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            // A auditoria de suporte não pode reabrir a pendência nem desfazer
            // uma resolução já confirmada.
        }
    }

    /// <summary>
    /// O ERP responde 400/404 com esta frase quando o filtro não casa nada;
    /// aqui isso significa que o consignado não está mais disponível.
    /// </summary>
    private static bool NaoListavel(RespostaApi r)
        => r.Status is 400 or 404
           && r.Corpo.Contains("Nenhum registro encontrado", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks unauthorized first, then no response, then falls back to the raw status code. For
    /// example, a 500 becomes "Erro 500 ao consultar ou enviar o consignado.".
    /// </summary>
    private static void ExigirOk(RespostaApi r)
    {
        if (r.Ok)
            return;
        throw new InvalidOperationException(
            r.NaoAutorizado
                ? "Sessão expirada. Faça login novamente para sincronizar."
                : r.SemResposta
                    ? "Sem conexão com o ERP. O consignado permanece salvo neste caixa."
                    : $"Erro {r.Status} ao consultar ou enviar o consignado.");
    }

    /// <summary>
    /// Dapper fills these by the column aliases CodVenda and DtaAlteracao in the pending-row query.
    /// </summary>
    private sealed class LinhaPendente
    {
        public long CodVenda { get; init; }
        /// <summary>
        /// Nullable because dta_alteracao may be null; the final update still matches a null
        /// through "is not distinct from".
        /// </summary>
        public DateTime? DtaAlteracao { get; init; }
    }
}
