using Pdv.Nucleo.Venda;
using Pdv.Tef;

namespace Pdv.App;

/// <summary>
/// O que fazer com o pedido de CANCELAR um cupom cuja venda gravou pagamento TEF.
///
/// Estorna, pelo identificador do pagamento, cada pagamento TEF em nuvem da venda no provedor
/// deste caixa. Quando o estorno não é possível (sem rede, sem provedor, provedor dedicado) ou
/// falha, pergunta ao operador se o cupom deve ser cancelado mesmo assim.
///
/// <para>NUNCA joga por falha da tela: uma pergunta que falha vale como "Não" e um aviso que
/// falha é ignorado.</para>
/// </summary>
public sealed class EstornoTefDoCancelamento
{
    /// <summary>
    /// A pergunta do Sim/Não quando não há motivo a mostrar.
    /// </summary>
    public const string FraseCancelarMesmoAssim = "Estorno TEF não efetuado.\nCancelar o cupom fiscal mesmo assim?";

    /// <summary>
    /// O aviso ao concluir quando há pagamento TEF sem identificador e o caixa não usa TEF em nuvem.
    /// </summary>
    public const string FraseEstorneNoTefAdm = "Venda com cartão TEF: estorne a transação no TEF ADM.";

    /// <summary>
    /// O aviso ao concluir quando há pagamento TEF sem identificador e o caixa usa TEF em nuvem.
    /// </summary>
    public const string FraseEstorneNoPainel = "Venda com cartão TEF sem o identificador da transação no PDV: estorne-a pelo painel do TEF.";

    /// <summary>
    /// Acrescentado ao motivo quando parte dos pagamentos foi estornada e parte falhou.
    /// </summary>
    public const string FraseParteEstornada = "Atenção: outro pagamento TEF desta venda JÁ FOI estornado.";

    /// <summary>
    /// O motivo do Sim/Não quando não há rede.
    /// </summary>
    public const string MotivoSemInternet = "Computador sem acesso a Internet: o estorno TEF não pode ser feito agora.";

    /// <summary>
    /// O motivo do Sim/Não quando o caixa não tem provedor TEF configurado.
    /// </summary>
    public const string MotivoSemProvedor = "O TEF em nuvem não está disponível neste caixa. Estorne pelo painel do TEF.";

    private readonly Pdv.Tef.ConfiguracaoTef _config;
    private readonly ITefProvider? _provider;
    private readonly ITelaTef _tela;
    private readonly LogTef _log;
    private readonly int _codEmpresa, _codLoja, _numCaixa, _codUsuario;

    /// <summary>
    /// O motivo do Sim/Não quando o provedor deste caixa não é de nuvem e não estorna os
    /// pagamentos feitos pela nuvem.
    /// </summary>
    public static string MotivoTefDedicado(ProvedorTef provedor)
        => $"O TEF deste caixa é o {provedor.Nome()}, que não estorna pagamentos da nuvem. Estorne pelo painel do TEF.";

    /// <summary>
    /// A pergunta feita antes de estornar quando a transação TEF desta venda também paga outra
    /// venda da mesma OS: o estorno devolve a transação inteira.
    /// </summary>
    public static string FraseEstornoDaTransacaoDaOs(TefDaOutraVendaDaOs outra)
    {
        ArgumentNullException.ThrowIfNull(outra);
        // Numbers use pt-BR formatting, so a transaction of 1234.5 shows as "R$ 1.234,50".
        var num = outra.NumDocumento.ToString(PtBr);
        return $"O pagamento TEF desta venda também paga a venda nº {num} da mesma ordem de serviço. "
            + $"O estorno devolve ao cliente o valor INTEIRO da transação (R$ {outra.ValorTransacao.ToString("#,##0.00", PtBr)}). "
            + $"Estornar e cancelar esta venda? Depois cancele também a venda nº {num}.";
    }

