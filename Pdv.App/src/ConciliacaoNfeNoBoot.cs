/*
 * Reconciles, at PDV boot, each NF-e sale journal that recovery left pending, and returns the
 * updated recovery result plus the journals the operator can retake and the alerts to show.
 * ExecutarAsync opens each journal and hands it to ConciliarJornalAsync. That method asks the pure
 * Classificar for a situation, acts on it, and reclassifies after it adopts a stored nfeProc or
 * records an answer from SEFAZ. SefazAsync opens one SEFAZ connection on first need and caches it
 * for every journal in the run; ExecutarAsync disposes it in its finally. Outbox records are
 * written before a journal is concluded. DesistirAsync is a separate entry point for an operator
 * who gives up a retake.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;

namespace Pdv.App;

// =======================================================================================
// Conciliação, no boot do PDV, das NF-e que ficaram pendentes no journal de venda. Cada journal
// é classificado e resolvido:
//   Autorizada → grava a venda com a NF-e e apaga o journal.
//   Denegada   → venda não concluída, alerta e apaga o journal.
//   Retomar    → devolve os dados para o operador retomar ou desistir da NF-e.
//   Pendente   → o aviso segue no topo até o próximo boot.
// =======================================================================================
internal sealed class ConciliacaoNfeNoBoot(DependenciasConciliacaoNfe dependencias)
{
    /// <summary>Texto do boot enquanto a NF-e pendente é conferida.</summary>
    public const string TextoConferindo = "Conferindo NF-e pendente…";
    /// <summary>Texto padrão quando não há como conferir com a SEFAZ.</summary>
    public const string TextoConecteAInternet = "Conecte a internet e reinicie o PDV.";
    /// <summary>Rótulos dos botões da retomada.</summary>
    public const string TituloRetomar = "RETOMAR NF-e";
    public const string TituloDesistir = "DESISTIR DA NF-e";
    /// <summary>Título do alerta da NF-e denegada.</summary>
    public const string TituloDenegada = "NF-E DENEGADA";
    /// <summary>
    /// Used unchanged as the reason in the inutilization outbox record and the reservation discard,
    /// and in upper case in the audit text.
    /// </summary>
    private const string MotivoDaDesistencia = "desistência na retomada da NF-e (boot)";
    // Namespace da NF-e.
    private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
    private readonly DependenciasConciliacaoNfe _d = dependencias ?? throw new ArgumentNullException(nameof(dependencias));
    // Uma abertura da SEFAZ por execução, sob demanda; descartada ao fim.
    private SefazDaConciliacaoNfe? _sefaz;
    /// <summary>
    /// Counts opening attempts over the instance's life. It rises only when the cache is empty, so
    /// it rises at most once per ExecutarAsync run.
    /// </summary>
    internal int AberturasDaSefaz { get; private set; }

    internal const string TextoSemReserva = "Uma NF-e foi interrompida antes da numeração; nenhum número foi usado.";

    /// <summary>Resolve cada pendente e devolve o resultado atualizado, as pendentes que o boot
    /// ainda mostra e as que o operador pode retomar.</summary>
    public async Task<ResultadoConciliacaoNfe> ExecutarAsync(
        JornalVendaFiscal.ResultadoRecuperacao recuperacao, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(recuperacao);
        // Copies the incoming lists so warnings can be removed or replaced without touching the
        // caller's recovery result.
        var avisos = recuperacao.Avisos.ToList();
        var informacoes = recuperacao.Informacoes.ToList();
        var pendentes = new List<JornalVendaFiscal.NfePendenteNoBoot>();
        var paraRetomar = new List<NfeParaRetomar>();
        var alertas = new List<AlertaNfeNoBoot>();
        // Counters start from the recovery's own totals and grow by one for each journal whose
        // sale this run recorded.
        int recuperadas = recuperacao.Recuperadas;
        int recuperadasNfe = recuperacao.RecuperadasNfe;
        try
        {
            foreach (var pendente in recuperacao.NfePendentes)
            {
                // Cancellation is checked between journals. OperationCanceledException is excluded
                // from the catch below, so it propagates after the finally disposes the SEFAZ
                // connection.
                ct.ThrowIfCancellationRequested();
                DesfechoDoJornal desfecho;
                try
                {
                    // Se falhar, nada some: cai no catch e o journal segue pendente para o próximo boot.
                    var jornal = await JornalVendaFiscal.AbrirAsync(pendente.Arquivo, ct).ConfigureAwait(false);
                    desfecho = await ConciliarJornalAsync(jornal, pendente, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException)
                {
                    // Any other failure, including the InvalidOperationException thrown by the
                    // recovery helpers, keeps the journal pending. Its original warning gets the
                    // exception message appended.
                    desfecho = DesfechoDoJornal.Pendente(pendente.Aviso + " Detalhe: " + e.Message);
                }
                // Recuperada can be true on a Pendente outcome: the sale was saved but the journal
                // could not be deleted. The counters therefore follow the flag, not the outcome
                // type.
                if (desfecho.Recuperada) { recuperadas++; recuperadasNfe++; }
                switch (desfecho.Tipo)
                {
                    case TipoDesfecho.Resolvido:
                        // A resolved journal drops its boot warning. An alert takes precedence
                        // over an information text, and an empty text (the denied case) adds
                        // nothing.
                        avisos.Remove(pendente.Aviso);
                        if (desfecho.Alerta is not null) alertas.Add(desfecho.Alerta);
                        else if (desfecho.Texto.Length > 0) informacoes.Add(desfecho.Texto);
                        break;
                    case TipoDesfecho.Retomar:
                        // A journal offered for retake also stays in the pending list with its
                        // original warning, so the boot still shows it.
                        paraRetomar.Add(desfecho.Retomada!);
                        pendentes.Add(pendente);
                        break;
                    default:
                        // A still-pending journal's warning is replaced in place by the new text,
                        // or appended if the old one is not in the list. The pending record
                        // carries the same new text.
                        Substituir(avisos, pendente.Aviso, desfecho.Texto);
                        pendentes.Add(pendente with { Aviso = desfecho.Texto });
                        break;
                }
            }
        }
        finally
        {
            // Disposed once all journals are handled and reset to null, so a later run opens a
            // fresh connection.
            _sefaz?.Dispose();
            _sefaz = null;
        }
        return new ResultadoConciliacaoNfe(
            new JornalVendaFiscal.ResultadoRecuperacao(recuperadas, avisos)
            {
                NfePendentes = pendentes, Informacoes = informacoes, RecuperadasNfe = recuperadasNfe,
            },
            paraRetomar,
            alertas);
    }

    /// <summary>Classifica o journal, age sobre a situação e reclassifica depois de adotar o
    /// nfeProc guardado ou de conciliar com a SEFAZ (no máximo quatro passos).</summary>
    private async Task<DesfechoDoJornal> ConciliarJornalAsync(
        JornalVendaFiscal jornal, JornalVendaFiscal.NfePendenteNoBoot pendente, CancellationToken ct)
    {
        // daSefaz records that SEFAZ was queried in this call, and adotou that a stored nfeProc
        // was adopted. Either one means the outcome was reached during this boot, so the final
        // step audits it.
        NfeResultado? daSefaz = null;
        bool adotou = false;
        // Each pass reclassifies after a change written to the journal. If four passes end without
        // a return, the journal stays pending with its original warning.
        for (int passo = 0; passo < 4; passo++)
        {
            var (situacao, entrada) = Classificar(jornal, _d.ConferirNfeProc);
            // Number for operator texts: the active reservation's number, otherwise the last
            // attempt's, otherwise the last reservation's, otherwise 0.
            long numero = NumeroDoJornal(jornal);
            switch (situacao)
            {
                case SituacaoNfeNoBoot.Autorizada:
                    return await RecuperarAutorizadaAsync(jornal, daSefaz != null | adotou, ct).ConfigureAwait(false);
                case SituacaoNfeNoBoot.Denegada:
                    return await ConcluirDenegadaAsync(jornal, entrada!, daSefaz != null | adotou, ct).ConfigureAwait(false);
                case SituacaoNfeNoBoot.AutorizadaSoNoJournal:
                case SituacaoNfeNoBoot.DenegadaSoNoJournal:
                    await AdotarNfeProcDoJournalAsync(
                        jornal, entrada!, situacao == SituacaoNfeNoBoot.AutorizadaSoNoJournal, ct).ConfigureAwait(false);
                    adotou = true;
                    break;
                case SituacaoNfeNoBoot.Conciliar:
                    // Reaching Conciliar again after a SEFAZ answer means the answer did not
                    // settle the attempt. The journal stays pending instead of querying twice.
                    if (daSefaz != null)
                        return DesfechoDoJornal.Pendente(TextoSemDesfecho(numero, daSefaz));
                    var sefaz = await SefazAsync(ct).ConfigureAwait(false);
                    // A null Conciliar delegate marks SEFAZ as unavailable. Motivo explains why,
                    // and an empty Motivo falls back to the connect-to-internet text.
                    if (sefaz.Conciliar == null)
                        return DesfechoDoJornal.Pendente(TextoSemSefaz(numero, sefaz.Motivo));
                    var tentativa = entrada!.Tentativa;
                    // Every other attempt is passed as an earlier one. An attempt is excluded only
                    // when both its key and its creation time match the one being reconciled, so a
                    // same-key attempt with another CriadaEm still counts.
                    var anteriores = jornal.TentativasNfe
                        .Where(t => !string.Equals(t.Chave, tentativa.Chave, StringComparison.Ordinal)
                                    || t.CriadaEm != tentativa.CriadaEm)
                        .ToList();
                    daSefaz = await sefaz.Conciliar(tentativa, anteriores, ct).ConfigureAwait(false);
                    // The answer is persisted before the next pass, so Classificar sees it when it
                    // reclassifies.
                    await jornal.RegistrarResultadoNfeAsync(daSefaz, ct).ConfigureAwait(false);
                    break;
                case SituacaoNfeNoBoot.Retomar:
                    return DesfechoDoJornal.ParaRetomar(DadosDaRetomada(jornal, pendente, daSefaz));
                case SituacaoNfeNoBoot.SoAbandonadas:
                    // If SEFAZ reported the number as already used or inutilized, the sale is
                    // offered for retake instead of being closed as abandoned.
                    if (daSefaz is { Desfecho: DesfechoNfe.NumeroJaUsado or DesfechoNfe.NumeroInutilizado })
                        return DesfechoDoJornal.ParaRetomar(DadosDaRetomada(jornal, pendente, daSefaz));
                    return Concluir(jornal, TextoSoAbandonadas(jornal.CriadoEm), numero);
                case SituacaoNfeNoBoot.SemReserva:
                    return Concluir(jornal, TextoSemReserva, numero);
                default:
                    // Covers Incompleto and any situation not handled above.
                    return DesfechoDoJornal.Pendente(
                        pendente.Aviso + " O journal desta NF-e está incompleto: chame o suporte.");
            }
        }
        return DesfechoDoJornal.Pendente(pendente.Aviso);
    }

    // -----------------------------------------------------------------------------------
    // Classificação do journal com NF-e
    // -----------------------------------------------------------------------------------

    /// <summary>Leitura pura do jornal, exposta para teste: Autorizada/Denegada guardada; o
    /// nfeProc guardado conferido por <paramref name="conferirNfeProc"/>; tentativa a conciliar;
    /// reserva a retomar; ou abandonada.</summary>
    internal static (SituacaoNfeNoBoot Situacao, TentativaNfeJournal? Tentativa)
        Classificar(JornalVendaFiscal jornal, Func<TentativaNfe, string, DesfechoNfe?> conferirNfeProc)
    {
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(conferirNfeProc);
        // Order of checks matters. An assembled sale with an authorized NF-e wins over everything
        // else, and a journal with no NF-e state is incomplete.
        if (jornal.VendaComNfeAutorizada() != null)
            return (SituacaoNfeNoBoot.Autorizada, null);
        var estado = jornal.Nfe;
        if (estado == null) return (SituacaoNfeNoBoot.Incompleto, null);
        // Null entries and entries without an attempt are dropped before every later step.
        var tentativas = (estado.Tentativas ?? [])
            .Where(t => t?.Tentativa != null).ToList();
        // 1. Denegada com o resultado no journal.
        var denegada = tentativas.LastOrDefault(t => t.Resultado?.Desfecho == DesfechoNfe.Denegada);
        if (denegada != null) return (SituacaoNfeNoBoot.Denegada, denegada);
        // 2. Tentativa autorizada ou denegada, ou resultado autorizado, sem a venda montada:
        //    o journal está incompleto.
        if (tentativas.Any(t => t.Tentativa.Estado is EstadoTentativaNfe.Autorizada or EstadoTentativaNfe.Denegada
                                || t.Resultado?.Desfecho == DesfechoNfe.Autorizada))
            return (SituacaoNfeNoBoot.Incompleto, null);
        // 3. Autorizada/Denegada só no nfeProc guardado, conferido contra o XML assinado.
        for (int i = tentativas.Count - 1; i >= 0; i--)
        {
            var t = tentativas[i];
            var resultado = t.Resultado;
            if (resultado?.Desfecho != DesfechoNfe.Indeterminada || string.IsNullOrWhiteSpace(resultado.NfeProc)) continue;
            var oficial = conferirNfeProc(t.Tentativa, resultado.NfeProc);
            if (oficial == DesfechoNfe.Autorizada) return (SituacaoNfeNoBoot.AutorizadaSoNoJournal, t);
            if (oficial == DesfechoNfe.Denegada) return (SituacaoNfeNoBoot.DenegadaSoNoJournal, t);
        }
        // 4. Tentativa sem desfecho: conciliar com a SEFAZ.
        var ultima = tentativas.LastOrDefault(t =>
            t.Tentativa.Estado is EstadoTentativaNfe.Enviando or EstadoTentativaNfe.Indeterminada);
        if (ultima != null) return (SituacaoNfeNoBoot.Conciliar, ultima);
        // 5./6. Reserva ativa a retomar; sem tentativa nem reserva; ou abandonada.
        if (jornal.ReservaAtiva != null)
            return (SituacaoNfeNoBoot.Retomar, null);
        // No usable attempt and no non-null reservation means nothing was numbered. Attempts or
        // reservations that exist with none active mean the NF-e was abandoned.
        if (tentativas.Count <= 0
                && !(estado.Reservas ?? []).Any(r => r != null))
            return (SituacaoNfeNoBoot.SemReserva, null);
        return (SituacaoNfeNoBoot.SoAbandonadas, null);
    }

    // -----------------------------------------------------------------------------------
    // Desfechos
    // -----------------------------------------------------------------------------------

    private async Task<DesfechoDoJornal> RecuperarAutorizadaAsync(JornalVendaFiscal jornal, bool auditar, CancellationToken ct)
    {
        // The throw is caught by ExecutarAsync, which leaves the journal pending with the message.
        var venda = jornal.VendaComNfeAutorizada()
                    ?? throw new InvalidOperationException("o journal não montou a venda com a NF-e autorizada.");
        var nfe = venda.Nfe!;
        // Persists the assembled sale to the journal first when it differs from the stored one.
        if (!ReferenceEquals(venda, jornal.Venda)) await jornal.AtualizarAsync(venda, ct).ConfigureAwait(false);
        // O registro da NF-e autorizada vai para o outbox antes de gravar a venda.
        if (!OutboxRegistroNfe.Existe(_d.Pastas, nfe.Chave))
        {
            var registro = jornal.RegistroNfeAutorizado()
                           ?? throw new InvalidOperationException(
                               "o journal não tem a tentativa autorizada desta chave para montar o registro no ERP. Chame o suporte.");
            await OutboxRegistroNfe.GravarAutorizadaAsync(
                    _d.Pastas, jornal.CodEmpresa, jornal.CodLoja, jornal.NumCaixa, registro, _d.Agora(), ct)
                .ConfigureAwait(false);
        }
        if (auditar)
            await AuditarSemFalharAsync(new AuditoriaNfeNoBoot(jornal.CodUsuario, "NF-E AUTORIZADA",
                FluxoEmissaoNfe.TextoAuditoriaAutorizada(nfe.NumNf, nfe.Serie, nfe.Chave),
                venda.ValTotal, nfe.NumCupom), ct).ConfigureAwait(false);
        // The sale is saved before the journal is concluded. If Concluir then fails, the sale is
        // recorded and the result is Pendente with recuperada true.
        await _d.Gravar(jornal.CodUsuario, venda, ct).ConfigureAwait(false);
        // Concluir returns null on success or an error text; this method and the others below use
        // it the same way.
        var erro = jornal.Concluir();
        return erro is null
            ? DesfechoDoJornal.Resolvido(TextoRecuperada(nfe.NumNf), recuperada: true)
            : DesfechoDoJornal.Pendente(
                $"A venda com NF-e nº {nfe.NumNf.ToString(Inv)} foi recuperada, mas o journal não pôde ser apagado " +
                $"({erro.Trim().TrimEnd('.')}). Reinicie o PDV.", recuperada: true);
    }

    private async Task<DesfechoDoJornal> ConcluirDenegadaAsync(
        JornalVendaFiscal jornal, TentativaNfeJournal denegada, bool auditar, CancellationToken ct)
    {
        var resultado = denegada.Resultado!;
        var t = denegada.Tentativa;
        // Same outbox-first order as the authorized case, keyed by the denied attempt's key.
        if (!OutboxRegistroNfe.Existe(_d.Pastas, t.Chave))
        {
            var registro = MontadorRegistroNfe.MontarDenegada(resultado);
            await OutboxRegistroNfe.GravarDenegadaAsync(
                    _d.Pastas, jornal.CodEmpresa, jornal.CodLoja, jornal.NumCaixa, registro, _d.Agora(), ct)
                .ConfigureAwait(false);
        }
        // A falha de auditoria não impede a resolução da NF-e denegada.
        if (auditar)
            await AuditarSemFalharAsync(new AuditoriaNfeNoBoot(jornal.CodUsuario, TituloDenegada,
                $"NF-E {t.NumNF.ToString(Inv)} SERIE {t.Serie.ToString(Inv)} DENEGADA ({Resumo(resultado)}). CHAVE {t.Chave}",
                jornal.Venda.ValTotal, jornal.Nfe?.NumCupom ?? 0), ct).ConfigureAwait(false);
        var erroJornalDen = jornal.Concluir();
        return erroJornalDen is null
            ? DesfechoDoJornal.Resolvido("", alerta: new AlertaNfeNoBoot(TituloDenegada, TextoDenegada(t.NumNF)))
            : DesfechoDoJornal.Pendente(TextoJournalNaoApagado(t.NumNF, erroJornalDen));
    }

    /// <summary>Grava em disco o nfeProc guardado no journal (como autorizada ou denegada) e
    /// registra o resultado correspondente na tentativa.</summary>
    private async Task AdotarNfeProcDoJournalAsync(
        JornalVendaFiscal jornal, TentativaNfeJournal entrada, bool autorizada, CancellationToken ct)
    {
        // The entry comes from Classificar's nfeProc check, so Resultado and a non-blank NfeProc
        // are present.
        var resultado = entrada.Resultado!;
        var nfeProc = resultado.NfeProc!;
        var t = entrada.Tentativa;
        var caminho = autorizada ? _d.Pastas.CaminhoAutorizada(t.Chave) : _d.Pastas.CaminhoDenegada(t.Chave);
        await GravarXmlSeFaltarAsync(caminho, nfeProc, ct).ConfigureAwait(false);
        // The protocol is taken from the stored result, otherwise from the nfeProc's infProt,
        // otherwise it is empty.
        var protocolo = !string.IsNullOrWhiteSpace(resultado.Protocolo) ? resultado.Protocolo
                        : ProtocoloDoNfeProc(nfeProc)?.Protocolo ?? "";
        var desfecho = autorizada ? DesfechoNfe.Autorizada : DesfechoNfe.Denegada;
        var estado = autorizada ? EstadoTentativaNfe.Autorizada : EstadoTentativaNfe.Denegada;
        // Rewrites the result with the confirmed outcome, the matching attempt state and the file
        // path. The next pass of ConciliarJornalAsync then reclassifies from it.
        await jornal.RegistrarResultadoNfeAsync(resultado with
        {
            Desfecho = desfecho, Tentativa = t with { Estado = estado }, Protocolo = protocolo,
            Caminho = caminho, Mensagem = Resumo(resultado),
        }, ct).ConfigureAwait(false);
    }

    private static DesfechoDoJornal Concluir(JornalVendaFiscal jornal, string texto, long numero)
    {
        var erro = jornal.Concluir();
        return erro is null ? DesfechoDoJornal.Resolvido(texto)
            : DesfechoDoJornal.Pendente(TextoJournalNaoApagado(numero, erro));
    }

    // -----------------------------------------------------------------------------------
    // Desistir
    // -----------------------------------------------------------------------------------

    /// <summary>Desistência da NF-e a retomar: com reserva ativa, registra o número para
    /// inutilizar no ERP, descarta a reserva e audita; depois apaga o journal. Devolve o texto
    /// para o operador.</summary>
    public async Task<string> DesistirAsync(JornalVendaFiscal jornal, long codFiscal, CancellationToken ct = default)
    {
        // Each precondition throws InvalidOperationException before anything is written. These
        // cover a non-NF-e journal, an already-authorized one, and an attempt not yet reconciled
        // with SEFAZ.
        ArgumentNullException.ThrowIfNull(jornal);
        if (!jornal.EhNfe || jornal.Nfe == null)
            throw new InvalidOperationException("Este journal não é de uma NF-e: nada a desistir.");
        if (jornal.TemResultadoFiscal || jornal.VendaComNfeAutorizada() != null)
            throw new InvalidOperationException(
                "A NF-e desta venda já foi autorizada: reinicie o PDV para recuperá-la.");
        // Tentativa ainda sem desfecho precisa ser conferida antes de desistir.
        if (jornal.TentativasNfe.Any(t => t.Estado is EstadoTentativaNfe.Enviando or EstadoTentativaNfe.Indeterminada))
            throw new InvalidOperationException(
                "A NF-e desta venda ainda precisa ser conferida com a SEFAZ: conecte a internet e reinicie o PDV.");
        var reserva = jornal.ReservaAtiva;
        string textoNoCard;
        // With a reservation, the inutilization record goes to the outbox, then the reservation is
        // discarded, then an audit entry is written. If the discard fails, the outbox record
        // already exists.
        if (reserva is not null)
        {
            var numeracao = new NumeracaoNfe(reserva.NumNF, reserva.Serie, reserva.CodCertificado);
            // O registro para inutilizar vai para o outbox antes de descartar a reserva.
            await OutboxRegistroNfe.GravarAInutilizarAsync(
                    _d.Pastas, jornal.CodEmpresa, jornal.CodLoja, jornal.NumCaixa,
                    numeracao, MotivoDaDesistencia, _d.Agora(), ct).ConfigureAwait(false);
            await jornal.DescartarReservaNfeAsync(MotivoDaDesistencia, ct).ConfigureAwait(false);
            await AuditarSemFalharAsync(new AuditoriaNfeNoBoot(jornal.CodUsuario, "NF-E A INUTILIZAR",
                $"NF-E {reserva.NumNF.ToString(Inv)} SERIE {reserva.Serie.ToString(Inv)} RESERVADA E NAO USADA: "
                + MotivoDaDesistencia.ToUpper(PtBr),
                0m, jornal.Nfe.NumCupom, codFiscal is > 0 and <= int.MaxValue ? (int)codFiscal : 0), ct).ConfigureAwait(false);
            textoNoCard = "O número " + reserva.NumNF.ToString(Inv) + " da série " + reserva.Serie.ToString(Inv)
                + " ficou para " + "inutilizar no ERP. A venda não foi concluída como NF-e.";
        }
        else
            textoNoCard = "A NF-e desta venda foi abandonada sem número pendente. A venda não foi concluída como NF-e.";
        // Failing to delete the journal is raised as IOException after the outbox and the discard
        // are already done.
        var erroJornalDesistir = jornal.Concluir();
        if (erroJornalDesistir is not null)
            throw new IOException($"O journal da NF-e não pôde ser apagado ({erroJornalDesistir.Trim().TrimEnd('.')}).");
        return textoNoCard;
    }

    // -----------------------------------------------------------------------------------
    // Peças (internal/estáticas, para teste)
    // -----------------------------------------------------------------------------------

    private async Task<SefazDaConciliacaoNfe> SefazAsync(CancellationToken ct)
    {
        // Returns the cached connection, available or not, so a run opens at most once.
        if (_sefaz != null) return _sefaz;
        AberturasDaSefaz++;
        try { _sefaz = await _d.AbrirSefaz(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException)
        {
            // An open failure is cached as unavailable with its message;
            // OperationCanceledException still propagates.
            _sefaz = SefazDaConciliacaoNfe.Indisponivel("Não foi possível preparar a conferência com a SEFAZ (" +
                                                         e.Message.Trim().TrimEnd('.') + "). Reinicie o PDV.");
        }
        return _sefaz;
    }

    /// <summary>Abre o certificado digital deste PDV e monta a conciliação com o EmissorNfe;
    /// sem rede ou sem certificado, devolve a SEFAZ indisponível com o motivo.</summary>
    internal static async Task<SefazDaConciliacaoNfe> AbrirSefazAsync(
        Dados.Conexao.FabricaConexao fabrica, Sync.Api.ClienteApi api,
        Nucleo.Login.UsuarioLocal usuario, int numCaixa, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fabrica);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(usuario);
        // Sem interface de rede não há como conferir.
        if (!TemInterfaceDeRede())
            return SefazDaConciliacaoNfe.Indisponivel(TextoConecteAInternet);
        Pdv.Fiscal.CertificadoFiscalLocal? certificado;
        try
        {
            // The certificate is loaded for this user's company and store and the given till
            // number.
            var repositorio = new Pdv.Fiscal.ConfiguracaoFiscalRepositorio(
                fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa);
            certificado = await repositorio.CarregarCertificadoAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException)
        {
            return SefazDaConciliacaoNfe.Indisponivel("Não foi possível ler o certificado digital deste PDV (" +
                e.Message.Trim().TrimEnd('.') + "). Reinicie o PDV.");
        }
        // A refusal from RecusaDoCertificado stops before opening. The null-forgiving call below
        // relies on that check having passed.
        var recusaCert = NfeOrquestrador.RecusaDoCertificado(certificado);
        if (recusaCert is not null) return SefazDaConciliacaoNfe.Indisponivel(recusaCert.Texto);
        var (cert, recusa) = NfeOrquestrador.AbrirCertificado(certificado!);
        // When the certificate does not open, the refusal text is used, or a fixed message if
        // there is none.
        if (cert is null)
            return SefazDaConciliacaoNfe.Indisponivel(recusa?.Texto
                ?? "Não há certificado digital A1 neste PDV. Faça a carga dos dados e tente de novo.");
        var emissor = new EmissorNfe(cert) { NumCaixa = numCaixa };
        // The emitter is captured by the delegate, so every journal reconciled in the run uses the
        // same emitter and certificate.
        return SefazDaConciliacaoNfe.Disponivel(
            (tentativa, anteriores, token) => emissor.ConciliarAsync(tentativa, true, anteriores, token), cert);
    }

    /// <summary>Há sessão na API, interface de rede e a sondagem responde; qualquer falha da
    /// sondagem conta como sem rede.</summary>
    internal static async Task<bool> TemRedeAsync(Sync.Api.ClienteApi api, CancellationToken ct = default)
    {
        // Returns false without probing when there is no API token or no network interface. Any
        // exception from the probe other than OutOfMemoryException also yields false.
        ArgumentNullException.ThrowIfNull(api);
        // Sem token não há sessão para sondar; sem interface, nada a sondar.
        if (string.IsNullOrWhiteSpace(api.Token)
            || !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return false;
        try { return await api.SondarAsync(DateTime.Now, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }

    /// <summary>Se há alguma interface de rede disponível; falhas contam como sem rede.</summary>
    internal static bool TemInterfaceDeRede()
    {
        // Exceptions other than OutOfMemoryException are read as no interface.
        try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        catch (Exception e) when (e is not OutOfMemoryException) { return false; }
    }

    /// <summary>O nfeProc que vale para o documento assinado da tentativa: cStat 100/150 que
    /// autoriza o documento → Autorizada; cStat 110/301/302 que o vincula → Denegada; qualquer
    /// outra coisa → null.</summary>
    internal static DesfechoNfe? DesfechoDoNfeProc(TentativaNfe tentativa, string nfeProc)
    {
        ArgumentNullException.ThrowIfNull(tentativa);
        // A blank nfeProc, one without protNFe/infProt, or a missing signed XML all give null.
        if (string.IsNullOrWhiteSpace(nfeProc) || ProtocoloDoNfeProc(nfeProc) is not { } protocolo) return null;
        var xml = XmlAssinadoDa(tentativa);
        if (xml.Length == 0) return null;
        try
        {
            // The status code alone is not enough. The protocol must also match this attempt's key
            // and signed XML, otherwise the result is null.
            if (protocolo.CStat is 100 or 150)
                return protocolo.AutorizaDocumento(tentativa.Chave, xml) ? DesfechoNfe.Autorizada : null;
            if (protocolo.CStat is 110 or 301 or 302)
                return protocolo.VinculaDocumento(tentativa.Chave, xml) ? DesfechoNfe.Denegada : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        return null;
    }

    /// <summary>Lê o protNFe/infProt do nfeProc: null quando falta um deles ou o XML não lê.</summary>
    internal static ProtocoloNfe? ProtocoloDoNfeProc(string nfeProc)
    {
        try
        {
            XNamespace ns = NsNfe;
            // Looks for protNFe directly under the root and infProt under it, both in the NF-e
            // namespace.
            var protNfe = XDocument.Parse(nfeProc).Root?.Element(ns + "protNFe");
            var infProt = protNfe?.Element(ns + "infProt");
            return protNfe == null || infProt == null ? null : new ProtocoloNfe(
                int.TryParse(Texto(infProt, "cStat"), NumberStyles.Integer, Inv, out var c) ? c : 0,
                Texto(infProt, "xMotivo"), Texto(infProt, "chNFe"), Texto(infProt, "nProt"), Texto(infProt, "digVal"),
                protNfe.ToString(SaveOptions.DisableFormatting));
        }
        catch (XmlException) { return null; }
    }

    /// <summary>
    /// A missing child element reads as an empty string.
    /// </summary>
    private static string Texto(XElement pai, string nome) => pai.Element((XNamespace)NsNfe + nome)?.Value ?? "";

    /// <summary>O XML assinado da tentativa: em memória ou no arquivo guardado.</summary>
    private static string XmlAssinadoDa(TentativaNfe tentativa)
    {
        // The in-memory XML is preferred. Without it the file is read, and the listed IO errors or
        // a missing file give "".
        if (!string.IsNullOrEmpty(tentativa.XmlAssinado)) return tentativa.XmlAssinado;
        try { return File.Exists(tentativa.CaminhoXmlAssinado) ? File.ReadAllText(tentativa.CaminhoXmlAssinado) : ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                     or ArgumentException or NotSupportedException) { return ""; }
    }

    /// <summary>Grava o XML em disco, via arquivo temporário, se ainda não existir.</summary>
    private static async Task GravarXmlSeFaltarAsync(string caminho, string xml, CancellationToken ct)
    {
        // An existing file is kept as it is; its content is not compared.
        if (File.Exists(caminho)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        // The temporary name is unique and sits in the same directory as the target.
        var temporario = caminho + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew fails rather than reuse a file, and WriteThrough asks the OS not to cache
            // writes.
            await using (var arquivo = new FileStream(
                temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 16384, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                // Written as UTF-8 without a byte order mark.
                var bytes = new UTF8Encoding(false).GetBytes(xml);
                await arquivo.WriteAsync(bytes, ct).ConfigureAwait(false);
                await arquivo.FlushAsync(ct).ConfigureAwait(false);
                // Flush(true) also flushes the OS buffers to disk before the move.
                arquivo.Flush(true);
            }
            // Move sem overwrite: se outro fluxo ganhou a corrida, preserva o arquivo existente.
            File.Move(temporario, caminho, false);
        }
        catch
        {
            // Cleanup is best effort; the original exception is rethrown either way.
            try { File.Delete(temporario); } catch (Exception e) when (e is not OutOfMemoryException) { }
            throw;
        }
    }

    private async Task AuditarSemFalharAsync(AuditoriaNfeNoBoot auditoria, CancellationToken ct)
    {
        // Cancellation still propagates; every other failure is ignored.
        try { await _d.Auditar(auditoria, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException)
        {
            // A falha da auditoria não interrompe a conciliação.
        }
    }

    private static NfeParaRetomar DadosDaRetomada(
        JornalVendaFiscal jornal, JornalVendaFiscal.NfePendenteNoBoot pendente, NfeResultado? daSefaz)
    {
        var reserva = jornal.ReservaAtiva;
        // Uses the active reservation's number and series, otherwise the last attempt's, then the
        // last reservation's, then (0, 0).
        var (numNf, serie) = reserva is not null
            ? (reserva.NumNF, reserva.Serie) : NumeracaoDoJornal(jornal);
        // An absent recipient name becomes an empty string, which the texts then leave out.
        var cliente = (jornal.Nfe?.Escolhas?.Destinatario?.DesNome ?? "").Trim();
        return new NfeParaRetomar(pendente.Arquivo, pendente.Aviso, numNf, serie, reserva != null,
            jornal.Venda.ValTotal, cliente, MotivoDaRetomada(jornal, daSefaz));
    }

    internal static string MotivoDaRetomada(JornalVendaFiscal jornal, NfeResultado? daSefaz)
    {
        ArgumentNullException.ThrowIfNull(jornal);
        // The SEFAZ answer from this run is preferred. Otherwise the last non-null result among
        // the valid attempts is used.
        var resultado = daSefaz
            ?? jornal.Nfe?.Tentativas?.Where(t => t?.Tentativa != null).Select(t => t.Resultado)
                .LastOrDefault(r => r != null);
        // With no result at all, having attempts means a transmission got no answer; having none
        // means the PDV closed before sending.
        if (resultado == null)
            return jornal.TentativasNfe.Count > 0
                ? "a transmissão ficou sem resposta" : "o PDV foi fechado antes da transmissão";
        var resumo = Resumo(resultado).TrimEnd('.');
        return (resultado.Desfecho) switch
        {
            DesfechoNfe.Indeterminada => "a SEFAZ não respondeu à transmissão",
            DesfechoNfe.NumeroJaUsado or DesfechoNfe.NumeroInutilizado =>
                $"a SEFAZ recusou o número {resultado.Tentativa.NumNF.ToString(Inv)} ({resumo})",
            _ => "a SEFAZ recusou a NF-e (" + resumo + ")",
        };
    }

    // Textos mostrados ao operador.

    internal static string TextoRetomar(NfeParaRetomar nfe)
    {
        ArgumentNullException.ThrowIfNull(nfe);
        // Formats the amount with pt-BR separators, for example 1234.5 becomes "1.234,50".
        var total = nfe.Total.ToString("#,##0.00", PtBr);
        var cliente = nfe.Cliente.Length > 0 ? " para " + nfe.Cliente : "";
        var motivo = nfe.Motivo.Trim().TrimEnd('.');
        // Without a reservation the text promises a newly reserved number instead of the same one.
        if (!nfe.ComReserva)
            return $"A NF-e da venda de R$ {total}{cliente} não foi concluída: {motivo}. Retomar agora, com os mesmos " +
                   "dados? Um número novo será reservado.";
        return $"A NF-e nº {nfe.NumNF.ToString(Inv)} (série {nfe.Serie.ToString(Inv)}) da venda de R$ {total}{cliente} " +
               $"não foi concluída: {motivo}. Retomar agora, com os mesmos dados e o mesmo número?";
    }

    internal static string TextoDesistir(NfeParaRetomar nfe)
    {
        ArgumentNullException.ThrowIfNull(nfe);
        return nfe.ComReserva
            ? "Desistir da NF-e nº " + nfe.NumNF.ToString(Inv) + "? O número fica para inutilizar no ERP e a venda não é concluída (exige o fiscal de caixa)."
            : "Desistir da NF-e desta venda? A venda não é concluída (exige o fiscal de caixa).";
    }

    internal static string TextoDesistenciaNaoConcluida(string detalhe)
        => "Não foi possível registrar a desistência da NF-e" +
           (string.IsNullOrWhiteSpace(detalhe) ? "" : " (" + detalhe.Trim().TrimEnd('.') + ")") +
           ". A venda continua bloqueada: reinicie o PDV para tentar de novo.";

    internal static string TextoSemRedeParaRetomar(NfeParaRetomar nfe)
    {
        ArgumentNullException.ThrowIfNull(nfe);
        // The number is left out only when there is no reservation and NumNF is 0 or less.
        return !nfe.ComReserva && nfe.NumNF <= 0
            ? "Conecte a internet e reinicie o PDV para concluir a NF-e desta venda."
            : "Conecte a internet e reinicie o PDV para concluir a NF-e nº " + nfe.NumNF.ToString(Inv) + ".";
    }

    internal static string TextoRecuperada(long numNF)
        => "Venda com NF-e nº " + numNF.ToString(Inv) + " recuperada com segurança. Se o DANFE não saiu, reimprima pela tela Vendas.";

    internal static string TextoDenegada(long numNF)
        => "NF-e nº " + numNF.ToString(Inv) + " denegada; a venda não foi concluída. Informe o contador.";

    internal static string TextoSemSefaz(long numNF, string motivo)
        => "NF-e nº " + numNF.ToString(Inv) + " pendente de conferência com a SEFAZ. " +
           (string.IsNullOrWhiteSpace(motivo) ? TextoConecteAInternet : motivo.Trim());

    /// <summary>
    /// "g" in pt-BR gives the short date and time, shown in local time.
    /// </summary>
    internal static string TextoSoAbandonadas(DateTimeOffset criadoEm)
        => "A NF-e interrompida em " + criadoEm.LocalDateTime.ToString("g", PtBr) +
           " não foi concluída e não deixou número pendente; a venda voltou para a tela.";

    private static string TextoSemDesfecho(long numNF, NfeResultado resultado)
    {
        // Uses the result's Mensagem, otherwise its Resumo, and ensures a final period before the
        // restart hint.
        var motivo = (resultado.Mensagem ?? "").Trim();
        if (motivo.Length == 0) motivo = Resumo(resultado);
        if (!motivo.EndsWith('.')) motivo += ".";
        return "NF-e nº " + numNF.ToString(Inv) + " pendente de conferência com a SEFAZ: " + motivo +
               " Reinicie o PDV para conferir de novo.";
    }

    private static string TextoJournalNaoApagado(long numNF, string erro)
        => $"A NF-e nº {numNF.ToString(Inv)} foi resolvida, mas o journal não pôde ser apagado " +
           $"({erro.Trim().TrimEnd('.')}). Reinicie o PDV.";

    /// <summary>
    /// "cStat – motivo" needs a positive cStat and a non-blank motivo. Otherwise it falls back to
    /// Mensagem, then to the outcome's enum name; for example, cStat 0 with a blank Mensagem gives
    /// "Indeterminada".
    /// </summary>
    private static string Resumo(NfeResultado resultado)
        => resultado.CStat > 0 && !string.IsNullOrWhiteSpace(resultado.Motivo)
            ? resultado.CStat.ToString(Inv) + " – " + resultado.Motivo.Trim()
            : string.IsNullOrWhiteSpace(resultado.Mensagem) ? resultado.Desfecho.ToString() : resultado.Mensagem.Trim();

    private static long NumeroDoJornal(JornalVendaFiscal jornal)
        => jornal.ReservaAtiva?.NumNF ?? NumeracaoDoJornal(jornal).NumNF;

    private static (long NumNF, int Serie) NumeracaoDoJornal(JornalVendaFiscal jornal)
    {
        var tentativa = jornal.TentativasNfe.LastOrDefault();
        if (tentativa != null) return (tentativa.NumNF, tentativa.Serie);
        var reserva = (jornal.Nfe?.Reservas ?? []).LastOrDefault(r => r != null);
        return reserva != null ? (reserva.NumNF, reserva.Serie) : (0, 0);
    }

    /// <summary>
    /// Replaces only the first matching warning; if none matches, the new text is appended.
    /// </summary>
    private static void Substituir(List<string> avisos, string antigo, string novo)
    {
        var i = avisos.IndexOf(antigo);
        if (i >= 0) avisos[i] = novo;
        else avisos.Add(novo);
    }

    /// <summary>
    /// Inv keeps note and series numbers free of digit grouping in texts; PtBr formats money, dates
    /// and upper-casing.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

    private enum TipoDesfecho { Resolvido, Pendente, Retomar }

    /// <summary>
    /// Recuperada marks that the sale was saved even when the outcome is Pendente. Alerta and
    /// Retomada are set only by the matching factory.
    /// </summary>
    private sealed record DesfechoDoJornal(
        TipoDesfecho Tipo, string Texto, bool Recuperada = false,
        AlertaNfeNoBoot? Alerta = null, NfeParaRetomar? Retomada = null)
    {
        public static DesfechoDoJornal Resolvido(string texto, bool recuperada = false, AlertaNfeNoBoot? alerta = null)
            => new(TipoDesfecho.Resolvido, texto ?? "", recuperada, alerta);

        public static DesfechoDoJornal Pendente(string texto, bool recuperada = false)
            => new(TipoDesfecho.Pendente, texto ?? "", recuperada);

        /// <summary>
        /// The retake's warning becomes the outcome text, so Texto is never empty for a retake.
        /// </summary>
        public static DesfechoDoJornal ParaRetomar(NfeParaRetomar retomada)
            => new(TipoDesfecho.Retomar, retomada.Aviso, false, null, retomada);
    }
}
