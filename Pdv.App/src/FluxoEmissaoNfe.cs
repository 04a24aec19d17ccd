using System.Globalization;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;

namespace Pdv.App;

/// <summary>
/// A emissão da NF-e na tela de finalização: reservar o número, fazer o jornal em disco, transmitir,
/// gravar o registro da venda no ERP, conciliar o que ficar sem desfecho — e fechar o jornal quando o
/// desfecho já está registrado no ERP (ou se o cliente se vai).
/// </summary>
/// <remarks>
/// O número só é reservado depois de a SEFAZ responder que está de pé (a consulta de status aqui).
/// Com a SEFAZ fora, nenhum número é gasto e a operadora pode voltar e transmitir a NFC-e. A venda só é
/// gravada com a <b>nota já autorizada</b>, depois de registrada no outbox.
/// </remarks>
internal sealed class FluxoEmissaoNfe
{
    /// <summary>Rejeições SEGUIDAS (números diferentes) antes de chamar o suporte em vez de tentar de novo.</summary>
    public const int MaximoNumerosRecusados = 3;

    public const string EtapaSefaz = "CONSULTANDO A SEFAZ…";
    public const string EtapaReserva = "RESERVANDO O NÚMERO…";
    public const string EtapaGravacao = "GRAVANDO A VENDA…";

    /// <summary>Auditoria da NF-e autorizada: número, série e chave.</summary>
    public const string AuditoriaAutorizada = "NF-E AUTORIZADA";

    /// <summary>Auditoria da NF-e denegada.</summary>
    public const string AuditoriaDenegada = "NF-E DENEGADA";

    /// <summary>Auditoria do número reservado e não usado.</summary>
    public const string AuditoriaAInutilizar = "NF-E A INUTILIZAR";

    /// <summary>Auditoria da reserva sem resposta do ERP.</summary>
    public const string AuditoriaReservaSemResposta = "NF-E RESERVA SEM RESPOSTA";

    internal const string TextoJaAutorizada =
        "A NF-e desta venda já foi autorizada. NÃO emita de novo: reinicie o PDV para concluir a venda.";

    internal const string TextoCertificadoAindaTrocado =
        "O certificado da loja mudou no ERP durante a emissão: volte e abra a NF-e de novo antes de emitir.";

    /// <summary>O aviso de uma NF-e cujo desfecho ainda não foi gravado quando a venda conclui — ver <see cref="EncerrarAoVoltar"/>.</summary>
    public const string TextoRetomadaPendente =
        "A NF-e desta venda não foi concluída. A venda continua bloqueada até reiniciar o PDV.";

    public const string TextoSefazFora =
        "A SEFAZ não está respondendo (consulta de status). A NF-e não foi emitida e nenhum número foi usado. " +
        "Tente em alguns minutos, ou volte e transmita a NFC-e.";

    public const string TextoReservaSemResposta =
        "O ERP não respondeu à reserva do número. Nada foi enviado à SEFAZ. Tente emitir de novo; " +
        "se o número chegou a ser reservado, ele ficará para inutilizar no ERP.";

    public const string TextoReservaOcupada = "O ERP está reservando outro número agora. Tente de novo em alguns segundos.";

    public const string TextoSessaoExpirada = "A sessão com o ERP expirou. Saia e entre de novo no PDV para emitir NF-e.";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo PtBr = new("pt-BR");

    private readonly DependenciasEmissaoNfe _d;
    private readonly VendaParaGravar _venda;
    private JornalVendaFiscal? _jornal;
    private long? _cupomPrevisto;
    private long? _certificadoTrocado;

    /// <param name="venda">A venda JÁ calculada (itens, pagamentos e imposto dos itens): o mesmo pacote é gravado depois.</param>
    /// <param name="jornal">Retomada do mesmo cupom, para consultar a autorização antes de calcular um
    /// segundo desfecho. <see langword="null"/> em uma emissão nova.</param>
    public FluxoEmissaoNfe(DependenciasEmissaoNfe dependencias, VendaParaGravar venda, JornalVendaFiscal? jornal = null)
    {
        _d = dependencias ?? throw new ArgumentNullException(nameof(dependencias));
        _venda = venda ?? throw new ArgumentNullException(nameof(venda));
        if (jornal is not null && !jornal.EhNfe) throw new ArgumentException("A retomada da NF-e só aceita o journal da NF-e.", nameof(jornal));

        _jornal = jornal;
    }

    /// <summary>O arquivo do cupom em curso (nulo até a primeira tentativa transmitir).</summary>
    public JornalVendaFiscal? Jornal => _jornal;

    /// <summary>A NF-e já tem desfecho registrado (a venda foi concluída ou a emissão foi encerrada).</summary>
    public bool Encerrado { get; private set; }

    /// <summary>Aviso de que o jornal NÃO pôde ser concluído ao encerrar a venda. Nulo enquanto não há erro.</summary>
    public string? ErroAoConcluirJornal { get; private set; }

    /// <summary>Resultado final a devolver ao chamador no fechamento forçado.</summary>
    public ResultadoTelaNfe? Fechamento { get; private set; }

