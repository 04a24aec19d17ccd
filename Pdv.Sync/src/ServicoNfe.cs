using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pdv.Fiscal.Nfe;

namespace Pdv.Sync.Api;

/// <summary>Operação da API de NF-e em que a falha ocorreu.</summary>
public enum OperacaoNfeApi
{
    /// <summary>Sem operação específica: a mensagem de resposta ilegível sai sem prefixo.</summary>
    Geral,

    /// <summary>Contexto fiscal da loja.</summary>
    Contexto,

    /// <summary>Reserva de numeração: falha sem resposta ou com 5xx fica sem garantia.</summary>
    Reserva,

    /// <summary>Registro da NF-e autorizada.</summary>
    Registro,

    /// <summary>Registro da NF-e denegada.</summary>
    Denegada,

    /// <summary>Consulta por chave.</summary>
    Consulta,

    /// <summary>Lista de transportadoras.</summary>
    Transportadoras
}

/// <summary>
/// Cliente da API de emissão de NF-e do PDV: contexto fiscal da loja, reserva de numeração, registro da NF-e autorizada
/// e da denegada, consulta por chave e lista de transportadoras. O transporte e a autenticação ficam com o
/// <see cref="ClienteApi"/>; este serviço só monta o pedido, lê a resposta e classifica a falha.
/// </summary>
public sealed class ServicoNfe
{
    // --- Rotas da API ---
    internal const string RecursoContexto = "/api/v1/auth/nfe-saida/contexto";
    internal const string RecursoReserva = "/api/v1/auth/nfe-saida/numeracao/reserva";
    internal const string RecursoRegistro = "/api/v1/auth/nfe-saida";
    /// <summary>Registro da NF-e denegada.</summary>
    internal const string RecursoDenegada = "/api/v1/auth/nfe-saida/denegada";
    internal const string RecursoConsulta = "/api/v1/auth/nfe-saida/chave/";
    /// <summary>Transportadoras: primeira página, até 1.500 itens.</summary>
    internal const string RecursoTransportadoras = "/api/v1/auth/transportadoras?page=0&limit=1500";

    // --- Códigos de erro do contrato da API ---
    public const string PayloadInvalido = "PAYLOAD_INVALIDO";
    public const string ChaveInvalida = "CHAVE_INVALIDA";
    public const string SerieInvalida = "SERIE_INVALIDA";
    public const string XmlInvalido = "XML_INVALIDO";
    public const string DivergenciaXml = "DIVERGENCIA_XML";
    public const string CadastroInvalido = "CADASTRO_INVALIDO";
    public const string ClienteNaoEncontrado = "CLIENTE_NAO_ENCONTRADO";
    public const string CertificadoAusente = "CERTIFICADO_AUSENTE";
    public const string CertificadoDuplicado = "CERTIFICADO_DUPLICADO";
    public const string CertificadoNaoA1 = "CERTIFICADO_NAO_A1";
    public const string LojaSemModuloFiscal = "LOJA_SEM_MODULO_FISCAL";
    public const string LojaConfigInvalida = "LOJA_CONFIG_INVALIDA";
    public const string VendaInvalida = "VENDA_INVALIDA";
    public const string VendaNaoEncontrada = "VENDA_NAO_ENCONTRADA";
    public const string VendaCancelada = "VENDA_CANCELADA";
    public const string VendaJaTemNfe = "VENDA_JA_TEM_NFE";
    public const string NfeEmProcessamento = "NFE_EM_PROCESSAMENTO";
    public const string RecursoOcupado = "RECURSO_OCUPADO";
    public const string ChaveJaRegistrada = "CHAVE_JA_REGISTRADA";
    public const string NumeracaoEsgotada = "NUMERACAO_ESGOTADA";
    public const string S3Falhou = "S3_FALHOU";
    /// <summary>Código local do PDV (fora do contrato da API) para resposta de sucesso divergente da chave enviada.</summary>
    public const string RespostaDivergente = "RESPOSTA_DIVERGENTE";

    // --- Timeouts de leitura por operação ---
    internal static readonly TimeSpan TempoContexto = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan TempoReserva = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan TempoRegistro = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan TempoDenegada = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan TempoConsulta = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan TempoTransportadoras = TimeSpan.FromSeconds(20);

