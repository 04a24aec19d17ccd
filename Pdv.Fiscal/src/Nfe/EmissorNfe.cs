/*
 * Authorizes a model-55 NF-e with the SEFAZ from a draft and settles attempts that never reached a
 * definite outcome. EmitirAsync checks the request and the earlier attempts, then signs the XML
 * and checks it against the schema and the ERP record. It saves the signed XML to disk and has the
 * caller record the attempt before anything is transmitted. TransmitirAsync sends the lot, and
 * AposAutorizacaoAsync branches from the reply to recibo polling, a query by key, the
 * number-already-used check or a local outcome. ConciliarAsync enters the same query path for a
 * pending attempt. One Envio object per emission carries the current attempt, the recibo and
 * resend flags and a 90-second deadline, and only EmitirAsync and ConciliarAsync pass results to
 * Registrar.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Pdv.Fiscal.Nfe;

/// <summary>
/// Autorização de NF-e (modelo 55) na SEFAZ: assina, valida, transmite,
/// consulta o recibo ou a chave e concilia tentativas sem desfecho, sem
/// nunca emitir a mesma venda duas vezes.
/// </summary>
public sealed class EmissorNfe
{
    /// <summary>
    /// Namespace of the NF-e schema, used both to build the nfeProc wrapper in Concluir and to read
    /// protNFe/infProt back from a saved nfeProc.
    /// </summary>
    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
    /// <summary>
    /// Closing sentence for indeterminate outcomes of the recibo, query and resend paths; it tells
    /// the operator the number stays pending until conciliation.
    /// </summary>
    private const string NaoEmitaDeNovo =
        "NÃO emita de novo: a NF-e fica pendente até a conciliação com a SEFAZ.";
    /// <summary>
    /// Upper bound on recibo queries per emission; PrazoEmissao is checked before each query and
    /// can end the loop earlier.
    /// </summary>
    private const int MaximoConsultasRecibo = 15;
    /// <summary>
    /// Per-call timeouts handed to a new TransporteSefaz: 40 s for sending the lot, 30 s for recibo
    /// and key queries, 15 s for the status service.
    /// </summary>
    private static readonly TimeSpan TempoAutorizacao = TimeSpan.FromSeconds(40);
    private static readonly TimeSpan TempoConsulta = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TempoStatus = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Pause between consecutive recibo queries; before the first query after a send the loop waits
    /// the clamped tMed instead.
    /// </summary>
    private static readonly TimeSpan IntervaloRecibo = TimeSpan.FromSeconds(2);
    // Ciclo máximo para o recibo, o protocolo ou a recusa (transmissão + espera
    // conforme tMed + até 15 consultas).
    private static readonly TimeSpan PrazoEmissao = TimeSpan.FromSeconds(90);
    /// <summary>
    /// How long a cached status answer is reused: a status stored at 10:00:00 answers calls until
    /// just before 10:03:00, and a call at 10:03:00 queries again.
    /// </summary>
    private static readonly TimeSpan ValidadeStatus = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Status cache shared by every instance built with the public constructor, so they reuse one
    /// answer per (UF, tpAmb); the internal constructor gets a private dictionary instead.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Uf, int TpAmb), StatusGuardado> StatusCompartilhado = new();
    /// <summary>
    /// Captures the text of the first DigestValue element of the signed XML; NovaTentativa stores
    /// it with the attempt, and Candidatas uses it to avoid listing the same signed document twice.
    /// </summary>
    private static readonly Regex DigestDoXml = new(@"<DigestValue>([^<]+)</DigestValue>", RegexOptions.CultureInvariant);

    private readonly X509Certificate2 _certificado;
    private readonly PastasNfe _pastas;
    /// <summary>
    /// Handler given to every TransporteSefaz built here; the public constructor leaves it null,
    /// and the internal one requires it.
    /// </summary>
    private readonly HttpMessageHandler? _sefaz;
    /// <summary>
    /// Every clock reading and every pause in this class goes through these two delegates; the
    /// public constructor binds them to DateTimeOffset.Now and Task.Delay.
    /// </summary>
    private readonly Func<DateTimeOffset> _agora;
    private readonly Func<TimeSpan, CancellationToken, Task> _esperar;
    /// <summary>
    /// The status cache this instance actually consults; see StatusCompartilhado for which
    /// constructor shares it.
    /// </summary>
    private readonly ConcurrentDictionary<(string Uf, int TpAmb), StatusGuardado> _status;

    /// <summary>
    /// Production constructor: it uses PastasNfe.Padrao when no folders are given, the process-wide
    /// status cache and the system clock.
    /// </summary>
    public EmissorNfe(X509Certificate2 certificado, PastasNfe? pastas = null)
    {
        _certificado = certificado ?? throw new ArgumentNullException(nameof(certificado));
        _pastas = pastas ?? PastasNfe.Padrao;
        _sefaz = null;
        _agora = () => DateTimeOffset.Now;
        _esperar = Task.Delay;
        _status = StatusCompartilhado;
    }

    /// <summary>
    /// Constructor with every collaborator explicit; each argument is null-checked, and a fresh
    /// status cache keeps its entries apart from those of public-constructor instances.
    /// </summary>
    internal EmissorNfe(
        X509Certificate2 certificado,
        PastasNfe pastas,
        HttpMessageHandler? sefaz,
        Func<DateTimeOffset> agora,
        Func<TimeSpan, CancellationToken, Task> esperar)
    {
        _certificado = certificado ?? throw new ArgumentNullException(nameof(certificado));
        _pastas = pastas ?? throw new ArgumentNullException(nameof(pastas));
        _sefaz = sefaz ?? throw new ArgumentNullException(nameof(sefaz));
        _agora = agora ?? throw new ArgumentNullException(nameof(agora));
        _esperar = esperar ?? throw new ArgumentNullException(nameof(esperar));
        _status = new ConcurrentDictionary<(string Uf, int TpAmb), StatusGuardado>();
    }

    /// <summary>Número do caixa, gravado junto às recusas registradas.</summary>
    public int NumCaixa { get; init; }

    /// <summary>
    /// Consulta (e guarda por 3 minutos) o <c>NFeStatusServico</c> pelo par
    /// (UF, tpAmb): devolve <c>false</c> quando o código de status não é 107
    /// (operando) ou o serviço está indisponível.
    /// </summary>
    public async Task<bool> SefazOperandoAsync(string ufEmitente, int tpAmb, CancellationToken ct = default)
    {
        // A null, empty or blank UF throws before any cache lookup or network call.
        ArgumentException.ThrowIfNullOrWhiteSpace(ufEmitente);
        // The UF is trimmed and upper-cased, so " sp" and "SP" share one cache entry; tpAmb is
        // used as given.
        var chave = (ufEmitente.Trim().ToUpperInvariant(), tpAmb);
        var agora = _agora();
        // The entry is reused only inside the 3-minute window and only if the clock has not moved
        // back before the stored instant; a stored time later than now forces a new query.
        if (_status.TryGetValue(chave, out var guardado)
            && agora >= guardado.Quando
            && agora - guardado.Quando < ValidadeStatus)
        {
            return guardado.CStat == 107;
        }

        int status;
        try
        {
            // Only the first item of the tuple returned by StatusServicoAsync, the status code, is
            // used here.
            status = (await Transporte(TempoStatus)
                .StatusServicoAsync(chave.Item1, tpAmb, ct).ConfigureAwait(false)).Item1;
        }
        catch (SefazIndisponivelException)
        {
            // An unavailable service answers false and caches nothing, so the next call queries
            // again.
            return false;
        }

        // The cache stores the instant read before the call, so the window counts from the start
        // of the query; any status code is cached, not only 107.
        _status[chave] = new StatusGuardado(agora, status);
        return status == 107;
    }

    /// <summary>
    /// Pré-validação sem transmissão: monta a identificação com o número
    /// previsto, assina e confere o lote contra o schema e o XML assinado
    /// contra o registro do ERP. Devolve <c>null</c> (pode emitir) ou a
    /// <see cref="RecusaNfe"/>.
    /// </summary>
    public RecusaNfe? PreValidar(NfeRascunho rascunho, NumeracaoNfe previsto, int tpAmb, string verProc)
    {
        ArgumentNullException.ThrowIfNull(rascunho);
        ArgumentNullException.ThrowIfNull(previsto);
        // A draft that already carries refusals is not signed; its first refusal is returned as
        // the reason.
        if (rascunho.Recusas.Count > 0)
        {
            return rascunho.Recusas[0];
        }
        var agora = _agora();
        // Uses a freshly generated cNF for the expected number, not one reused from earlier
        // attempts. dhEmi is cut to whole seconds by SemFracao, so 10:15:42.837 becomes
        // 10:15:42.000.
        var identificacao = Identificacao(
            rascunho, previsto.NumNF, previsto.Serie, CodigoNumericoNfe.Gerar(previsto.NumNF),
            SemFracao(agora), tpAmb, verProc);
        string assinado;
        try
        {
            // An NfeIncoerenteException from building or signing the XML carries its own refusal,
            // which is returned as is.
            assinado = AssinadorNfce.Assinar(GeradorNfeXml.Gerar(rascunho, identificacao), _certificado);
        }
        catch (NfeIncoerenteException erro)
        {
            return erro.Recusa;
        }
        // Here the lot identifier is the cNF, and the lot is only checked against the schema, not
        // sent.
        var erroLote = ValidadorSchemaNfce.ConferirAntesDeEnviar(
            TransporteSefaz.MontarLote(assinado, identificacao.CNf), "NF-e");
        if (erroLote != null)
        {
            return new RecusaNfe("FORA_DO_SCHEMA", erroLote);
        }
        // The attempt built here only feeds MontadorRegistroNfe, so the signed XML can be compared
        // with the record the ERP would receive; nothing is saved or registered.
        var tentativa = NovaTentativa(rascunho, identificacao, assinado, agora);
        var divergencias = ConferenciaRegistroNfe.Conferir(
            MontadorRegistroNfe.Montar(rascunho, tentativa), assinado);
        if (divergencias.Count > 0)
        {
            // TextoConferencia puts a fixed explanation first and then each divergence on its own
            // line, so the operator sees every mismatch at once.
            return new RecusaNfe("CONFERENCIA_REGISTRO", TextoConferencia(divergencias));
        }
        // Null means every check passed; nothing was written to disk or transmitted.
        return null;
    }

    /// <summary>Emite a NF-e e acompanha a transmissão até um desfecho.</summary>
    public async Task<NfeResultado> EmitirAsync(
        PedidoEmissaoNfe pedido,
        Func<TentativaNfe, CancellationToken, Task> registrarAntesDoEnvio,
        Func<TentativaNfe, CancellationToken, Task>? registrarRecibo = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        ArgumentNullException.ThrowIfNull(registrarAntesDoEnvio);

        var rascunho = pedido.Rascunho
                       ?? throw new ArgumentException("Pedido sem rascunho.", nameof(pedido));
        var numeracao = pedido.Numeracao
                        ?? throw new ArgumentException("Pedido sem numeração.", nameof(pedido));
        // A request without earlier attempts gets an empty list, so the Envio built later has a
        // non-null Anteriores on this path.
        var anteriores = (IReadOnlyList<TentativaNfe>?)pedido.TentativasAnteriores ?? [];
        // Unlike PreValidar, refusals in the draft are a caller error here and are thrown rather
        // than returned.
        if (rascunho.Recusas.Count > 0)
        {
            throw new ArgumentException(
                $"O rascunho tem {rascunho.Recusas.Count} recusa(s) ({rascunho.Recusas[0].Codigo}): "
                + "a NF-e não pode ser emitida.", nameof(pedido));
        }

        // Os limites do tipo TNFe (nNF e série) são checados aqui, antes de
        // qualquer envio.
        if (numeracao.NumNF is < 1 or > 999_999_999)
        {
            throw new ArgumentException(
                $"nNF fora de 1 a 999.999.999: {numeracao.NumNF}.", nameof(pedido));
        }
        // Both range checks throw ArgumentException before anything is signed; for example nNF 0
        // or series 1000 stop the emission here.
        if (numeracao.Serie is < 0 or > 999)
        {
            throw new ArgumentException(
                $"Série fora de 0 a 999: {numeracao.Serie}.", nameof(pedido));
        }
        // Tentativa pendente ou indeterminada bloqueia emissão nova: concilie antes.
        var pendente = anteriores.FirstOrDefault(t =>
            t.Estado == EstadoTentativaNfe.Enviando
            || t.Estado == EstadoTentativaNfe.Indeterminada);
        // An attempt still Enviando or Indeterminada may already be at the SEFAZ, so a new
        // emission could give the sale a second note; ConciliarAsync has to settle it first.
        if (pendente != null)
        {
            throw new ArgumentException(
                $"A tentativa {pendente.Chave} está {pendente.Estado}: concilie antes de emitir de novo.",
                nameof(pedido));
        }
        // An earlier authorized attempt also blocks; rejected, abandoned or denied attempts do not
        // block here.
        var autorizada = anteriores.FirstOrDefault(t => t.Estado == EstadoTentativaNfe.Autorizada);
        if (autorizada != null)
        {
            throw new ArgumentException(
                $"A venda já tem NF-e autorizada (chave {autorizada.Chave}): não emita outra.", nameof(pedido));
        }
        // Cada par UF+ambiente precisa de endpoint de autorização conhecido.
        try
        {
            // Called only for its exception: an unknown UF and environment pair becomes an
            // ArgumentException before signing.
            EnderecosSefazNfe.Autorizacao(rascunho.Emitente.Uf, pedido.TpAmb);
        }
        catch (InvalidOperationException erro)
        {
            throw new ArgumentException(erro.Message, nameof(pedido), erro);
        }

        // cNF derivado da numeração: retentativa com o mesmo número e série
        // reusa o cNF anterior, se válido, e portanto a mesma chave.
        var anterior = anteriores.LastOrDefault(t => t.NumNF == numeracao.NumNF && t.Serie == numeracao.Serie);
        // If there is no such attempt, or its cNF fails CodigoNumericoNfe.Valido for this number,
        // a new cNF is generated from the number.
        var cNf = anterior != null && CodigoNumericoNfe.Valido(anterior.CNf, numeracao.NumNF)
            ? anterior.CNf
            : CodigoNumericoNfe.Gerar(numeracao.NumNF);
        // One clock reading gives both dhEmi, cut to whole seconds, and the attempt's creation
        // time.
        var agora = _agora();
        var identificacao = Identificacao(
            rascunho, numeracao.NumNF, numeracao.Serie, cNf, SemFracao(agora), pedido.TpAmb, pedido.VerProc);

        // O cálculo falha antes de qualquer byte fiscal ser assinado ou salvo.
        string assinado;
        try
        {
            assinado = AssinadorNfce.Assinar(GeradorNfeXml.Gerar(rascunho, identificacao), _certificado);
        }
        catch (NfeIncoerenteException erro)
        {
            // The failed attempt is built with an empty signed XML, so its digest is empty, and
            // EstadoDo sets its state to Rejeitada.
            return Registrar(Resultado(DesfechoNfe.ForaDoSchema, NovaTentativa(rascunho, identificacao, "", agora), 0, "",
                erro.Recusa.Mensagem));
        }
        // From here on the attempt holds the signed XML, its digest and the path under Enviadas
        // where the XML is expected.
        var tentativa = NovaTentativa(rascunho, identificacao, assinado, agora);

        // Confere o lote contra o schema da NF-e 4.00 antes de qualquer
        // gravação ou envio.
        var erroLote = ValidadorSchemaNfce.ConferirAntesDeEnviar(
            TransporteSefaz.MontarLote(assinado, tentativa.IdLote), "NF-e");
        // The lot is built with the attempt's IdLote, as it will be sent; any error text from the
        // validator stops the emission without transmitting.
        if (erroLote != null)
        {
            return Registrar(Resultado(DesfechoNfe.ForaDoSchema, tentativa, 0, "", erroLote));
        }

        // O que a SEFAZ receberá deve bater com o registro que será gravado no
        // ERP. A conferência acontece ANTES do envio: divergência = nada
        // transmitido — o operador corrige e emite.
        var divergencias = ConferenciaRegistroNfe.Conferir(
            MontadorRegistroNfe.Montar(rascunho, tentativa), assinado);
        if (divergencias.Count > 0)
        {
            // Divergences are reported as ForaDoSchema, which EstadoDo maps to Rejeitada, so this
            // attempt does not block a corrected emission.
            return Registrar(Resultado(DesfechoNfe.ForaDoSchema, tentativa, 0, "",
                TextoConferencia(divergencias)));
        }

        // Salva o XML assinado em disco durável (pasta Enviadas) antes de
        // registrar a tentativa e antes do envio.
        try
        {
            // The exact signed document is written to disk before the attempt is registered or
            // sent.
            EmissorNfce.SalvarXmlDuravel(_pastas.Enviadas, tentativa.Chave, assinado);
        }
        catch (PersistenciaXmlFiscalException erro)
        {
            // A disk failure ends the emission as Rejeitada, with nothing transmitted.
            return Registrar(Resultado(DesfechoNfe.Rejeitada, tentativa, 0, "",
                "A NF-e não foi transmitida: não foi possível gravar o XML assinado em disco. "
                + erro.Message));
        }
        try
        {
            // The caller records the attempt before sending, so an interruption during
            // transmission still leaves a record that ConciliarAsync can resolve later.
            await registrarAntesDoEnvio(tentativa, ct).ConfigureAwait(false);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            // Any exception from the callback other than OutOfMemoryException stops the emission
            // before transmission; the outcome is SefazIndisponivel, which maps to the state
            // Rejeitada.
            return Registrar(Resultado(DesfechoNfe.SefazIndisponivel, tentativa, 0, "",
                "A NF-e não foi transmitida: não foi possível registrar a tentativa. " + erro.Message));
        }

        // The deadline starts here, after the disk save and the callback, so their time does not
        // count against the 90 seconds; one resend is allowed.
        var envio = new Envio(tentativa, anteriores, _agora())
        {
            RegistrarRecibo = registrarRecibo,
            PodeReenviar = true
        };
        // TransmitirAsync and everything below it return unregistered results, so this single
        // Registrar call records the final outcome once.
        return Registrar(await TransmitirAsync(envio).ConfigureAwait(false));
    }

    /// <summary>
    /// Concilia uma tentativa pendente ou indeterminada consultando a SEFAZ
    /// (<c>NFeConsultaProtocolo</c>) pela chave da tentativa. As tentativas
    /// anteriores da venda permitem reconhecer como nossa uma chave que já
    /// ocupa o número.
    /// </summary>
    public async Task<NfeResultado> ConciliarAsync(
        TentativaNfe tentativa,
        bool reenviarSeNaoConsta,
        IReadOnlyList<TentativaNfe>? anteriores = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tentativa);
        // The signed XML is taken from the attempt or, when that is empty, read from its saved
        // path; an unreadable file gives an empty string.
        var recuperada = tentativa with { XmlAssinado = XmlDa(tentativa) };
        // If the recovered XML does not verify for the attempt's key, conciliation stops as
        // Indeterminada without any SEFAZ call.
        if (!AssinadorNfce.VerificarParaChave(recuperada.XmlAssinado, recuperada.Chave))
        {
            return Registrar(Resultado(DesfechoNfe.Indeterminada, recuperada, 0, "",
                "O XML assinado desta tentativa não confere com a chave "
                + $"{recuperada.Chave} (alterado ou ausente). NÃO emita de novo; chame o suporte."));
        }
        // A saved nfeProc that proves authorization or denial of this XML settles the outcome
        // locally, without querying the SEFAZ.
        var existente = JaConcluida(recuperada);
        if (existente != null)
        {
            return Registrar(existente);
        }
        // The deadline for a possible resend counts from the start of this conciliation, and a
        // resend is allowed only if the caller asked for it.
        var envio = new Envio(recuperada, anteriores, _agora()) { PodeReenviar = reenviarSeNaoConsta };
        // The same flag goes in as permiteReenvio, so both resend gates in AposConsultaAsync
        // agree; the caller's token reaches only this first query.
        return Registrar(await ConsultarChaveAsync(envio, "Conciliação da NF-e", reenviarSeNaoConsta, ct)
            .ConfigureAwait(false));
    }

    // --- transmissão ------------------------------------------------------

    private async Task<NfeResultado> TransmitirAsync(Envio envio)
    {
        // Also entered from AposConsultaAsync for the single resend, with envio.Reenviado already
        // set.
        var tentativa = envio.Tentativa;
        RetornoAutorizacao retorno;
        try
        {
            // CancellationToken.None is passed, so once the attempt is registered, cancelling the
            // emission cannot cut off the send.
            retorno = await Transporte(TempoAutorizacao)
                .EnviarAsync(
                    tentativa.XmlAssinado,
                    tentativa.IdLote,
                    tentativa.UfEmitente,
                    tentativa.TpAmb,
                    CancellationToken.None).ConfigureAwait(false);
        }
        catch (SefazIndisponivelException erro) when (erro.CertamenteNaoEnviado)
        {
            // A falha é certamente anterior ao envio: a SEFAZ não recebeu a
            // nota, e o operador tenta em instantes com o mesmo número.
            if (envio.Reenviado)
            {
                // On the resend, even a failure that surely happened before sending does not free
                // the number, because the first transmission may still be processed.
                return SemDesfechoNoReenvio(envio, 0, "",
                    $"o reenvio não saiu ({erro.Message})");
            }
            // On the first send, a failure flagged CertamenteNaoEnviado ends as SefazIndisponivel
            // (state Rejeitada), so the operator can retry the same number without conciliation.
            return Resultado(DesfechoNfe.SefazIndisponivel, envio.Tentativa, 0, "",
                "Sem conexão com a SEFAZ: a NF-e não foi transmitida. Tente em alguns minutos com o mesmo número. "
                + erro.Message);
        }
        catch (SefazIndisponivelException erro)
        {
            // Any other transport failure may have reached the SEFAZ, so the key is queried, and a
            // resend is allowed if the SEFAZ does not have the note.
            return await ConsultarChaveAsync(envio,
                $"A transmissão ficou sem resposta ({erro.Message})", permiteReenvio: true).ConfigureAwait(false);
        }

        // A reply that arrived is classified by AposAutorizacaoAsync.
        return await AposAutorizacaoAsync(envio, retorno).ConfigureAwait(false);
    }

    private async Task<NfeResultado> AposAutorizacaoAsync(Envio envio, RetornoAutorizacao retorno)
    {
        var tentativa = envio.Tentativa;
        // Quando a nota chegou a ser validada, o verdadeiro resultado está em
        // protNFe/infProt — o estado do lote nunca o sobrepõe.
        var porNota = retorno.CStatNota != 0;
        // When CStatNota is not 0, the note's status and reason are used; a reply with only the
        // lot part uses the lot's.
        var cStat = porNota ? retorno.CStatNota : retorno.CStatLote;
        var motivo = porNota ? retorno.XMotivoNota : retorno.XMotivoLote;
        // ClassificadorRetornoNfe picks the branch from the whole reply and the attempt's key;
        // cStat and motivo above only feed the messages.
        var desfecho = ClassificadorRetornoNfe.DaAutorizacao(retorno, tentativa.Chave);

        switch (desfecho)
        {
            case DesfechoSefazNfe.Autorizada:
                {
                    // The protocol came from sending this very XML, so only the current attempt is
                    // a candidate (soAtual).
                    return Adotar(envio, ProtocoloDa(retorno), soAtual: true);
                }
            case DesfechoSefazNfe.Denegada:
                {
                    return Adotar(envio, ProtocoloDa(retorno), soAtual: true);
                }
            case DesfechoSefazNfe.LoteRecebido:
                {
                    // The recibo number is trimmed; aposEnvio makes ReciboAsync register the
                    // recibo and wait for tMed first.
                    return await ReciboAsync(envio, retorno.NRec.Trim(), retorno.TMed, aposEnvio: true).ConfigureAwait(false);
                }
            // For 204 and 205 the query by key decides and a resend is forbidden; other codes
            // classified here allow one.
            case DesfechoSefazNfe.ConsultarChave:
                {
                    // 204/205: a chave já consta na SEFAZ — a consulta decide,
                    // sem reenvio.
                    return await ConsultarChaveAsync(
                        envio, Rotulo(cStat, motivo), permiteReenvio: cStat is not (204 or 205))
                        .ConfigureAwait(false);
                }
            case DesfechoSefazNfe.NumeroUsadoOutraChave:
                {
                    // NumeroUsadoAsync checks the key cited in the reply before anything is
                    // adopted.
                    return await NumeroUsadoAsync(envio, retorno.ChaveCitada, cStat, motivo).ConfigureAwait(false);
                }
            case DesfechoSefazNfe.NumeroInutilizado:
                {
                    // Inutilizado marks the attempt as discarded (state Abandonada) so that a new
                    // number is reserved.
                    return Inutilizado(tentativa, cStat, motivo);
                }
            case DesfechoSefazNfe.Rejeitada:
                {
                    // Rotulo shows only the reason when cStat is 0; any other code is put first,
                    // joined by a dash.
                    return Resultado(DesfechoNfe.Rejeitada, tentativa, cStat, motivo, Rotulo(cStat, motivo));
                }
            case DesfechoSefazNfe.ServicoParalisado:
                {
                    // No reenvio, a SEFAZ ainda pode processar a transmissão
                    // original: não se emite de novo.
                    if (envio.Reenviado)
                    {
                        // A paralysed service during the resend gives an indeterminate outcome,
                        // because the first transmission may still be processed.
                        return SemDesfechoNoReenvio(envio, cStat, motivo,
                            $"o reenvio não foi processado ({Rotulo(cStat, motivo)})");
                    }
                    // On the first send, a paralysed service means the note was not processed, so
                    // the outcome is SefazIndisponivel and the same number may be retried.
                    return Resultado(DesfechoNfe.SefazIndisponivel, tentativa, cStat, motivo,
                        "SEFAZ indisponível (" + Rotulo(cStat, motivo)
                        + "): a NF-e não foi processada. Tente em alguns minutos com o mesmo número.");
                }
            case DesfechoSefazNfe.ConsumoIndevido:
                {
                    // Same split as for a paralysed service: indeterminate on the resend,
                    // retryable on the first send.
                    if (envio.Reenviado)
                    {
                        return SemDesfechoNoReenvio(envio, cStat, motivo,
                            $"o reenvio não foi processado ({Rotulo(cStat, motivo)})");
                    }
                    return Resultado(DesfechoNfe.SefazIndisponivel, tentativa, cStat, motivo,
                        "A SEFAZ bloqueou temporariamente as consultas deste PDV ("
                        + Rotulo(cStat, motivo) + "); aguarde alguns minutos e transmita de novo com o mesmo número.");
                }
            default:
                {
                    // Any other classification is settled by querying the key, with one resend
                    // allowed.
                    return await ConsultarChaveAsync(
                        envio, Rotulo(cStat, motivo), permiteReenvio: true)
                        .ConfigureAwait(false);
                }
        }
    }

    // --- recibo e consultas ---------------------------------------------

    private async Task<NfeResultado> ReciboAsync(Envio envio, string nRec, int tMed, bool aposEnvio)
    {
        // O recibo é consultado uma única vez por emissão: a consulta pela
        // chave não volta a ele.
        envio.ReciboConsultado = true;
        // O recibo passa a fazer parte da tentativa e é registrado antes da
        // primeira consulta.
        envio.Tentativa = envio.Tentativa with { NRec = nRec };
        // Entered right after a send with aposEnvio true, or from AposConsultaAsync with a stored
        // NRec and aposEnvio false; this local copy already has NRec set and is used by every
        // query below.
        var tentativa = envio.Tentativa;
        // The recibo is written to the caller's journal only after a fresh send and only if a
        // callback was given; a conciliation that reuses a stored NRec skips this step.
        if (aposEnvio && envio.RegistrarRecibo is { } registrarRecibo)
        {
            try
            {
                await registrarRecibo(tentativa, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception erro) when (erro is not OutOfMemoryException)
            {
                // Sem o recibo no journal, a consulta segue; o aviso fica no
                // registro de recusas.
                RegistroRecusaNfce.Escrever(_pastas.Rejeitadas, NumCaixa, tentativa.Chave, tentativa.NumNF,
                    tentativa.Serie, "AVISO: recibo " + nRec + " não registrado no journal: " + erro.Message, "");
            }
        }
        // Primeira tentativa espera o tempo médio informado pela SEFAZ (1 a
        // 5 s); depois volta a consultar a cada 2 s, até 15 vezes.
        if (aposEnvio)
        {
            // tMed is clamped to 1 to 5 seconds: 0 waits 1 s, 3 waits 3 s, 12 waits 5 s. Without
            // aposEnvio the first query runs at once.
            await _esperar(TimeSpan.FromSeconds(Math.Clamp(tMed, 1, 5)), CancellationToken.None).ConfigureAwait(false);
        }
        var ultimo = "sem resposta";
        var cStatUltimo = 0;
        var motivoUltimo = "";
        // Query 1 runs without the 2-second pause, and queries 2 to 15 each wait first, so at most
        // 14 such pauses follow the tMed wait.
        for (var consulta = 1; consulta <= MaximoConsultasRecibo; consulta++)
        {
            if (consulta > 1)
            {
                await _esperar(IntervaloRecibo, CancellationToken.None).ConfigureAwait(false);
            }
            // The deadline is checked after each pause, so no query starts once 90 s have passed
            // since Envio.Inicio; the result carries the last status that was received.
            if (PrazoEsgotado(envio))
            {
                return Resultado(DesfechoNfe.Indeterminada, envio.Tentativa, cStatUltimo, motivoUltimo,
                    $"A SEFAZ não informou o resultado do recibo {nRec} no prazo de {PrazoEmissao.TotalSeconds:0} s "
                    + $"(última resposta: {ultimo}). " + NaoEmitaDeNovo);
            }
            RetornoRecibo recibo;
            try
            {
                recibo = await Transporte(TempoConsulta).ConsultarReciboAsync(
                    nRec, tentativa.UfEmitente, tentativa.TpAmb, CancellationToken.None).ConfigureAwait(false);
            }
            catch (SefazIndisponivelException erro)
            {
                // A failed query keeps its message as the last response and moves to the next
                // round; cStatUltimo keeps the last status actually received.
                ultimo = erro.Message;
                continue;
            }
            // When the reply has a protocol for this attempt's key, its status and reason take
            // precedence over the reply-level ones.
            var protocolo = recibo.DaChave(tentativa.Chave);
            var cStat = protocolo?.CStat ?? recibo.CStat;
            var motivo = protocolo?.XMotivo ?? recibo.XMotivo;
            // The classification picks the branch; cStat and motivo only feed the messages and the
            // result.
            var desfecho = ClassificadorRetornoNfe.DoRecibo(recibo, tentativa.Chave);

            switch (desfecho)
            {
                case DesfechoSefazNfe.EmProcessamento:
                    {
                        // Still processing: the status is remembered and the loop goes on to the
                        // next query.
                        ultimo = Rotulo(cStat, motivo);
                        cStatUltimo = cStat;
                        motivoUltimo = motivo;
                        break;
                    }
                case DesfechoSefazNfe.Autorizada:
                    {
                        // The Autorizada and Denegada branches use the protocol for this key, and
                        // only the current attempt is a candidate, since this recibo belongs to
                        // this send.
                        return Adotar(envio, protocolo!, soAtual: true);
                    }
                case DesfechoSefazNfe.Denegada:
                    {
                        return Adotar(envio, protocolo!, soAtual: true);
                    }
                case DesfechoSefazNfe.NumeroUsadoOutraChave:
                    {
                        // The cited key comes from this key's protocol, not from the reply level.
                        return await NumeroUsadoAsync(envio, protocolo!.ChaveCitada, cStat, motivo).ConfigureAwait(false);
                    }
                case DesfechoSefazNfe.NumeroInutilizado:
                    {
                        return Inutilizado(tentativa, cStat, motivo);
                    }
                case DesfechoSefazNfe.Rejeitada:
                    {
                        return Resultado(DesfechoNfe.Rejeitada, tentativa, cStat, motivo, Rotulo(cStat, motivo));
                    }
                case DesfechoSefazNfe.ConsumoIndevido:
                    {
                        // During polling a consumption block is indeterminate rather than
                        // retryable, because the lot was already received.
                        return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                            $"A SEFAZ bloqueou temporariamente as consultas deste PDV ({Rotulo(cStat, motivo)}) "
                            + $"antes de informar o resultado do recibo {nRec}. " + NaoEmitaDeNovo);
                    }
                default:
                    {
                        // Other outcomes fall back to the query by key. ReciboConsultado is
                        // already true, so a NaoConsta there cannot loop back into this method. A
                        // 204 or 205 in the protocol forbids a resend.
                        return await ConsultarChaveAsync(
                            envio, Rotulo(cStat, motivo), permiteReenvio: protocolo?.CStat is not (204 or 205))
                            .ConfigureAwait(false);
                    }
            }
        }
        // All 15 queries ran without a final answer inside the deadline: the outcome is
        // indeterminate and carries the last status seen.
        return Resultado(DesfechoNfe.Indeterminada, envio.Tentativa, cStatUltimo, motivoUltimo,
            $"NF-e em processamento na SEFAZ (recibo {nRec}; última resposta: {ultimo}). " + NaoEmitaDeNovo);
    }

    // --- consulta pela chave ---------------------------------------------

    // Sem situação confirmada: se a SEFAZ não tem a NF-e e o reenvio é
    // permitido, torna a transmitir com o mesmo XML assinado.
    private async Task<NfeResultado> ConsultarChaveAsync(Envio envio, string antes, bool permiteReenvio,
        CancellationToken ct = default)
    {
        // The query uses the given token, which only ConciliarAsync supplies; the transmission
        // paths call this method without one.
        var tentativa = envio.Tentativa;
        RetornoConsulta consulta;
        try
        {
            consulta = await Transporte(TempoConsulta).ConsultarAsync(
                tentativa.Chave, tentativa.UfEmitente, tentativa.TpAmb, ct).ConfigureAwait(false);
        }
        catch (SefazIndisponivelException erro)
        {
            // If the query itself fails, the outcome is indeterminate, and the earlier context
            // passed in antes opens the message.
            return Resultado(DesfechoNfe.Indeterminada, tentativa, 0, "",
                antes + ". A consulta da NF-e na SEFAZ também falhou (" + erro.Message + "). "
                + NaoEmitaDeNovo);
        }
        return await AposConsultaAsync(envio, consulta, antes, permiteReenvio).ConfigureAwait(false);
    }

    private async Task<NfeResultado> AposConsultaAsync(Envio envio, RetornoConsulta consulta, string antes,
        bool permiteReenvio)
    {
        var tentativa = envio.Tentativa;
        // The messages use the query's own status and reason, except for cancellation, which
        // reports the situation fields.
        var cStat = consulta.CStat;
        var motivo = consulta.XMotivo;
        // ClassificadorRetornoNfe picks the branch from the query reply and the attempt's key.
        switch (ClassificadorRetornoNfe.DaConsulta(consulta, tentativa.Chave))
        {
            case DesfechoSefazNfe.Autorizada:
                {
                    // A query answer may concern an earlier attempt with the same key, so Adotar
                    // also tries the earlier attempts (soAtual false).
                    return Adotar(envio, ProtocoloDa(consulta), soAtual: false);
                }
            case DesfechoSefazNfe.Denegada:
                {
                    return Adotar(envio, ProtocoloDa(consulta), soAtual: false);
                }
            case DesfechoSefazNfe.Cancelada:
                {
                    // Cancelamento de uma nota que este PDV não viu autorizada
                    // é anomalia: nada é registrado e o número permanece
                    // reservado para intervenção.
                    return Resultado(DesfechoNfe.Indeterminada, tentativa,
                        consulta.CStatSituacao, consulta.XMotivoSituacao,
                        $"Anomalia: a SEFAZ diz que esta NF-e foi cancelada ({Rotulo(consulta.CStatSituacao, consulta.XMotivoSituacao)})."
                        + " Nada foi gravado. NÃO emita de novo; chame o suporte.");
                }
            case DesfechoSefazNfe.NaoConsta:
                {
                    // Com recibo guardado e ainda não consultado nesta emissão,
                    // o recibo decide antes de qualquer reenvio. O reenvio é um
                    // só, e dentro do prazo da emissão.
                    if (!string.IsNullOrEmpty(tentativa.NRec)
                        && tentativa.NRec.All(char.IsAsciiDigit)
                        && !envio.ReciboConsultado)
                    {
                        // A stored NRec made only of ASCII digits and not yet queried in this
                        // emission sends control to ReciboAsync, without registering the recibo
                        // again and without the tMed wait.
                        return await ReciboAsync(envio, tentativa.NRec, 0, aposEnvio: false)
                            .ConfigureAwait(false);
                    }
                    // All three gates must pass: this path's permission, the emission's
                    // PodeReenviar, and no earlier resend. For example, 204 or 205 in
                    // AposAutorizacaoAsync pass permiteReenvio false.
                    if (permiteReenvio && envio.PodeReenviar && !envio.Reenviado)
                    {
                        // The resend must also start inside the 90-second deadline counted from
                        // Envio.Inicio.
                        if (PrazoEsgotado(envio))
                        {
                            return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                                $"{antes}. A SEFAZ não encontrou a NF-e ({Rotulo(cStat, motivo)}), e o prazo de "
                                + $"{PrazoEmissao.TotalSeconds:0} s da emissão acabou antes do reenvio. " + NaoEmitaDeNovo);
                        }
                        // Set before the second TransmitirAsync, so its failure paths report
                        // SemDesfechoNoReenvio and no third send can start.
                        envio.Reenviado = true;
                        return await TransmitirAsync(envio).ConfigureAwait(false);
                    }
                    // Without a permitted resend, a note the SEFAZ does not know stays
                    // indeterminate rather than freeing the number.
                    return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                        antes + ". A SEFAZ não encontrou a NF-e (" + Rotulo(cStat, motivo) + "). "
                        + NaoEmitaDeNovo);
                }
            case DesfechoSefazNfe.NumeroUsadoOutraChave:
                // A NumeroUsadoOutraChave from the query is handled like the one from the
                // authorization reply.
                return await NumeroUsadoAsync(envio, consulta.ChaveCitada, cStat, motivo).ConfigureAwait(false);
            case DesfechoSefazNfe.ConsumoIndevido:
                // A consumption block during the query is indeterminate, and the earlier context
                // opens the message.
                return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                    antes + ". A SEFAZ bloqueou temporariamente as consultas deste PDV ("
                    + Rotulo(cStat, motivo) + "). " + NaoEmitaDeNovo);
            default:
                // Any other classification leaves the number pending for conciliation.
                return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                    antes + ". A consulta da SEFAZ não confirmou a NF-e ("
                    + Rotulo(cStat, motivo) + "). " + NaoEmitaDeNovo);
        }
    }

    // O número está com outra chave. Só é adotada a chave provada como desta
    // venda: mesma UF, CNPJ, modelo, série e número, uma tentativa com essa
    // chave e um protocolo que confere com o XML enviado.
    private async Task<NfeResultado> NumeroUsadoAsync(Envio envio, string? chaveCitada, int cStat, string motivo)
    {
        var tentativa = envio.Tentativa;
        // Without a cited key nothing can be proved, so the outcome stays indeterminate.
        if (chaveCitada == null)
        {
            return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                Rotulo(cStat, motivo)
                + ": a SEFAZ não informou uma chave válida para o número já usado. "
                + "NÃO emita de novo; chame o suporte.");
        }
        // MesmoNumero needs both keys to be 44 characters long. It compares cUF (characters 0 to
        // 1) and the run from index 6 to 33 (CNPJ, model, series, nNF), skipping the year-month
        // digits and the last ten characters (emission type, cNF, check digit).
        if (!MesmoNumero(chaveCitada, tentativa.Chave))
        {
            return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                $"{Rotulo(cStat, motivo)}: a chave citada pela SEFAZ ({chaveCitada}) não é da série "
                + $"e do número {tentativa.NumNF} deste emitente. NÃO emita de novo; chame o suporte.",
                chaveCitada);
        }
        // A chave citada é da série e do número deste emitente, mas isso não
        // prova que seja desta venda: só uma tentativa com essa chave a torna
        // nossa. Sem as anteriores, a decisão fica indeterminada.
        var minha = Candidatas(envio, chaveCitada, false).FirstOrDefault();
        // Through EmitirAsync, Anteriores is never null, so this branch is reached only from
        // ConciliarAsync called without the earlier attempts.
        if (minha == null && envio.Anteriores == null)
        {
            return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                Rotulo(cStat, motivo) + ": o número está com a chave " + chaveCitada + ", e a "
                + "conciliação não recebeu as tentativas anteriores desta venda para saber se a chave "
                + "é nossa. " + NaoEmitaDeNovo,
                chaveCitada);
        }
        // The earlier attempts are known and none holds the cited key, so the number belongs to
        // another note: the attempt is discarded (state Abandonada) and a new number is needed.
        if (minha == null)
        {
            return Resultado(DesfechoNfe.NumeroJaUsado,
                tentativa with { Descarte = "número usado pela chave " + chaveCitada },
                cStat, motivo,
                $"{Rotulo(cStat, motivo)}. O número {tentativa.NumNF} já foi usado por outra NF-e: "
                + "um novo número será reservado (número ajustado).",
                chaveCitada);
        }
        // É nossa: o protocolo da chave citada dita o desfecho.
        RetornoConsulta consultada;
        try
        {
            // The cited key is queried with the UF and environment of our matching attempt,
            // without the caller's token.
            consultada = await Transporte(TempoConsulta)
                .ConsultarAsync(chaveCitada, minha.UfEmitente, minha.TpAmb, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (SefazIndisponivelException erro)
        {
            return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
                $"{Rotulo(cStat, motivo)}: o número está com a chave {chaveCitada}, de uma tentativa anterior "
                + $"desta venda, e a consulta dessa chave falhou ({erro.Message}). " + NaoEmitaDeNovo,
                chaveCitada);
        }
        // Só autorização ou denegação confirmada é adotada; o resto fica para
        // intervenção.
        var propria = ClassificadorRetornoNfe.DaConsulta(consultada, chaveCitada);
        // Only a confirmed authorization or denial of the cited key is adopted, and Adotar still
        // checks it against the signed XML.
        if (propria == DesfechoSefazNfe.Autorizada
            || propria == DesfechoSefazNfe.Denegada)
        {
            // The adopted result also carries the cited key, so the caller sees which key holds
            // the number.
            return Adotar(envio, ProtocoloDa(consultada), soAtual: false) with { ChaveCitada = chaveCitada };
        }
        // Any other situation of the cited key is indeterminate, with both status labels in the
        // message.
        return Resultado(DesfechoNfe.Indeterminada, tentativa, cStat, motivo,
            $"{Rotulo(cStat, motivo)}: o número está com a chave {chaveCitada}, de uma tentativa anterior desta "
            + $"venda, e a consulta dela não confirmou a NF-e ({Rotulo(consultada.CStat, consultada.XMotivo)}). "
            + NaoEmitaDeNovo, chaveCitada);
    }

    // --- desfechos locais -----------------------------------------------

    private static NfeResultado Inutilizado(TentativaNfe tentativa, int cStat, string motivo)
    {
        // Descarte marks the attempt, and EstadoDo turns NumeroInutilizado into the state
        // Abandonada.
        return Resultado(DesfechoNfe.NumeroInutilizado, tentativa with { Descarte = "inutilizado" }, cStat, motivo,
            $"{Rotulo(cStat, motivo)}. O número {tentativa.NumNF} está inutilizado: "
            + "um novo número será reservado (número ajustado).");
    }

    // cStat 100/150 é autorização; os demais são denegação. Vence a tentativa
    // cujo XML confere com o protocolo devolvido.
    private NfeResultado Adotar(Envio envio, ProtocoloNfe protocolo, bool soAtual)
    {
        // Status 100 and 150 authorize; any other status reaching here is treated as a denial and
        // is checked with VinculaDocumento instead of AutorizaDocumento.
        var autoriza = protocolo.CStat is 100 or 150;
        // soAtual limits the candidates to the current attempt; without it, earlier attempts with
        // the same key are tried too.
        var candidatas = Candidatas(envio, protocolo.Chave, soAtual);
        // Denegação sem digVal com mais de uma tentativa desta venda na chave:
        // não há como saber qual XML foi denegado.
        if (!autoriza && protocolo.DigVal.Trim().Length == 0 && candidatas.Count > 1)
        {
            // With two or more candidates and no digVal, a denial cannot be tied to one XML; with
            // a single candidate, the loop below still checks it.
            return Resultado(DesfechoNfe.Indeterminada, envio.Tentativa, protocolo.CStat,
                protocolo.XMotivo,
                $"A SEFAZ informou denegação ({Rotulo(protocolo.CStat, protocolo.XMotivo)}, protocolo "
                + $"{protocolo.Protocolo}) sem o digest, e há {candidatas.Count} tentativas desta venda "
                + $"com a chave {protocolo.Chave}: não é possível saber qual XML foi denegado. "
                + "NÃO emita de novo; chame o suporte.");
        }
        foreach (var candidata in candidatas)
        {
            // Each candidate's signed XML is recovered from memory or disk before it is compared
            // with the protocol.
            var xmlAssinado = XmlDa(candidata);
            if (autoriza
                    ? protocolo.AutorizaDocumento(candidata.Chave, xmlAssinado)
                    : protocolo.VinculaDocumento(candidata.Chave, xmlAssinado))
            {
                // The first match wins, in Candidatas order: the current attempt first, then
                // earlier ones from newest to oldest.
                return Concluir(candidata with { XmlAssinado = xmlAssinado }, protocolo, autoriza);
            }
        }
        var tipo = autoriza ? "autorização" : "denegação";
        // No candidate matched: the SEFAZ answer appears only in the message, and the attempt
        // becomes indeterminate.
        return Resultado(DesfechoNfe.Indeterminada, envio.Tentativa, protocolo.CStat, protocolo.XMotivo,
            $"A SEFAZ informou {tipo} ({Rotulo(protocolo.CStat, protocolo.XMotivo)}, protocolo {protocolo.Protocolo}), "
            + "mas o protocolo não corresponde à chave, à assinatura e ao digest do XML "
            + "enviado. NÃO emita de novo; chame o suporte.");
    }

    /// <summary>
    /// Builds the nfeProc and saves it to the Autorizadas or Denegadas folder; the attempt is
    /// marked Autorizada or Denegada only after the save succeeds.
    /// </summary>
    private NfeResultado Concluir(TentativaNfe tentativa, ProtocoloNfe protocolo, bool autorizada)
    {
        // The nfeProc holds the signed NFe followed by the protNFe XML, inside an nfeProc element
        // with version 4.00 in the NF-e namespace.
        var nfeProc = "<nfeProc versao=\"4.00\" xmlns=\"" + NsNfe + "\">"
                      + tentativa.XmlAssinado + protocolo.ProtNfeXml + "</nfeProc>";
        var pasta = autorizada ? _pastas.Autorizadas : _pastas.Denegadas;
        var caminho = autorizada ? _pastas.CaminhoAutorizada(tentativa.Chave) : _pastas.CaminhoDenegada(tentativa.Chave);
        var rotulo = Rotulo(protocolo.CStat, protocolo.XMotivo);
        try
        {
            EmissorNfce.SalvarXmlDuravel(pasta, tentativa.Chave, nfeProc);
        }
        catch (PersistenciaXmlFiscalException erro)
        {
            // A failed save still returns the built nfeProc and the protocol number, but no path.
            // The state Indeterminada blocks a new EmitirAsync for the sale until conciliation
            // settles it.
            return new NfeResultado(DesfechoNfe.Indeterminada,
                tentativa with { Estado = EstadoTentativaNfe.Indeterminada },
                protocolo.CStat, protocolo.XMotivo, protocolo.Protocolo, nfeProc, null,
                $"A NF-e foi {(autorizada ? "autorizada" : "denegada")} ({rotulo}, protocolo {protocolo.Protocolo}), "
                + "mas o XML não pôde ser salvo em disco. NÃO emita de novo: a NF-e fica pendente "
                + "até a conciliação com a SEFAZ. " + erro.Message);
        }
        var desfecho = autorizada ? DesfechoNfe.Autorizada : DesfechoNfe.Denegada;
        // On success the result carries the path from PastasNfe; a denial adds a note telling the
        // operator to inform the accountant.
        return new NfeResultado(desfecho, tentativa with { Estado = EstadoDo(desfecho) },
            protocolo.CStat, protocolo.XMotivo, protocolo.Protocolo, nfeProc, caminho,
            autorizada ? rotulo : rotulo + ". NF-e denegada: informe o contador.");
    }

    /// <summary>
    /// Looks first for a saved authorized nfeProc for this attempt's key, then for a denied one;
    /// the first that proves the outcome wins, and null means neither does.
    /// </summary>
    private NfeResultado? JaConcluida(TentativaNfe tentativa)
    {
        foreach (var autorizada in new[] { true, false })
        {
            var pasta = autorizada ? _pastas.CaminhoAutorizada(tentativa.Chave) : _pastas.CaminhoDenegada(tentativa.Chave);
            string conteudo;
            try
            {
                // A missing file or a read failure just moves on to the next folder.
                if (!File.Exists(pasta))
                {
                    continue;
                }
                conteudo = File.ReadAllText(pasta);
            }
            catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            // A file that cannot be parsed, or one without protNFe/infProt, gives no protocol and
            // is skipped.
            var protocolo = ProtocoloDoNfeProc(conteudo);
            if (protocolo != null)
            {
                // O protNFe de uma autorização confirma o XML assinado inteiro;
                // o de uma denegação (110, 301 a 303) confirma só chave+digest.
                var confere = autorizada
                    ? protocolo.AutorizaDocumento(tentativa.Chave, tentativa.XmlAssinado)
                    : protocolo.CStat is 110 or 301 or 302 or 303
                      && protocolo.VinculaDocumento(tentativa.Chave, tentativa.XmlAssinado);
                // A denied file with cStat 110 and a matching protocol is accepted, but the same
                // file with cStat 100 is not, since here only 110 and 301 to 303 count as denial.
                if (confere)
                {
                    var desfecho = autorizada ? DesfechoNfe.Autorizada : DesfechoNfe.Denegada;
                    // The file's content is returned as the nfeProc, with the path where it was
                    // found.
                    return new NfeResultado(desfecho, tentativa with { Estado = EstadoDo(desfecho) },
                        protocolo.CStat, protocolo.XMotivo, protocolo.Protocolo, conteudo, pasta,
                        Rotulo(protocolo.CStat, protocolo.XMotivo));
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilds a ProtocoloNfe from a saved nfeProc; malformed XML gives null instead of an
    /// exception.
    /// </summary>
    private static ProtocoloNfe? ProtocoloDoNfeProc(string nfeProc)
    {
        try
        {
            XNamespace ns = NsNfe;
            var root = XDocument.Parse(nfeProc).Root;
            var protNFe = root?.Element(ns + "protNFe");
            var infProt = protNFe?.Element(ns + "infProt");
            if (protNFe == null || infProt == null)
            {
                return null;
            }
            // A missing or non-numeric cStat becomes 0, missing texts become empty, and the
            // protNFe element is kept unformatted as the protocol's XML.
            return new ProtocoloNfe(
                int.TryParse(Texto(infProt, "cStat"), out var stat) ? stat : 0,
                Texto(infProt, "xMotivo"),
                Texto(infProt, "chNFe"),
                Texto(infProt, "nProt"),
                Texto(infProt, "digVal"),
                protNFe.ToString(SaveOptions.DisableFormatting));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a child element in the NF-e namespace; an absent element gives an empty string.
    /// </summary>
    private static string Texto(XElement pai, string nome)
        => pai.Element((XNamespace)NsNfe + nome)?.Value ?? "";

    /// <summary>
    /// Tentativas candidatas a serem a nota que o protocolo da
    /// <paramref name="chave"/> autoriza/denega: a tentativa vigente, se tiver
    /// a chave, e — sem <c>soAtual</c> — as anteriores com a mesma chave, da
    /// mais nova para a mais antiga, sem repetir um digest já listado.
    /// </summary>
    private static List<TentativaNfe> Candidatas(Envio envio, string chave, bool soAtual)
    {
        // The current attempt goes first when it holds the key.
        var candidatas = new List<TentativaNfe>();
        if (string.Equals(envio.Tentativa.Chave, chave, StringComparison.Ordinal))
        {
            candidatas.Add(envio.Tentativa);
        }
        // With soAtual, or with no earlier list, the result is just the current attempt or
        // nothing.
        if (soAtual || envio.Anteriores == null)
        {
            return candidatas;
        }
        // Walks the earlier attempts backwards, so the newest comes first.
        for (var i = envio.Anteriores.Count - 1; i >= 0; i--)
        {
            var anterior = envio.Anteriores[i];
            // An earlier attempt is added when its key matches and its digest is empty or not yet
            // listed. Two attempts with the same digest give one candidate, while two with empty
            // digests are both kept.
            if (string.Equals(anterior.Chave, chave, StringComparison.Ordinal)
                && (anterior.DigestValue.Length == 0
                    || !candidatas.Any(c => string.Equals(c.DigestValue, anterior.DigestValue, StringComparison.Ordinal))))
            {
                candidatas.Add(anterior);
            }
        }
        return candidatas;
    }

    /// <summary>chNFe citada tem a mesma UF, o mesmo CNPJ e modelo, a mesma série (posições 23-25) e o nNF do emitente (26-34).</summary>
    private static bool MesmoNumero(string chaveCitada, string chave)
        => chaveCitada.Length == 44 && chave.Length == 44
           && string.CompareOrdinal(chaveCitada, 0, chave, 0, 2) == 0   // cUF
           && string.CompareOrdinal(chaveCitada, 6, chave, 6, 28) == 0; // CNPJ + modelo + série + nNF

    /// <summary>
    /// True once 90 s have passed since Envio.Inicio by the injected clock; with Inicio at 10:00:00
    /// it turns true at 10:01:30.
    /// </summary>
    private bool PrazoEsgotado(Envio envio) => _agora() - envio.Inicio >= PrazoEmissao;

    /// <summary>
    /// Shared message for a failure during the resend: the first transmission may still be
    /// processed, so the outcome is indeterminate.
    /// </summary>
    private static NfeResultado SemDesfechoNoReenvio(Envio envio, int cStat, string motivo, string oQueHouve)
    {
        return Resultado(DesfechoNfe.Indeterminada, envio.Tentativa, cStat, motivo,
            "A primeira transmissão ficou sem resultado e " + oQueHouve + ": a SEFAZ ainda pode "
            + "processar a primeira. " + NaoEmitaDeNovo);
    }

    // --- montagem ---------------------------------------------------------

    private static string XmlDa(TentativaNfe tentativa)
    {
        // The attempt's own XML is used when present; the disk copy is read only when it is null
        // or empty.
        if (!string.IsNullOrEmpty(tentativa.XmlAssinado))
        {
            return tentativa.XmlAssinado;
        }
        try
        {
            // A missing file, or a path the file APIs reject, gives an empty string instead of an
            // exception.
            return File.Exists(tentativa.CaminhoXmlAssinado)
                ? File.ReadAllText(tentativa.CaminhoXmlAssinado)
                : "";
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return "";
        }
    }

    /// <summary>
    /// Protocol view of an authorization reply, built from the note-level status and reason; a
    /// missing protNFe XML becomes an empty string.
    /// </summary>
    private static ProtocoloNfe ProtocoloDa(RetornoAutorizacao retorno)
        => new(retorno.CStatNota, retorno.XMotivoNota, retorno.Chave,
            retorno.Protocolo, retorno.DigVal, retorno.ProtNfeXml ?? "");

    /// <summary>
    /// The same protocol view, built from a query reply.
    /// </summary>
    private static ProtocoloNfe ProtocoloDa(RetornoConsulta consulta)
        => new(consulta.CStat, consulta.XMotivo, consulta.Chave,
            consulta.Protocolo, consulta.DigVal, consulta.ProtNfeXml ?? "");

    private static IdentificacaoNfe Identificacao(
        NfeRascunho rascunho, long numNF, int serie, int cNf, DateTimeOffset dhEmi,
        int tpAmb, string? verProc)
    {
        // cUF is the first two digits of the seven-digit IBGE code: 3550308 / 100000 = 35.
        return new IdentificacaoNfe(
            rascunho.Emitente.CodIbge / 100000, // 7 dígitos → cUF (2 primeiros)
            numNF, serie, cNf, dhEmi, tpAmb, verProc ?? "", rascunho.Emitente.Cnpj);
    }

    /// <summary>
    /// Builds the attempt record from the identification: the key, dhEmi and dhSaiEnt as text, the
    /// upper-cased UF, the cNF (passed twice), the digest found in the XML and the path under
    /// Enviadas.
    /// </summary>
    private TentativaNfe NovaTentativa(
        NfeRascunho rascunho, IdentificacaoNfe identificacao, string assinado, DateTimeOffset criadaEm)
    {
        var chave = identificacao.Chave;
        // Takes the first DigestValue match; an XML without one, such as the empty string after a
        // failed build, gives an empty digest.
        var digest = DigestDoXml.Match(assinado);
        return new TentativaNfe(
            chave, identificacao.NumNF, identificacao.Serie, identificacao.CNf,
            GeradorNfeXml.TextoDhEmi(identificacao.DhEmi),
            GeradorNfeXml.TextoDhSaiEnt(rascunho.DhSaiEnt, identificacao.DhEmi),
            identificacao.TpAmb, rascunho.Emitente.Uf.Trim().ToUpperInvariant(),
            identificacao.CNf, digest.Success ? digest.Groups[1].Value : "",
            _pastas.CaminhoEnviada(chave), assinado, criadaEm);
    }

    // O mesmo transporte da NFC-e, com o modelo da NF-e.
    private TransporteSefaz Transporte(TimeSpan tempo)
    {
        // A new transport for each call, set to the NF-e model and the timeout of the operation at
        // hand.
        return new TransporteSefaz(_certificado, _sefaz)
        {
            Modelo = ModeloFiscal.Nfe,
            Timeout = tempo
        };
    }

    private NfeResultado Registrar(NfeResultado resultado)
    {
        // Every result passed here, whatever its outcome, goes to RegistroRecusaNfe with the caixa
        // number and the Rejeitadas folder.
        RegistroRecusaNfe.Registrar(resultado, NumCaixa, _pastas.Rejeitadas);
        return resultado;
    }

    private static NfeResultado Resultado(DesfechoNfe desfecho, TentativaNfe tentativa,
        int cStat, string motivo, string mensagem, string? chaveCitada = null)
    {
        // Non-final results carry no protocol, nfeProc or path, and the attempt's state follows
        // the outcome through EstadoDo.
        return new NfeResultado(
            desfecho, tentativa with { Estado = EstadoDo(desfecho) },
            cStat, motivo, "", null, null, mensagem) { ChaveCitada = chaveCitada };
    }

    private static EstadoTentativaNfe EstadoDo(DesfechoNfe desfecho)
    {
        // ForaDoSchema, Rejeitada and SefazIndisponivel all map to Rejeitada, which does not block
        // a later EmitirAsync; Indeterminada does block it.
        return desfecho switch
        {
            DesfechoNfe.Autorizada => EstadoTentativaNfe.Autorizada,
            DesfechoNfe.Denegada => EstadoTentativaNfe.Denegada,
            DesfechoNfe.NumeroJaUsado or DesfechoNfe.NumeroInutilizado => EstadoTentativaNfe.Abandonada,
            DesfechoNfe.Indeterminada => EstadoTentativaNfe.Indeterminada,
            _ => EstadoTentativaNfe.Rejeitada,
        };
    }

    /// <summary>Formato das respostas da SEFAZ: "213 – Rejeicao: CNPJ inválido".</summary>
    private static string Rotulo(int cStat, string motivo)
        => cStat == 0 ? motivo : $"{cStat} – {motivo}";

    /// <summary>Texto do diálogo de divergência entre o que vai à SEFAZ e o registro do ERP.</summary>
    private static string TextoConferencia(IReadOnlyList<string> erros)
        => "A NF-e não foi transmitida: o registro desta nota no ERP seria recusado. "
           + "Confira os dados da nota e transmita novamente."
           + Environment.NewLine + Environment.NewLine
           + string.Join(Environment.NewLine, erros.Select(e => "- " + e));

    // Descarta a fração de segundo de dhEmi.
    private static DateTimeOffset SemFracao(DateTimeOffset d)
        => new(d.Ticks - d.Ticks % TimeSpan.TicksPerSecond, d.Offset);

    /// <summary>
    /// A cached status answer, with the clock reading taken just before its query.
    /// </summary>
    private readonly record struct StatusGuardado(DateTimeOffset Quando, int CStat);

    /// <summary>
    /// Mutable state of one emission or conciliation, shared by the transmission, recibo and query
    /// methods.
    /// </summary>
    private sealed class Envio(
        TentativaNfe tentativa,
        IReadOnlyList<TentativaNfe>? anteriores,
        DateTimeOffset inicio)
    {
        /// <summary>
        /// Replaced when a recibo number is added, so later steps see the attempt with NRec.
        /// </summary>
        public TentativaNfe Tentativa { get; set; } = tentativa;

        /// <summary>
        /// Null only when ConciliarAsync is called without earlier attempts; NumeroUsadoAsync then
        /// cannot tell whether a cited key is ours.
        /// </summary>
        public IReadOnlyList<TentativaNfe>? Anteriores { get; } = anteriores;

        /// <summary>Instante do envio da venda: base do prazo máximo da emissão.</summary>
        public DateTimeOffset Inicio { get; } = inicio;

        /// <summary>Grava o recibo assim que a SEFAZ o devolve.</summary>
        public Func<TentativaNfe, CancellationToken, Task>? RegistrarRecibo { get; init; }

        /// <summary>Permite reenviar quando a SEFAZ não encontra a NF-e.</summary>
        public bool PodeReenviar { get; init; }

        /// <summary>Máximo de um reenvio por emissão, dentro do prazo.</summary>
        public bool Reenviado { get; set; }

        /// <summary>O recibo já foi consultado nesta emissão: não volta a ser consultado.</summary>
        public bool ReciboConsultado { get; set; }
    }
}