    /// <summary>
    /// O aviso ao concluir quando a transação TEF desta venda também pagava outra venda da
    /// mesma OS: o operador precisa cancelar também a outra venda.
    /// </summary>
    public static string FraseTransacaoInteiraDaOs(TefDaOutraVendaDaOs outra)
    {
        ArgumentNullException.ThrowIfNull(outra);
        var num = outra.NumDocumento.ToString(PtBr);
        return $"O pagamento TEF desta venda também pagava a venda nº {num} da mesma ordem de serviço: "
            + $"o estorno é da transação INTEIRA (R$ {outra.ValorTransacao.ToString("#,##0.00", PtBr)}). "
            + $"Cancele também a venda nº {num}.";
    }

    public EstornoTefDoCancelamento(Pdv.Tef.ConfiguracaoTef config, ITefProvider? provider, ITelaTef tela, LogTef log, int codEmpresa, int codLoja, int numCaixa, int codUsuario)
    {
        // The provider may be null; that case is handled in EstornarAsync as "no provider" rather
        // than rejected here.
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _provider = provider;
        _tela = tela ?? throw new ArgumentNullException(nameof(tela));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _codEmpresa = codEmpresa;
        _codLoja = codLoja;
        _numCaixa = numCaixa;
        _codUsuario = codUsuario;
    }