    /// <summary>Há journal fiscal cujo desfecho NÃO pode ser descartado pela operadora.</summary>
    public bool ResultadoFiscalPreservado
    {
        get
        {
            var jornal = _jornal;
            // Either a recorded fiscal outcome or an authorized attempt the journal can already
            // assemble into a sale counts as preserved; both block re-emission and both block the
            // operator from discarding the sale.
            return jornal is not null && (jornal.TemResultadoFiscal || (jornal.EhNfe && jornal.VendaComNfeAutorizada() is not null));
        }
    }

    /// <summary>Registro desta NF-e autorizada (ou nulo).</summary>
    public NfeResultado? ResultadoAutorizado => _jornal?.TentativaNfeAutorizada?.Resultado;

    /// <summary>O número reservado no ERP e ainda não concluído (ou nulo).</summary>
    public NumeracaoNfe? ReservaAtual
    {
        get
        {
            var reserva = _jornal?.ReservaAtiva;
            return reserva is null ? null : new NumeracaoNfe(reserva.NumNF, reserva.Serie, reserva.CodCertificado);
        }
    }

    /// <summary>O cupom do cálculo ATUAL da tela (o do journal quando já há um).</summary>
    public long CupomDaTela => _jornal?.Nfe?.NumCupom ?? _cupomPrevisto ?? 0;

    /// <summary>Recalcula a NF-e com as escolhas da tela (barato: sem rede nem disco).</summary>
    public CalculoTelaNfe Calcular(EscolhasNfe escolhas)
    {
        ArgumentNullException.ThrowIfNull(escolhas);
        return _d.Calcular(CupomDaTela, escolhas);
    }

