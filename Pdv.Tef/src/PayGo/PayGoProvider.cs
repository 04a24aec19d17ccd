/*
 * Runs PayGo TEF operations through the PGWebLib: sales, administrative and install operations,
 * and voids, each followed by a confirmation or undo. CobrarAsync builds the parameter list and
 * runs the operation on a LinhaPgWeb created lazily. It then hands approvals to
 * RegistrarAprovadaAsync, which fills the TransacaoTef, journals it and may reverse it at once.
 * Later calls to ConfirmarAsync, DesfazerAsync and CancelarConfirmadaAsync read the keys
 * GuardarChaves left in DadosProvedor. Void keys carry the CNC_ prefix so they sit beside the sale
 * keys without overwriting them. Wait-screen failures and journal write failures are swallowed or
 * only logged, so they never interrupt a running operation.
 */
using System.Globalization;

namespace Pdv.Tef.PayGo;

public sealed class PayGoProvider : ITefProvider
{
    /// <summary>
    /// Identification values sent as parameters 21, 22, 23 and 243 on every operation, through
    /// ParametrosObrigatorios.
    /// </summary>
    public const string NomeAplicacao = "IXBEMEX";
    public const string VersaoAplicacao = "1";
    public const string SoftwareHouse = "IXBEMEX SOFTWARE LTDA";
    public const string DadosAdicionais4 = "ACBrTEFPGWebAPI 1.0.1";
    /// <summary>
    /// Currency code sent as parameter 38 whenever an amount is sent.
    /// </summary>
    public const string MoedaReal = "986";
    public const string TextoAguardo = "Transação TEF em andamento: siga as instruções do PIN-pad.";
    public const string FraseSoWindows = "O TEF PayGo só funciona no Windows.";
    public const string FraseEstornoPorId = "O PayGo não estorna pagamentos pelo PDV: estorne a transação no TEF ADM.";
    public const string FraseAdmNaoDisponivel = "O TEF ADM do PayGo roda pelas Funções de Caixa.";
    public const string TextoAguardoAdm = "TEF ADM em andamento: siga as instruções do PayGo.";
    /// <summary>Pergunta feita quando o ADM retorna -2498 (ponto de captura nao instalado).</summary>
    public const string FraseInstalarAgora = "O PayGo ainda não está instalado neste caixa.\n\nFazer a instalação agora? Tenha em mãos o ponto de captura, o CNPJ e a senha técnica.";
    /// <summary>
    /// Fallback operator text that TextoDoOperador returns when the library sends no message in
    /// Info 66.
    /// </summary>
    public const string TextoTransacaoFinalizada = "TRANSACAO FINALIZADA";
    public const string FraseSemChaves = "A transação TEF não tem os dados de confirmação do PayGo (REQNUM/NSU).";
    /// <summary>
    /// DadosProvedor keys, each filled by GuardarChaves from a fixed Info id. The first five form
    /// the ChavesConfirmacaoPgWeb used to confirm, undo or reverse.
    /// </summary>
    public const string ChaveReqNum = "REQNUM";
    public const string ChaveLocRef = "AUTLOCREF";
    public const string ChaveExtRef = "AUTEXTREF";
    public const string ChaveVirtMerch = "VIRTMERCH";
    public const string ChaveAuthSyst = "AUTHSYST";
    public const string ChaveCnfReq = "CNFREQ";
    public const string ChaveDataHora = "DATETIME";
    public const string ChaveDataHoraHost = "AUTDATETIME";
    public const string ChaveTipoCartao = "CARDTYPE";
    public const string ChaveAutMerchId = "AUTMERCHID";
    public const string ChaveFinanciamento = "FINTYPE";
    /// <summary>
    /// Only the marker "1" is stored under this key when Info 8055 is non-empty; the QR content
    /// itself is not kept.
    /// </summary>
    public const string ChaveQrCode = "QRCODE";
    /// <summary>Prefixo que separa no DadosProvedor as chaves do cancelamento das chaves da venda.</summary>
    public const string PrefixoCancelamento = "CNC_";

    private readonly ConfiguracaoTef _config;
    private readonly LogTef _log;
    /// <summary>
    /// Factory for the line. It is called at most once successfully, on first use of Linha.
    /// </summary>
    private readonly Func<LinhaPgWeb> _obterLinha;

    /// <summary>
    /// Cached line. It stays null until the factory returns without throwing.
    /// </summary>
    private LinhaPgWeb? _linha;