    /// <summary>Códigos do contrato que valem nova tentativa.</summary>
    private static readonly HashSet<string> CodigosRetentaveis = new(StringComparer.Ordinal)
    {
        VendaNaoEncontrada, NfeEmProcessamento, RecursoOcupado, S3Falhou
    };

    /// <summary>Conjunto fechado do contrato: código fora dele é classificado pelo status HTTP.</summary>
    private static readonly HashSet<string> CodigosDoContrato = new(StringComparer.Ordinal)
    {
        PayloadInvalido, ChaveInvalida, SerieInvalida, XmlInvalido, DivergenciaXml, CadastroInvalido,
        ClienteNaoEncontrado, CertificadoAusente, CertificadoDuplicado, CertificadoNaoA1, LojaSemModuloFiscal,
        LojaConfigInvalida, VendaInvalida, VendaNaoEncontrada, VendaCancelada, VendaJaTemNfe, NfeEmProcessamento,
        RecursoOcupado, ChaveJaRegistrada, NumeracaoEsgotada, S3Falhou
    };

    /// <summary>O ERP monta <c>"{CODIGO}: {detalhe}"</c> em <c>message</c>.</summary>
    private static readonly Regex CodigoDoMessage =
        new("^([A-Z][A-Z0-9_]+): ", RegexOptions.CultureInvariant);

    /// <summary>Números formatados e lidos sem depender da cultura da máquina.</summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Holding the transport as delegates lets the test constructor replace ClienteApi without
    /// touching the classification logic.
    /// </summary>
    private readonly Func<string, object?, TimeSpan?, CancellationToken, Task<RespostaApi>> _postar;
    private readonly Func<string, TimeSpan?, CancellationToken, Task<RespostaApi>> _obter;

    public ServicoNfe(ClienteApi api)
    {
        ArgumentNullException.ThrowIfNull(api);
        _postar = api.PostarAsync;
        _obter = api.ObterAsync;
    }

    /// <summary>Para testes: o transporte entra por delegates.</summary>
    internal ServicoNfe(
        Func<string, object?, TimeSpan?, CancellationToken, Task<RespostaApi>> postar,
        Func<string, TimeSpan?, CancellationToken, Task<RespostaApi>> obter)
    {
        _postar = postar ?? throw new ArgumentNullException(nameof(postar));
        _obter = obter ?? throw new ArgumentNullException(nameof(obter));
    }

    // --- Contexto da loja -------------------------