    /// <summary>
    /// O botão "Emitir NF-e": checa a SEFAZ, reserva o número, alinha o valor do cupom com o ERP, grava o
    /// journal e transmite — e conclui a venda conforme o desfecho. Deve ser chamado com a venda ainda
    /// bloqueada na tela (a operadora não mexe em nada durante a espera).
    /// </summary>
    /// <param name="escolhas">O que a operadora marcou na tela (destinatário, modalidade, frete).</param>
    /// <param name="progresso">Aviso em texto da etapa atual, para o status da tela.</param>
    public async Task<EmissaoTelaNfe> EmitirAsync(
        EscolhasNfe escolhas, IProgress<string>? progresso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(escolhas);
        if (Encerrado) throw new InvalidOperationException("Esta NF-e já terminou: abra a NF-e de novo.");
        var impedimentoDoJornal = ImpedimentoDoJornal();
        if (impedimentoDoJornal is not null) return EmissaoTelaNfe.Avisar(impedimentoDoJornal, ReservaAtual);

        var cupomDoCalculo = CupomDaTela;
        CalculoTelaNfe calculo;
        ContextoFiscalNfe contexto;
        try
        {
            contexto = _d.Contexto();
            calculo = _d.Calcular(cupomDoCalculo, escolhas);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return EmissaoTelaNfe.Avisar("Não foi possível calcular a NF-e: " + ex.Message, ReservaAtual);
        }

        if (!calculo.SemRecusas) return EmissaoTelaNfe.Recusada(calculo.Recusas, ReservaAtual);

        var certificado = contexto.Certificado;
        var certificadoJaSabidoTrocado = _certificadoTrocado;
        if (certificadoJaSabidoTrocado is { } trocadoAntes && trocadoAntes != certificado.CodCertificado)
            return EmissaoTelaNfe.Avisar(TextoCertificadoAindaTrocado, ReservaAtual);

        progresso?.Report(EtapaSefaz);
        var ufEmitente = UfDoEmitente(contexto, calculo.Rascunho);
        bool sefazOperando;
        try { sefazOperando = await _d.SefazOperando(ufEmitente, certificado.TpAmb, ct); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { sefazOperando = false; }
        if (!sefazOperando) return EmissaoTelaNfe.Avisar(TextoSefazFora, ReservaAtual);

        long previsto;
        try
        {
            // On a resumed emission the journal's cupom wins, so no new number is read from the
            // ERP for a sale that already has one.
            previsto = _jornal?.Nfe?.NumCupom ?? await _d.ProximoCupom(ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return EmissaoTelaNfe.Avisar("Não foi possível ler o número do cupom: " + ex.Message + ". Nada foi enviado à SEFAZ.", ReservaAtual);
        }

        // A tela mostra o número do cupom previsto: se ele mudou desde o cálculo, a NF-e é recalculada
        // com ele. O cupom real é reservado depois da SEFAZ; se o ERP desviar o número, tudo é
        // recalculado de novo antes de transmitir.
        if (_jornal == null) _cupomPrevisto = previsto;
        var rascunho = calculo.Rascunho;
        // The first calculation used CupomDaTela, which is zero before any prediction exists, so
        // on a fresh emission this branch normally runs once with the predicted number.
        if (previsto != cupomDoCalculo)
        {
            var recalculo = RecalcularComCupom(previsto, escolhas, out var erroRecalculo);
            if (recalculo is null) return EmissaoTelaNfe.Avisar(erroRecalculo!, ReservaAtual);
            if (!recalculo.SemRecusas) return EmissaoTelaNfe.Recusada(recalculo.Recusas, ReservaAtual);
            rascunho = recalculo.Rascunho;
        }

        // Primeira validação, no número esperado ANTES de gravar o jornal: se a nota nem atende o
        // leiaute, nada é reservado e a venda não vira NF-e.
        var numeroDoPreValidar = ReservaAtual
            ?? new NumeracaoNfe(Math.Max(1, certificado.NumPrevisto), certificado.NumSerie, certificado.CodCertificado);
        // With no reservation yet, validation uses the certificate's predicted number, floored at
        // 1 so a zero or negative prediction still produces a number the schema accepts.
        var rejeicaoDeEsquema = PreValidar(rascunho, numeroDoPreValidar, certificado.TpAmb);
        if (rejeicaoDeEsquema is not null) return EmissaoTelaNfe.Recusada(new[] { rejeicaoDeEsquema }, ReservaAtual);

        // A conferência da gravação roda antes da reserva e do journal, nunca depois de a SEFAZ ter
        // gasto um número.
        var impedimentoDeGravacao = RecusaDaGravacao(_venda, rascunho, numeroDoPreValidar, certificado.TpAmb, previsto);
        if (impedimentoDeGravacao is not null) return EmissaoTelaNfe.Avisar(impedimentoDeGravacao, ReservaAtual);

        JornalVendaFiscal jornal;
        if (_jornal == null)
        {
            long numCupom;
            try
            {
                // The cupom is reserved only after the SEFAZ status check and the pre-validations
                // have passed, so a failure before this point spends no cupom number.
                numCupom = await _d.ReservarCupom(ct);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return EmissaoTelaNfe.Avisar("Não foi possível reservar o número do cupom: " + ex.Message
                    + ". Nada foi enviado à SEFAZ.", null);
            }

            try
            {
                jornal = await _d.CriarJornal(_venda, numCupom, escolhas, ct);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return EmissaoTelaNfe.Avisar(TextoJornalNaoGravado(ex.Message), null);
            }

            _jornal = jornal;
            _cupomPrevisto = null;
            if (numCupom != previsto)
            {
                // O ERP desviou o número do cupom (corrida rara): o rascunho tem que usar o número real.
                var recalculo = RecalcularComCupom(numCupom, escolhas, out var erroRecalculo);
                if (recalculo is null) return EmissaoTelaNfe.Avisar(erroRecalculo!, ReservaAtual);
                if (!recalculo.SemRecusas) return EmissaoTelaNfe.Recusada(recalculo.Recusas, ReservaAtual);
                rascunho = recalculo.Rascunho;
                // The pre-validation repeats with the same predicted NF-e number; only the cupom
                // inside the draft changed.
                var rejeicaoDoNumeroReal = PreValidar(rascunho, numeroDoPreValidar, certificado.TpAmb);
                if (rejeicaoDoNumeroReal is not null) return EmissaoTelaNfe.Recusada(new[] { rejeicaoDoNumeroReal }, ReservaAtual);
            }
        }
        else
        {
            jornal = _jornal;
            try
            {
                // On a resumed emission the operator's new choices overwrite the journal's before
                // transmitting again, so the journal matches the draft that is sent.
                await jornal.AtualizarEscolhasNfeAsync(escolhas, ct);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return EmissaoTelaNfe.Avisar(TextoJornalNaoGravado(ex.Message), ReservaAtual);
            }
        }

        return await TransmitirAsync(jornal, rascunho, certificado, progresso, ct);
    }

    /// <summary>A rodada de transmissão: reserva (quando preciso), grava e transmite, conciliando até um
    /// desfecho. Número já usado ou inutilizado: nova reserva e novo número (até três seguidos); qualquer outro
    /// desfecho volta para a tela.</summary>
    private async Task<EmissaoTelaNfe> TransmitirAsync(
        JornalVendaFiscal jornal, NfeRascunho rascunho, CertificadoErpNfe certificado,
        IProgress<string>? progresso, CancellationToken ct)
    {
        var recusados = new List<string>();
        var ajustado = false;
        NfeResultado resultado;
        // Each pass either reuses the pending reservation or reserves a new number; only NumeroJaUsado
        // and NumeroInutilizado loop back, and every other outcome returns.
        while (true)
        {
            NumeracaoNfe numeracao;
            var reserva = ReservaAtual;
            if (reserva is not null)
            {
                // A reserva ainda não concluída (sobrou de uma emissão interrompida): o journal já
                // está alinhado com ela — o número foi reservado de propósito, não é uma segunda reserva.
                numeracao = reserva;
            }
            else
            {
                progresso?.Report(EtapaReserva);
                ResultadoApiNfe<NumeracaoNfe> reservaResultado;
                try
                {
                    reservaResultado = await _d.Reservar(ct);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    reservaResultado = new ResultadoApiNfe<NumeracaoNfe>(
                        null, new ErroApiNfe(0, null, ex.Message, true, true, false));
                }

                // A null Valor is treated the same as a failure, so numeracao is never null below.
                if (!reservaResultado.Ok || reservaResultado.Valor is null)
                {
                    // Se a reserva pode ter sido aceita sem a resposta chegar (timeout ou resposta
                    // corrompida), o caso vai para o Relatório de Auditoria.
                    if (reservaResultado.Erro is null || reservaResultado.Erro.SemResposta)
                        await AuditarSemFalharAsync(
                            AuditoriaReservaSemResposta,
                            TextoAuditoriaReservaSemResposta(certificado, reservaResultado.Erro?.Texto),
                            0m, jornal.Nfe?.NumCupom ?? 0, ct);
                    return EmissaoTelaNfe.Avisar(TextoErroReserva(reservaResultado.Erro), null);
                }

                numeracao = reservaResultado.Valor;
                try
                {
                    // The reservation is written to the journal before anything is sent, so a
                    // crash after this point can be reconciled from disk.
                    await jornal.RegistrarReservaNfeAsync(numeracao, ct);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // O ERP reservou, mas a reserva não foi gravada no journal: sem transmitir, o número
                    // entra para inutilizar.
                    await PorParaInutilizarSemFalharAsync(numeracao, "reserva não gravada no journal: " + ex.Message, ct);
                    return EmissaoTelaNfe.Avisar(
                        $"O número {numeracao.NumNF} foi reservado no ERP, mas não pôde ser registrado neste " +
                        $"computador ({ex.Message}). Nada foi enviado à SEFAZ: o número fica para inutilizar no ERP.",
                        null);
                }

                // This check runs after the reservation is written to the journal, so the discard
                // below has to remove it again; if the discard fails, the journal still holds the
                // reservation.
                if (numeracao.CodCertificado != certificado.CodCertificado)
                {
                    // O certificado ATIVO da loja mudou no ERP durante a emissão: o número reservado
                    // pertence a outro certificado e NÃO pode ir numa chamada assinada com este. O número
                    // fica para inutilizar e a venda não avança — é preciso emitir de novo.
                    _certificadoTrocado = numeracao.CodCertificado;
                    await PorParaInutilizarSemFalharAsync(numeracao, "certificado da loja trocado no ERP durante a emissão", ct);
                    try
                    {
                        await jornal.DescartarReservaNfeAsync("certificado da loja trocado no ERP durante a emissão", ct);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        return EmissaoTelaNfe.Avisar(TextoCertificadoTrocado(numeracao.NumNF)
                            + " (O journal não registrou o descarte: " + ex.Message + ")", null);
                    }

                    return EmissaoTelaNfe.Avisar(TextoCertificadoTrocado(numeracao.NumNF), null);
                }

                // A number or series other than the predicted one marks the result as adjusted, so
                // the screen can say the number differs from what it showed.
                if (numeracao.NumNF != certificado.NumPrevisto || numeracao.Serie != certificado.NumSerie)
                    ajustado = true;
            }

            progresso?.Report("TRANSMITINDO A NF-e Nº " + numeracao.NumNF.ToString(Inv) + "…");
            // The draft is copied into a local so the callback that records the attempt builds the
            // registro from exactly the draft sent in this pass.
            var doEnvio = rascunho;
            try
            {
                resultado = await _d.Emitir(
                    new PedidoEmissaoNfe(doEnvio, numeracao, certificado.TpAmb, _d.VerProc, jornal.TentativasNfe),
                    (tentativa, c) =>
                        jornal.RegistrarTentativaNfeAsync(
                            tentativa, MontadorRegistroNfe.Montar(doEnvio, tentativa), ItensFiscais(doEnvio), c),
                    jornal.AtualizarTentativaNfeAsync,
                    ct);
            }
            catch (ArgumentException ex)
            {
                // ArgumentException is caught before the general case: it means the request was
                // refused locally before any transmission, so the reservation stays pending and
                // this is not treated as indeterminate.
                return EmissaoTelaNfe.Avisar("A NF-e não foi transmitida: " + ex.Message, ReservaAtual);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // O ENVIO ficou sem desfecho: a SEFAZ pode ter autorizado ou não processado; a reserva e
                // o XML ficam no journal para a consulta na próxima operação.
                return Fechar(ResultadoTelaNfe.Indeterminada(TextoIndeterminada(ex.Message), null));
            }

            try
            {
                // The outcome must be on disk before acting on it; otherwise a restart could not
                // tell that this number was already used.
                await jornal.RegistrarResultadoNfeAsync(resultado, ct);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // O desfecho NÃO ficou gravado em disco: a reserva deste cupom permanece no journal —
                // nada de concluir e liberar a venda nem de reservar outro número.
                return Fechar(ResultadoTelaNfe.Indeterminada(
                    TextoIndeterminada($"o desfecho da SEFAZ ({Resumo(resultado)}) não pôde ser gravado neste computador: {ex.Message}"),
                    resultado));
            }

            switch (resultado.Desfecho)
            {
                case DesfechoNfe.Autorizada:
                    return await ConcluirAutorizadaAsync(jornal, resultado, ajustado, progresso, ct);
                case DesfechoNfe.Denegada:
                    return await ConcluirDenegadaAsync(jornal, resultado, ct);
                case DesfechoNfe.Indeterminada:
                    return Fechar(ResultadoTelaNfe.Indeterminada(
                        string.IsNullOrWhiteSpace(resultado.NfeProc)
                            ? TextoIndeterminada(resultado.Mensagem)
                            : TextoAutorizadaSemXml(resultado.Tentativa.NumNF),
                        resultado));
                case DesfechoNfe.NumeroJaUsado:
                case DesfechoNfe.NumeroInutilizado:
                    // The count is of rejected numbers in this call only; it starts empty on every
                    // EmitirAsync.
                    recusados.Add("nº " + resultado.Tentativa.NumNF.ToString(Inv) + ": " + Resumo(resultado));
                    // At 3 (MaximoNumerosRecusados) the loop stops. For example, three rejections
                    // in a row return the joined reasons instead of reserving a fourth number.
                    if (recusados.Count >= MaximoNumerosRecusados) return EmissaoTelaNfe.Avisar(TextoNumerosRecusados(recusados), ReservaAtual);
                    // After a rejection ReservaAtual is expected to be empty, so the next pass
                    // reserves a new number, which is why the result is marked adjusted.
                    ajustado = true;
                    break;
                default:
                    return EmissaoTelaNfe.Rejeitada(
                        string.IsNullOrWhiteSpace(resultado.Mensagem) ? Resumo(resultado) : resultado.Mensagem,
                        ReservaAtual ?? numeracao, ajustado,
                        resultado.Desfecho == DesfechoNfe.Rejeitada && resultado.CStat > 0);
            }
        }
    }

    /// <summary>NF-e autorizada: entrega o acabamento fiscal, compromete a reserva e grava a venda com a chave.</summary>
    private async Task<EmissaoTelaNfe> ConcluirAutorizadaAsync(
        JornalVendaFiscal jornal, NfeResultado resultado, bool ajustado, IProgress<string>? progresso, CancellationToken ct)
    {
        progresso?.Report(EtapaGravacao);
        var registro = jornal.RegistroNfeAutorizado()
            ?? throw new InvalidOperationException("A NF-e foi autorizada, mas o journal não tem o registro da tentativa autorizada.");
        var completa = jornal.VendaComNfeAutorizada()
            ?? throw new InvalidOperationException("A NF-e foi autorizada, mas o journal não montou a venda com ela.");
        var dadosNfe = completa.Nfe!;
        // The order matters here: journal, then the authorized outbox, then audit, then the ERP
        // write, and only then is the journal concluded. Any exception before Concluir leaves the
        // journal open for recovery at the next start.
        await jornal.AtualizarAsync(completa, ct);
        await OutboxRegistroNfe.GravarAutorizadaAsync(
            _d.Pastas, _d.CodEmpresa, _d.CodLoja, _d.NumCaixa, registro, _d.Agora(), ct);
        await AuditarSemFalharAsync(AuditoriaAutorizada,
            TextoAuditoriaAutorizada(dadosNfe.NumNf, dadosNfe.Serie, dadosNfe.Chave),
            completa.ValTotal, dadosNfe.NumCupom, ct);
        // The sale is written with the real key from the authorized XML, never with the conference
        // key.
        var venda = await _d.Gravar(completa, dadosNfe.Chave, ct);
        // Concluir reports its failure as a message rather than throwing; the sale is already
        // written, so Encerrado is set either way.
        ErroAoConcluirJornal = jornal.Concluir();
        Encerrado = true;
        return Fechar(ResultadoTelaNfe.Autorizada(resultado, venda, ajustado));
    }

    /// <summary>NF-e denegada: a operadora NÃO insiste (deixa a venda sem NF-e ou passa para a NFC-e manual).</summary>
    private async Task<EmissaoTelaNfe> ConcluirDenegadaAsync(
        JornalVendaFiscal jornal, NfeResultado resultado, CancellationToken ct)
    {
        var texto = TextoDenegada(resultado, _d.Retomada);
        string? pendente = null;
        try
        {
            // A failure to write the denial to the outbox is captured instead of thrown, so the
            // operator still sees the denial.
            await OutboxRegistroNfe.GravarDenegadaAsync(
                _d.Pastas, _d.CodEmpresa, _d.CodLoja, _d.NumCaixa, MontadorRegistroNfe.MontarDenegada(resultado), _d.Agora(), ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            pendente = ex.Message;
        }
        var tentativa = resultado.Tentativa;
        await AuditarSemFalharAsync(AuditoriaDenegada,
            $"NF-E {tentativa.NumNF.ToString(Inv)} SERIE {tentativa.Serie.ToString(Inv)} DENEGADA ({Resumo(resultado)}). CHAVE {tentativa.Chave}",
            _venda.ValTotal, jornal.Nfe?.NumCupom ?? 0, ct);
        // The journal is concluded only when the outbox write succeeded, so the pending denial can
        // be found again from disk.
        if (pendente is null)
        {
            ErroAoConcluirJornal = jornal.Concluir();
        }
        else
        {
            // Sem o outbox de denegada gravado, o jornal NÃO pode ser concluído.
            texto += " O registro da denegação no ERP ficou pendente (" + pendente + "): reinicie o PDV antes da próxima venda.";
        }

        Encerrado = true;
        return Fechar(ResultadoTelaNfe.Denegada(resultado, texto));
    }

    /// <summary>
    /// A operadora quer VOLTAR depois de escolher a NF-e e antes de concluir: com reserva pendente, o
    /// número é gravado para inutilizar no ERP. Sem NF-e, esse fechamento não muda a emissão.
    /// </summary>
    public async Task<ResultadoTelaNfe> DesistirAsync(string? motivo, CancellationToken ct = default)
    {
        var jornal = _jornal;
        if (jornal is null || Encerrado) return ResultadoTelaNfe.Voltou();
        // An authorized outcome can never be turned into a voided number, so giving up is refused
        // here.
        if (ResultadoFiscalPreservado)
        {
            Fechamento = ResultadoTelaNfe.Indeterminada(TextoJaAutorizada);
            return Fechamento;
        }

        // Enviando or Indeterminada means SEFAZ may still have received the note; voiding that
        // number could contradict an authorization.
        if (jornal.TentativasNfe.Any(t =>
                t.Estado is EstadoTentativaNfe.Enviando or EstadoTentativaNfe.Indeterminada))
        {
            Fechamento = ResultadoTelaNfe.Indeterminada(TextoIndeterminada(
                "a última transmissão desta NF-e ficou sem desfecho conhecido; a desistência não foi registrada."));
            return Fechamento;
        }

        var reserva = ReservaAtual;
        if (reserva is null)
        {
            ErroAoConcluirJornal = jornal.Concluir();
            Encerrado = true;
            return ResultadoTelaNfe.Voltou();
        }

        var texto = string.IsNullOrWhiteSpace(motivo) ? "desistência do operador" : motivo.Trim();
        // The outbox write comes first and is not guarded: if it throws, the reservation remains
        // in the journal and nothing is lost.
        await OutboxRegistroNfe.GravarAInutilizarAsync(_d.Pastas, _d.CodEmpresa, _d.CodLoja, _d.NumCaixa,
            reserva, texto, _d.Agora(), ct);
        await jornal.DescartarReservaNfeAsync(texto, ct);
        await AuditarSemFalharAsync(AuditoriaAInutilizar, TextoAuditoriaAInutilizar(reserva, texto), 0m,
            jornal.Nfe?.NumCupom ?? 0, ct);
        ErroAoConcluirJornal = jornal.Concluir();
        Encerrado = true;
        Fechamento = ResultadoTelaNfe.Voltou(
            $"O número {reserva.NumNF.ToString(Inv)} da série {reserva.Serie.ToString(Inv)} ficou para inutilizar no ERP.");
        return Fechamento;
    }

    /// <summary>
    /// O chamador vai deixar a tela de finalização AGORA (F3/Voltar): uma reserva pendente, uma tentativa
    /// sem desfecho ou um resultado fiscal preservado mantêm o jornal e devolvem o aviso correspondente.
    /// Sem pendência, o jornal é concluído — ou, se <paramref name="concluirSemPendencia"/> for falso,
    /// volta o aviso da retomada.
    /// </summary>
    /// <returns>Nulo quando não há nada pendente; senão, o aviso a devolver ao chamador.</returns>
    public string? EncerrarAoVoltar(bool concluirSemPendencia = true)
    {
        var jornal = _jornal;
        if (jornal is null || Encerrado) return null;
        // EncerrarAoVoltar also counts Indeterminada as unresolved, like DesistirAsync and
        // unlike ImpedimentoDoJornal.
        var temTentativaSemDesfecho = jornal.TentativasNfe.Any(t => t.Estado is EstadoTentativaNfe.Enviando
            or EstadoTentativaNfe.Indeterminada);
        var reserva = ReservaAtual;
        // A pending reservation is reported before an unresolved attempt, so the operator sees the
        // number itself.
        if (reserva is not null)
        {
            return $"A NF-e nº {reserva.NumNF.ToString(Inv)} (série {reserva.Serie.ToString(Inv)}) ficou com o número "
                + "reservado e não foi concluída. NÃO emita outra nota para esta venda: reinicie o PDV para retomá-la ou desistir dela.";
        }

        if (temTentativaSemDesfecho || ResultadoFiscalPreservado)
            return TextoIndeterminada("a NF-e desta venda ficou sem desfecho conhecido.");

        // With concluirSemPendencia false, the journal is left open even when nothing is pending,
        // and the resume warning is returned.
        if (!concluirSemPendencia) return TextoRetomadaPendente;

        ErroAoConcluirJornal = jornal.Concluir();
        Encerrado = true;
        return null;
    }

    private EmissaoTelaNfe Fechar(ResultadoTelaNfe resultado)
    {
        Fechamento = resultado;
        return EmissaoTelaNfe.Fechar(resultado);
    }

    /// <summary>
    /// Os dados fiscais dos itens do rascunho para o registro da venda, na ordem do rascunho:
    /// um item fiscal por item calculado.
    /// </summary>
    internal static IReadOnlyList<ItemFiscalNfeVenda> ItensFiscais(NfeRascunho rascunho)
    {
        ArgumentNullException.ThrowIfNull(rascunho);
        var itens = new List<ItemFiscalNfeVenda>();
        itens.AddRange(rascunho.Itens.Select(i => new ItemFiscalNfeVenda(
            i.Seq,
            i.NumCfop ?? "",
            i.NumCst ?? "",
            i.CodPisSituacaoTributaria.ToString(Inv),
            ArredondamentoErp.ParaDecimal(i.ValAliqPis), ArredondamentoErp.ParaDecimal(i.ValPis),
            i.CodCofinsSituacaoTributaria.ToString(Inv),
            ArredondamentoErp.ParaDecimal(i.ValAliqCofins), ArredondamentoErp.ParaDecimal(i.ValCofins),
            ArredondamentoErp.ParaDecimal(i.AliqIcms), ArredondamentoErp.ParaDecimal(i.ValIcms))));
        return itens.AsReadOnly();
    }

    /// <summary>
    /// O <c>verProc</c>: "Ixbemex " + a versão do sistema, no máximo 20 caracteres.
    /// </summary>
    internal static string VerProcDoPdv(string? rotulo)
    {
        // The outer Trim drops the trailing space when the label is null or blank.
        var texto = ("Ixbemex " + (rotulo ?? "").Trim()).Trim();
        // The value is cut at 20 characters, not rejected. For example, a 25-character result
        // keeps its first 20.
        return texto.Length <= 20 ? texto : texto[..20];
    }

    /// <summary>A operadora vê porquê o ERP não reservou o número, em português e de forma acionável.</summary>
    internal static string TextoErroReserva(ErroApiNfe? erro)
    {
        // No response is checked before authorization, so a timeout never shows up as an expired
        // session.
        if (erro is null || erro.SemResposta) return TextoReservaSemResposta;
        if (erro.NaoAutorizado) return TextoSessaoExpirada;
        if (erro.Codigo == "RECURSO_OCUPADO") return TextoReservaOcupada;
        var texto = (erro.Texto ?? "").Trim();
        if (texto.Length == 0) texto = "A api recusou a reserva do número.";
        // A final period is added only when it is missing, so the support sentence always follows
        // a full stop.
        if (!texto.EndsWith('.')) texto += ".";
        return texto + " Fale com o suporte.";
    }

    /// <summary>
    /// A conferência da gravação da venda com uma NF-e, feita antes de emitir: o motivo da recusa volta
    /// para a tela — nada foi gravado e nenhum número foi usado.
    /// </summary>
    internal static string? RecusaDaGravacao(
        VendaParaGravar venda, NfeRascunho rascunho, NumeracaoNfe numero, int tpAmb, long numCupom)
    {
        ArgumentNullException.ThrowIfNull(venda);
        ArgumentNullException.ThrowIfNull(rascunho);
        ArgumentNullException.ThrowIfNull(numero);
        try
        {
            // The check runs on a copy made with `with`, so the sale passed in is not changed.
            VendaRepositorio.ValidarAntesDeEmitir(venda with
            {
                Nfe = new DadosNfeVenda(
                    numero.NumNF, numero.Serie,
                    ChaveDeConferencia(numero),       // substituída pela chave real assim que a SEFAZ autoriza
                    "conferencia",
                    rascunho.CodNaturezaOperacao, tpAmb,
                    Math.Max(1, numCupom), ItensFiscais(rascunho)),
            });
            return null;
        }
        catch (ArgumentException ex)
        {
            return "A venda não poderia ser gravada com esta NF-e (" + ex.Message.Trim().TrimEnd('.')
                + "). Nada foi enviado à SEFAZ e nenhum número foi usado: chame o suporte.";
        }
    }

    /// <summary>
    /// Chave de 44 dígitos com modelo 55, série e número, só para a conferência da gravação
    /// (<see cref="VendaRepositorio.ValidarAntesDeEmitir"/>). Nunca é gravada: a chave real sai do XML
    /// autorizado e substitui esta.
    /// </summary>
    internal static string ChaveDeConferencia(NumeracaoNfe numero)
    {
        ArgumentNullException.ThrowIfNull(numero);
        // The key has 6 + 14 + 2 + 3 + 9 + 1 + 8 + 1 = 44 characters. For example, series 1 and
        // number 123 give "…55" + "001" + "000000123" + "1…". Clamping keeps each field at its
        // fixed width.
        return "000000" + new string('0', 14) + "55"
            + Math.Clamp(numero.Serie, 0, 999).ToString("000", Inv)
            + Math.Clamp(numero.NumNF, 0L, 999_999_999L).ToString("000000000", Inv) + "1" + new string('0', 8) + "0";
    }

    /// <summary>Detalhe do incidente técnico da reserva sem resposta; ≤ 500 chars para o Relatório de Auditoria.</summary>
    internal static string TextoAuditoriaReservaSemResposta(CertificadoErpNfe certificado, string? erro)
    {
        ArgumentNullException.ThrowIfNull(certificado);
        var detalhe = (erro ?? "").Trim();
        var texto = $"RESERVA DE NUMERO DA NF-E SEM RESPOSTA DO ERP (SERIE {certificado.NumSerie.ToString(Inv)}, "
            + $"NUMERO PREVISTO {certificado.NumPrevisto.ToString(Inv)}): UM NUMERO PODE TER SIDO RESERVADO "
            + $"E NAO USADO{(detalhe.Length > 0 ? ". " + detalhe.ToUpper(PtBr) : "")}";
        // The text is cut at 500 characters to fit the audit report field; the cut can fall in the
        // middle of the error detail.
        return texto.Length <= 500 ? texto : texto[..500];
    }

    internal static string TextoAuditoriaAutorizada(long numNf, int serie, string chave)
        => $"NF-E {numNf.ToString(Inv)} SERIE {serie.ToString(Inv)} AUTORIZADA. CHAVE {chave}";

    internal static string TextoCertificadoTrocado(long numNF)
        => "O certificado da loja mudou no ERP durante a emissão. O número " + numNF.ToString(Inv)
            + " fica para inutilizar no ERP; abra a NF-e de novo.";

    /// <summary>O aviso a mostrar quando a SEFAZ recusou "números seguidos demais" — convite a chamar o suporte.</summary>
    internal static string TextoNumerosRecusados(IReadOnlyList<string> motivos)
        => "A SEFAZ recusou três números seguidos (" + string.Join("; ", motivos) + "). Chame o suporte antes de tentar de novo.";

    /// <summary>O estado indeterminado, sempre apontando para o reparo e a consulta na próxima operação.</summary>
    internal static string TextoIndeterminada(string? detalhe)
        => "Situação da NF-e indeterminada. NÃO emita de novo nesta sessão. Feche o PDV e abra novamente "
            + "para a conciliação com a SEFAZ. Detalhe: " + (detalhe ?? "").Trim();

    internal static string TextoAutorizadaSemXml(long numNF)
        => "A NF-e nº " + numNF.ToString(Inv) + " foi autorizada, mas o XML não pôde ser gravado. NÃO emita de novo. Reinicie o PDV.";

    internal static string TextoJornalNaoGravado(string? erro)
        => "Não foi possível registrar a NF-e em disco: " + erro + " Nada foi enviado à SEFAZ.";

    /// <summary>Mensagem à operadora quando a NF-e é denegada.</summary>
    internal static string TextoDenegada(NfeResultado resultado, bool retomada)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        var fim = retomada
            ? "A venda não foi concluída como NF-e e continua na tela de venda."
            : "A venda não foi concluída como NF-e: escolha na Finalização como concluir.";
        return $"A NF-e nº {resultado.Tentativa.NumNF.ToString(Inv)} foi DENEGADA pela SEFAZ ({Resumo(resultado)}). "
            + "Informe o contador. " + fim;
    }

    /// <summary>"104 – Lote processado com sucesso" ou, sem mensagem da SEFAZ, o desfecho local.</summary>
    private static string Resumo(NfeResultado resultado)
    {
        // The cStat and reason are used only when both are present; otherwise the local message is
        // used, and failing that, the enum name.
        if (resultado.CStat > 0 && !string.IsNullOrWhiteSpace(resultado.Motivo))
            return resultado.CStat.ToString(Inv) + " – " + resultado.Motivo.Trim();
        return !string.IsNullOrWhiteSpace(resultado.Mensagem) ? resultado.Mensagem.Trim() : resultado.Desfecho.ToString();
    }

    /// <summary>Detalhe do chamado de inutilização pendente no Relatório de Auditoria.</summary>
    private static string TextoAuditoriaAInutilizar(NumeracaoNfe reserva, string motivo)
        => $"NF-E {reserva.NumNF.ToString(Inv)} SERIE {reserva.Serie.ToString(Inv)} RESERVADA E NAO USADA: {motivo.ToUpper(PtBr)}";

    /// <summary>A UF do emitente do rascunho; sem ela, a UF da loja no ERP.</summary>
    private static string UfDoEmitente(ContextoFiscalNfe contexto, NfeRascunho rascunho)
    {
        var uf = (rascunho.Emitente?.Uf ?? "").Trim();
        // A blank emitter UF in the draft falls back to the store's UF; if both are empty, an
        // empty string is sent to the status check.
        return uf.Length > 0 ? uf : (contexto.Loja.Uf ?? "").Trim();
    }

    private CalculoTelaNfe? RecalcularComCupom(long cupom, EscolhasNfe escolhas, out string? erro)
    {
        try
        {
            erro = null;
            return _d.Calcular(cupom, escolhas);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            erro = "Não foi possível calcular a NF-e: " + ex.Message;
            return null;
        }
    }

    private RecusaNfe? PreValidar(NfeRascunho rascunho, NumeracaoNfe previsto, int tpAmb)
    {
        try
        {
            return _d.PreValidar(rascunho, previsto, tpAmb, _d.VerProc);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure of the pre-validation itself counts as a schema rejection, so an
            // exception can never let an unchecked note go through to reservation.
            return new RecusaNfe("FORA_DO_SCHEMA", "A NF-e não pôde ser conferida antes da emissão: " + ex.Message, null, null);
        }
    }

    private string? ImpedimentoDoJornal()
    {
        if (_jornal is null) return null;
        if (ResultadoFiscalPreservado) return TextoJaAutorizada;
        var aguardandoDecisao = _jornal.TentativasNfe.Any(t =>
            t.Estado is EstadoTentativaNfe.Enviando);
        return aguardandoDecisao
            ? TextoIndeterminada("a última transmissão desta NF-e ficou sem desfecho conhecido.")
            : null;
    }

    private async Task PorParaInutilizarSemFalharAsync(NumeracaoNfe numeracao, string motivo, CancellationToken ct)
    {
        // A failure to write the void request is swallowed so the caller can still return its
        // warning; the audit entry that follows still records the number.
        try
        {
            await OutboxRegistroNfe.GravarAInutilizarAsync(_d.Pastas, _d.CodEmpresa, _d.CodLoja, _d.NumCaixa,
                numeracao, motivo, _d.Agora(), ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        await AuditarSemFalharAsync(AuditoriaAInutilizar,
            TextoAuditoriaAInutilizar(numeracao, motivo), 0m, _jornal?.Nfe?.NumCupom ?? 0, ct);
    }

    private async Task AuditarSemFalharAsync(string tipo, string obs, decimal valor, long numCupom, CancellationToken ct)
    {
        try
        {
            // Any exception from the audit is swallowed; only OutOfMemoryException gets through.
            await _d.Auditar(tipo, obs, valor, numCupom, ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A trilha do ERP nunca bloqueia a venda.
        }
    }
}