    public PayGoProvider(ConfiguracaoTef config, LogTef log, Func<LinhaPgWeb> linha)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _obterLinha = linha ?? throw new ArgumentNullException(nameof(linha));
    }

    public ProvedorTef Provedor => ProvedorTef.PayGo;

    public bool ImprimeComprovanteNoPdv => true;

    /// <summary>
    /// If the factory throws, nothing is cached and the next access tries again. CobrarAsync and
    /// AdministrativoAsync catch that failure; the confirm, undo, void and pendency methods let it
    /// propagate.
    /// </summary>
    private LinhaPgWeb Linha => _linha ??= _obterLinha();

    /// <summary>
    /// Starts from 140, adds 16 for the reduced customer copy and 256 when QR display is on. With
    /// both options on the result is 140 + 16 + 256 = 412.
    /// </summary>
    public static int CapacidadesDaAutomacao(ConfiguracaoTef config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var capacidades = 140;
        if (config.ImprimirViaClienteReduzida) capacidades += 16;
        if (config.ExibicaoQrCode > 0) capacidades += 256;
        return capacidades;
    }

    /// <summary>
    /// Returns a new list on each call, so callers can append their own parameters without
    /// affecting others.
    /// </summary>
    public static List<ParametroPgWeb> ParametrosObrigatorios(ConfiguracaoTef config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var parametros = new List<ParametroPgWeb>
        {
            new(21, NomeAplicacao),
            new(22, VersaoAplicacao),
            new(23, SoftwareHouse),
            new(36, CapacidadesDaAutomacao(config).ToString(CultureInfo.InvariantCulture)),
            new(243, DadosAdicionais4),
        };
        // Parameter 32592 is only sent for ExibicaoQrCode 2 or 3. A value of 3 sends "2", a value
        // of 2 sends "1", and 0 or 1 sends nothing.
        if (config.ExibicaoQrCode > 1) parametros.Add(new(32592, config.ExibicaoQrCode == 3 ? "2" : "1"));
        return parametros;
    }

    /// <summary>Parametros da venda. Null: forma de pagamento que nao passa pelo TEF.</summary>
    public static List<ParametroPgWeb>? ParametrosDaVenda(ConfiguracaoTef config, TipoCobrancaTef tipo, decimal valor)
    {
        // Credit, debit and voucher share parameter 41 with different codes, while Pix uses
        // parameter 7969 instead. Any other type yields null.
        ParametroPgWeb? msg = tipo switch
        {
            TipoCobrancaTef.Credito => new ParametroPgWeb(41, "01"),
            TipoCobrancaTef.Debito => new ParametroPgWeb(41, "02"),
            TipoCobrancaTef.Voucher => new ParametroPgWeb(41, "04"),
            TipoCobrancaTef.Pix => new ParametroPgWeb(7969, "8"),
            _ => null,
        };
        // Null tells the caller that this payment type does not go through the TEF. CobrarAsync
        // turns it into a refusal.
        if (msg is null) return null;
        var parametros = ParametrosObrigatorios(config);
        parametros.Add(msg.Value);
        parametros.AddRange(ParametrosDeValor(valor));
        return parametros;
    }

    /// <summary>
    /// Scales the amount to two decimal places and rounds half away from zero. For example, 12.345
    /// becomes 1234.5, which rounds to 1235 and is returned as "1235".
    /// </summary>
    public static string Centavos(decimal valor) =>
        Convert.ToInt64(Math.Round(valor * 100, 0, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);

    private static IEnumerable<ParametroPgWeb> ParametrosDeValor(decimal valor)
    {
        // A zero or negative amount yields no amount parameters at all, so the operation is sent
        // without 37, 38 and 39.
        if (valor <= 0) yield break;
        // Parameter 39 set to "2" declares two decimal places. This matches Centavos and the
        // default exponent ValorDaDll uses when it reads Info 39 back.
        yield return new(39, "2");
        yield return new(37, Centavos(valor));
        yield return new(38, MoedaReal);
    }

    // ------------------------------ Cobranca TEF ------------------------------

    public async Task<ResultadoCobrancaTef> CobrarAsync(TransacaoTef transacao, JornalTef jornal, ITelaTef tela, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(tela);
        // Returns before touching the line, so the library is never loaded off Windows.
        if (!OperatingSystem.IsWindows()) return new ResultadoCobrancaTef(SituacaoTef.Negada, FraseSoWindows);
        // Built before the line is obtained, so an unsupported payment type is refused without
        // starting the library.
        var parametros = ParametrosDaVenda(_config, transacao.Tipo, transacao.Valor);
        if (parametros is null) return new ResultadoCobrancaTef(SituacaoTef.Negada, "Esta forma de pagamento não passa pelo TEF.");
        _log.Registrar(transacao.Id, $"PAYGO CRT {transacao.Tipo} valor {transacao.Valor:0.00} " +
            $"AUTCAP {CapacidadesDaAutomacao(_config)} caixa {transacao.NumCaixa}");
        LinhaPgWeb linha;
        // Linha runs the factory on first use. A failure there becomes a refusal, with the
        // exception text shown to the operator.
        try { linha = Linha; }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, "PAYGO a linha da PGWebLib nao subiu: " + e.Message);
            return new ResultadoCobrancaTef(SituacaoTef.Negada, "Não foi possível iniciar o TEF PayGo: " + e.Message);
        }
        ResultadoPgWeb resultado;
        try
        {
            // The wait screen opens before the operation and closes in the finally block, even
            // when ExecutarTransacaoAsync throws.
            await AbrirAguardoSemFalharAsync(tela, TextoAguardo);
            resultado = await linha.ExecutarTransacaoAsync(33, parametros, tela, transacao.Id);
        }
        finally { await FecharAguardoSemFalharAsync(tela); }
        // Keys are stored even when the result is not approved. A blank Info never erases a key
        // already present.
        GuardarChaves(transacao, resultado);
        if (resultado.Aprovada) return await RegistrarAprovadaAsync(transacao, jornal, resultado, ct);
        _log.Registrar(transacao.Id, "PAYGO CRT nao aprovado: " + ConstantesPgWeb.NomeRetorno(resultado.Retorno) + (resultado.Mensagem.Length > 0 ? " - " + resultado.Mensagem : ""));
        // Return -2599 carries the host pendency keys, so the caller can later pass them to
        // ResolverPendenciaDoHostAsync. Other refusals carry none.
        return resultado.Retorno == -2599
            ? new ResultadoCobrancaTef(SituacaoTef.Negada, resultado.Mensagem, resultado.MensagemExibida, PendenciaDoHost(resultado))
            : new ResultadoCobrancaTef(SituacaoTef.Negada, resultado.Mensagem, resultado.MensagemExibida);
    }

    /// <summary>
    /// Grava a transacao aprovada no journal antes de qualquer confirmacao. Se o valor aprovado passar do pedido,
    /// a transacao e desfeita (REV_ABORT).
    /// </summary>
    private async Task<ResultadoCobrancaTef> RegistrarAprovadaAsync(TransacaoTef transacao, JornalTef jornal,
        ResultadoPgWeb resultado, CancellationToken ct)
    {
        // PreencherAprovada stores the keys again, which is harmless because GuardarChaves only
        // overwrites with non-blank values.
        PreencherAprovada(transacao, resultado, _config.ImprimirViaClienteReduzida);
        transacao.Estado = EstadoTransacaoTef.Aprovada;
        // The approval is journaled before any confirmation, so a crash afterwards leaves an
        // Aprovada record to recover from. A write failure is only logged.
        try { await jornal.GravarAsync(transacao, ct); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, "PAYGO journal da aprovada falhou: " + e.Message);
        }
        _log.Registrar(transacao.Id, $"PAYGO APROVADA valor {transacao.ValorAprovado:0.00} parcelas {transacao.ParcelasAprovadas} " +
            $"rede '{transacao.Rede}' nsu '{transacao.Nsu}' aut '{transacao.CodigoAutorizacao}' " +
            $"bandeira '{transacao.Bandeira}' cnpj '{transacao.CnpjCredenciadora}' " +
            $"reqnum '{Dado(transacao, ChaveReqNum)}' cnfreq '{Dado(transacao, ChaveCnfReq)}'");
        // The 0.005 margin absorbs rounding. With a requested amount of 10.00, an approval of
        // 10.01 triggers the reversal, while 10.004 does not.
        if (transacao.ValorAprovado > transacao.Valor + 0.005m)
        {
            // Status 274737 is the one logged as REV_ABORT. It uses the sale keys just stored.
            var desfazer = await Linha.ConfirmarAsync(274737u, Chaves(transacao), transacao.Id);
            _log.Registrar(transacao.Id, "PAYGO aprovada ACIMA do pedido: REV_ABORT -> " + ConstantesPgWeb.NomeRetorno(desfazer.Retorno));
            // Only an approved reversal turns the result into a refusal. When the reversal is not
            // approved, execution continues to the approved return below.
            if (desfazer.Aprovada) return new ResultadoCobrancaTef(SituacaoTef.Negada,
                $"O TEF aprovou R$ {transacao.ValorAprovado.ToString("#,##0.00", CultureInfo.GetCultureInfo("pt-BR"))}, acima do valor " +
                $"pedido (R$ {transacao.Valor.ToString("#,##0.00", CultureInfo.GetCultureInfo("pt-BR"))}): a transação foi desfeita.");
        }
        return new ResultadoCobrancaTef(SituacaoTef.Aprovada, transacao.Mensagem);
    }

    /// <summary>Preenche os dados e as vias da transacao aprovada a partir da resposta da PGWebLib.</summary>
    public static void PreencherAprovada(TransacaoTef transacao, ResultadoPgWeb resultado, bool viaClienteReduzida)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(resultado);
        GuardarChaves(transacao, resultado);
        // Info 69 feeds both the NSU here and AUTEXTREF in GuardarChaves. Info 53 likewise feeds
        // both Rede and AUTHSYST.
        transacao.Nsu = resultado.Info(69).Trim();
        transacao.CodigoAutorizacao = resultado.Info(70).Trim();
        transacao.Rede = resultado.Info(53).Trim();
        // The acquirer CNPJ is looked up from the network name just read.
        transacao.CnpjCredenciadora = RedesPayGo.CnpjDaRede(transacao.Rede);
        var bandeira = resultado.Info(75).Trim();
        // Info 75 is preferred for the card brand, with Info 196 used only when 75 is blank.
        transacao.Bandeira = bandeira.Length > 0 ? bandeira : resultado.Info(196).Trim();
        // NumberStyles.None rejects signs and inner spaces. For example, "03" gives 3, while "0",
        // "-1" or "x" give 0.
        transacao.ParcelasAprovadas = int.TryParse(resultado.Info(60).Trim(),
            NumberStyles.None, CultureInfo.InvariantCulture, out var parcelas) && parcelas > 0 ? parcelas : 0;
        // The amount and its exponent come back as separate strings and are combined by
        // ValorDaDll.
        transacao.ValorAprovado = ValorDaDll(resultado.Info(37), resultado.Info(39));
        var vias = ViasPayGo.Montar(resultado.Dados, viaClienteReduzida);
        transacao.ViaCliente = vias.Cliente;
        transacao.ViaEstabelecimento = vias.Estabelecimento;
        // The operator message comes from Info 66, formatted by CapturaPgWeb.TextoDeTela; this may
        // leave it empty.
        transacao.Mensagem = CapturaPgWeb.TextoDeTela(resultado.Info(66));
    }

    public static decimal ValorDaDll(string valor, string expoente)
    {
        // An empty, signed or non-numeric amount returns 0 rather than throwing.
        if (!long.TryParse((valor ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var emCentavos)) return 0m;
        // The exponent must parse to 0 through 4; anything else, including blank, falls back to 2.
        // For example, ("1050", "2") gives 10.50, ("1050", "") gives 10.50, and ("1050", "7") also
        // gives 10.50.
        var casas = int.TryParse((expoente ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var e) && e is >= 0 and <= 4 ? e : 2;
        var divisor = 1m;
        // Builds 10 to the power of casas in decimal arithmetic, so the division is exact.
        for (var i = 0; i < casas; i++) divisor *= 10;
        return emCentavos / divisor;
    }

    /// <summary>
    /// The prefix separates namespaces in the same dictionary: empty for the sale or ADM, CNC_ for
    /// the void.
    /// </summary>
    private static void GuardarChaves(TransacaoTef transacao, ResultadoPgWeb resultado, string prefixo = "")
    {
        void Guardar(string chave, ushort info)
        {
            var valor = resultado.Info(info).Trim();
            // Blank values are skipped, so a later result without a field keeps the value stored
            // earlier.
            if (valor.Length > 0) transacao.DadosProvedor[prefixo + chave] = valor;
        }
        Guardar(ChaveReqNum, 50);
        Guardar(ChaveLocRef, 68);
        Guardar(ChaveExtRef, 69);
        Guardar(ChaveVirtMerch, 54);
        Guardar(ChaveAuthSyst, 53);
        Guardar(ChaveCnfReq, 67);
        Guardar(ChaveDataHora, 49);
        Guardar(ChaveDataHoraHost, 72);
        Guardar(ChaveTipoCartao, 41);
        Guardar(ChaveAutMerchId, 56);
        Guardar(ChaveFinanciamento, 59);
        if (resultado.Info(8055).Trim().Length > 0) transacao.DadosProvedor[prefixo + ChaveQrCode] = "1";
    }
    /// <summary>
    /// A missing key or a null value both read as an empty string, so callers can test Length
    /// directly.
    /// </summary>
    private static string Dado(TransacaoTef transacao, string chave) => transacao.DadosProvedor.TryGetValue(chave, out var v) ? v ?? "" : "";

    /// <summary>Chaves de confirmacao de um dicionario PayGo por prefixo: uma venda ou o cancelamento da mesma transacao (CNC_).</summary>
    public static ChavesConfirmacaoPgWeb Chaves(TransacaoTef transacao, string prefixo = "")
    {
        ArgumentNullException.ThrowIfNull(transacao);
        // Constructor order is ReqNum, LocRef, ExtRef, VirtMerch, AuthSyst, the same order
        // PendenciaDoHost and ResolverPendenciaDoHostAsync use.
        return new ChavesConfirmacaoPgWeb(Dado(transacao, prefixo + ChaveReqNum), Dado(transacao, prefixo + ChaveLocRef),
            Dado(transacao, prefixo + ChaveExtRef), Dado(transacao, prefixo + ChaveVirtMerch), Dado(transacao, prefixo + ChaveAuthSyst));
    }

    /// <summary>
    /// At least one of REQNUM, AUTEXTREF or AUTLOCREF is needed; VIRTMERCH and AUTHSYST alone do
    /// not count.
    /// </summary>
    private static bool SemChaves(ChavesConfirmacaoPgWeb chaves) => chaves.ReqNum.Length == 0 && chaves.ExtRef.Length == 0 && chaves.LocRef.Length == 0;

    private static PendenciaHostTef PendenciaDoHost(ResultadoPgWeb resultado)
    {
        // The pendency keys come from the result itself rather than from DadosProvedor, and each
        // one is trimmed.
        var chaves = ChavesConfirmacaoPgWeb.DaPendencia(resultado);
        return new PendenciaHostTef(chaves.ReqNum.Trim(), chaves.LocRef.Trim(), chaves.ExtRef.Trim(), chaves.VirtMerch.Trim(), chaves.AuthSyst.Trim());
    }

    public async Task<ResultadoOperacaoTef> ConfirmarAsync(TransacaoTef transacao, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        var chaves = Chaves(transacao);
        if (SemChaves(chaves)) return new ResultadoOperacaoTef(false, FraseSemChaves);
        // During recovery the confirmation uses status 12833, the same code
        // ResolverPendenciaDoHostAsync logs as CNF_MANU_AUT. Otherwise it uses 289.
        var status = transacao.EmRecuperacao ? 12833u : 289u;
        var resultado = await Linha.ConfirmarAsync(status, chaves, transacao.Id, ct);
        _log.Registrar(transacao.Id, "PAYGO CNF " + status + " -> " + ConstantesPgWeb.NomeRetorno(resultado.Retorno));
        if (resultado.Aprovada) return ResultadoOperacaoTef.Sucesso;
        // Return -2482 is counted as success, so confirming a transaction twice does not report an
        // error.
        if (resultado.Retorno == -2482)
        {
            _log.Registrar(transacao.Id, "PAYGO CNF: a PGWebLib diz ja' confirmada ou inexistente - conta como concluida");
            return ResultadoOperacaoTef.Sucesso;
        }
        return new ResultadoOperacaoTef(false, resultado.Mensagem);
    }

    public async Task<ResultadoOperacaoTef> DesfazerAsync(TransacaoTef transacao, ITelaTef tela, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        var chaves = Chaves(transacao);
        if (SemChaves(chaves)) return new ResultadoOperacaoTef(false, FraseSemChaves);
        // As with confirmation, the status differs between recovery and normal flow.
        var status = transacao.EmRecuperacao ? 536881u : 602417u;
        var resultado = await Linha.ConfirmarAsync(status, chaves, transacao.Id, ct);
        _log.Registrar(transacao.Id, "PAYGO desfazimento " + status + " -> " + ConstantesPgWeb.NomeRetorno(resultado.Retorno));
        if (resultado.Aprovada) return ResultadoOperacaoTef.Sucesso;
        // Unlike ConfirmarAsync, -2482 is not counted as success here. It fails with its own
        // message and with the extra flags set as shown.
        if (resultado.Retorno == -2482) return new ResultadoOperacaoTef(false,
            "A PGWebLib não reconhece a transação para desfazer (já confirmada ou inexistente).", false, false, false, null, true);
        return new ResultadoOperacaoTef(false, resultado.Mensagem);
    }

    /// <summary>
    /// Always refuses; reversals go through CancelarConfirmadaAsync or the ADM screen.
    /// </summary>
    public Task<ResultadoOperacaoTef> EstornarPorIdAsync(TransacaoTef transacao, ITelaTef tela, CancellationToken ct)
        => Task.FromResult(new ResultadoOperacaoTef(false, FraseEstornoPorId));

    /// <summary>
    /// The library is never queried. The answer comes only from the Estado already recorded, so
    /// Aprovada or Confirmada count as approved and anything else as refused.
    /// </summary>
    public Task<SituacaoTef> ConsultarAsync(TransacaoTef transacao, JornalTef jornal, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        var resolvida = transacao.Estado == EstadoTransacaoTef.Aprovada || transacao.Estado == EstadoTransacaoTef.Confirmada;
        if (resolvida) return Task.FromResult(SituacaoTef.Aprovada);
        _log.Registrar(transacao.Id, "PAYGO recuperacao: solicitada sem aprovacao registrada - negada");
        return Task.FromResult(SituacaoTef.Negada);
    }

    /// <summary>
    /// This overload always refuses; the ADM runs through the overload below, which takes a
    /// transaction and journal.
    /// </summary>
    public Task<ResultadoOperacaoTef> AdministrativoAsync(ITelaTef tela, CancellationToken ct)
        => Task.FromResult(new ResultadoOperacaoTef(false, FraseAdmNaoDisponivel));

    public async Task<ResultadoCobrancaTef> AdministrativoAsync(TransacaoTef transacao, JornalTef jornal, ITelaTef tela, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(tela);
        if (!OperatingSystem.IsWindows()) return new ResultadoCobrancaTef(SituacaoTef.Negada, FraseSoWindows);
        _log.Registrar(transacao.Id, $"PAYGO ADM (PWOPER_ADMIN) AUTCAP {CapacidadesDaAutomacao(_config)} " +
            $"caixa {transacao.NumCaixa}");
        LinhaPgWeb linha;
        try { linha = Linha; }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, "PAYGO ADM: a linha da PGWebLib nao subiu: " + e.Message);
            return new ResultadoCobrancaTef(SituacaoTef.Negada, "Não foi possível iniciar o TEF PayGo: " + e.Message);
        }
        var parametros = ParametrosObrigatorios(_config);
        // Operation 32 is the one logged as PWOPER_ADMIN.
        var resultado = await ExecutarAdmAsync(linha, 32, parametros, tela, transacao.Id);
        var msgExibida = resultado.MensagemExibida;
        // -2498 means the capture point is not installed. The operator is asked whether to
        // install, and a failed question counts as no.
        if (resultado.Retorno == -2498)
        {
            var confirmou = false;
            try { confirmou = await tela.PerguntarAsync(FraseInstalarAgora); } catch (Exception e) when (e is not OutOfMemoryException) { confirmou = false; }
            _log.Registrar(transacao.Id, "PAYGO ADM: ponto de captura nao instalado; o operador " + (confirmou ? "pediu" : "nao pediu") + " a instalacao (PWOPER_INSTALL)");
            // The question itself was shown to the operator, so the result is marked as displayed
            // even if no install runs.
            msgExibida = true;
            if (confirmou)
            {
                // Operation 1 is the install logged as PWOPER_INSTALL. It reuses the same
                // mandatory parameters, and its result replaces the ADM result.
                resultado = await ExecutarAdmAsync(linha, 1, parametros, tela, transacao.Id);
                msgExibida = resultado.MensagemExibida;
            }
        }
        GuardarChaves(transacao, resultado);
        // Refusals return -2599 pendency keys just as CobrarAsync does.
        if (!resultado.Aprovada)
        {
            _log.Registrar(transacao.Id, "PAYGO ADM nao aprovado: " + ConstantesPgWeb.NomeRetorno(resultado.Retorno) + (resultado.Mensagem.Length > 0 ? " - " + resultado.Mensagem : ""));
            return new ResultadoCobrancaTef(SituacaoTef.Negada, resultado.Mensagem, msgExibida,
                resultado.Retorno == -2599 ? PendenciaDoHost(resultado) : null);
        }
        var vias = ViasPayGo.Montar(resultado.Dados, _config.ImprimirViaClienteReduzida);
        transacao.ViaCliente = vias.Cliente;
        transacao.ViaEstabelecimento = vias.Estabelecimento;
        transacao.Nsu = resultado.Info(69).Trim();
        transacao.CodigoAutorizacao = resultado.Info(70).Trim();
        transacao.Rede = resultado.Info(53).Trim();
        transacao.Mensagem = TextoDoOperador(resultado);
        // Journaled as Aprovada before any confirmation, mirroring the sale flow.
        transacao.Estado = EstadoTransacaoTef.Aprovada;
        await GravarSemFalharAsync(jornal, transacao, "ADM aprovado", ct);
        _log.Registrar(transacao.Id, $"PAYGO ADM APROVADO rede '{transacao.Rede}' nsu '{transacao.Nsu}' aut '{transacao.CodigoAutorizacao}' " +
            $"reqnum '{Dado(transacao, ChaveReqNum)}' cnfreq '{Dado(transacao, ChaveCnfReq)}' " +
            $"via cliente {transacao.ViaCliente.Length} via estabelecimento {transacao.ViaEstabelecimento.Length}");
        // Confirmation is sent only when CNFREQ is "1" or the QR marker was stored. Otherwise the
        // operation is marked Confirmada without calling the library.
        var comQr = Dado(transacao, ChaveCnfReq) == "1" || Dado(transacao, ChaveQrCode).Length > 0;
        if (comQr)
        {
            var confirmar = await linha.ConfirmarAsync(289u, Chaves(transacao), transacao.Id);
            _log.Registrar(transacao.Id, "PAYGO CNF do ADM -> " + ConstantesPgWeb.NomeRetorno(confirmar.Retorno));
            // A failed confirmation, other than -2482, still returns Aprovada with a warning. It
            // returns before the state becomes Confirmada, so the journal keeps Aprovada.
            if (!confirmar.Aprovada && confirmar.Retorno != -2482) return new ResultadoCobrancaTef(SituacaoTef.Aprovada,
                "A confirmação da operação do TEF ADM falhou" + (confirmar.Mensagem.Trim().Length > 0 ? " (" + confirmar.Mensagem.Trim() + ")" : "") + ".");
        }
        transacao.Estado = EstadoTransacaoTef.Confirmada;
        await GravarSemFalharAsync(jornal, transacao, "ADM confirmado", ct);
        return new ResultadoCobrancaTef(SituacaoTef.Aprovada, transacao.Mensagem);
    }

    /// <summary>Mensagem da transacao para o operador; sem ela, TRANSACAO FINALIZADA.</summary>
    public static string TextoDoOperador(ResultadoPgWeb resultado)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        // Info 66 is formatted the same way PreencherAprovada uses it for sales.
        var trn = CapturaPgWeb.TextoDeTela(resultado.Info(66));
        return trn.Length > 0 ? trn : TextoTransacaoFinalizada;
    }

    /// <summary>
    /// Shared by the ADM and install runs, so both open and close the wait screen the same way.
    /// </summary>
    private static async Task<ResultadoPgWeb> ExecutarAdmAsync(LinhaPgWeb linha, byte operacao, IReadOnlyList<ParametroPgWeb> parametros, ITelaTef tela, Guid transacao)
    {
        try
        {
            await AbrirAguardoSemFalharAsync(tela, TextoAguardoAdm);
            return await linha.ExecutarTransacaoAsync(operacao, parametros, tela, transacao);
        }
        finally { await FecharAguardoSemFalharAsync(tela); }
    }

    /// <summary>
    /// The step label only identifies which write failed in the log.
    /// </summary>
    private async Task GravarSemFalharAsync(JornalTef jornal, TransacaoTef transacao, string passo, CancellationToken ct)
    {
        try { await jornal.GravarAsync(transacao, ct); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, "PAYGO journal (" + passo + ") falhou: " + e.Message);
        }
    }

    // ------------------------------ Cancelamento de venda ------------------------------

    public async Task<ResultadoOperacaoTef> CancelarConfirmadaAsync(TransacaoTef transacao,
        JornalTef jornal, ITelaTef tela, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        ArgumentNullException.ThrowIfNull(jornal);
        ArgumentNullException.ThrowIfNull(tela);
        if (!OperatingSystem.IsWindows()) return new ResultadoOperacaoTef(false, FraseSoWindows);
        // The NSU falls back to AUTEXTREF, which GuardarChaves also fills from Info 69. With
        // neither present, the void is refused before the library is called.
        var nsu = transacao.Nsu.Trim().Length > 0 ? transacao.Nsu.Trim() : Dado(transacao, ChaveExtRef);
        if (nsu.Length == 0) return new ResultadoOperacaoTef(false, FraseSemChaves);
        var parametros = ParametrosDoCancelamento(_config, transacao);
        _log.Registrar(transacao.Id, $"PAYGO CNC (SALEVOID) rede '{transacao.Rede}' nsu '{nsu}' " +
            $"valor {ValorDaOriginal(transacao):0.00}");
        ResultadoPgWeb resultado;
        try
        {
            await AbrirAguardoSemFalharAsync(tela, "Cancelando a transação TEF: " + transacao.Descricao() + ".");
            // Operation 34 is the one logged as SALEVOID.
            resultado = await Linha.ExecutarTransacaoAsync(34, parametros, tela, transacao.Id);
        }
        finally { await FecharAguardoSemFalharAsync(tela); }
        // Clears CNC_ keys from any earlier void attempt first. Without this, blanks in the new
        // result would leave stale keys in place, because GuardarChaves skips empty values.
        foreach (var velha in transacao.DadosProvedor.Keys.Where(k => k.StartsWith(PrefixoCancelamento, StringComparison.Ordinal)).ToList())
            transacao.DadosProvedor.Remove(velha);
        GuardarChaves(transacao, resultado, PrefixoCancelamento);
        if (!resultado.Aprovada)
        {
            _log.Registrar(transacao.Id, "PAYGO CNC nao aprovado: " + ConstantesPgWeb.NomeRetorno(resultado.Retorno) + (resultado.Mensagem.Length > 0 ? " - " + resultado.Mensagem : ""));
            // Refusals pass on whether the message was displayed, plus -2599 pendency keys when
            // present.
            return new ResultadoOperacaoTef(false, resultado.Mensagem, false, false,
                resultado.MensagemExibida, resultado.Retorno == -2599 ? PendenciaDoHost(resultado) : null, false);
        }
        var vias = ViasPayGo.Montar(resultado.Dados, _config.ImprimirViaClienteReduzida);
        // Joins only the non-empty copies, separated by a blank line; with neither present the
        // receipt is empty.
        transacao.ComprovanteCancelamento = string.Join("\n\n", new[] { vias.Cliente, vias.Estabelecimento }.Where(v => v.Length > 0));
        try { await jornal.GravarAsync(transacao, ct); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Registrar(transacao.Id, "PAYGO journal do CNC falhou: " + e.Message);
        }
        var aviso = "";
        // Uses the CNC_ keys, so the confirmation targets the void and not the original sale.
        if (Dado(transacao, PrefixoCancelamento + ChaveCnfReq) == "1" || Dado(transacao, PrefixoCancelamento + ChaveQrCode).Length > 0)
        {
            var confirmar = await Linha.ConfirmarAsync(289u, Chaves(transacao, PrefixoCancelamento), transacao.Id);
            _log.Registrar(transacao.Id, "PAYGO CNF do CNC -> " + ConstantesPgWeb.NomeRetorno(confirmar.Retorno));
            // A confirmation failure does not undo the approved void. It returns success with a
            // warning pointing to the TEF ADM.
            if (!confirmar.Aprovada && confirmar.Retorno != -2482)
                aviso = "A confirmação do cancelamento falhou (" + confirmar.Mensagem + "): confira no TEF ADM.";
        }
        _log.Registrar(transacao.Id, "PAYGO CNC aprovado");
        return new ResultadoOperacaoTef(true, aviso);
    }

    /// <summary>
    /// Describes the original sale using the approved amount, network, NSU, date and time, and
    /// authorization. Stored keys fill in where transaction fields are blank.
    /// </summary>
    public static List<ParametroPgWeb> ParametrosDoCancelamento(ConfiguracaoTef config, TransacaoTef transacao)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        var valor = ValorDaOriginal(transacao);
        var dataHora = DataHoraDaOriginal(transacao);
        var nsu = transacao.Nsu.Trim().Length > 0 ? transacao.Nsu.Trim() : Dado(transacao, ChaveExtRef);
        // Rede falls back to AUTHSYST, which GuardarChaves also fills from Info 53.
        var rede = transacao.Rede.Trim().Length > 0 ? transacao.Rede.Trim() : Dado(transacao, ChaveAuthSyst);
        var autorizacao = transacao.CodigoAutorizacao.Trim();
        var parametros = ParametrosObrigatorios(config);
        void Opcional(ushort campo, string chave)
        {
            var valorOpcional = Dado(transacao, chave).Trim();
            if (valorOpcional.Length > 0) parametros.Add(new(campo, valorOpcional));
        }
        parametros.AddRange(ParametrosDeValor(valor));
        parametros.Add(new(53, rede));
        parametros.Add(new(88, nsu));
        // Date goes as ddMMyy in parameter 87 and time as HHmmss in parameter 115, both taken from
        // DataHoraDaOriginal.
        parametros.Add(new(87, dataHora.ToString("ddMMyy", CultureInfo.InvariantCulture)));
        parametros.Add(new(115, dataHora.ToString("HHmmss", CultureInfo.InvariantCulture)));
        // Parameter 96 repeats the same cents value that ParametrosDeValor sends in 37.
        parametros.Add(new(96, Centavos(valor)));
        // The authorization code is sent in both 98 and 254, and only when it is non-blank.
        if (autorizacao.Length > 0)
        {
            parametros.Add(new(98, autorizacao));
            parametros.Add(new(254, autorizacao));
        }
        // Each optional parameter is added only when its key holds a non-blank value.
        Opcional(120, ChaveLocRef);
        Opcional(114, ChaveReqNum);
        Opcional(41, ChaveTipoCartao);
        Opcional(54, ChaveVirtMerch);
        Opcional(56, ChaveAutMerchId);
        Opcional(59, ChaveFinanciamento);
        return parametros;
    }

    /// <summary>
    /// The approved amount is preferred, and the requested amount is used when nothing was approved
    /// or recorded.
    /// </summary>
    private static decimal ValorDaOriginal(TransacaoTef transacao)
        => transacao.ValorAprovado > 0 ? transacao.ValorAprovado : transacao.Valor;

    /// <summary>Data e hora da venda original (DATETIME ou AUTDATETIME, yyyyMMddHHmmss); sem elas, a criacao da transacao.</summary>
    public static DateTime DataHoraDaOriginal(TransacaoTef transacao)
    {
        ArgumentNullException.ThrowIfNull(transacao);
        // DATETIME is tried before AUTDATETIME. Only the first 14 characters are parsed, and an
        // unparsable value moves on to the next key.
        foreach (var chave in new[] { ChaveDataHora, ChaveDataHoraHost })
        {
            var valor = Dado(transacao, chave).Trim();
            if (valor.Length >= 14 && DateTime.TryParseExact(valor[..14], "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var ok)) return ok;
        }
        // With neither key usable, the transaction's creation time is used, converted to local
        // time.
        return transacao.CriadaEm.LocalDateTime;
    }

    public async Task<ResultadoOperacaoTef> ResolverPendenciaDoHostAsync(PendenciaHostTef pendencia, bool confirmar, Guid? transacao, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pendencia);
        // 12833 is logged as CNF_MANU_AUT and 12849 as REV_MANU_AUT. The keys come from the
        // pendency, not from DadosProvedor.
        var status = confirmar ? 12833u : 12849u;
        var resultado = await Linha.ConfirmarAsync(status, new ChavesConfirmacaoPgWeb(pendencia.ReqNum, pendencia.LocRef, pendencia.ExtRef, pendencia.VirtMerch, pendencia.AuthSyst), transacao);
        _log.Registrar(transacao, "PAYGO pendencia do host (" + pendencia.Descricao() + ") " +
            (confirmar ? "CNF_MANU_AUT" : "REV_MANU_AUT") + " -> " + ConstantesPgWeb.NomeRetorno(resultado.Retorno));
        // Either outcome treats -2482 as done, so resolving a pendency twice succeeds.
        return resultado.Aprovada || resultado.Retorno == -2482
            ? ResultadoOperacaoTef.Sucesso : new ResultadoOperacaoTef(false, resultado.Mensagem);
    }

    // ------------------------------ Base ------------------------------

    private static async Task AbrirAguardoSemFalharAsync(ITelaTef tela, string texto)
    {
        // Any failure of the wait screen, except OutOfMemoryException, is ignored so the TEF
        // operation still runs.
        try { await tela.AbrirAguardoAsync(texto, true); } catch (Exception e) when (e is not OutOfMemoryException) { }
    }
    private static async Task FecharAguardoSemFalharAsync(ITelaTef tela)
    {
        try { await tela.FecharAguardoAsync(); } catch (Exception e) when (e is not OutOfMemoryException) { }
    }
}
