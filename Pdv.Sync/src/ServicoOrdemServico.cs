/*
 * Moves service orders between the local till database and the ERP's REST API in both directions.
 * For sending, EnviarSemTravaAsync takes the pending codes from OrdemServicoRepositorio and builds
 * each body with MontarPayload. It posts orders the ERP has never seen and updates the rest, then
 * marks each accepted one as sent. Content rejections are audited and skipped, while any other
 * failure stops the batch. For reading, BaixarCapasAsync and BuscarAsync turn ERP JSON into
 * OrdemServicoEspelho through LerDocumento, which checks company and store and rebuilds item
 * values. Sending runs under the per-tenant outbox lock, either in a single call (EnviarAsync) or
 * by polling it for up to EsperaDaTrava (EmpurrarAgoraAsync).
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Pdv.Dados.Conexao;
using Pdv.Nucleo.Venda;

namespace Pdv.Sync.Api;

// Ordem de serviço fora do caixa. O ERP é a fonte; a listagem devolve só a capa.
public sealed class ServicoOrdemServico
{
    /// <summary>
    /// Invariant culture keeps decimal points and date text independent of the machine's regional
    /// settings, both when formatting payloads and when parsing responses.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Per-request timeout handed to every ClienteApi call in this class.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Base path of every request; listing, lookup by number and lookup by id append segments to
    /// it, while post and update use it bare.
    /// </summary>
    private const string Recurso = "/api/v1/auth/os";
    /// <summary>
    /// Key of the array inside the HAL envelope returned by the paged header listing.
    /// </summary>
    private const string Colecao = "oSVOes";

    /// <summary>
    /// Used as tpo_registro by AuditarAsync, both in the duplicate check and in the record it
    /// writes.
    /// </summary>
    internal const string AuditoriaRejeitada = "OS REJEITADA PELO ERP";
    internal const string AuditoriaSemItens = "OS SEM ITENS NAO ENVIADA";

    public const string FraseListaComErro =
        "O ERP não conseguiu listar as ordens de serviço (erro no servidor). " +
        "Busque pelo Nº da OS; se continuar, avise o suporte.";

    /// <summary>
    /// The audit note is cut to this length before the duplicate query, so the stored text and the
    /// compared text are the same truncated string.
    /// </summary>
    private const int LimiteObsAuditoria = 500;

    /// <summary>
    /// Used to format every date sent and tried first when reading dates back.
    /// </summary>
    private const string FormatoData = "dd-MM-yyyy HH:mm";

    private readonly ClienteApi api;
    private readonly FabricaConexao fabrica;
    private readonly int empresa;
    private readonly int loja;
    private readonly int usuario;
    /// <summary>
    /// Pause between attempts to take the outbox lock in the two polling loops.
    /// </summary>
    private static readonly TimeSpan IntervaloDaTrava = TimeSpan.FromMilliseconds(250);

    public ServicoOrdemServico(ClienteApi api, FabricaConexao fabrica, int empresa, int loja, int usuario)
    {
        this.api = api;
        this.fabrica = fabrica;
        this.empresa = empresa;
        this.loja = loja;
        this.usuario = usuario;
        // Default wait for the lock; the init-only property lets a caller set a different one at
        // construction.
        EsperaDaTrava = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Returns the body for both POST and update as a dictionary for JSON serialization. Text
    /// fields go out as "" instead of null. Optional ids are added only when positive, so a zero is
    /// never sent as a reference. Both item dates carry the order's DtaAlteracao.
    /// </summary>
    public static Dictionary<string, object?> MontarPayload(
        OrdemServicoDetalhe o, int empresa, int loja, int usuario)
    {
        ArgumentNullException.ThrowIfNull(o);
        var r = o.Resumo;
        var alterado = o.DtaAlteracao.ToString(FormatoData, Inv);

        var itens = new List<Dictionary<string, object?>>();
        foreach (var l in o.Itens)
        {
            var item = new Dictionary<string, object?>
            {
                ["codInterno"] = l.CodInterno ?? "",
                ["desAcessorios"] = l.DesAcessorios ?? "",
                ["desAparelho"] = l.DesAparelho ?? "",
                ["desMarca"] = l.Marca ?? "",
                ["desModelo"] = l.DesModelo ?? "",
                ["desObservacao"] = l.DesObservacao ?? "",
                ["desProblema"] = l.Problema ?? "",
                ["desSenha"] = l.DesSenha ?? "",
                ["desSerie"] = l.DesSerie ?? "",
                ["desSolucao"] = l.Solucao ?? "",
                ["descricaoProduto"] = l.Descricao ?? "",
                ["dtaAlteracao"] = alterado,
                ["dtaCadastro"] = alterado,
                ["ean"] = l.CodEan ?? "",
            };

            // Omitting the key, rather than sending 0, leaves the item without a responsible
            // employee.
            if (l.CodResponsavel > 0)
                item["idFuncionario"] = l.CodResponsavel;

            item["produto"] = l.CodPlu;
            item["quantidade"] = decimal.Round(l.Qtd, 3);
            // The subtotal is gross of the header discount share. For example, Total 90.00 with
            // ValDescontoRateio 10.00 gives subtotal 100.00, and LerItem subtracts valDescontoCapa
            // back out when reading it.
            item["subtotal"] = decimal.Round(l.Total + l.ValDescontoRateio, 2);
            item["valAcrescimo"] = decimal.Round(l.ValAcrescimoRateio, 2);
            item["valCusto"] = decimal.Round(l.ValCusto, 4);
            item["valDesconto"] = decimal.Round(l.DescontoItemDaLinha, 2);
            item["valDescontoCapa"] = decimal.Round(l.ValDescontoRateio, 2);
            item["valUnitario"] = decimal.Round(l.ValUnitario, 4);
            itens.Add(item);
        }

        var cabecalho = new Dictionary<string, object?>
        {
            ["acessorios"] = r.Acessorios ?? "",
            ["aparelho"] = r.Aparelho ?? "",
            ["defeito"] = r.Defeito ?? "",
            ["desObservacao"] = r.Observacao ?? "",
            ["desObservacaoInterna"] = r.ObservacaoInterna ?? "",
            ["desTermoGarantia"] = r.TextoTermoGarantia ?? "",
            ["dtaInicio"] = r.DataInicio.ToString(FormatoData, Inv),
        };

        // The end date is sent only when the order has one; an open order carries no dtaTermino
        // key.
        if (r.DataTermino is { } termino)
            cabecalho["dtaTermino"] = termino.ToString(FormatoData, Inv);

        cabecalho["empresa"] = empresa;

        if (r.CodResponsavel > 0) cabecalho["idFuncionario"] = r.CodResponsavel;
        if (r.CodCliente > 0) cabecalho["idCliente"] = r.CodCliente;
        if (r.CodVeiculo > 0) cabecalho["idVeiculo"] = r.CodVeiculo;
        if (r.CodOsErp > 0) cabecalho["idOs"] = r.CodOsErp;
        if (r.CodStatus > 0) cabecalho["idStatusInterno"] = r.CodStatus;
        if (r.CodTermoGarantia > 0) cabecalho["idTermoGarantia"] = r.CodTermoGarantia;

        // The order's own users are kept when set; otherwise the user this service was built with
        // fills both fields.
        cabecalho["idUsuarioAlteracao"] = o.CodUsuarioAlteracao > 0 ? o.CodUsuarioAlteracao : usuario;
        cabecalho["idUsuarioCadastro"] = o.CodUsuarioCadastro > 0 ? o.CodUsuarioCadastro : usuario;

        if (r.CodVendedor > 0) cabecalho["idVendedor"] = r.CodVendedor;

        cabecalho["itens"] = itens;
        // Kilometers go out as an integer with the fraction dropped, so 1234.9 becomes 1234.
        cabecalho["km"] = (long)decimal.Truncate(r.Km);
        cabecalho["loja"] = loja;
        cabecalho["marca"] = r.Marca ?? "";
        cabecalho["modelo"] = r.Modelo ?? "";
        cabecalho["numOs"] = r.NumOs;
        cabecalho["numeroSerie"] = r.Serie ?? "";
        cabecalho["senha"] = r.Senha ?? "";
        // Every payload carries this fixed status, whatever the local status is.
        cabecalho["status"] = "EM ABERTO";
        cabecalho["valAcrescimo"] = decimal.Round(r.ValAcrescimo, 2);
        cabecalho["valDesconto"] = decimal.Round(r.ValDesconto, 2);
        cabecalho["valTotal"] = decimal.Round(r.ValTotal, 2);

        return cabecalho;
    }

    /// <summary>
    /// Returns "" when the property is absent. Strings yield their value and numbers their raw JSON
    /// text, which is what Numero and Data parse.
    /// </summary>
    private static string Texto(JsonElement j, string nome)
        => j.TryGetProperty(nome, out var v) ? v.ToString() : "";

    /// <summary>
    /// Anything absent or unparsable becomes 0. Float style allows a sign, a decimal point and an
    /// exponent but no thousands separator, so "12.5" reads 12.5 and "1,5" reads 0.
    /// </summary>
    private static decimal Numero(JsonElement j, string nome)
        => decimal.TryParse(Texto(j, nome), System.Globalization.NumberStyles.Float,
            Inv, out var n) ? n : 0m;

    /// <summary>
    /// The formats are tried as exact matches, so a value with fractional seconds or a zone suffix
    /// matches none of them and yields null.
    /// </summary>
    private static DateTime? Data(JsonElement j, string nome)
        => DateTime.TryParseExact(Texto(j, nome),
            new[] { FormatoData, "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" },
            Inv, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Validates one ERP order and maps it into an OrdemServicoEspelho. It throws when the element
    /// is not an object, belongs to another company or store, or lacks a positive idOs. With
    /// comItens it requires an items array, reads each item through LerItem and then spreads any
    /// header surcharge not yet assigned to the items. Without comItens the item list stays null,
    /// as in the header listing.
    /// </summary>
    public static OrdemServicoEspelho LerDocumento(
        JsonElement j, int empresa, int loja, bool comItens)
    {
        if (j.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("A API retornou uma ordem de serviço em formato inesperado.");

        // Numero turns a missing field into 0, so a document without empresa or loja is rejected
        // unless this service was built with that value as 0.
        if (Numero(j, "empresa") != empresa || Numero(j, "loja") != loja)
            throw new InvalidOperationException("Ordem de serviço pertence a outra empresa ou loja.");

        var codOs = (long)Numero(j, "idOs");
        if (codOs <= 0)
            throw new InvalidOperationException("A API retornou uma ordem de serviço sem identificação.");

        List<ItemOrdemServico>? itens = null;
        if (comItens)
        {
            if (!j.TryGetProperty("itens", out var itensEl) || itensEl.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("A API retornou a ordem de serviço sem os itens.");

            itens = new List<ItemOrdemServico>();
            var subtotais = new List<decimal>();
            foreach (var i in itensEl.EnumerateArray())
            {
                itens.Add(LerItem(i));
                // Subtotals are kept in a parallel list with the same indexes as itens and serve
                // as weights for the surcharge split.
                subtotais.Add(decimal.Round(Numero(i, "subtotal"), 2));
            }

            RatearAcrescimoDaCapa(itens, subtotais, decimal.Round(Numero(j, "valAcrescimo"), 2));
        }

        // The arguments follow the record's positional order, so adding a field means keeping this
        // list aligned. The status text is mapped through the repository's reader.
        return new OrdemServicoEspelho(
            codOs,
            (long)Numero(j, "numOs"),
            OrdemServicoRepositorio.StatusLido(Texto(j, "status")),
            Data(j, "dtaInicio"),
            Data(j, "dtaTermino"),
            (long)Numero(j, "idCliente"),
            (long)Numero(j, "idVendedor"),
            (long)Numero(j, "idStatusInterno"),
            (long)Numero(j, "idTermoGarantia"),
            Texto(j, "desTermoGarantia"),
            (long)Numero(j, "idFuncionario"),
            (long)Numero(j, "idVeiculo"),
            Numero(j, "km"),
            decimal.Round(Numero(j, "valTotal"), 2),
            decimal.Round(Numero(j, "valDesconto"), 2),
            decimal.Round(Numero(j, "valAcrescimo"), 2),
            Texto(j, "acessorios"),
            Texto(j, "aparelho"),
            Texto(j, "defeito"),
            Texto(j, "marca"),
            Texto(j, "modelo"),
            Texto(j, "numeroSerie"),
            Texto(j, "senha"),
            Texto(j, "desObservacao"),
            Texto(j, "desObservacaoInterna"),
            itens);
    }

    /// <summary>
    /// Reverses the item mapping of MontarPayload and compares the ERP subtotal with qtd × unit
    /// price, rounded to cents with RoundAbnt. With qtd 2, unit 10.0000 and valDescontoCapa 1.00,
    /// the expected value is 20.00. A subtotal of 22.00 gives extra 2.00, desconto 2.00 and
    /// acrescimo 1.00, and descItem is passed on. A subtotal of 18.00 gives extra -2.00, desconto 0
    /// and acrescimo 3.00, and the last argument becomes 0.
    /// </summary>
    private static ItemOrdemServico LerItem(JsonElement i)
    {
        if (i.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("A ordem de serviço do ERP contém um item inválido.");

        var codPlu = (long)Numero(i, "produto");
        var qtd = decimal.Round(Numero(i, "quantidade"), 3);
        var unitario = decimal.Round(Numero(i, "valUnitario"), 4);
        var descCapa = decimal.Round(Numero(i, "valDescontoCapa"), 2);
        var descItem = decimal.Round(Numero(i, "valDesconto"), 2);
        var subtotal = decimal.Round(Numero(i, "subtotal"), 2);

        var esperado = RoundAbnt.Arredondar(qtd * unitario, 2);
        var total = subtotal - descCapa;

        // Total is the subtotal minus the header discount share, so an item whose share exceeds
        // its subtotal is refused along with the non-positive and negative values listed here.
        if (codPlu <= 0 || qtd <= 0 || unitario < 0 || descCapa < 0 || descItem < 0 || total < 0)
            throw new InvalidOperationException("A ordem de serviço do ERP contém um item inválido.");

        var extra = subtotal - esperado;
        var desconto = extra > 0 ? extra : 0m;
        var acrescimo = extra < 0 ? descCapa - extra : descCapa;

        // The literal zero and empty strings fill positions that are not read from the ERP item.
        return new ItemOrdemServico(
            codPlu,
            Texto(i, "codInterno"),
            Texto(i, "ean"),
            Texto(i, "descricaoProduto"),
            Texto(i, "desMarca"),
            qtd,
            unitario,
            decimal.Round(Numero(i, "valCusto"), 4),
            acrescimo,
            desconto,
            (long)Numero(i, "idFuncionario"),
            Texto(i, "desProblema"),
            Texto(i, "desSolucao"),
            0, "", "", "", Texto(i, "desObservacao"),
            Texto(i, "desAparelho"), Texto(i, "desModelo"), Texto(i, "desSerie"),
            Texto(i, "desSenha"), Texto(i, "desAcessorios"),
            extra < 0 ? 0m : descItem);
    }

    /// <summary>
    /// Spreads over the items whatever part of the header surcharge they do not already carry, in
    /// proportion to their subtotals and truncated to cents. The remaining cents go to the first
    /// item. With 1.00 left over and subtotals 10, 10 and 10, each part is 0.33, their sum is 0.99,
    /// and the first item ends with 0.34. The records are replaced with copies inside the caller's
    /// list.
    /// </summary>
    private static void RatearAcrescimoDaCapa(
        List<ItemOrdemServico> itens, List<decimal> subtotais, decimal acrescimoDaCapa)
    {
        if (itens.Count == 0) return;

        var resto = decimal.Round(acrescimoDaCapa - itens.Sum(i => i.ValAcrescimoRateio), 2);
        // A header surcharge equal to or below what the items already hold leaves them untouched.
        if (resto <= 0) return;

        var soma = subtotais.Sum();
        var partes = new decimal[itens.Count];

        if (soma > 0)
            for (var i = 0; i < itens.Count; i++)
                partes[i] = decimal.Truncate(subtotais[i] * resto / soma * 100) / 100m;

        // This runs after the proportional loop so the first item absorbs the truncation cents, or
        // the whole remainder when the subtotals sum to zero and every part stayed 0.
        partes[0] += resto - partes.Sum();

        // Zero parts leave the item record as it is.
        for (var i = 0; i < itens.Count; i++)
            if (partes[i] > 0)
                itens[i] = itens[i] with { ValAcrescimoRateio = itens[i].ValAcrescimoRateio + partes[i] };
    }

    /// <summary>
    /// With a positive number filter it makes one lookup by number. A "no record" answer gives an
    /// empty list, and a different NumOs in the reply throws. Otherwise it requests pages of 10
    /// from page 0 until a page comes back empty. A repeated idOs aborts the listing, and after
    /// 1000 full pages, up to 10000 orders, it gives up. Only headers are read.
    /// </summary>
    public async Task<IReadOnlyList<OrdemServicoEspelho>> BaixarCapasAsync(
        FiltroOrdensServico filtro, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filtro);
        if (filtro.Numero is { } numero && numero > 0)
        {
            var resp = await api.ObterAsync(
                $"{Recurso}/numero-os/{numero.ToString(Inv)}", Timeout, ct).ConfigureAwait(false);
            // The ERP answers a missing number with 400/404 and a fixed phrase, which here means
            // an empty result rather than an error.
            if (NaoListavel(resp))
                return [];
            ExigirOk(resp);

            using var d = JsonDocument.Parse(resp.Corpo);
            var achada = LerDocumento(d.RootElement, empresa, loja, false);
            if (achada.NumOs != numero)
                throw new InvalidOperationException("A API retornou outra ordem de serviço.");
            return [achada];
        }

        var lista = new List<OrdemServicoEspelho>();
        var vistos = new HashSet<long>();

        // Percorre as páginas até vir uma vazia.
        for (var pagina = 0; pagina < 1000; pagina++)
        {
            var resp = await api.ObterAsync(
                $"{Recurso}/capa?page={pagina}&limit=10",
                Timeout, ct).ConfigureAwait(false);

            // Erro do servidor na listagem: orienta a buscar pelo número.
            if (resp.Status >= 500)
                throw new InvalidOperationException(FraseListaComErro);

            // It comes after the 5xx check so server errors show the advice to search by number
            // instead of the generic status message.
            ExigirOk(resp);

            if (!EnvelopeHal.TentarExtrairLista(resp.Corpo, Colecao, out var itens, out var erroLista))
                throw new InvalidOperationException($"Não foi possível ler as ordens de serviço: {erroLista}");

            // A missing or empty array is the normal end of the listing.
            if (itens is null || itens.Value.GetArrayLength() == 0)
                return lista;

            foreach (var i in itens.Value.EnumerateArray())
            {
                var o = LerDocumento(i, empresa, loja, false);
                // HashSet.Add returns false for an id already seen on an earlier page, which means
                // the pages overlap.
                if (!vistos.Add(o.CodOsErp)) throw new InvalidOperationException("Paginação de ordens de serviço inválida.");
                lista.Add(o);
            }
        }

        // Reached only when 1000 consecutive non-empty pages were read.
        throw new InvalidOperationException("Consulta muito extensa. Busque pelo Nº da OS.");
    }

    /// <summary>
    /// Fetches one full order with items by ERP id. A "no record" answer raises
    /// OrdemServicoForaDoErpException, so callers can tell an order gone from the ERP apart from
    /// other failures. A reply carrying a different id is refused.
    /// </summary>
    public async Task<OrdemServicoEspelho> BuscarAsync(long id, CancellationToken ct = default)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));

        var resp = await api.ObterAsync($"{Recurso}/{id.ToString(Inv)}", Timeout, ct).ConfigureAwait(false);
        if (NaoListavel(resp))
            throw new OrdemServicoForaDoErpException(
                "A ordem de serviço não foi encontrada no ERP (foi excluída lá ou está sem itens).");

        ExigirOk(resp);

        using var doc = JsonDocument.Parse(resp.Corpo);
        var atual = LerDocumento(doc.RootElement, empresa, loja, true);
        if (atual.CodOsErp != id)
            throw new InvalidOperationException("A API retornou outra ordem de serviço.");

        return atual;
    }

    /// <summary>
    /// Runs a full send, with no order given priority, inside TravaOutboxTenant.ExecutarAsync. It
    /// supplies a zero-count result whose message says a synchronization is already running.
    /// </summary>
    public Task<ResultadoEnvioOrdemServico> EnviarAsync(CancellationToken ct = default)
        => TravaOutboxTenant.ExecutarAsync(
            fabrica, empresa, loja,
            () => EnviarSemTravaAsync(default(long?), ct),
            new ResultadoEnvioOrdemServico(0, 0, 0, "A sincronização já está em andamento. Aguarde e tente novamente.", false),
            ct);

    // Tempo que o empurrão imediato espera a trava do outbox.
    internal TimeSpan EsperaDaTrava { get; init; }

    /// <summary>
    /// Polls TentarExecutarAsync every IntervaloDaTrava until the action returns a non-null value
    /// or EsperaDaTrava has passed, then returns null. The deadline is checked after each attempt,
    /// so at least one attempt is made even with a zero wait. With the defaults that is roughly 60
    /// attempts. A null from the action itself looks the same as a lock not obtained.
    /// </summary>
    public async Task<T?> ComATravaDaOutboxAsync<T>(
        Func<Task<T?>> acao, CancellationToken ct = default) where T : class
    {
        ArgumentNullException.ThrowIfNull(acao);
        var limite = DateTime.UtcNow + EsperaDaTrava;
        while (true)
        {
            var resultado = await TravaOutboxTenant.TentarExecutarAsync(
                fabrica, empresa, loja, acao, ct).ConfigureAwait(false);
            if (resultado is not null) return resultado;
            if (DateTime.UtcNow >= limite) return null;
            await Task.Delay(IntervaloDaTrava, ct).ConfigureAwait(false);
        }
    }

    // "Salvar salva tudo, mesmo cancelando" aplicado ao envio imediato: tenta a
    // trava do outbox por um tempo curto e, se não conseguir, desiste e deixa a
    // pendência para o próximo acesso. true só quando a api confirmou o envio
    // desta OS; falha, lock ou cancelamento => false.
    public async Task<bool> EmpurrarAgoraAsync(long codOs, CancellationToken ct = default)
    {
        // A non-positive code returns false without touching the lock or the network.
        if (codOs <= 0) return false;
        // Any error other than out-of-memory becomes false. When cancellation was requested the
        // exception propagates instead, so the caller sees the cancellation.
        try
        {
            var limite = DateTime.UtcNow + EsperaDaTrava;
            while (true)
            {
                // Each attempt runs a full send with codOs moved to the front, so the other
                // pending orders also go up while the lock is held.
                var resultado = await TravaOutboxTenant.TentarExecutarAsync(
                    fabrica, empresa, loja, () => EnviarSemTravaAsync(codOs, ct), ct)
                    .ConfigureAwait(false);
                if (resultado is not null)
                    return resultado.PedidaEnviada;
                if (DateTime.UtcNow >= limite)
                    return false;
                await Task.Delay(IntervaloDaTrava, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Send without a prioritized order, for callers that already hold the outbox lock.
    /// </summary>
    internal Task<ResultadoEnvioOrdemServico> EnviarSemTravaAsync(CancellationToken ct)
        => EnviarSemTravaAsync(default, ct);

    /// <summary>
    /// Within this class it runs inside the TravaOutboxTenant calls, so the pending list is not
    /// read by two sends at once. Counters track sent, already-sent or deleted, changed and
    /// rejected orders. The first error other than a rejection stops the batch and reports
    /// ids.Count - enviados - dispensados as still pending. With 5 ids, 2 sent and 1 dismissed, a
    /// failure on the fourth reports 2.
    /// </summary>
    private async Task<ResultadoEnvioOrdemServico> EnviarSemTravaAsync(
        long? primeira, CancellationToken ct)
    {
        var repo = new OrdemServicoRepositorio(fabrica, empresa, loja, usuario);
        var ids = (await repo.CodigosPendentesDeEnvioAsync(ct).ConfigureAwait(false)).ToList();

        // A OS pedida segue primeiro; se já não está pendente, confere se já subiu.
        var pedidaEnviada = false;
        // List.Remove returns true only when the code is pending, and then it is reinserted at
        // index 0. A requested code that is not pending is checked in the database instead, so a
        // push after an earlier successful send still reports true.
        if (primeira is { } codOs && ids.Remove(codOs))
        {
            ids.Insert(0, codOs);
        }
        else if (primeira is { } codOsJaEnviada)
        {
            pedidaEnviada = await JaSubiuAsync(repo, codOsJaEnviada, ct).ConfigureAwait(false);
        }

        var enviados = 0;
        var dispensados = 0;
        var mudados = 0;
        var rejeitadas = 0;
        var erros = new List<string>();

        foreach (var codigo in ids)
        {
            // Checked before each order; the catch filter below lets cancellation exceptions
            // escape instead of becoming an error result.
            ct.ThrowIfCancellationRequested();
            try
            {
                var o = await repo.DetalharAsync(codigo, ct).ConfigureAwait(false);
                // Orders deleted locally or already marked sent count as dismissed. For the
                // requested order, one already sent with an ERP id still counts as confirmed.
                if (o is null || o.Resumo.Enviado)
                {
                    if (codigo == primeira && o is not null)
                    {
                        var jaEnviada = o.Resumo;
                        if (jaEnviada is not null && jaEnviada.Enviado && jaEnviada.CodOsErp > 0)
                            pedidaEnviada = true;
                    }
                    dispensados++;
                    continue;
                }

                // An order without items is not marked, so it stays pending and comes back on
                // every sync. The audit duplicate check keeps it from logging the same phrase
                // twice.
                if (o.Itens.Count == 0)
                {
                    var frase = $"OS {o.Resumo.NumeroExibicao} não tem itens e não foi enviada ao ERP.";
                    erros.Add(frase);
                    await AuditarAsync(o, AuditoriaSemItens, frase, ct).ConfigureAwait(false);
                    rejeitadas++;
                    continue;
                }

                // ERP id 0 means the ERP has never received the order, so it is posted; a positive
                // id means an update.
                var origem = o.Resumo.CodOsErp;
                var numOs = o.Resumo.NumOs;
                var payload = MontarPayload(o, empresa, loja, usuario);

                // OS já no ERP sem número no caixa: consulta o número antes de atualizar.
                if (origem > 0 && numOs <= 0)
                {
                    var busca = await api.ObterAsync(
                        $"{Recurso}/{origem.ToString(Inv)}", Timeout, ct).ConfigureAwait(false);
                    // A rejection on this lookup is handled like a rejection of the update itself:
                    // audited, counted and skipped.
                    if (RejeicaoDoDocumento(busca))
                    {
                        rejeitadas++;
                        await RegistrarRejeicaoAsync(o, busca, erros, ct).ConfigureAwait(false);
                        continue;
                    }
                    ExigirOk(busca);

                    using var b = JsonDocument.Parse(busca.Corpo);
                    numOs = (long)Numero(b.RootElement, "numOs");
                    // Throwing here goes to the catch below, which ends the batch with the order
                    // still pending.
                    if (numOs <= 0)
                        throw new InvalidOperationException(
                            "O ERP não informou o número da ordem de serviço. A pendência foi mantida.");
                    payload["numOs"] = numOs;
                }

                var postando = origem == 0;
                var resp = postando
                    ? await api.PostarAsync(Recurso, payload, Timeout, ct).ConfigureAwait(false)
                    : await api.AtualizarAsync(Recurso, payload, Timeout, ct).ConfigureAwait(false);

                // Rejeição de conteúdo NÃO é falha de envio: conta, vai para a
                // auditoria e o envio segue com as demais.
                if (RejeicaoDoDocumento(resp))
                {
                    rejeitadas++;
                    await RegistrarRejeicaoAsync(o, resp, erros, ct).ConfigureAwait(false);
                    continue;
                }
                // Other non-success answers (server error, refused session, no connection) throw
                // and end the batch in the catch.
                ExigirOk(resp);

                if (postando)
                {
                    // Only a POST reply has to carry the new ERP id and number; an update keeps
                    // the ids already known.
                    using var doc = JsonDocument.Parse(resp.Corpo);
                    origem = (long)Numero(doc.RootElement, "idOs");
                    if (origem <= 0)
                        throw new InvalidOperationException(
                            "A API não confirmou o número da ordem de serviço. A pendência foi mantida.");
                    numOs = (long)Numero(doc.RootElement, "numOs");
                }

                // DtaAlteracao is the value read before sending. MarcarEnviadaAsync receives it,
                // together with the ERP id and number, and its result decides between sent and
                // changed.
                if (await repo.MarcarEnviadaAsync(codigo, origem, numOs, o.DtaAlteracao, ct).ConfigureAwait(false))
                {
                    enviados++;
                    if (codigo == primeira)
                        pedidaEnviada = true;
                }
                else
                {
                    // 0 linhas: a OS mudou no caixa durante o envio e segue pendente.
                    mudados++;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
            {
                // The whole batch stops at the first failure; orders after this one wait for the
                // next run.
                erros.Add(ex.Message);
                return new ResultadoEnvioOrdemServico(ids.Count, enviados, ids.Count - enviados - dispensados,
                    string.Join(" ", erros), pedidaEnviada);
            }
        }

        // Rejected and changed orders are reported as still pending; dismissed ones are not.
        return new ResultadoEnvioOrdemServico(ids.Count, enviados, mudados + rejeitadas,
            string.Join(" ", erros), pedidaEnviada);
    }

    /// <summary>
    /// True only when the order exists locally, is marked sent and has a positive ERP id; a missing
    /// order or a missing id gives false.
    /// </summary>
    private static async Task<bool> JaSubiuAsync(
        OrdemServicoRepositorio repo, long codOs, CancellationToken ct)
    {
        var atual = await repo.DetalharAsync(codOs, ct).ConfigureAwait(false);
        return atual?.Resumo is { Enviado: true, CodOsErp: > 0 };
    }

    /// <summary>
    /// Status 400, 404, 409 or 422 counts as a rejection of the document unless SessaoRecusada
    /// matches. A 400 that mentions the token therefore reaches ExigirOk as a session error and
    /// ends the batch.
    /// </summary>
    internal static bool RejeicaoDoDocumento(RespostaApi r)
        => r.Status is 400 or 404 or 409 or 422 && !SessaoRecusada(r);

    // Não autorizado, ou HTTP 400 que cita o token: é sessão, não conteúdo
    // rejeitado. Cai no ramo "sessão expirada" de ExigirOk e mantém a pendência
    // para a próxima execução.
    internal static bool SessaoRecusada(RespostaApi r)
        => r.NaoAutorizado || (r.Status == 400 && r.Corpo.Contains("token", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds one message with the HTTP status and the ERP's text, adds it to the run's error list
    /// and writes it to the audit log.
    /// </summary>
    private async Task RegistrarRejeicaoAsync(
        OrdemServicoDetalhe o, RespostaApi r, List<string> erros, CancellationToken ct)
    {
        var frase = $"OS {o.Resumo.NumeroExibicao} rejeitada pelo ERP (HTTP {r.Status}): {MensagemDoErp(r)}";
        erros.Add(frase);
        await AuditarAsync(o, AuditoriaRejeitada, frase, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the trimmed "message" property of a JSON object body. Otherwise it uses the trimmed
    /// raw body, capped at 200 characters, or "sem detalhe" when it is empty.
    /// </summary>
    private static string MensagemDoErp(RespostaApi r)
    {
        try
        {
            using var doc = JsonDocument.Parse(r.Corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var m)
                && m.ToString().Trim().Length > 0)
                return m.ToString().Trim();
        }
        catch (JsonException)
        {
            // corpo não é JSON: usa o texto bruto abaixo.
        }

        var texto = (r.Corpo ?? "").Trim();
        return texto.Length == 0 ? "sem detalhe" : texto.Length <= 200 ? texto : texto[..200];
    }

    /// <summary>
    /// Writes one audit entry for the order unless an identical one exists. Identical means the
    /// same company, store, type, number and note. The ERP number is used when known; otherwise the
    /// local code is used, so an unnumbered order with CodOs 57 is logged as 57.
    /// </summary>
    private async Task AuditarAsync(
        OrdemServicoDetalhe o, string tipo, string frase, CancellationToken ct)
    {
        try
        {
            var obs = frase.Length <= LimiteObsAuditoria ? frase : frase[..LimiteObsAuditoria];
            var numCupom = o.Resumo.NumOs > 0 ? o.Resumo.NumOs : o.Resumo.CodOs;

            // Só registra a frase nova: rejeição da mesma OS pode se repetir a cada sincronização.
            await using (var conexao = await fabrica.AbrirAsync(ct).ConfigureAwait(false))
            {
                // The connection of this check is disposed before the audit is written through
                // VendaRepositorio.
                var existe = await Dapper.SqlMapper.ExecuteScalarAsync<bool>(
                    conexao,
                    new Dapper.CommandDefinition(
                        """
                        select exists (select 1 from tb_pdv_auditoria
                           where cod_empresa = @empresa and cod_loja = @loja
                             and tpo_registro = @tipo and num_cupom = @numCupom and des_obs = @obs)
                        """,
                        new { empresa, loja, tipo, numCupom, obs },
                        cancellationToken: ct)).ConfigureAwait(false);
                if (existe)
                    return;
            }

            await new VendaRepositorio(fabrica, empresa, loja, 0, usuario)
                .RegistrarAuditoriaAsync(tipo, obs, o.Resumo.ValTotal, numCupom, 0, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !ct.IsCancellationRequested)
        {
            // Auditoria falhou: a OS segue pendente e é tentada de novo na próxima vez.
        }
    }

    /// <summary>
    /// Only 400 or 404 with the ERP's "no record" phrase counts; a 404 without it falls through to
    /// ExigirOk and throws.
    /// </summary>
    private static bool NaoListavel(RespostaApi r)
        => r.Status is 400 or 404
           && r.Corpo.Contains("Nenhum registro encontrado", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns any non-success answer into an exception, checked in this order: refused session, then
    /// no HTTP response (OrdemServicoSemConexaoException), then a generic message built from the
    /// status alone.
    /// </summary>
    private static void ExigirOk(RespostaApi r)
    {
        if (r.Ok) return;

        // Sessão recusada: a frase determinística orienta o operador sem
        // depender do corpo; sem resposta HTTP => falha de conexão.
        if (SessaoRecusada(r))
            throw new InvalidOperationException("Sessão expirada. Faça login novamente para sincronizar.");

        if (r.SemResposta)
            throw new OrdemServicoSemConexaoException(
                "Sem conexão com o ERP. A ordem de serviço permanece salva neste caixa.");

        throw new InvalidOperationException($"Erro {r.Status} ao consultar ou enviar a ordem de serviço.");
    }
}