    /// <summary>
    /// POST do contexto fiscal da loja para o cliente (<c>idCliente</c> do ERP), os códigos de imposto e os NCMs da venda,
    /// com a UF de destino quando informada. Devolve o contexto lido por <see cref="LeitorContextoNfe"/>; resposta
    /// ilegível vira falha da operação.
    /// </summary>
    public async Task<ResultadoApiNfe<ContextoFiscalNfe>> ContextoAsync(PedidoContextoNfe pedido, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        if (pedido.IdCliente <= 0)
        {
            throw new ArgumentException("O cliente da NF-e precisa do id do ERP (idCliente > 0).", nameof(pedido));
        }
        // Duplicates and invalid entries are removed, so the same sale with repeated items sends
        // the same lists. Null lists are sent as empty arrays.
        var corpo = new Dictionary<string, object?>
        {
            ["idCliente"] = pedido.IdCliente,
            // codImpostos: só códigos positivos, sem repetição.
            ["codImpostos"] = (pedido.CodImpostos ?? Array.Empty<long>()).Where(c => c > 0).Distinct().ToList(),
            // ncms: NCMs dos produtos, aparados, sem vazios nem repetição.
            ["ncms"] = (pedido.Ncms ?? Array.Empty<string>()).Select(n => (n ?? "").Trim()).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).ToList()
        };
        if (!string.IsNullOrWhiteSpace(pedido.UfDestino))
        {
            // The UF is sent trimmed and in uppercase, for example " sp" becomes "SP". A blank UF
            // leaves the key out entirely.
            corpo["ufDestino"] = pedido.UfDestino.Trim().ToUpperInvariant();
        }
        RespostaApi r = await _postar(RecursoContexto, corpo, TempoContexto, ct).ConfigureAwait(false);
        if (!r.Ok)
        {
            return Falha<ContextoFiscalNfe>(Classificar(r, OperacaoNfeApi.Contexto));
        }
        try
        {
            // A null body is read as empty text. Only a FormatException from the reader becomes a
            // failure; other exceptions propagate.
            return new ResultadoApiNfe<ContextoFiscalNfe>(LeitorContextoNfe.Ler(r.Corpo ?? ""), null);
        }
        catch (FormatException ex)
        {
            return Falha<ContextoFiscalNfe>(Ilegivel(r.Status, OperacaoNfeApi.Contexto, ex.Message));
        }
    }

    // --- Reserva de numeração -------------------------------------------------------

    /// <summary>
    /// POST da reserva: <c>{"candidato": null}</c>. Sucesso traz <c>{numNF, numSerie, codCertificado}</c>, com numNF
    /// em 1..999.999.999 e série em 0..999.
    /// </summary>
    public async Task<ResultadoApiNfe<NumeracaoNfe>> ReservarAsync(CancellationToken ct = default)
    {
        // The key is sent explicitly with a null value, so the server picks the number.
        var corpo = new Dictionary<string, object?> { ["candidato"] = null };
        RespostaApi r = await _postar(RecursoReserva, corpo, TempoReserva, ct).ConfigureAwait(false);
        if (!r.Ok)
        {
            return Falha<NumeracaoNfe>(Classificar(r, OperacaoNfeApi.Reserva));
        }
        return Ler(r, OperacaoNfeApi.Reserva, LerNumeracao);
    }

    // --- Registro da NF-e autorizada -------------------------------------------------

    /// <summary>
    /// POST do registro da NF-e autorizada (id da venda no ERP e chave de 44 posições). Sucesso traz
    /// <c>codNfe</c>/<c>numNF</c>/<c>numSerie</c>/<c>desChaveNfe</c>/<c>statusNota</c>/<c>urlXml</c> e <c>jaExistia</c>.
    /// A resposta bem-sucedida tem de carregar a mesma chave do pedido: chave divergente vira <see cref="RespostaDivergente"/>.
    /// </summary>
    public async Task<ResultadoApiNfe<RegistroNfeErp>> RegistrarAsync(RegistroNfeSaida registro, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(registro);
        ExigirChave(registro.Chave, nameof(registro));
        if (registro.IdVenda <= 0)
        {
            throw new ArgumentException("O registro da NF-e só sobe com o id da venda no ERP (idVenda > 0).", nameof(registro));
        }
        RespostaApi r = await _postar(RecursoRegistro, registro, TempoRegistro, ct).ConfigureAwait(false);
        if (!r.Ok)
        {
            return Falha<RegistroNfeErp>(Classificar(r, OperacaoNfeApi.Registro));
        }
        // The divergence check runs only when the body was read; an unreadable body is returned as
        // its own failure.
        var lido = Ler(r, OperacaoNfeApi.Registro, LerRegistro);
        RegistroNfeErp? doErp = lido.Valor;
        // Sucesso com chave diferente da enviada não vale como registro desta NF-e.
        if (doErp is not null
            && !string.Equals(doErp.DesChaveNfe.Trim(), registro.Chave.Trim(), StringComparison.Ordinal))
        {
            return Falha<RegistroNfeErp>(new ErroApiNfe(
                r.Status, RespostaDivergente,
                $"O ERP registrou a chave {doErp.DesChaveNfe.Trim()}, diferente da chave enviada {registro.Chave.Trim()}.",
                false, false, false));
        }
        return lido;
    }

    /// <summary>
    /// POST do registro da NF-e denegada; sucesso devolve a URL do XML (<c>urlXml</c>).
    /// </summary>
    public async Task<ResultadoApiNfe<string>> RegistrarDenegadaAsync(DenegacaoNfeSaida denegada, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(denegada);
        ExigirChave(denegada.Chave, nameof(denegada));
        RespostaApi r = await _postar(RecursoDenegada, denegada, TempoDenegada, ct).ConfigureAwait(false);
        if (!r.Ok)
        {
            return Falha<string>(Classificar(r, OperacaoNfeApi.Denegada));
        }
        return Ler(r, OperacaoNfeApi.Denegada, LerUrlXml);
    }

    // --- Consulta por chave ------------------------------------------------------------

    /// <summary>
    /// GET da consulta por chave. Sucesso traz <c>encontrada</c> (booleano) e, quando houver,
    /// <c>{statusNota, qtdRegistros, codNfe, flgCancelado, numNF, numSerie}</c>.
    /// </summary>
    public async Task<ResultadoApiNfe<SituacaoNfeErp>> ConsultarChaveAsync(string chave, CancellationToken ct = default)
    {
        ExigirChave(chave, nameof(chave));
        // The key is trimmed before it goes into the route, matching the trim used in the check.
        RespostaApi r = await _obter(RecursoConsulta + chave.Trim(), TempoConsulta, ct).ConfigureAwait(false);
        if (!r.Ok)
        {
            return Falha<SituacaoNfeErp>(Classificar(r, OperacaoNfeApi.Consulta));
        }
        return Ler(r, OperacaoNfeApi.Consulta, LerSituacao);
    }

    // --- Transportadoras ----------------------------------------------------

    /// <summary>
    /// GET da primeira página de transportadoras, com a lista extraída por <see cref="EnvelopeHal"/> (pasta
    /// <c>clienteVOes</c>). Guarda id (<c>idCliente</c>), nome, CPF, RG, endereço (<c>desEndereco</c> - <c>numEndereco</c>)
    /// e o código da cidade quando positivo.
    /// </summary>
    public async Task<ResultadoApiNfe<IReadOnlyList<TransportadoraNfeErp>>> TransportadorasAsync(CancellationToken ct = default)
    {
        RespostaApi r = await _obter(RecursoTransportadoras, TempoTransportadoras, ct).ConfigureAwait(false);
        if (!r.Ok)
        {
            return Falha<IReadOnlyList<TransportadoraNfeErp>>(Classificar(r, OperacaoNfeApi.Transportadoras));
        }
        return Ler(r, OperacaoNfeApi.Transportadoras, LerTransportadoras);
    }

    // --- Classificação da falha --------

    /// <summary>
    /// Classifica uma resposta sem sucesso (sem resposta é falha de rede; 401 ou 400 com "token" é sessão expirada),
    /// pelo código do corpo e pelo status, e escolhe a mensagem que o lojista lê em uma linha.
    /// </summary>
    internal static ErroApiNfe Classificar(RespostaApi resposta, OperacaoNfeApi operacao)
    {
        if (resposta.SemResposta)
        {
            string detalhe = string.IsNullOrWhiteSpace(resposta.Erro) ? "" : Resumir(resposta.Erro!, 240);
            // With no response at all, the status is 0 and the error is retryable with the second
            // flag set, whatever the operation.
            return new ErroApiNfe(0, null,
                detalhe.Length == 0
                    ? "Sem conexão com o ERP."
                    : "Sem conexão com o ERP (" + detalhe.TrimEnd('.') + ").",
                true, true, false);
        }

        string corpoTxt = resposta.Corpo ?? "";
        (string? codigo, string detalheApi) = MensagemDoErro(corpoTxt);
        // The session check runs before the contract codes, so a 401 always reads as an expired
        // session, even when the body carries a contract code. A 400 counts only when no code was
        // parsed and the body mentions "token" in any letter case.
        if (resposta.NaoAutorizado
            || (resposta.Status == 400 && codigo is null && corpoTxt.Contains("token", StringComparison.OrdinalIgnoreCase)))
        {
            return new ErroApiNfe(resposta.Status, null,
                "A sessão com o ERP expirou ou foi recusada (HTTP " + resposta.Status.ToString(Inv) + "): entre de novo no PDV com internet.",
                true, false, true);
        }
        // A recognized contract code wins over the HTTP status. A 404 or 5xx carrying one of these
        // codes is classified by the code, and only the codes in CodigosRetentaveis allow a retry.
        // An unknown code falls through to the status rules but is still kept on the error.
        if (codigo is not null && CodigosDoContrato.Contains(codigo))
        {
            return new ErroApiNfe(
                resposta.Status, codigo,
                detalheApi.Length > 0 ? detalheApi : codigo,
                CodigosRetentaveis.Contains(codigo), false, false);
        }
        // This applies only when no contract code was recognized, since a known code would already
        // have returned.
        if (resposta.Status == 404)
        {
            return new ErroApiNfe(404, codigo, "A api não tem o serviço de NF-e (versão antiga ou rota inexistente).", false, false, false);
        }
        // A 400 with an empty body has no code and no token mention, so it is reported as a
        // request that the PDV built wrongly.
        if (resposta.Status == 400 && string.IsNullOrWhiteSpace(corpoTxt))
        {
            return new ErroApiNfe(400, null, "Pedido malformado (defeito do PDV).", false, false, false);
        }
        string http = resposta.Status.ToString(Inv);
        // 408, 429 and every 5xx are retryable. Only a 5xx on the reservation sets the
        // no-guarantee flag; a 408 or 429 on the reservation does not.
        if (resposta.Status >= 500 || resposta.Status == 408 || resposta.Status == 429)
        {
            // Na reserva, um 5xx deixa a numeração sem garantia.
            bool reservaSemGarantia = operacao == OperacaoNfeApi.Reserva && resposta.Status >= 500;
            return new ErroApiNfe(resposta.Status, codigo,
                "Erro no ERP (HTTP " + http + "); tente de novo" + (detalheApi.Length > 0 ? ": " + detalheApi.TrimEnd('.') + "." : "."),
                true, reservaSemGarantia, false);
        }
        // Any remaining status is a refusal that is not retryable.
        return new ErroApiNfe(resposta.Status, codigo,
            "A api recusou o pedido (HTTP " + http + ")" + (detalheApi.Length > 0 ? ": " + detalheApi.TrimEnd('.') + "." : "."),
            false, false, false);
    }

    /// <summary>Resposta de sucesso que não bate com o contrato: retentável; na reserva, sem garantia.</summary>
    internal static ErroApiNfe Ilegivel(int status, OperacaoNfeApi operacao, string detalhe)
    {
        string msg = operacao == OperacaoNfeApi.Geral
            ? Resumir(detalhe, 400)
            : "Resposta inválida da api: " + Resumir(detalhe, 300).TrimEnd('.') + ".";
        // An unreadable success body is always retryable. The second flag is set only for the
        // reservation, because the server may already have consumed a number.
        return new ErroApiNfe(status, null, msg, true, operacao == OperacaoNfeApi.Reserva, false);
    }

    /// <summary>Separa <c>CÓDIGO</c> e detalhe do <c>message</c> do erro (o texto cru quando não está no formato).</summary>
    internal static (string? Codigo, string Mensagem) MensagemDoErro(string corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo))
        {
            return (null, "");
        }
        string message;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            JsonElement raiz = doc.RootElement;
            // The message comes from a string "message" property, found with any letter case. If
            // the root is a plain JSON string, that string is used. Any other JSON falls back to
            // the raw body.
            message = raiz.ValueKind == JsonValueKind.Object
                && Obter(raiz, "message", out JsonElement m)
                && m.ValueKind == JsonValueKind.String
                    ? m.GetString() ?? ""
                    : raiz.ValueKind == JsonValueKind.String ? raiz.GetString() ?? "" : corpo;
        }
        catch (JsonException)
        {
            message = corpo;
        }
        message = message.Trim();
        // The code must start with an uppercase letter, have at least two characters from A-Z, 0-9
        // and underscore, and be followed by ": ". For example, "VENDA_CANCELADA: venda 12" splits
        // into ("VENDA_CANCELADA", "venda 12"). Text without that prefix is kept whole, with a
        // shorter limit of 240 instead of 400.
        Match split = CodigoDoMessage.Match(message);
        return split.Success
            ? (split.Groups[1].Value, Resumir(message[split.Length..], 400))
            : (null, Resumir(message, 240));
    }

    // --- Leituras dos contratos (erro de leitura vira falha classificada, nunca exceção) ---

    private static ResultadoApiNfe<T> Ler<T>(RespostaApi resposta, OperacaoNfeApi operacao, Func<JsonElement, T> ler)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(resposta.Corpo))
            {
                throw new FormatException("corpo vazio");
            }
            using JsonDocument doc = JsonDocument.Parse(resposta.Corpo!);
            return new ResultadoApiNfe<T>(ler(doc.RootElement), null);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return Falha<T>(Ilegivel(resposta.Status, operacao, ex.Message));
        }
    }

    private static NumeracaoNfe LerNumeracao(JsonElement raiz)
    {
        ExigirObjeto(raiz);
        long numNF = Inteiro(raiz, "numNF");
        long numSerie = Inteiro(raiz, "numSerie");
        long codCertificado = Inteiro(raiz, "codCertificado");
        if (numNF is < 1 or > 999999999)
        {
            throw new FormatException("numNF fora de 1 a 999.999.999 (" + numNF.ToString(Inv) + ")");
        }
        if (numSerie is < 0 or > 999)
        {
            throw new FormatException("numSerie fora de 0 a 999 (" + numSerie.ToString(Inv) + ")");
        }
        // The cast to int cannot overflow because the series was already checked to be within
        // 0..999.
        return new NumeracaoNfe(numNF, (int)numSerie, codCertificado);
    }

    private static RegistroNfeErp LerRegistro(JsonElement raiz)
    {
        ExigirObjeto(raiz);
        string chave = Texto(raiz, "desChaveNfe");
        if (chave.Length == 0)
        {
            throw new FormatException("desChaveNfe ausente");
        }
        return new RegistroNfeErp(
            Inteiro(raiz, "codNfe"), Inteiro(raiz, "numNF"), Inteiro(raiz, "numSerie"),
            chave, Texto(raiz, "statusNota"), Texto(raiz, "urlXml"), BoolOuNulo(raiz, "jaExistia") ?? false);
    }

    private static string LerUrlXml(JsonElement raiz)
    {
        ExigirObjeto(raiz);
        string url = Texto(raiz, "urlXml");
        if (url.Length == 0)
        {
            throw new FormatException("urlXml ausente");
        }
        return url;
    }

    private static SituacaoNfeErp LerSituacao(JsonElement raiz)
    {
        ExigirObjeto(raiz);
        // Unlike the other fields, encontrada is mandatory; if it is missing or null, the whole
        // response is unreadable.
        bool encontrada = BoolOuNulo(raiz, "encontrada")
            ?? throw new FormatException("encontrada ausente");
        string status = Texto(raiz, "statusNota");
        // A missing or null qtdRegistros counts as 0.
        long registros = InteiroOuNulo(raiz, "qtdRegistros") ?? 0;
        long? codNfe = InteiroOuNulo(raiz, "codNfe");
        string? statusExibido = status.Length > 0 ? status : null;
        bool? cancelada = BoolOuNulo(raiz, "flgCancelado");
        long? numero = InteiroOuNulo(raiz, "numNF");
        long? serie = InteiroOuNulo(raiz, "numSerie");
        if (registros is < 0 or > int.MaxValue)
        {
            throw new FormatException("qtdRegistros fora da faixa");
        }
        // The range check above keeps this cast within int.
        return new SituacaoNfeErp(encontrada, codNfe, statusExibido, cancelada, numero, serie, (int)registros);
    }

    /// <summary>Lista extraída por <c>EnvelopeHal.TentarExtrairLista</c> (pasta <c>clienteVOes</c>); lista ilegível vira
    /// <see cref="FormatException"/>, e dentro de uma lista boa os itens sem id positivo são pulados. O nome cai em
    /// <c>desFantasia</c> quando <c>desNome</c> vem vazio.</summary>
    private static IReadOnlyList<TransportadoraNfeErp> LerTransportadoras(JsonElement raiz)
    {
        if (!EnvelopeHal.TentarExtrairLista(raiz.GetRawText(), "clienteVOes", out JsonElement? lista, out string? erroLista))
        {
            throw new FormatException(erroLista ?? "lista de transportadoras ilegível");
        }
        // A valid envelope without the list folder gives an empty list rather than an error.
        if (lista is not { } itensTransp)
        {
            return Array.Empty<TransportadoraNfeErp>();
        }
        var transps = new List<TransportadoraNfeErp>();
        foreach (JsonElement item in itensTransp.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            long? id = InteiroOuNuloTolerante(item, "idCliente");
            // A missing, non-numeric, zero or negative id skips the item.
            if (id is not > 0)
            {
                continue;
            }
            string nome = Texto(item, "desNome");
            if (nome.Length == 0)
            {
                nome = Texto(item, "desFantasia");
            }
            string endereco = Texto(item, "desEndereco");
            string numero = Texto(item, "numEndereco");
            // For example, "Rua A" and "10" give "Rua A - 10". When only one part is present, that
            // part is used alone, and with neither the line is empty.
            string enderecoLinha = endereco.Length > 0 && numero.Length > 0
                ? endereco + " - " + numero
                : endereco.Length > 0 ? endereco : numero;
            long? cidade = InteiroOuNuloTolerante(item, "cidade"); // código da cidade; zero ou negativo fica nulo
            transps.Add(new TransportadoraNfeErp(
                id.Value, nome, Texto(item, "numCPF"), Texto(item, "numRG"), enderecoLinha, cidade is > 0 ? cidade : null, "", ""));
        }
        return transps;
    }

    /// <summary>
    /// The value is default on failure; callers must check the error before reading it.
    /// </summary>
    private static ResultadoApiNfe<T> Falha<T>(ErroApiNfe erro) => new(default!, erro);

    private static void ExigirChave(string? chave, string parametro)
    {
        string limpa = (chave ?? "").Trim();
        // The check accepts exactly 44 ASCII letters or digits after trimming. Null or blank input
        // fails the same way.
        if (limpa.Length != 44 || !limpa.All(char.IsAsciiLetterOrDigit))
        {
            throw new ArgumentException("A chave de acesso da NF-e precisa ter 44 posições.", parametro);
        }
    }

    private static void ExigirObjeto(JsonElement raiz)
    {
        if (raiz.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("a resposta não é um objeto JSON");
        }
    }

    /// <summary>
    /// An exact-name match is tried first. Otherwise, the first property whose name matches
    /// ignoring case is used, in document order.
    /// </summary>
    private static bool Obter(JsonElement objeto, string nome, out JsonElement valor)
    {
        if (objeto.TryGetProperty(nome, out valor))
        {
            return true;
        }
        foreach (JsonProperty p in objeto.EnumerateObject()) // nome exato primeiro, depois qualquer caixa
        {
            if (p.Name.Equals(nome, StringComparison.OrdinalIgnoreCase))
            {
                valor = p.Value;
                return true;
            }
        }
        valor = default;
        return false;
    }

    private static long Inteiro(JsonElement objeto, string nome) =>
        InteiroOuNulo(objeto, nome) ?? throw new FormatException(nome + " ausente");

    private static long? InteiroOuNulo(JsonElement objeto, string nome)
    {
        if (!Obter(objeto, nome, out JsonElement v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }
        // Fractional numbers, numbers outside the range of long, and numbers sent as strings throw
        // instead of returning null.
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n)
            ? n
            : throw new FormatException(nome + " não é um número inteiro");
    }

    /// <summary>Leitura tolerante do catálogo de transportadoras: número ou string numérica, o que vier.</summary>
    private static long? InteiroOuNuloTolerante(JsonElement objeto, string nome)
    {
        if (!Obter(objeto, nome, out JsonElement v))
        {
            return null;
        }
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n))
        {
            return n;
        }
        // This tolerant variant never throws. Any other kind of value, or a string that does not
        // parse, yields null, so a bad item is skipped rather than failing the whole list.
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.Integer, Inv, out long s)
            ? s
            : null;
    }

    private static bool? BoolOuNulo(JsonElement objeto, string nome)
    {
        if (!Obter(objeto, nome, out JsonElement v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new FormatException(nome + " não é true/false")
        };
    }

    private static string Texto(JsonElement objeto, string nome)
    {
        if (!Obter(objeto, nome, out JsonElement v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return "";
        }
        // A number is returned as its raw JSON text, so 12.50 stays "12.50". Strings are trimmed,
        // and objects, arrays and booleans become empty.
        return v.ValueKind switch
        {
            JsonValueKind.String => (v.GetString() ?? "").Trim(),
            JsonValueKind.Number => v.GetRawText(), // texto cru do número
            _ => ""
        };
    }

    private static string Resumir(string texto, int limite)
    {
        // Every run of whitespace, including line breaks, collapses to a single space so the
        // message fits on one line. Text longer than the limit is cut and gets "…", for example
        // "abcdefg" with a limit of 5 becomes "abcde…".
        string linha = string.Join(' ', (texto ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return linha.Length <= limite ? linha : linha[..limite] + "…";
    }
}
