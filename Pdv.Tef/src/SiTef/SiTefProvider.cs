/*
 * Records, confirms, undoes and checks SiTef TEF payments for the PDV through a lazily loaded
 * CliSiTef line. A SiTef fiscal document (coupon, date, time) and, when known, the payment number
 * (tag 161) are kept in each transaction's DadosProvedor, and the finalize, query and discard
 * paths use them to find the pending item. Before any Finaliza, most paths build the configuration
 * with ParametrosCliSiTef.Montar, load the line, and count or query pending items through
 * PendenciasCliSiTef. The SITEF_FIN mark on a record, and PendenciasCliSiTef.JaFinalizado within
 * the process, keep a payment from being finalized twice. Journals registered per transaction id
 * and the last Indeterminada reason of each query are shared through concurrent dictionaries that
 * later calls read.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Pdv.Tef.SiTef;

/// <summary>Provedor de TEF que fala com o SiTef por baixo do PDV.</summary>
/// <remarks>
/// O comprovante é impresso pelo PDV, por isso <see cref="ImprimeComprovanteNoPdv"/> é verdadeiro. Não
/// existe estorno por uma transação guardada: <see cref="EstornarPorIdAsync"/> recusa.
/// </remarks>
public sealed partial class SiTefProvider : ITefProvider
{
    /// <summary>
    /// Shown while the capture runs; AdministrativoAsync appends the homologation line below it
    /// when the line reports EmHomologacao.
    /// </summary>
    public const string TextoAguardo = "Transação TEF em andamento: siga as instruções do pinpad.";
    public const string TextoHomologacao = "SiTef em HOMOLOGAÇÃO";

    /// <summary>
    /// Text given after a payment is undone: in DesfazerAsync, in DesfazerNaCobrancaAsync, after a
    /// post-check that undid the leftover, and in the opening check when the undone item had a
    /// record.
    /// </summary>
    public const string FraseNaoEfetuada = "Última transação TEF não foi efetuada.";

    /// <summary>Mensagem de <see cref="EstornarPorIdAsync"/>: o TEF ADM estorna no SiTef, não no PDV.</summary>
    public const string FraseEstornoPorId = "O SiTef não estorna pagamentos pelo PDV: estorne a transação no TEF ADM.";

    /// <summary>Mensagem de <see cref="AdministrativoAsync(ITelaTef, CancellationToken)"/> sem o registro da transação.</summary>
    public const string FraseAdmSemJournal = "O TEF ADM do SiTef só roda pelo botão TEF ADM das Funções de Caixa.";

    /// <summary>O registro não tem cupom e data do documento SiTef: o <c>Finaliza</c> não é chamado.</summary>
    public const string FraseSemDocumento =
        "A transação TEF não tem o documento SiTef (cupom e data do Inicia): não há como finalizá-la.";

    /// <summary>A pós-checagem ou o desfazimento não chegaram a uma conclusão: o registro fica para a conferência.</summary>
    public const string FrasePosChecagemImpossivel =
        "Não foi possível conferir as pendências do SiTef: a transação ficou registrada " +
        "e será conferida na próxima abertura da finalização.";

    /// <summary>
    /// Duas pendências do mesmo cupom casam com a transação pelo valor e pela função: não dá para saber
    /// qual é a dela.
    /// </summary>
    public const string FraseCobrancasIguais =
        "Há duas cobranças iguais pendentes no mesmo cupom do SiTef: não dá para saber qual é desta " +
        "transação. Ela será conferida de novo na próxima abertura do PDV.";

    /// <summary>O descarte encontrou a pendência viva e a venda gravada: o registro não sai.</summary>
    public const string FraseDescarteComVenda =
        "O SiTef ainda tem esta transação pendente e a venda está gravada: o registro não pode ser " +
        "descartado. A conferência do TEF confirma o pagamento.";

    /// <summary>O registro já tem a marca do <c>Finaliza</c>: o descarte é recusado.</summary>
    public const string FraseJaFinalizada =
        "O SiTef já recebeu a finalização desta transação: o PDV conclui o registro na próxima " +
        "conferência, sem descarte.";

    /// <summary>
    /// Marcas da operação administrativa no registro: <c>1</c> no cancelamento e o código da opção na
    /// reimpressão.
    /// </summary>
    public const string ChaveCancelamento = "SITEF_CANCELAMENTO";
    /// <summary>
    /// Administrative reimpression mark; ReimpressaoAdm only treats it as set when its trimmed
    /// value is non-empty.
    /// </summary>
    public const string ChaveReimpressao = "SITEF_REIMPRESSAO";

    // Chaves do contrato de DadosProvedor (ver a doc-comment da interface).
    public const string ChaveDocumento = "SITEF_DOC";
    /// <summary>
    /// Together with SITEF_DOC, this date identifies the SiTef document; both are compared as exact
    /// strings with the coupon and date of pending items, and a record missing either one is
    /// treated as having no document.
    /// </summary>
    public const string ChaveData = "SITEF_DATA";
    /// <summary>
    /// Fiscal time of the document; wherever it is empty, the current clock time from
    /// DocumentoSiTef.Hora is used instead.
    /// </summary>
    public const string ChaveHora = "SITEF_HORA";
    /// <summary>
    /// Stored as an integer in invariant culture; readers parse it with NumberStyles.None and fall
    /// back to FuncaoDaCobranca of the transaction type when parsing fails.
    /// </summary>
    public const string ChaveFuncao = "SITEF_FUNCAO";
    /// <summary>
    /// Store and terminal of the configuration that created the record; OutroTerminal compares them
    /// with the current configuration before the opening check finalizes anything.
    /// </summary>
    public const string ChaveLoja = "SITEF_LOJA";
    public const string ChaveTerminal = "SITEF_TERMINAL";
    /// <summary>
    /// Payment number from tag 161; when present it lets one payment be finalized inside a document
    /// shared by several payments.
    /// </summary>
    public const string ChaveIdPagamento = "SITEF_IDPAG";
    /// <summary>
    /// Modality from tag 100; for the Pagamento function an approved modality not starting with
    /// GrupoVoucher is undone.
    /// </summary>
    public const string ChaveModalidade = "SITEF_MODALIDADE";
    /// <summary>
    /// This key and the ones below are filled by PreencherAprovada from tags 105, 133, 158, 131,
    /// 107 or 106, 4249, 132, 951 and 156, and each is written only when its tag came back.
    /// </summary>
    public const string ChaveDataHoraHost = "SITEF_DATAHORA";
    public const string ChaveNsuSiTef = "SITEF_NSU_SITEF";
    public const string ChaveRedeCodigo = "SITEF_REDE_COD";
    public const string ChaveInstituicao = "SITEF_INSTITUICAO";
    public const string ChaveCarteira = "SITEF_CARTEIRA";
    public const string ChaveE2E = "SITEF_E2E";
    public const string ChaveTipoCartao = "SITEF_TIPO_CARTAO";
    public const string ChaveBandeiraNfce = "SITEF_BANDEIRA_NFCE";
    public const string ChaveNomeInstituicao = "SITEF_NOME_INSTITUICAO";

    /// <summary>
    /// Marca do <c>Finaliza</c> no próprio registro: começando por <c>1</c>, já confirmado; senão, já desfeito.
    /// </summary>
    public const string ChaveFinalizada = "SITEF_FIN";

    /// <summary>
    /// Grupo da modalidade (tag 100) do voucher: o voucher aprovado em outra modalidade é desfeito.
    /// </summary>
    public const string GrupoVoucher = "03";

    /// <summary>
    /// Turned into a ConfiguracaoCliSiTef by ParametrosCliSiTef.Montar on every operation, so a
    /// refused configuration stops that operation before the DLL is touched.
    /// </summary>
    private readonly ConfiguracaoTef _config;
    private readonly LogTef _log;
    /// <summary>
    /// Called by Linha on first use; if it throws, the caller turns the exception into a refusal,
    /// and because _linha stays null the next operation tries again.
    /// </summary>
    private readonly Func<LinhaCliSiTef> _obterLinha;
    /// <summary>
    /// Clock used to label generated documents and to supply the fiscal time when a record or
    /// pending item has none.
    /// </summary>
    private readonly Func<DateTime> _agora;
    /// <summary>
    /// Journal used by JornalDe for transactions that have no journal registered in _jornais.
    /// </summary>
    private readonly JornalTef _jornalPadrao;
    /// <summary>
    /// Journal of each transaction, keyed by id; filled by ConsultarAsync and AdministrativoAsync
    /// and read by FinalizarPagamentoAsync to look for other records of the same document.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, JornalTef> _jornais = new();

    // Último motivo de Indeterminada da ConsultarAsync, por transação.
    private readonly ConcurrentDictionary<Guid, string> _motivosDaConsulta = new();

    // A linha e os diretórios são preguiçosos: a DLL só sobe no primeiro uso.
    private readonly object _trava = new();
    private DocumentoFiscalSiTef? _documentoAtual;
    /// <summary>
    /// The CliSiTef line, cached after the first successful call of the factory.
    /// </summary>
    private LinhaCliSiTef? _linha;
    /// <summary>
    /// Document generator; built from the line's working directory, so it needs the line to be
    /// loaded first.
    /// </summary>
    private DocumentoSiTef? _documentos;
    /// <summary>
    /// Approved transactions of this process, appended under _trava by RegistrarAprovadaAsync;
    /// HaCartaoAbertoNoDocumento looks here for approved ones without SITEF_FIN on a given coupon
    /// and date.
    /// </summary>
    private readonly List<TransacaoTef> _cartoes = new();

    /// <summary>Cria o provedor do SiTef.</summary>
    /// <param name="config">A configuração deste terminal.</param>
    /// <param name="log">O log de bordo do TEF.</param>
    /// <param name="linha">A linha da DLL. Preguiçosa: só é obtida no primeiro uso.</param>
    /// <param name="agora">O relógio do terminal, para rotular o documento gerado.</param>
    /// <param name="jornal">O journal das transações sem journal próprio.</param>
    public SiTefProvider(
        ConfiguracaoTef config,
        LogTef log,
        Func<LinhaCliSiTef> linha,
        Func<DateTime>? agora = null,
        JornalTef? jornal = null)
    {
        // The three required dependencies are checked here, so a null one fails construction
        // rather than the first TEF call.
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _obterLinha = linha ?? throw new ArgumentNullException(nameof(linha));
        // Without an injected clock, the local time of the machine is used.
        _agora = agora ?? (() => DateTime.Now);
        // Journal used when no per-transaction journal was registered.
        _jornalPadrao = jornal ?? new JornalTef(null, null);
    }

    /// <inheritdoc />
    public ProvedorTef Provedor => ProvedorTef.SiTef;

    /// <summary>O PDV imprime o comprovante do SiTef na sua impressora.</summary>
    public bool ImprimeComprovanteNoPdv => true;

    /// <summary>
    /// The first read calls the factory; callers read this property inside a try block, because the
    /// DLL load may throw.
    /// </summary>
    private LinhaCliSiTef Linha => _linha ??= _obterLinha();

    /// <summary>
    /// Reading this property also loads the line through Linha, so it shares the same try blocks in
    /// the callers.
    /// </summary>
    private DocumentoSiTef Documentos => _documentos ??= new DocumentoSiTef(Linha.DiretorioTrabalho, _agora);

    /// <summary>
    /// Falls back to the default journal when neither ConsultarAsync nor AdministrativoAsync
    /// registered one for this id.
    /// </summary>
    private JornalTef JornalDe(TransacaoTef transacao)
        => _jornais.TryGetValue(transacao.Id, out var jornal) ? jornal : _jornalPadrao;

    /// <summary>Espaço sem quebra (U+00A0), entre o símbolo da moeda e o valor.</summary>
    public static readonly string EspacoSemQuebra = '\u00A0'.ToString();

    // Nome da bandeira pelo código do campo 951.
    private static readonly IReadOnlyDictionary<string, string> NomePorTBand = new Dictionary<string, string>
    {
        ["01"] = "VISA",
        ["02"] = "MASTERCARD",
        ["03"] = "AMERICAN EXPRESS",
        ["04"] = "SOROCRED",
        ["05"] = "DINERS",
        ["06"] = "ELO",
        ["07"] = "HIPERCARD",
        ["08"] = "AURA",
        ["09"] = "CABAL",
    };

    // Nome da bandeira pelo tipo de cartão do campo 132.
    private static readonly IReadOnlyDictionary<string, string> NomePorTipoCartao = new Dictionary<string, string>
    {
        ["00001"] = "VISA",
        ["00002"] = "MASTERCARD",
        ["00004"] = "AMERICAN EXPRESS",
        ["00011"] = "JCB",
        ["10014"] = "DISCOVERY",
        ["20001"] = "MAESTRO",
        ["20002"] = "VISA ELECTRON",
        ["20137"] = "TELENET",
    };

    /// <summary>
    /// O nome da bandeira no retorno da captura: pelo código do campo 951, pelo próprio 951 quando ele já
    /// vem por extenso, pelo tipo de cartão do 132 e, por fim, pelo 156.
    /// </summary>
    public static string Bandeira(string? campo951, string? campo132, string? campo156)
    {
        // The 951 code is trimmed and looked up first; for example, "06" gives ELO directly.
        var chave = (campo951 ?? "").Trim();
        if (NomePorTBand.TryGetValue(chave, out var nome))
            return nome;

        // A non-empty 951 with any non-digit character, such as "ELO DEBITO", is already a name
        // and is returned as it is; an unknown numeric code such as "99" falls through to tag 132.
        if (chave.Length > 0 && !chave.All(char.IsAsciiDigit))
            return chave;

        // Second try: the card type of tag 132, for example "00002" gives MASTERCARD.
        if (NomePorTipoCartao.TryGetValue((campo132 ?? "").Trim(), out var rede))
            return rede;

        // Last try: the trimmed tag 156, which is empty when that tag is absent too.
        return (campo156 ?? "").Trim();
    }

    /// <summary>
    /// The NSU sentence is appended only for a non-blank NSU; the opening check passes the record's
    /// NSU, or null when the pending item had no record.
    /// </summary>
    public static string FraseRealizadaComSucesso(string? nsu)
        => "Transação T.E.F. realizada com sucesso. Para reimpressão, favor solicitar o último cupom."
            + (string.IsNullOrWhiteSpace(nsu) ? "" : $" NSU: {nsu.Trim()}.");

    /// <summary>O cancelamento administrativo confirmado, com o NSU.</summary>
    public static string FraseCancelamentoConfirmado(string? nsu)
        => "Cancelamento TEF confirmado no SiTef."
            + (string.IsNullOrWhiteSpace(nsu) ? "" : $" NSU: {nsu.Trim()}.");

    /// <summary>
    /// A value that ValorSiTef.LerCentavos reads as cents is shown in pt-BR money format, for
    /// example 123456 cents becomes 1.234,56; any other value is shown as its trimmed raw text.
    /// </summary>
    public static string FrasePendenteDesfeita(string cupom, string valorOriginal)
        => $"Transação TEF pendente do cupom {(cupom ?? "").Trim()} (R${EspacoSemQuebra}"
            + (ValorSiTef.LerCentavos(valorOriginal) is { } centavos
                ? ((decimal)centavos / 100).ToString("#,##0.00", CultureInfo.GetCultureInfo("pt-BR"))
                : (valorOriginal ?? "").Trim())
            + ") foi desfeita.";

    /// <summary>
    /// Sent once per record in the opening check, even when more than two pending items match that
    /// record.
    /// </summary>
    public static string FraseCobrancasIguaisNoTerminal(string cupom)
        => $"Há duas cobranças iguais pendentes no mesmo cupom {cupom} do SiTef: não dá para saber qual é a da transação registrada, e nenhuma foi tratada.";

    /// <summary>Há cartão aprovado, ainda sem <c>Finaliza</c>, neste documento?</summary>
    private bool HaCartaoAbertoNoDocumento(DocumentoFiscalSiTef? documento)
        => documento is not null && _cartoes.Any(c =>
            c.Estado == EstadoTransacaoTef.Aprovada &&
            !c.DadosProvedor.ContainsKey(ChaveFinalizada) &&
            Dado(c, ChaveDocumento) == documento.CupomFiscal &&
            Dado(c, ChaveData) == documento.DataFiscal);

    /// <summary>
    /// Order matters: the record is filled, marked Aprovada and added to _cartoes before the
    /// discount and modality checks, so a payment that is then undone still went through those
    /// steps first.
    /// </summary>
    private async Task<ResultadoCobrancaTef> RegistrarAprovadaAsync(
        TransacaoTef transacao,
        JornalTef jornal,
        ResultadoCapturaCliSiTef resultado,
        ConfiguracaoCliSiTef configuracao,
        LinhaCliSiTef linha,
        FuncaoCliSiTef funcao,
        CancellationToken ct)
    {
        // Copies the capture tags into DadosProvedor and the transaction fields before any check
        // reads them.
        PreencherAprovada(transacao, resultado);

        transacao.Estado = EstadoTransacaoTef.Aprovada;
        // _cartoes is a plain list shared by calls, so it is changed only under _trava.
        lock (_trava) _cartoes.Add(transacao);

        // A journal write that fails does not undo the approval; it is only logged, and the charge
        // goes on.
        try { await jornal.GravarAsync(transacao, ct); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _log.Registrar(transacao.Id, $"SITEF journal da aprovada falhou: {ex.Message}"); }

        _log.Registrar(transacao.Id, $"SITEF APROVADA valor {transacao.ValorAprovado:0.00} parcelas {transacao.ParcelasAprovadas} " +
                                     $"161 '{Dado(transacao, ChaveIdPagamento)}' modalidade '{Dado(transacao, ChaveModalidade)}' " +
                                     $"rede '{transacao.Rede}' nsu '{transacao.Nsu}' nsu sitef '{Dado(transacao, ChaveNsuSiTef)}' " +
                                     $"aut '{transacao.CodigoAutorizacao}' bandeira '{transacao.Bandeira}' cnpj '{transacao.CnpjCredenciadora}'");

        // Aprovada com desconto (tag 4029): o PDV desfaz o pagamento.
        var desconto = ValorSiTef.LerCentavos(resultado.Resposta.Ultimo(4029));
        // An approval with a positive 4029 discount is undone; for example Valor 50.00 with 500
        // cents gives "aprovou R$ 45,00, abaixo do valor pedido (R$ 50,00)".
        if (desconto is > 0)
        {
            // pt-BR formatting puts a comma before the cents and dots between thousands in the
            // on-screen text.
            var ptBr = CultureInfo.GetCultureInfo("pt-BR");
            return await DesfazerNaCobrancaAsync(transacao, configuracao, linha,
                $"desconto de {desconto} centavo(s) no 4029",
                $"O SiTef aprovou R$ {(transacao.Valor - (decimal)desconto.Value / 100).ToString("#,##0.00", ptBr)}, " +
                $"abaixo do valor pedido (R$ {transacao.Valor.ToString("#,##0.00", ptBr)})");
        }

        // O voucher aprovado fora do grupo do voucher é desfeito.
        if (funcao == FuncaoCliSiTef.Pagamento)
        {
            // With the Pagamento function, a missing tag 100 only logs an anomaly and keeps the
            // approval, while a modality such as "01" (not starting with "03") is undone.
            var modalidade = Dado(transacao, ChaveModalidade);
            if (modalidade.Length == 0)
                _log.Registrar(transacao.Id, "SITEF ANOMALIA: voucher aprovado sem o 100 (modalidade)");
            else if (!modalidade.StartsWith(GrupoVoucher, StringComparison.Ordinal))
                return await DesfazerNaCobrancaAsync(transacao, configuracao, linha,
                    $"modalidade {modalidade} no voucher",
                    $"O SiTef aprovou uma modalidade que não é voucher ({modalidade})");
        }

        // The approved result carries the last CliSiTef message captured by PreencherAprovada.
        return new ResultadoCobrancaTef(SituacaoTef.Aprovada, transacao.Mensagem);
    }

    /// <summary>
    /// A aprovada fora do combinado é desfeita pelo PDV, só este pagamento.
    /// </summary>
    private async Task<ResultadoCobrancaTef> DesfazerNaCobrancaAsync(
        TransacaoTef transacao, ConfiguracaoCliSiTef configuracao, LinhaCliSiTef linha, string motivoLog, string motivoTela)
    {
        // Only this payment is finalized with 0; other payments of the same document are handled
        // by FinalizarPagamentoAsync's shared-document rules.
        _log.Registrar(transacao.Id, $"SITEF aprovada com {motivoLog}: desfazendo so' este pagamento");
        // CancellationToken.None keeps the undo from being abandoned if the caller cancels the
        // charge.
        var desfeita = await FinalizarPagamentoAsync(transacao, false, configuracao, linha, CancellationToken.None);

        // A successful undo turns the charge into Negada; a failed undo gives Indeterminada and
        // keeps the record for the next check.
        return desfeita.Ok
            ? new ResultadoCobrancaTef(SituacaoTef.Negada, $"{motivoTela}: a transação foi desfeita. {FraseNaoEfetuada}")
            : new ResultadoCobrancaTef(SituacaoTef.Indeterminada,
                $"{motivoTela}, e não foi possível desfazê-la ({desfeita.Mensagem}). {FrasePosChecagemImpossivel}");
    }

    /// <summary>
    /// Handles a capture that was not approved: without a post-check request it is simply Negada;
    /// with one, the document's pending items are checked before deciding.
    /// </summary>
    private async Task<ResultadoCobrancaTef> NaoAprovadaAsync(
        TransacaoTef transacao,
        JornalTef jornal,
        ResultadoCapturaCliSiTef resultado,
        ConfiguracaoCliSiTef configuracao,
        LinhaCliSiTef linha,
        FuncaoCliSiTef funcao)
    {
        var mensagem = resultado.Mensagem;
        _log.Registrar(transacao.Id, $"SITEF nao aprovada: {resultado.Classificacao} retorno {resultado.Retorno?.ToString(CultureInfo.InvariantCulture) ?? "nenhum"}" +
                                     $"{(resultado.PedePosChecagem ? " (pos-checagem)" : "")} - {mensagem}");

        if (!resultado.PedePosChecagem)
        {
            // Only when Inicia returned -1 and the capture loop never began is
            // DesmarcarConfiguracaoAsync called; every other case without a post-check just
            // returns Negada.
            if (resultado.RetornoDoInicia == -1 && !resultado.LacoComecou)
                await linha.DesmarcarConfiguracaoAsync(transacao.Id);
            return new ResultadoCobrancaTef(SituacaoTef.Negada, mensagem);
        }

        // Pós-checagem: guarda o 161 que a captura trouxe e confere as pendências do documento.
        var idPagamento = resultado.Resposta.Ultimo(161);
        // A non-blank 161 from the capture is kept in a fresh copy of DadosProvedor, so the
        // post-check can target that payment.
        if (idPagamento is not null && idPagamento.Trim().Length > 0)
            transacao.DadosProvedor = new Dictionary<string, string>(transacao.DadosProvedor) { [ChaveIdPagamento] = idPagamento.Trim() };

        var cupom = Dado(transacao, ChaveDocumento);
        var data = Dado(transacao, ChaveData);
        var hora = Dado(transacao, ChaveHora);
        // The post-check receives a delegate that works out, on demand, how many other records of
        // the document are open and which 161s they own.
        var posChecagem = await new PendenciasCliSiTef(linha, configuracao, _log).PosChecarAsync(
            cupom, data, hora, () => RegistrosDoDocumentoAsync(jornal, transacao), transacao, jornal);

        // A digital wallet sale that failed after its loop began also has the DLL messages
        // discharged; the outcome is only logged.
        if (funcao == FuncaoCliSiTef.VendaCarteiraDigital && resultado.LacoComecou)
        {
            var descarga = await linha.DescarregarMensagensAsync(CancellationToken.None);
            _log.Registrar(transacao.Id, "SITEF PIX interrompido: DescarregaMensagens -> " +
                (descarga.ChegouNaDll ? descarga.Retorno.ToString(CultureInfo.InvariantCulture) : descarga.Mensagem));
        }

        // DesfezSobra and any other ending map to Negada; only Impossivel leaves the charge
        // Indeterminada, with the check-later sentence appended.
        return posChecagem.Desfecho switch
        {
            DesfechoPosChecagem.DesfezSobra => new ResultadoCobrancaTef(SituacaoTef.Negada, Juntar(mensagem, FraseNaoEfetuada)),
            DesfechoPosChecagem.Impossivel => new ResultadoCobrancaTef(SituacaoTef.Indeterminada, Juntar(mensagem, FrasePosChecagemImpossivel)),
            _ => new ResultadoCobrancaTef(SituacaoTef.Negada, mensagem),
        };
    }

    /// <summary>
    /// Grava no registro os campos do retorno da captura aprovada.
    /// </summary>
    public static void PreencherAprovada(TransacaoTef transacao, ResultadoCapturaCliSiTef resultado)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(resultado);

        var resposta = resultado.Resposta;
        // Works on a copy of the dictionary and assigns it back at the end, so any entry already
        // in DadosProvedor stays unless a returned tag replaces it.
        var dados = new Dictionary<string, string>(transacao.DadosProvedor);

        // Campo gives "" for a missing tag; Guardar writes nothing for a missing tag, so the
        // earlier value of that key is kept.
        string Campo(int tipoCampo) => (resposta.Ultimo(tipoCampo) ?? "").Trim();
        void Guardar(string chave, int tipoCampo)
        {
            if (resposta.Ultimo(tipoCampo) is { } valor) dados[chave] = valor.Trim();
        }

        Guardar(ChaveIdPagamento, 161);
        Guardar(ChaveModalidade, 100);
        Guardar(ChaveDataHoraHost, 105);
        Guardar(ChaveNsuSiTef, 133);
        Guardar(ChaveRedeCodigo, 158);
        Guardar(ChaveInstituicao, 131);
        // A carteira vem no 107; sem ele, no 106.
        if (resposta.Ultimo(107) is { } carteiraPorTipo)
            dados[ChaveCarteira] = carteiraPorTipo.Trim();
        else
            Guardar(ChaveCarteira, 106);
        Guardar(ChaveTipoCartao, 132);
        Guardar(ChaveBandeiraNfce, 951);
        Guardar(ChaveNomeInstituicao, 156);
        Guardar(ChaveE2E, 4249);

        transacao.DadosProvedor = dados;

        // NSU, authorization and network are always assigned here, as empty strings when their
        // tags are missing.
        transacao.Nsu = Campo(134);
        transacao.CodigoAutorizacao = Campo(135);
        transacao.Rede = Campo(156);
        // Only ASCII digits are kept, so "12.345.678/0001-90" becomes "12345678000190".
        transacao.CnpjCredenciadora = new string(Campo(950).Where(char.IsAsciiDigit).ToArray());

        transacao.Bandeira = Bandeira(resposta.Ultimo(951), resposta.Ultimo(132), resposta.Ultimo(156));

        // NumberStyles.None accepts only digits after the trim; "03" gives 3, while "0", "" or
        // "-1" give 0.
        transacao.ParcelasAprovadas = int.TryParse(Campo(505), NumberStyles.None, CultureInfo.InvariantCulture, out var parcelas) && parcelas > 0
            ? parcelas
            : 0;

        // A positive tag 130 is added as cash back: Valor 100.00 with 2000 cents gives
        // ValorAprovado 120.00; a missing or zero tag leaves the requested value.
        var cashBack = ValorSiTef.LerCentavos(resposta.Ultimo(130)) ?? 0L;
        transacao.ValorAprovado = transacao.Valor + (cashBack > 0 ? cashBack / 100m : 0m);

        // Receipt copies and message come from the capture result, for the PDV to print.
        transacao.ViaCliente = resultado.Vias.Cliente;
        transacao.ViaEstabelecimento = resultado.Vias.Estabelecimento;
        transacao.Mensagem = resultado.UltimaMensagemCliSiTef;
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacaoTef> ConfirmarAsync(TransacaoTef transacao, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        // Confirmation goes through the same finalize path as undoing, with confirma set to true.
        return await FinalizarComConfiguracaoAsync(transacao, confirma: true, ct);
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacaoTef> DesfazerAsync(TransacaoTef transacao, ITelaTef tela, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(tela);

        // Any refusal from the finalize path is returned unchanged, with no notice shown.
        var resultado = await FinalizarComConfiguracaoAsync(transacao, confirma: false, ct);
        if (!resultado.Ok)
            return resultado;

        // A screen that throws while showing the notice does not turn a completed undo into a
        // failure.
        try { await tela.AvisarAsync(FraseNaoEfetuada); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }

        return new ResultadoOperacaoTef(true, FraseNaoEfetuada, false, false, true);
    }

    /// <summary>Finaliza o pagamento desta transação: confirma ou desfaz só o que ela trouxe.</summary>
    private async Task<ResultadoOperacaoTef> FinalizarComConfiguracaoAsync(
        TransacaoTef transacao, bool confirma, CancellationToken ct)
    {
        // A refused configuration stops here, with its reason, before the DLL is loaded.
        var path = ParametrosCliSiTef.Montar(_config);
        if (!path.Ok)
            return new ResultadoOperacaoTef(false, path.Recusa);

        LinhaCliSiTef linha;
        try
        {
            // The first use loads the DLL; a load failure becomes a refusal instead of an
            // exception.
            linha = Linha;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new ResultadoOperacaoTef(false, $"Não foi possível iniciar o TEF SiTef: {ex.Message}");
        }

        return await FinalizarPagamentoAsync(transacao, confirma, path.Configuracao, linha, ct);
    }

    /// <summary>
    /// Steps in order: needs a document, skips when SITEF_FIN or the process cache already
    /// finalized it, counts pending items, restricts a shared document to its 161, and only then
    /// calls Finaliza.
    /// </summary>
    private async Task<ResultadoOperacaoTef> FinalizarPagamentoAsync(
        TransacaoTef transacao, bool confirma, ConfiguracaoCliSiTef configuracao, LinhaCliSiTef linha, CancellationToken ct)
    {
        var acao = confirma ? "Finaliza(1)" : "Finaliza(0)";
        var cupom = Dado(transacao, ChaveDocumento);
        var data = Dado(transacao, ChaveData);
        var hora = Dado(transacao, ChaveHora);
        // Without coupon and date there is nothing to address in SiTef, so nothing is sent and the
        // result is a refusal.
        if (cupom.Length == 0 || data.Length == 0)
        {
            _log.Registrar(transacao.Id, $"SITEF {acao} sem documento: nada feito");
            return new ResultadoOperacaoTef(false, FraseSemDocumento);
        }
        // A missing fiscal time is replaced by the current clock time.
        if (hora.Length == 0)
            hora = DocumentoSiTef.Hora(_agora());

        // The SITEF_FIN mark decides: a value starting with '1' means already confirmed, any other
        // value means already undone.
        if (transacao.DadosProvedor.TryGetValue(ChaveFinalizada, out var finalizada))
            return JaFinalizada(transacao, confirma, finalizada.StartsWith('1'), $"{ChaveFinalizada} {finalizada}");

        // A blank 161 counts as absent; the payment is then finalized by document rather than by
        // payment number.
        var numero = transacao.DadosProvedor.TryGetValue(ChaveIdPagamento, out var id) && id.Trim().Length > 0 ? id.Trim() : null;
        var pendencias = new PendenciasCliSiTef(linha, configuracao, _log);
        // JaFinalizado reports finalizations made earlier in this process for the same coupon,
        // date and 161.
        if (numero is not null && pendencias.JaFinalizado(cupom, data, numero, out var confirmado))
            return JaFinalizada(transacao, confirma, confirmado, "ja' finalizado neste processo");

        var contagem = await pendencias.ContarAsync(cupom, data, transacao.Id, ct);
        if (!contagem.ChegouNaDll)
            return Falhou(transacao, acao, "a contagem nao chegou na DLL", contagem.Mensagem);
        // A document with no pending items needs no Finaliza and counts as success.
        if (PendenciasCliSiTef.SemPendencia(contagem.Retorno))
        {
            _log.Registrar(transacao.Id, $"SITEF {acao} dispensado: o documento {cupom} nao tem pendencia ({contagem.Retorno})");
            return ResultadoOperacaoTef.Sucesso;
        }
        // Negative counts are DLL errors and are shown with their text from ConstantesCliSiTef.
        if (contagem.Retorno < 0)
            return Falhou(transacao, acao, $"a contagem devolveu {contagem.Retorno}", ConstantesCliSiTef.TextoDoRetorno(contagem.Retorno));

        // Documento com outros registros (ou journal ilegível): só o pagamento pelo 161 é finalizado.
        var (outros, ilegivel) = await OutrosRegistrosDoDocumentoAsync(JornalDe(transacao), transacao);
        var compartilhado = ilegivel || outros.Count > 0;
        // Finalizing a shared document without a 161 could affect other payments, so the record is
        // kept for the check instead.
        if (numero is null && compartilhado)
            return Falhou(transacao, acao, "sem o 161 e com o documento compartilhado",
                "A transação TEF não tem o número do pagamento (161) e o documento SiTef é de mais de um pagamento: ela fica registrada para a conferência.");

        // For a shared document, the 131 query checks that this 161 is still pending; when it is
        // not, no Finaliza is sent and the result is success.
        if (compartilhado)
        {
            var consulta = await pendencias.ConsultarDocumentoAsync(cupom, data, hora, transacao.Id, ct);
            if (!consulta.Ok)
                return Falhou(transacao, acao, "a funcao 131 falhou", consulta.Falha);
            if (!consulta.Pendente(numero!))
            {
                _log.Registrar(transacao.Id, $"SITEF {acao} dispensado: o 161 {numero} nao esta' mais pendente");
                return ResultadoOperacaoTef.Sucesso;
            }
        }

        _log.Registrar(transacao.Id, $"SITEF {acao} cupom {cupom} data {data} hora {hora}" +
                                     (numero is null ? " (documento exclusivo)" : $" 161 {numero}"));
        // The number may be null here only for a document that is not shared; Finaliza then acts
        // on the whole document.
        var finaliza = await pendencias.FinalizarAsync(confirma, cupom, data, hora, numero, transacao, JornalDe(transacao), ct);
        if (!finaliza.ChegouNaDll)
            return Falhou(transacao, acao, "o Finaliza nao voltou", finaliza.Mensagem);

        return ResultadoOperacaoTef.Sucesso;
    }

    /// <summary>
    /// The same direction counts as success with no DLL call; the opposite direction is refused,
    /// for example asking to confirm a record whose SITEF_FIN starts with '0' gives "já foi
    /// desfeita".
    /// </summary>
    private ResultadoOperacaoTef JaFinalizada(TransacaoTef transacao, bool confirma, bool confirmado, string fonte)
    {
        if (confirmado == confirma)
        {
            _log.Registrar(transacao.Id, $"SITEF Finaliza({(confirma ? 1 : 0)}) sem DLL: {fonte}");
            return ResultadoOperacaoTef.Sucesso;
        }

        _log.Registrar(transacao.Id, $"SITEF Finaliza({(confirma ? 1 : 0)}) recusado: {fonte}");
        return new ResultadoOperacaoTef(false, confirmado
            ? "A transação TEF já foi confirmada no SiTef: estorne no TEF ADM."
            : "A transação TEF já foi desfeita no SiTef.");
    }

    /// <summary>
    /// Logs the internal reason and returns the screen message as a failed result.
    /// </summary>
    private ResultadoOperacaoTef Falhou(TransacaoTef transacao, string acao, string motivoLog, string mensagem)
    {
        _log.Registrar(transacao.Id, $"SITEF {acao} nao feito: {motivoLog}");
        return new ResultadoOperacaoTef(false, mensagem);
    }

    /// <summary>
    /// Gives null when the journal is unreadable; otherwise the count of other records still
    /// approved without SITEF_FIN and the set of their non-blank 161s.
    /// </summary>
    private async Task<RegistrosDoDocumentoSiTef?> RegistrosDoDocumentoAsync(JornalTef jornal, TransacaoTef transacao)
    {
        var (outros, ilegivel) = await OutrosRegistrosDoDocumentoAsync(jornal, transacao);
        if (ilegivel)
            return null;

        var abertos = outros.Count(o => o.Estado == EstadoTransacaoTef.Aprovada && !o.DadosProvedor.ContainsKey(ChaveFinalizada));
        var numeros = outros.Select(o => Dado(o, ChaveIdPagamento).Trim())
            .Where(n => n.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        return new RegistrosDoDocumentoSiTef(abertos, numeros);
    }

    /// <inheritdoc />
    public Task<ResultadoOperacaoTef> EstornarPorIdAsync(TransacaoTef transacao, ITelaTef tela, CancellationToken ct)
        => Task.FromResult(new ResultadoOperacaoTef(false, FraseEstornoPorId));

    /// <inheritdoc />
    public async Task<SituacaoTef> ConsultarAsync(TransacaoTef transacao, JornalTef jornal, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(jornal);

        // Registers the journal so that later finalizations of this transaction look for other
        // records in the same one.
        _jornais[transacao.Id] = jornal;
        // O motivo da Indeterminada é por chamada.
        _motivosDaConsulta.TryRemove(transacao.Id, out _);
        var estado = await ConsultarInternoAsync(transacao, jornal, ct);
        _log.Registrar(transacao.Id, $"SITEF consulta: {estado}" + (_motivosDaConsulta.TryGetValue(transacao.Id, out var motivo) ? $" - {motivo}" : ""));
        return estado;
    }

    /// <summary>Último motivo de <see cref="SituacaoTef.Indeterminada"/> da consulta desta transação.</summary>
    public string? MotivoDaConsulta(Guid transacao)
        => _motivosDaConsulta.TryGetValue(transacao, out var motivo) ? motivo : null;

    /// <summary>
    /// Stores the reason that MotivoDaConsulta returns and that ConsultarAsync appends to its log
    /// line.
    /// </summary>
    private SituacaoTef Indeterminada(TransacaoTef transacao, string? motivo)
    {
        _motivosDaConsulta[transacao.Id] = motivo!;
        return SituacaoTef.Indeterminada;
    }

    /// <summary>
    /// Order of evidence: the SITEF_FIN mark, a missing document, configuration and DLL load, the
    /// process cache, the pending count, the administrative type, then the 131 query by 161 or by
    /// value and function.
    /// </summary>
    private async Task<SituacaoTef> ConsultarInternoAsync(TransacaoTef transacao, JornalTef jornal, CancellationToken ct)
    {
        // O Finaliza já feito decide a transação.
        if (transacao.DadosProvedor.TryGetValue(ChaveFinalizada, out var finalizada))
            return finalizada.StartsWith('1') ? SituacaoTef.Aprovada : SituacaoTef.Negada;

        var cupom = Dado(transacao, ChaveDocumento);
        var data = Dado(transacao, ChaveData);
        // A record without coupon or date is reported as Negada, since SiTef has nothing for it.
        if (cupom.Length == 0 || data.Length == 0)
            return SituacaoTef.Negada;

        var path = ParametrosCliSiTef.Montar(_config);
        if (!path.Ok)
            return Indeterminada(transacao, path.Recusa);

        LinhaCliSiTef linha;
        try
        {
            linha = Linha;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return Indeterminada(transacao, $"Não foi possível iniciar o TEF SiTef: {ex.Message}");
        }

        var pendencias = new PendenciasCliSiTef(linha, path.Configuracao, _log);
        var numero = Dado(transacao, ChaveIdPagamento).Trim();
        // The process cache answers without a DLL call: confirmed gives Aprovada and undone gives
        // Negada.
        if (numero.Length > 0 && pendencias.JaFinalizado(cupom, data, numero, out var confirmadaSemDll))
            return confirmadaSemDll ? SituacaoTef.Aprovada : SituacaoTef.Negada;

        var contagem = await pendencias.ContarAsync(cupom, data, transacao.Id, ct);
        if (!contagem.ChegouNaDll)
            return Indeterminada(transacao, contagem.Mensagem);
        // A document with no pending items means the payment did not go through, so Negada.
        if (PendenciasCliSiTef.SemPendencia(contagem.Retorno))
            return SituacaoTef.Negada;

        if (contagem.Retorno < 0)
            return Indeterminada(transacao, ConstantesCliSiTef.TextoDoRetorno(contagem.Retorno));

        // Registro de operação administrativa com o documento pendente.
        if (transacao.Tipo == TipoCobrancaTef.Administrativa)
            return SituacaoTef.Aprovada;

        // The 131 query needs a time; the current clock time replaces a missing one.
        var hora = Dado(transacao, ChaveHora);
        if (hora.Length == 0)
            hora = DocumentoSiTef.Hora(_agora());

        var consulta = await pendencias.ConsultarDocumentoAsync(cupom, data, hora, transacao.Id, ct);
        if (!consulta.Ok)
            return Indeterminada(transacao, consulta.Falha);

        // With a known 161, being pending means Aprovada and not being pending means Negada.
        if (numero.Length > 0)
            return consulta.Pendente(numero) ? SituacaoTef.Aprovada : SituacaoTef.Negada;

        // Sem o 161: a pendência é casada pelo valor e pela função, fora os pagamentos de outros registros
        // do documento e os já finalizados neste processo.
        var (outros, ilegivel) = await OutrosRegistrosDoDocumentoAsync(jornal, transacao);
        // Matching by value needs every other record's 161 to be readable, so an unreadable
        // journal makes the result Indeterminada.
        if (ilegivel)
            return Indeterminada(transacao, "Um registro TEF do journal está ilegível: não dá para saber de quem é cada pendência do cupom.");

        // These 161s are excluded from matching: those owned by other records of the document and
        // those finalized earlier in this process.
        var idsDosRegistros = outros.Select(o => Dado(o, ChaveIdPagamento).Trim())
            .Where(n => n.Length > 0)
            .Concat(consulta.Pendencias
                .Where(p => p.NumeroPagamento is not null && pendencias.JaFinalizado(cupom, data, p.NumeroPagamento, out _))
                .Select(p => p.NumeroPagamento!))
            .ToHashSet(StringComparer.Ordinal);

        // The stored function is preferred; when missing or not an integer, the function of the
        // charge type is used.
        var funcaoDoRegistro = int.TryParse(Dado(transacao, ChaveFuncao), NumberStyles.None, CultureInfo.InvariantCulture, out var funcao)
            ? (FuncaoCliSiTef)funcao
            : ParametrosCliSiTef.FuncaoDaCobranca(transacao.Tipo);
        // Rounds to whole cents, away from zero at the midpoint: 12.345 gives 1234.5 and then
        // 1235.
        var valorEmCentavos = (long)decimal.Round(transacao.Valor * 100, 0, MidpointRounding.AwayFromZero);
        var casamento = PendenciasCliSiTef.CasarPagamento(
            consulta.Pendencias, idsDosRegistros, valorEmCentavos, (int)funcaoDoRegistro);

        // Nenhum gives Negada and Ambiguo gives Indeterminada; only a single match goes on to
        // adopt that 161.
        switch (casamento.Casamento)
        {
            case CasamentoPagamentoSiTef.Nenhum:
                return SituacaoTef.Negada;
            case CasamentoPagamentoSiTef.Ambiguo:
                return Indeterminada(transacao, FraseCobrancasIguais);
        }

        // The matched 161 is written to the record, so the next query and finalize target that
        // payment directly.
        transacao.DadosProvedor = new Dictionary<string, string>(transacao.DadosProvedor) { [ChaveIdPagamento] = casamento.NumeroPagamento! };
        _log.Registrar(transacao.Id, $"SITEF consulta: a 131 casou o 161 {casamento.NumeroPagamento} (valor e funcao) - adotado");

        // The save uses CancellationToken.None; a failed write is only logged and the answer stays
        // Aprovada.
        try { await jornal.GravarAsync(transacao, CancellationToken.None); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _log.Registrar(transacao.Id, $"SITEF journal do 161 adotado falhou: {ex.Message}"); }

        return SituacaoTef.Aprovada;
    }

    /// <inheritdoc />
    public async Task<string?> LiberarDescarteAsync(TransacaoTef transacao, bool desfazerSemVenda, CancellationToken ct)
    {
        // Returns null to allow discarding the record, or a message giving the reason it is kept.
        ArgumentNullException.ThrowIfNull(transacao);

        // A record that already has SITEF_FIN is never discarded here.
        if (transacao.DadosProvedor.TryGetValue(ChaveFinalizada, out var finalizada))
        {
            _log.Registrar(transacao.Id, $"SITEF descarte recusado: o registro ja' tem {ChaveFinalizada} {finalizada}");
            return FraseJaFinalizada;
        }

        var cupom = Dado(transacao, ChaveDocumento);
        var data = Dado(transacao, ChaveData);
        if (cupom.Length == 0 || data.Length == 0)
            return null; // sem documento fiscal: nada a conferir no SiTef

        var path = ParametrosCliSiTef.Montar(_config);
        if (!path.Ok)
            return path.Recusa;

        LinhaCliSiTef linha;
        try
        {
            linha = Linha;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return $"Não foi possível iniciar o TEF SiTef: {ex.Message}";
        }

        // A count is enough here: without pending items in the document the discard is allowed.
        var contagem = await new PendenciasCliSiTef(linha, path.Configuracao, _log)
            .ContarAsync(cupom, data, transacao.Id, ct);

        if (!contagem.ChegouNaDll)
            return $"Não foi possível conferir a transação no SiTef: {contagem.Mensagem}";
        // No pending items left in SiTef means nothing would be lost by removing the record.
        if (PendenciasCliSiTef.SemPendencia(contagem.Retorno))
        {
            _log.Registrar(transacao.Id, $"SITEF descarte liberado: o documento {cupom} nao tem pendencia ({contagem.Retorno})");
            return null;
        }
        if (contagem.Retorno < 0)
            return $"Não foi possível conferir a transação no SiTef: {ConstantesCliSiTef.TextoDoRetorno(contagem.Retorno)}";

        // A live pending item with a recorded sale must be confirmed by the check, so the discard
        // is refused.
        if (ComVenda(transacao))
        {
            _log.Registrar(transacao.Id, $"SITEF descarte recusado: pendencia viva e venda gravada");
            return FraseDescarteComVenda;
        }

        // The undo only runs when the caller asks for it and the 161 is known; otherwise the
        // record waits for the next opening check.
        if (!desfazerSemVenda || Dado(transacao, ChaveIdPagamento).Trim().Length == 0)
            return "O SiTef ainda tem pendência neste cupom: o registro só pode ser descartado depois que " +
                   "ela for desfeita (próxima abertura do PDV).";

        // An undo that succeeds allows the discard; one that fails returns its message and keeps
        // the record.
        var desfeita = await FinalizarPagamentoAsync(transacao, confirma: false, path.Configuracao, linha, ct);
        return desfeita.Ok ? null : $"O desfazimento no SiTef falhou: {desfeita.Mensagem}";
    }

    /// <summary>A transação já está ligada a uma venda gravada?</summary>
    public static bool ComVenda(TransacaoTef transacao)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        // Either the sale-linked ending or a positive sale code counts as having a sale.
        return transacao.Desfecho == DesfechoTef.VinculadaVenda || transacao.CodVenda > 0;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> TratarPendenciasDoTerminalAsync(
        JornalTef jornal, int codEmpresa, int codLoja, int numCaixa, IReadOnlySet<Guid> protegidas, CancellationToken ct)
    {
        // Returns the messages for the operator; configuration, DLL-load and processing errors
        // become messages or log entries instead of exceptions.
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(protegidas);

        var mensagens = new List<string>();
        var path = ParametrosCliSiTef.Montar(_config);
        if (!path.Ok)
        {
            // A refused configuration is only logged and gives no message, so the check just does
            // not run.
            _log.Registrar(null, $"SITEF 130 nao rodou: configuracao recusada - {path.Recusa}");
            return mensagens;
        }

        LinhaCliSiTef linha;
        DocumentoSiTef documentos;
        try
        {
            // The line and the document generator are loaded together, since the generator needs
            // the line's directory.
            linha = Linha;
            documentos = Documentos;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Registrar(null, $"SITEF 130: a linha da CliSiTef nao subiu: {ex.Message}");
            mensagens.Add($"Não foi possível conferir as transações pendentes do SiTef: {ex.Message}");
            return mensagens;
        }

        try
        {
            // Any error during processing becomes a message; the finally block below still runs.
            await TratarPendenciasAsync(jornal, codEmpresa, codLoja, numCaixa, protegidas, path.Configuracao, linha, documentos, mensagens, ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Registrar(null, $"SITEF 130 erro: {ex.GetType().Name}: {ex.Message}");
            mensagens.Add($"Não foi possível conferir as transações pendentes do SiTef: {ex.Message}");
        }
        finally
        {
            // A conferência termina descarregando as mensagens da DLL.
            var retorno = await linha.DescarregarMensagensAsync(ct);
            // The discharge result is logged as its numeric return when the call reached the DLL,
            // otherwise as its message.
            _log.Registrar(null, $"SITEF boot: DescarregaMensagens -> {(retorno.ChegouNaDll ? retorno.Retorno.ToString(CultureInfo.InvariantCulture) : retorno.Mensagem)}");
        }

        return mensagens;
    }

    /// <summary>
    /// A conferência da abertura: a 130 lista as pendências do terminal e cada uma é casada com os registros
    /// do journal antes de ser confirmada, desfeita ou deixada para a recuperação.
    /// </summary>
    private async Task TratarPendenciasAsync(
        JornalTef jornal, int codEmpresa, int codLoja, int numCaixa, IReadOnlySet<Guid> protegidas,
        ConfiguracaoCliSiTef configuracao, LinhaCliSiTef linha, DocumentoSiTef documentos,
        List<string> mensagens, CancellationToken ct)
    {
        DocumentoFiscalSiTef documentoDoTerminal;
        // A new terminal document is generated for the 130 query; file and overflow errors stop
        // the check with a message.
        try { documentoDoTerminal = documentos.Novo(numCaixa); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException)
        {
            _log.Registrar(null, $"SITEF 130 nao rodou: documento nao gerado - {ex.Message}");
            mensagens.Add($"Não foi possível conferir as transações pendentes do SiTef: {ex.Message}");
            return;
        }

        var pendenciasCliSiTef = new PendenciasCliSiTef(linha, configuracao, _log);
        // The 130 query lists the pending items of the whole terminal; a failure becomes a message
        // and nothing is finalized.
        var consulta = await pendenciasCliSiTef.ConsultarTerminalAsync(
            documentoDoTerminal, DocumentoSiTef.Hora(_agora()), ct);
        if (!consulta.Ok)
        {
            mensagens.Add($"Não foi possível conferir as transações pendentes do SiTef: {consulta.Falha}");
            return;
        }

        if (consulta.Pendencias.Count == 0)
            return;

        // Os registros do SiTef abertos e do histórico; journal ilegível deixa a conferência incerta.
        List<TransacaoTef> registros;
        bool incerto;
        try
        {
            // Open and history records are merged and filtered to SiTef, keeping the first entry
            // of each id, which comes from the open list when an id is in both.
            var abertas = await jornal.ListarAbertasAsync(codEmpresa, codLoja, ct);
            var doHistorico = await jornal.ListarHistoricoAsync(codEmpresa, codLoja, 2, ct);
            registros = abertas.Transacoes.Concat(doHistorico).Where(t => t.Provedor == ProvedorTef.SiTef)
                .GroupBy(t => t.Id).Select(g => g.First()).ToList();
            // Any warning from the open list (an unreadable record) makes the check uncertain,
            // which blocks finalizing pending items without a record.
            incerto = abertas.Avisos.Count > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // When the journal cannot be read at all, nothing can match and the whole check is
            // uncertain.
            registros = new List<TransacaoTef>();
            incerto = true;
        }

        // Each pending item is matched once up front, so ambiguity can be judged over all items
        // before any Finaliza is sent.
        var casamentos = consulta.Pendencias
            .Select(p =>
            {
                var casado = CasarComRegistro(p, registros, out var porValor);
                return (Pendencia: p, Registro: casado, PorValor: porValor);
            })
            .ToList();

        // Um registro casado pelo valor com mais de uma pendência: nenhuma delas é tratada.
        var ambiguos = casamentos.Where(c => c.Registro is not null && c.PorValor)
            .GroupBy(c => c.Registro!.Id)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        // Makes sure each ambiguous record produces only one message.
        var avisadosAmbiguos = new HashSet<Guid>();

        // Documents already finalized without a 161 during this loop; a second pending item of the
        // same document is not finalized again.
        var documentosFinalizados = new HashSet<(string Cupom, string Data)>();
        foreach (var (pendencia, registro, _) in casamentos)
        {
            var cupom = pendencia.CupomFiscal ?? "";
            var data = pendencia.DataFiscal ?? "";
            var idPagamento = pendencia.NumeroPagamento;
            // Without coupon and date a pending item cannot be addressed, so it is skipped after
            // logging.
            if (cupom.Length == 0 || data.Length == 0)
            {
                _log.Registrar(null, "SITEF 130: pendencia sem cupom ou data - ignorada");
                continue;
            }

            // transacao is null exactly when no record matched; the next two checks skip matched
            // records that are not Concluida, with a message only for protected ones.
            var transacao = registro?.Id;
            // Registro aberto: a recuperação decide.
            if (registro?.Estado != EstadoTransacaoTef.Concluida && transacao is not null && protegidas.Contains(transacao.Value))
            {
                mensagens.Add($"Transação TEF {registro!.Descricao()} aguarda a recuperação fiscal da venda; ela " +
                    "será resolvida depois.");
                continue;
            }

            if (registro?.Estado != EstadoTransacaoTef.Concluida && transacao is not null)
            {
                _log.Registrar(transacao, $"SITEF 130: cupom {cupom} 161 {idPagamento ?? "sem"} e' de um registro aberto - a recuperacao decide (ja' avisou), a 130 nao finaliza");
                continue;
            }

            // A record matched by value from more than one pending item cannot be assigned, so
            // none of those items are finalized.
            if (registro is not null && ambiguos.Contains(registro.Id))
            {
                _log.Registrar(transacao, $"SITEF 130: cupom {cupom} 161 {idPagamento ?? "sem"} casa pelo valor e pela funcao com um registro que outra pendencia tambem casa - nao tratada");
                if (avisadosAmbiguos.Add(registro.Id))
                    mensagens.Add(FraseCobrancasIguaisNoTerminal(cupom));
                continue;
            }

            // A record made under another terminal or SiTef store is left alone and reported.
            if (registro is not null && OutroTerminal(registro, configuracao) is { } dono)
            {
                _log.Registrar(transacao, $"SITEF 130: cupom {cupom} e' do {dono} - nao tratada com a configuracao atual");
                mensagens.Add($"Há uma transação TEF pendente do cupom {cupom} no SiTef registrada com o {dono}: ela não é tratada com a configuração atual.");
                continue;
            }

            // Registro ou pendência já finalizados não voltam ao Finaliza.
            if (registro?.DadosProvedor.TryGetValue(ChaveFinalizada, out var ja) == true)
            {
                // A record with SITEF_FIN is never sent to Finaliza again.
                _log.Registrar(transacao, $"SITEF 130: cupom {cupom} 161 {idPagamento ?? "sem"} ja' tem {ChaveFinalizada} {ja} - retida, nao e' finalizada de novo");
                continue;
            }

            // With a 161 the cache is checked per payment; without one, per document.
            if (idPagamento is not null
                    ? pendenciasCliSiTef.JaFinalizado(cupom, data, idPagamento, out _)
                    : pendenciasCliSiTef.JaFinalizadoPorDocumento(cupom, data, out _))
            {
                _log.Registrar(transacao, $"SITEF 130: cupom {cupom} 161 {idPagamento ?? "(documento)"} ja' finalizado neste processo - retida, nao e' finalizada de novo");
                continue;
            }

            // An unmatched pending item is not touched while the journal is uncertain, since its
            // record may be the unreadable one.
            if (registro is null && incerto)
            {
                mensagens.Add($"Há uma transação TEF pendente do cupom {cupom} no SiTef, mas um registro TEF do PDV está ilegível: ela não foi tratada.");
                continue;
            }

            // An unmatched pending item whose document is not in the PDV's form is reported and
            // left alone.
            if (registro is null && !PendenciasCliSiTef.NoFormatoDoPdv(pendencia))
            {
                _log.Registrar(null, $"SITEF 130: cupom '{cupom}' data '{data}' fora da forma do documento do PDV - nao tratada");
                mensagens.Add($"Há uma transação TEF pendente no SiTef com o documento em formato inesperado (cupom {cupom}, data {data}): ela não foi tratada.");
                continue;
            }

            // Sem o 161, o documento só é finalizado uma vez e só quando ele é deste registro (ou de nenhum).
            if (idPagamento is null)
            {
                // Without a 161, Finaliza acts on the whole document: allowed for an unmatched
                // item only when no record uses the document, and for a matched one only when that
                // record is the only one; for example two records on coupon 100 block it.
                var registrosDoDocumento = registros.Count(t => Dado(t, ChaveDocumento) == cupom && Dado(t, ChaveData) == data);
                var fechamento = registro is null ? registrosDoDocumento == 0 : registrosDoDocumento == 1;
                // A repeat of a document already finalized in this loop is skipped silently; a
                // document that fails the record rule gives a message.
                if (!fechamento || !documentosFinalizados.Add((cupom, data)))
                {
                    if (fechamento)
                        continue;
                    mensagens.Add($"Há uma transação TEF pendente do cupom {cupom} no SiTef sem o número do pagamento: ela não foi tratada.");
                    continue;
                }
            }

            // Cancellation is checked before each Finaliza; items finalized earlier stay
            // finalized, and the rest wait for the next opening.
            if (ct.IsCancellationRequested)
            {
                mensagens.Add("A conferência das transações pendentes do SiTef não terminou a tempo: ela será refeita na próxima abertura do PDV.");
                return;
            }

            // Confirmation is chosen by ConfirmaNoBoot; every other pending item is undone.
            var confirma = ConfirmaNoBoot(pendencia, registro);
            // Time fallback: the pending item's time, then the record's stored time, then the
            // current clock when both are empty.
            var hora = (pendencia.HoraFiscal ?? "").Trim();
            if (hora.Length == 0)
                hora = registro is not null ? Dado(registro, ChaveHora) : DocumentoSiTef.Hora(_agora());
            if (hora.Length == 0)
                hora = DocumentoSiTef.Hora(_agora());

            _log.Registrar(transacao, $"SITEF 130: Finaliza({(confirma ? 1 : 0)}) cupom {cupom} data {data} 161 {idPagamento ?? "(documento)"} 211 {pendencia.FuncaoOriginal}" +
                                      (registro is null ? " - sem registro" : $" - registro {registro.Estado}/{registro.Desfecho}"));

            // The journal goes to FinalizarAsync only when there is a record for it to update.
            var resultado = await pendenciasCliSiTef.FinalizarAsync(confirma, cupom, data, hora, idPagamento, registro, registro is null ? null : jornal, ct);

            // A Finaliza that did not reach the DLL gives a failure message; otherwise the message
            // tells whether the item was confirmed, undone without a record, or undone with one.
            if (!resultado.ChegouNaDll)
                mensagens.Add($"Não foi possível tratar a transação TEF pendente do cupom {cupom}: {resultado.Mensagem}");
            else
                mensagens.Add(confirma ? FraseRealizadaComSucesso(registro?.Nsu) : registro is null ? FrasePendenteDesfeita(cupom, pendencia.ValorOriginal) : FraseNaoEfetuada);
        }
    }

    /// <summary>
    /// Qual é o registro do journal desta pendência: pelo documento fiscal e pelo número do pagamento (161)
    /// ou, sem ele, pela operação administrativa única ou pelo valor e pela função.
    /// </summary>
    public static TransacaoTef? CasarComRegistro(PendenciaCliSiTef pendencia, IReadOnlyList<TransacaoTef> registros)
        => CasarComRegistro(pendencia, registros, out _);

    /// <summary>
    /// Matching order: records of the same SiTef document, then the exact 161, then the only
    /// administrative record without 161, then the only non-administrative record without 161 with
    /// the same cents and function.
    /// </summary>
    private static TransacaoTef? CasarComRegistro(PendenciaCliSiTef pendencia, IReadOnlyList<TransacaoTef> registros, out bool porValor)
    {
        ArgumentNullException.ThrowIfNull(pendencia);
        ArgumentNullException.ThrowIfNull(registros);
        porValor = false;

        // Only SiTef records whose coupon and date equal the pending item's, with a null pending
        // field compared as "".
        var doDocumento = registros.Where(t => t.Provedor == ProvedorTef.SiTef &&
                                                Dado(t, ChaveDocumento) == (pendencia.CupomFiscal ?? "") &&
                                                Dado(t, ChaveData) == (pendencia.DataFiscal ?? "")).ToList();
        if (doDocumento.Count == 0)
            return null;

        var numero = pendencia.NumeroPagamento;
        if (numero is not null)
        {
            // A 161 match is exact after trimming the record's value.
            var porNumero = doDocumento.FirstOrDefault(t => Dado(t, ChaveIdPagamento).Trim() == numero);
            if (porNumero is not null)
                return porNumero;
        }

        // Only records without a 161 can still be matched by other means; one that owns a
        // different 161 is left out.
        var sobrantes = doDocumento.Where(t => Dado(t, ChaveIdPagamento).Trim().Length == 0).ToList();
        // A single administrative record without 161 is taken without comparing values; two or
        // more block this step.
        if (sobrantes.Count(t => t.Tipo == TipoCobrancaTef.Administrativa) == 1)
            return sobrantes.Single(t => t.Tipo == TipoCobrancaTef.Administrativa);
        // A record matches when the pending item's cents equal its rounded value and MesmaFuncao
        // accepts the pending item's function against the record's function or the one of its
        // type; a pending item without cents matches no record.
        var casando = sobrantes.Where(t => t.Tipo != TipoCobrancaTef.Administrativa &&
                                            pendencia.ValorEmCentavos is { } centavos &&
                                            centavos == (long)decimal.Round(t.Valor * 100, 0, MidpointRounding.AwayFromZero) &&
                                            PendenciasCliSiTef.MesmaFuncao(pendencia.FuncaoOriginal,
                                                int.TryParse(Dado(t, ChaveFuncao), NumberStyles.None, CultureInfo.InvariantCulture, out var funcao)
                                                    ? funcao
                                                    : (int)ParametrosCliSiTef.FuncaoDaCobranca(t.Tipo)))
            .ToList();
        // Zero or several matches give null, with porValor still false.
        if (casando.Count != 1)
            return null;

        // porValor lets the opening check find a record matched by value from more than one
        // pending item.
        porValor = true;
        return casando[0];
    }

    /// <summary>
    /// Empty stored fields count as the current configuration; for example terminal "T2" against a
    /// configured "T1" gives "terminal T2 e a loja SiTef " followed by the stored store.
    /// </summary>
    private static string? OutroTerminal(TransacaoTef registro, ConfiguracaoCliSiTef configuracao)
    {
        var terminal = Dado(registro, ChaveTerminal).Trim();
        var loja = Dado(registro, ChaveLoja).Trim();
        if ((terminal.Length == 0 || terminal == configuracao.IdTerminal) &&
            (loja.Length == 0 || loja == configuracao.IdLoja))
            return null;
        return $"terminal {terminal} e a loja SiTef {loja}";
    }

    /// <summary>Na conferência da abertura, confirma a pendência de venda gravada, de cancelamento ou de
    /// cancelamento administrativo; as demais são desfeitas.</summary>
    public static bool ConfirmaNoBoot(PendenciaCliSiTef pendencia, TransacaoTef? registro)
    {
        // A recorded sale confirms first; then a cancellation function of the pending item; then
        // an administrative record marked as cancellation; any other case is undone.
        ArgumentNullException.ThrowIfNull(pendencia);
        if (registro is not null && ComVenda(registro))
            return true;
        if (PendenciasCliSiTef.FuncaoDeCancelamento(pendencia.FuncaoOriginal))
            return true;
        return registro is not null && CancelamentoAdm(registro);
    }

    /// <summary>O registro é de uma operação administrativa marcada como cancelamento.</summary>
    public static bool CancelamentoAdm(TransacaoTef registro)
    {
        // Only the exact mark "1", after trimming, counts as a cancellation.
        ArgumentNullException.ThrowIfNull(registro);
        return registro.Tipo == TipoCobrancaTef.Administrativa
            && registro.DadosProvedor.TryGetValue(ChaveCancelamento, out var marca)
            && marca.Trim() == "1";
    }

    /// <summary>O registro é de uma operação administrativa marcada como reimpressão.</summary>
    public static bool ReimpressaoAdm(TransacaoTef registro)
    {
        // Any non-blank stored option code counts as a reprint.
        ArgumentNullException.ThrowIfNull(registro);
        return registro.Tipo == TipoCobrancaTef.Administrativa
            && registro.DadosProvedor.TryGetValue(ChaveReimpressao, out var cupom)
            && cupom.Trim().Length > 0;
    }

    /// <summary>Sem o registro da transação o TEF ADM não roda.</summary>
    public Task<ResultadoOperacaoTef> AdministrativoAsync(ITelaTef tela, CancellationToken ct)
        => Task.FromResult(new ResultadoOperacaoTef(false, FraseAdmSemJournal));

    /// <inheritdoc />
    public async Task<ResultadoCobrancaTef> AdministrativoAsync(TransacaoTef transacao, JornalTef jornal, ITelaTef tela, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(tela);

        // A refused configuration returns Negada before any record is written or anything is sent.
        var path = ParametrosCliSiTef.Montar(_config);
        if (!path.Ok)
        {
            _log.Registrar(transacao.Id, $"SITEF ADM configuracao recusada, nada enviado: {path.Recusa}");
            return new ResultadoCobrancaTef(SituacaoTef.Negada, path.Recusa);
        }
        var configuracao = path.Configuracao;

        LinhaCliSiTef linha;
        DocumentoSiTef documentos;
        try
        {
            // A line that fails to load gives Negada, with nothing sent and no record written.
            linha = Linha;
            documentos = Documentos;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, $"SITEF ADM: a linha da CliSiTef nao subiu: {ex.Message}");
            return new ResultadoCobrancaTef(SituacaoTef.Negada, $"Não foi possível iniciar o TEF SiTef: {ex.Message}");
        }

        // Registers the journal so that finalizing this record looks for other records in it.
        _jornais[transacao.Id] = jornal;

        DocumentoFiscalSiTef documento;
        string hora;
        try
        {
            // A new document with the current time; file and overflow errors give Negada with
            // nothing sent.
            documento = documentos.Novo(transacao.NumCaixa);
            hora = DocumentoSiTef.Hora(_agora());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException)
        {
            _log.Registrar(transacao.Id, $"SITEF ADM documento nao gerado, nada enviado: {ex.Message}");
            return new ResultadoCobrancaTef(SituacaoTef.Negada, $"Não foi possível gerar o documento do SiTef; nada foi enviado. Detalhe: {ex.Message}");
        }

        // O registro leva o documento fiscal, como na cobrança, e é gravado antes do Inicia.
        transacao.DadosProvedor = new Dictionary<string, string>(transacao.DadosProvedor)
        {
            [ChaveDocumento] = documento.CupomFiscal,
            [ChaveData] = documento.DataFiscal,
            [ChaveHora] = hora,
            [ChaveFuncao] = ((int)FuncaoCliSiTef.MenuGerencial).ToString(CultureInfo.InvariantCulture),
            [ChaveLoja] = configuracao.IdLoja,
            [ChaveTerminal] = configuracao.IdTerminal,
        };
        // The record, with its document, function, store and terminal, is saved before Inicia, so
        // a pending item left by a crash can be matched at the next opening; a failed save stops
        // the operation.
        try { await jornal.GravarAsync(transacao, ct); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, $"SITEF ADM journal falhou antes do Inicia, nada enviado: {ex.Message}");
            return new ResultadoCobrancaTef(SituacaoTef.Negada, $"Não foi possível registrar a operação do TEF ADM no disco; nada foi enviado ao SiTef. Detalhe: {ex.Message}");
        }

        // The homologation notice goes on a second line of the waiting text.
        var aguardo = TextoAguardo + (linha.EmHomologacao ? "\n" + TextoHomologacao : "");
        // The administrative flag and the two callbacks let the capture write the cancellation or
        // reprint mark to the journal while the loop is still running.
        var operacao = new OperacaoCliSiTef
        {
            Funcao = FuncaoCliSiTef.MenuGerencial,
            CupomFiscal = documento.CupomFiscal,
            DataFiscal = documento.DataFiscal,
            HoraFiscal = hora,
            Operador = "",
            ParamAdic = ParametrosCliSiTef.ParamAdic(FuncaoCliSiTef.MenuGerencial, 1),
            Administrativa = true,
            AoReceberCancelamento = () => MarcarNoLaco(jornal, transacao, ChaveCancelamento, "1"),
            AoReceberReimpressao = codigo => MarcarNoLaco(jornal, transacao, ChaveReimpressao, codigo.ToString(CultureInfo.InvariantCulture)),
            TextoDoAguardo = aguardo,
        };

        _log.Registrar(transacao.Id, $"SITEF ADM Inicia {(int)FuncaoCliSiTef.MenuGerencial} sem restricao " +
                                     $"cupom {documento.CupomFiscal} data {documento.DataFiscal} hora {hora} " +
                                     $"terminal {configuracao.IdTerminal} caixa {transacao.NumCaixa}");

        ResultadoCapturaCliSiTef resultado;
        try
        {
            // The waiting screen is closed in finally, so it also closes when the capture throws.
            await AbrirAguardoSemFalharAsync(tela, aguardo);
            resultado = await new CapturaCliSiTef(tela, _log, transacao.Id).ExecutarAsync(linha, configuracao, operacao);
        }
        finally
        {
            await FecharAguardoSemFalharAsync(tela);
        }

        // Only an approved capture goes on to the reprint or finalize path; any other result goes
        // through the not-approved path.
        if (resultado.Classificacao == ClassificacaoCliSiTef.Aprovada)
            return await AdmAprovadoAsync(transacao, jornal, resultado, configuracao, linha, ct);

        return await AdmNaoAprovadoAsync(transacao, resultado, configuracao, linha, ct);
    }

    /// <summary>Grava a marca da operação administrativa no registro do journal durante a captura.</summary>
    private void MarcarNoLaco(JornalTef jornal, TransacaoTef transacao, string chave, string valor)
    {
        // The callbacks are synchronous delegates, so the journal mark is waited on here; the log
        // line tells whether it was written.
        var marcada = jornal.MarcarAsync(transacao, chave, valor, default).GetAwaiter().GetResult();
        _log.Registrar(transacao.Id, $"SITEF ADM {chave}={valor} " + (marcada ? "gravada no journal" : "NAO gravada no journal"));
    }

    private async Task<ResultadoCobrancaTef> AdmAprovadoAsync(
        TransacaoTef transacao, JornalTef jornal, ResultadoCapturaCliSiTef resultado,
        ConfiguracaoCliSiTef configuracao, LinhaCliSiTef linha, CancellationToken ct)
    {
        // Fills the record from the capture before the reprint and cancellation checks read its
        // fields.
        PreencherAprovada(transacao, resultado);

        // Cancelamento pela marca ou pelas tags 110 a 112; reimpressão pelo código devolvido.
        var resposta = resultado.Resposta;
        // Cancellation comes from the mark set during the loop or from any of tags 110, 111 and
        // 112.
        var cancelamento = CancelamentoAdm(transacao) || resposta.Tem(110)
            || resposta.Tem(111) || resposta.Tem(112);
        // The first reprint code present in the response; none leaves opcao at its default, and
        // the checks below use opcao > 0.
        var opcao = ConstantesCliSiTef.CodigosDeReimpressao.FirstOrDefault(resposta.Tem);
        // A cancellation seen only through the tags is also written as the mark, so later opening
        // checks confirm it.
        if (cancelamento && !CancelamentoAdm(transacao))
            transacao.DadosProvedor = new Dictionary<string, string>(transacao.DadosProvedor) { [ChaveCancelamento] = "1" };
        _log.Registrar(transacao.Id, $"SITEF ADM retorno 0: {(cancelamento ? "cancelamento" : opcao > 0 ? $"reimpressao (opcao {opcao})" : "outra operacao")}" +
                                     $" nsu '{transacao.Nsu}' nsu sitef '{Dado(transacao, ChaveNsuSiTef)}' " +
                                     $"tipo comprovante '{(resposta.Ultimo(123) ?? "").Trim()}'");

        // A reprint that is not a cancellation closes the record as Confirmada with no Finaliza
        // and no journal write here.
        if (opcao > 0 && !cancelamento)
        {
            // A reimpressão fecha o registro sem Finaliza.
            transacao.Estado = EstadoTransacaoTef.Confirmada;
            _log.Registrar(transacao.Id, "SITEF ADM reimpressao: sem Finaliza");
            return new ResultadoCobrancaTef(SituacaoTef.Aprovada, transacao.Mensagem);
        }

        // The approved state is saved before Finaliza; a failed save is only logged.
        transacao.Estado = EstadoTransacaoTef.Aprovada;
        try { await jornal.GravarAsync(transacao, ct); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { _log.Registrar(transacao.Id, $"SITEF ADM journal da aprovada falhou: {ex.Message}"); }

        // Cancelamento ou qualquer outra operação de retorno 0: confirma.
        var finalizacao = await FinalizarPagamentoAsync(transacao, confirma: true, configuracao, linha, ct);
        // Without Finaliza the result is still Aprovada, but the record stays Aprovada for the
        // recovery to finish.
        if (!finalizacao.Ok)
        {
            _log.Registrar(transacao.Id, $"SITEF ADM sem Finaliza: o registro fica aberto para a recuperacao - {finalizacao.Mensagem}");
            return new ResultadoCobrancaTef(SituacaoTef.Aprovada, finalizacao.Mensagem);
        }

        // Only a cancellation replaces the message with the confirmation text and NSU.
        if (cancelamento)
            transacao.Mensagem = FraseCancelamentoConfirmado(transacao.Nsu);
        transacao.Estado = EstadoTransacaoTef.Confirmada;
        return new ResultadoCobrancaTef(SituacaoTef.Aprovada, transacao.Mensagem);
    }

    private async Task<ResultadoCobrancaTef> AdmNaoAprovadoAsync(
        TransacaoTef transacao, ResultadoCapturaCliSiTef resultado,
        ConfiguracaoCliSiTef configuracao, LinhaCliSiTef linha, CancellationToken ct)
    {
        // Mirrors NaoAprovadaAsync for the administrative function, but decides the post-check
        // case with a pending count.
        var mensagem = resultado.Mensagem;
        _log.Registrar(transacao.Id, $"SITEF ADM nao aprovado: {resultado.Classificacao} retorno {resultado.Retorno?.ToString(CultureInfo.InvariantCulture) ?? "nenhum"}" +
                                     $"{(resultado.PedePosChecagem ? " (pos-checagem)" : "")} - {mensagem}");

        if (!resultado.PedePosChecagem)
        {
            // As in NaoAprovadaAsync, only an Inicia return of -1 with no loop started calls
            // DesmarcarConfiguracaoAsync.
            if (resultado.RetornoDoInicia == -1 && !resultado.LacoComecou)
                await linha.DesmarcarConfiguracaoAsync(transacao.Id);
            return new ResultadoCobrancaTef(SituacaoTef.Negada, mensagem);
        }

        // Pós-checagem: sem pendência no documento é negada; senão fica para a recuperação.
        var contagem = await new PendenciasCliSiTef(linha, configuracao, _log)
            .ContarAsync(Dado(transacao, ChaveDocumento), Dado(transacao, ChaveData), transacao.Id, ct);
        // Only a count that reached the DLL and shows no pending items proves the operation did
        // not go through.
        if (contagem.ChegouNaDll && PendenciasCliSiTef.SemPendencia(contagem.Retorno))
            return new ResultadoCobrancaTef(SituacaoTef.Negada, mensagem);

        _log.Registrar(transacao.Id, "SITEF ADM nao aprovado com o documento pendente ou sem contagem (" +
                                     (contagem.ChegouNaDll ? contagem.Retorno.ToString(CultureInfo.InvariantCulture) : contagem.Mensagem) +
                                     "): fica para a recuperacao (D15)");
        // A pending document or a failed count leaves the operation Indeterminada for the
        // recovery.
        return new ResultadoCobrancaTef(SituacaoTef.Indeterminada, mensagem);
    }

    // --- Auxiliares -----------------------------------------------------------------------------

    private static string Dado(TransacaoTef transacao, string chave)
        => transacao.DadosProvedor.TryGetValue(chave, out var valor) ? valor ?? "" : "";

    /// <summary>
    /// A blank main message is replaced by the extra sentence; otherwise the two are joined on
    /// separate lines.
    /// </summary>
    private static string Juntar(string mensagem, string complemento)
        => string.IsNullOrWhiteSpace(mensagem) ? complemento : $"{mensagem.Trim()}\n{complemento}";

    /// <summary>"Aguarde…" aberto: falha de tela não aborta captura em curso nem o fechamento.</summary>
    private static async Task AbrirAguardoSemFalharAsync(ITelaTef tela, string texto)
    {
        // The true argument is passed to the screen unchanged; a screen error leaves the capture
        // running without a waiting screen.
        try { await tela.AbrirAguardoAsync(texto, true); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* notificação que falhou: sem aguardo */ }
    }

    private static async Task FecharAguardoSemFalharAsync(ITelaTef tela)
    {
        // A screen error while closing is ignored, so the capture result is still returned.
        try { await tela.FecharAguardoAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* tela já pode ter ido embora */ }
    }
}