    /// <param name="semRede">Não há internet (o estorno pelo provedor nem é tentado).</param>
    /// <param name="codVenda">Venda a cancelar.</param>
    /// <param name="pagamentos">
    /// Os pagamentos TEF da venda: os payment-ids a estornar e o impedimento do cancelamento.
    /// </param>
    /// <param name="ct">Cancela a espera do estorno no provedor.</param>
    /// <returns>
    /// A decisão: se o cancelamento PROSSEGUE, se houve estorno (ao menos um pagamento desfeito)
    /// e o aviso a mostrar ao concluir.
    /// </returns>
    /// <exception cref="OperationCanceledException"/>
    public async Task<DecisaoEstornoTef> EstornarAsync(long codVenda, PagamentosTefVendaCaixa pagamentos, bool semRede, CancellationToken ct = default)
    {
        // PaymentIds entries may be null or padded, and they are normalised below. Blank ids are
        // dropped and duplicates are reversed only once.
        ArgumentNullException.ThrowIfNull(pagamentos);

        // O aviso ao concluir vale para todos os desfechos que prosseguem.
        string avisoAoConcluir = pagamentos.TemTefSemPaymentId
            ? (_config.UsaTefNuvem ? FraseEstorneNoPainel : FraseEstorneNoTefAdm)
            : "";

        // A transação que também paga outra venda da mesma OS entra no aviso final.
        if (pagamentos.OutraVendaDaOs is { } outraPdv)
            avisoAoConcluir = (avisoAoConcluir + "\n\n" + FraseTransacaoInteiraDaOs(outraPdv)).Trim();

        // Os payment-ids distintos. Sem nenhum, nada a estornar: o cupom cancela.
        var ids = pagamentos.PaymentIds
            .Select(id => (id ?? "").Trim())
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // With no usable payment id the coupon cancels without any question, even when an
        // impediment or missing network is present, because those checks come later.
        if (ids.Count == 0)
            return new DecisaoEstornoTef(true, false, avisoAoConcluir);

        _log.Registrar(null, $"CANCELAMENTO venda {codVenda}: {ids.Count} pagamento(s) TEF em nuvem " +
            $"(provedor ativo {_config.Provedor}).");

        // The impediment is checked before the network and provider checks, so a blocked sale is
        // never offered the "cancel anyway" question. Impedimento must not be null.
        if (pagamentos.Impedimento.Trim().Length > 0)
        {
            // Um impedimento barra o cancelamento: o operador é avisado e o cupom fica aberto.
            _log.Registrar(null, $"CANCELAMENTO venda {codVenda}: nao estornado, impedimento: {pagamentos.Impedimento}");
            await AvisarSemFalharAsync("Não foi possível cancelar a venda. " + pagamentos.Impedimento.Trim());
            return new DecisaoEstornoTef(false, false, "");
        }

        // The network check comes first: without internet, no provider call is attempted, whatever
        // the configuration.
        if (semRede)
            return await PerguntarSeCancelaMesmoAssimAsync(codVenda, MotivoSemInternet, false, avisoAoConcluir);

        // Sem provedor no caixa: o estorno é feito no painel do TEF.
        if (_provider is null || !_config.PossuiTef)
            return await PerguntarSeCancelaMesmoAssimAsync(codVenda, MotivoSemProvedor, false, avisoAoConcluir);

        // Um provedor dedicado não estorna pagamentos da nuvem.
        if (!_provider.Provedor.EhNuvem())
            return await PerguntarSeCancelaMesmoAssimAsync(codVenda, MotivoTefDedicado(_provider.Provedor), false, avisoAoConcluir);

        // A transação também paga outra venda da mesma OS: o operador confirma o estorno inteiro.
        if (pagamentos.OutraVendaDaOs is { } outraDaOs && outraDaOs.PorPaymentId)
        {
            // This question is asked only when the shared transaction is identified by payment id.
            // A failed question counts as "No", and the sale stays open with nothing reversed.
            bool seguir;
            try { seguir = await _tela.PerguntarAsync(FraseEstornoDaTransacaoDaOs(outraDaOs)); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log.Registrar(null, $"CANCELAMENTO venda {codVenda}: pergunta da OS falhou: {ex.Message}");
                seguir = false;
            }
            _log.Registrar(null, $"CANCELAMENTO venda {codVenda}: transacao TEF dividida com a venda {outraDaOs.NumDocumento} da mesma OS; estornar inteira = {(seguir ? "SIM" : "NAO")}");
            if (!seguir)
                return new DecisaoEstornoTef(false, false, "");
        }

        bool estornouFalha = false;
        bool falhasEstorno = false;
        string? erroInesperado = null;
        var solicitados = new List<string>();
        var naoAvisadas = new List<string>();
        foreach (var id in ids)
        {
            // Each payment id gets its own transaction record with a new Id, so log lines and
            // provider calls can be told apart. Creation and update times start equal.
            var agora = DateTimeOffset.Now;
            var transacao = new TransacaoTef
            {
                Id = Guid.NewGuid(),
                Provedor = _provider.Provedor,
                CodEmpresa = _codEmpresa,
                CodLoja = _codLoja,
                NumCaixa = _numCaixa,
                CodUsuario = _codUsuario,
                CriadaEm = agora,
                AtualizadaEm = agora,
                Estado = EstadoTransacaoTef.Solicitada,
                PaymentId = id,
                CodVenda = codVenda,
            };
            _log.Registrar(transacao.Id, $"CANCELAMENTO venda {codVenda}: estornar payment {id}");
            ResultadoOperacaoTef resultado;
            try
            {
                // The provider may show its own waiting screen through _tela, and that screen is
                // closed in the finally block whatever the outcome.
                resultado = await _provider.EstornarPorIdAsync(transacao, _tela, ct);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                // Any exception except out-of-memory or the caller's cancellation becomes a failed result, so the loop still
                // tries the remaining ids. Only the message of the most recent exception is kept.
                resultado = new ResultadoOperacaoTef(false, ex.Message);
                erroInesperado = ex.Message;
            }
            finally
            {
                // Fecha o aguardo da tela mesmo se o estorno falhou.
                try { await _tela.FecharAguardoAsync(); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }

            // An Ok result marked Pendente means the reversal was only requested, but it still
            // counts as reversed for the Estornou flag and the partial-reversal note.
            if (resultado.Ok)
            {
                estornouFalha = true;
                if (resultado.Pendente && resultado.Mensagem.Trim().Length > 0)
                    solicitados.Add(resultado.Mensagem.Trim());
                _log.Registrar(transacao.Id, $"CANCELAMENTO venda {codVenda}: payment {id} {(resultado.Pendente ? "estorno SOLICITADO" : "ESTORNADO")}");
            }
            else
            {
                // A single failure is enough to send the operator to the "cancel anyway" question,
                // even if other ids were reversed.
                falhasEstorno = true;
                _log.Registrar(transacao.Id, $"CANCELAMENTO venda {codVenda}: payment {id} estorno falhou: {resultado.Mensagem}");
                // A message the provider already showed, flagged by JaAvisado, is not repeated in
                // the question. An empty message adds nothing.
                if (!resultado.JaAvisado && resultado.Mensagem.Trim().Length > 0)
                {
                    // A mensagem da exceção já entra no motivo: não repete.
                    if (!string.Equals(resultado.Mensagem.Trim(), erroInesperado?.Trim(), StringComparison.Ordinal))
                        naoAvisadas.Add(resultado.Mensagem.Trim());
                }
            }
        }

        // Os avisos de estorno solicitado são entregues antes da decisão do cancelamento.
        foreach (var msgSolic in solicitados.Distinct(StringComparer.Ordinal))
            await AvisarSemFalharAsync(msgSolic);

        // With no failure the cancellation goes ahead without a question. Any requested-reversal
        // notices were already shown above.
        if (!falhasEstorno)
            return new DecisaoEstornoTef(true, estornouFalha, avisoAoConcluir);

        // The reason starts from the exception message, then adds each distinct unshown provider
        // message on its own line. For example, exception "X", messages ["Y", "Y"] and one success
        // give "X\nY\n" followed by FraseParteEstornada.
        var motivoNuvem = erroInesperado;
        foreach (var m in naoAvisadas.Distinct(StringComparer.Ordinal))
            motivoNuvem = (motivoNuvem == null ? "" : motivoNuvem.Trim() + "\n") + m;
        if (estornouFalha) // parte estornada, parte não
            motivoNuvem = (motivoNuvem == null ? "" : motivoNuvem.Trim() + "\n") + FraseParteEstornada;
        return await PerguntarSeCancelaMesmoAssimAsync(codVenda, motivoNuvem, estornouFalha, avisoAoConcluir);
    }

    /// <summary>Pergunta se o cupom é cancelado mesmo sem o estorno; uma pergunta que falha vale "Não".</summary>
    private async Task<DecisaoEstornoTef> PerguntarSeCancelaMesmoAssimAsync(long codVenda, string? motivo, bool estornou, string avisoAoConcluir)
    {
        // A blank or null reason falls back to the fixed question, so the operator always sees a
        // complete sentence.
        var frase = string.IsNullOrWhiteSpace(motivo)
            ? FraseCancelarMesmoAssim
            : "Estorno TEF não efetuado.\n" + motivo.Trim() + "\n\nCancelar o cupom fiscal mesmo assim?";
        bool cancelar;
        try { cancelar = await _tela.PerguntarAsync(frase); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Registrar(null, $"CANCELAMENTO venda {codVenda}: pergunta falhou: {ex.Message}");
            cancelar = false;
        }
        _log.Registrar(null, $"CANCELAMENTO venda {codVenda}: estorno nao efetuado{(string.IsNullOrWhiteSpace(motivo) ? "" : $" ({motivo.Trim()})")}; cancelar mesmo assim = {(cancelar ? "SIM" : "NAO")}");
        // Sem cancelamento, não há aviso ao concluir.
        return new DecisaoEstornoTef(cancelar, estornou, cancelar ? avisoAoConcluir : "");
    }

    /// <summary>
    /// A warning that fails to show is ignored, so a screen fault never stops the cancellation
    /// flow.
    /// </summary>
    private async Task AvisarSemFalharAsync(string mensagem)
    {
        try { await _tela.AvisarAsync(mensagem); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
