/*
 * Runs one PGWebLib transaction for the point of sale from start to end. It opens the transaction,
 * adds the request parameters, and then loops on ExecTransac. Each data request is decoded from a
 * shared output vector and answered through the screen interface, the PIN-pad or a fixed value
 * until the library finishes or the capture is cancelled. Failures during the capture travel as
 * PgWebCapturaException and become a return code and a cashier message, and an interrupted
 * transaction is reverted when the library asks for it. The instance keeps per-transaction state
 * such as PIN-pad use, the last QR code, the display lines and the cancellation reason, so it must
 * run one transaction at a time.
 */
using System.Text;

namespace Pdv.Tef.PayGo;

/// <summary>
/// Realiza uma transação pela PGWebLib dirigindo a captura de dados pelo operador.
/// Cada captura é uma volta do Exec sobre a mesma transação.
/// </summary>
public sealed class CapturaPgWeb
{
    /// <summary>
    /// Pause between polls whenever the library or the PIN-pad answers -2493, which the log counts
    /// as NOTHING. A zero or negative pause from the constructor makes polling run without
    /// sleeping.
    /// </summary>
    public static readonly TimeSpan PausaPadrao = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Time given to the screen for each cashier message: the previous message of a request,
    /// validation alerts and the final message of the run.
    /// </summary>
    public const int MilissegundosMensagem = 5000;
    /// <summary>
    /// First buffer size tried by LerInfoOuNulo. GetResult only gets the larger buffer after it
    /// returns -2492.
    /// </summary>
    public const int TamanhoBufferResultado = 10 * 1024;
    public const int TamanhoBufferResultadoMaior = 64 * 1024;
    /// <summary>
    /// Buffer for the text that PPEventLoop hands back when it answers -2495. It is reused and
    /// cleared on every round.
    /// </summary>
    public const int TamanhoDisplay = 512;

    /// <summary>
    /// Fixed texts for return codes this class recognises. Any other code falls back to the text of
    /// info 66 or, when that is empty, to TextoFalhaGenerica.
    /// </summary>
    public const string TextoNaoInicializada = "A PGWebLib não foi inicializada.";
    public const string TextoNaoInstalado = "É necessário efetuar uma transação de Instalação do PayGo (TEF ADM).";
    public const string TextoSemTransacao = "Não foi iniciada uma transação TEF.";
    public const string TextoSemObrigatorios = "Parâmetros obrigatórios não informados.";
    public const string TextoFalhaPinPad = "Falha na comunicação com o PIN-pad.";
    public const string TextoSemCapturaPinPad = "Não há captura de dados no PIN-pad em curso.";
    public const string TextoIndiceInvalido = "O índice informado não corresponde a uma captura de dados deste tipo.";
    /// <summary>
    /// Shown on both displays before the remove-card operation, but only when an earlier step of
    /// this capture used the PIN-pad.
    /// </summary>
    public const string TextoRemoverCartao = "REMOVER O CARTÃO";

    /// <summary>Título do campo do vencimento do cartão</summary>
    public const string TituloVencimento = "VENCIMENTO DO CARTÃO";

    /// <summary>
    /// Titles used for infos 245 and 246 only when the library sends an empty prompt for them.
    /// </summary>
    public const string TituloSenhaGerente = "INFORME A SENHA DO GERENTE";
    public const string TituloSenhaTecnica = "INFORME A SENHA TÉCNICA";
    public const string TextoDadoInvalido = "Dado inválido. Digite novamente.";
    /// <summary>
    /// Stored as _motivoCancelamento when a screen call throws, so the cashier learns why the
    /// capture ended without an answer.
    /// </summary>
    public const string TextoTelaFalhou = "Não foi possível mostrar a tela do TEF. A transação foi cancelada.";
    public const string TextoQrNaoExibido = "Não foi possível mostrar o QR Code do pagamento. A transação foi cancelada.";

    /// <summary>
    /// Mensagem da confirmação positiva sem função na DLL
    /// </summary>
    public const string TextoConfirmacaoPositiva = "Esta versão da PGWebLib não permite a confirmação de dados no PIN-pad pedida pela rede. A transação foi cancelada.";

    private readonly IPgWebLib _lib;
    private readonly ITelaTef _tela;
    private readonly LogTef _log;
    /// <summary>
    /// Passed with every log line so entries of one run can be grouped. Null is allowed.
    /// </summary>
    private readonly Guid? _transacao;
    private readonly TimeSpan _pausa;

    /// <summary>
    /// Houve captura no PIN-pad nesta transação.
    /// </summary>
    private bool _usouPinPad;

    /// <summary>
    /// A transação foi iniciada na PGWebLib. Sem ela não há o que desfazer.
    /// </summary>
    private bool _emTransacao;

    /// <summary>
    /// O vetor de saída do Exec.
    /// </summary>
    private readonly byte[] _vetor = PwGetData.NovoVetor();

    /// <summary>
    /// O último QR Code exibido, para não reabrir a tela a cada volta do Exec.
    /// </summary>
    private string _ultimoQr = "";

    /// <summary>
    /// O motivo desta vez que a captura acaba por decisão do PDV, o texto que cai na mensagem do
    /// caixa quando o GetResult não diz outro. Vazio quando a captura acaba como o protocolo manda.
    /// </summary>
    private string _motivoCancelamento = "";

    /// <summary>
    /// A última linha escrita em cada visor, para não repetir a mesma.
    /// </summary>
    private string _displayOperador = "";

    /// <summary>
    /// Kept together with _displayOperador so that Display can skip a redraw. Executar's finally
    /// sets both back to empty.
    /// </summary>
    private string _displayCliente = "";

    /// <summary>
    /// The library, screen and log are required, and a null argument throws ArgumentNullException.
    /// The pause defaults to PausaPadrao.
    /// </summary>
    public CapturaPgWeb(IPgWebLib lib, ITelaTef tela, LogTef log, Guid? transacao = null, TimeSpan? pausa = null)
    {
        _lib = lib ?? throw new ArgumentNullException(nameof(lib));
        _tela = tela ?? throw new ArgumentNullException(nameof(tela));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _transacao = transacao;
        _pausa = pausa ?? PausaPadrao;
    }

    /// <summary>
    /// Executa a transação: inicia, prepara os parâmetros ditos no pedido e roda a captura até o
    /// fim.
    /// </summary>
    public ResultadoPgWeb Transacao(byte operacao, IReadOnlyList<ParametroPgWeb> parametros)
    {
        // A null list throws before any library call, so no transaction is left open.
        ArgumentNullException.ThrowIfNull(parametros);

        // Clears an ESC left pending from earlier work so it cannot abort this transaction. The
        // reason is cleared too, because it only describes the current run.
        ZerarCancelamento();
        _motivoCancelamento = "";

        // If NewTransac fails, nothing was opened: _emTransacao stays false and no undo is tried.
        var retorno = _lib.NewTransac(operacao);
        Registrar($"PW_iNewTransac({operacao}) -> {ConstantesPgWeb.NomeRetorno(retorno)}");

        if (retorno != ConstantesPgWeb.PWRET_OK)
        {
            // Known codes get fixed texts and any other code uses the trimmed info 66. When that
            // is empty, the generic text with the named return code is used.
            var descricao = retorno switch
            {
                -2487 => TextoNaoInicializada,
                -2498 => TextoNaoInstalado,
                _ => LerInfo(66).Trim(),
            };
            return ResultadoPgWeb.Falha(retorno,
                descricao.Length > 0 ? descricao : TextoFalhaGenerica(retorno));
        }
        // From this point DesfazerEmAndamento may revert the transaction. Executar's finally
        // clears the flag again.
        _emTransacao = true;

        // Parameters are sent in list order, and a null value goes as an empty string. The first
        // failure reverts the transaction and stops the loop, so later parameters are never sent.
        foreach (var parametro in parametros)
        {
            var retornoParam = _lib.AddParam(parametro.Info, parametro.Valor ?? "");
            // ValorParaLog writes only the length for infos 193, 194, 245 and 246.
            Registrar($"PW_iAddParam({parametro.Info}, {ValorParaLog(parametro.Info, parametro.Valor)}) -> "
                + ConstantesPgWeb.NomeRetorno(retornoParam));

            if (retornoParam != ConstantesPgWeb.PWRET_OK)
            {
                var descricao = retornoParam switch
                {
                    -2499 => $"Valor '{parametro.Valor}' inválido para o parâmetro {parametro.Info} da PGWebLib.",
                    -2487 => TextoNaoInicializada,
                    -2498 => TextoNaoInstalado,
                    -2488 => TextoSemTransacao,
                    _ => LerInfo(66).Trim(),
                };
                // Must run before the flag is cleared, because DesfazerEmAndamento does nothing
                // once _emTransacao is false.
                DesfazerEmAndamento();
                _emTransacao = false;
                return ResultadoPgWeb.Falha(retornoParam,
                    descricao.Length > 0 ? descricao : TextoFalhaGenerica(retornoParam));
            }
        }

        return Executar();
    }

    /// <summary>
    /// Roda o Exec enquanto a DLL pede dados, mostrando cada pedido ao operador, até a
    /// decisão de aprovar, recusar ou abortar. No fim consulta os dados da transação.
    /// </summary>
    internal ResultadoPgWeb Executar()
    {
        // O que foi deixado da captura anterior não pode ser confundido com o
        // pedido que veio agora.
        _ultimoQr = "";
        // Reset so that the remove-card message of data type 13 only appears when this capture
        // itself used the PIN-pad.
        _usouPinPad = false;

        // This value only survives if something throws before the loop sets the code to OK. The
        // catches then keep -2491, because it is not one of the loop codes.
        short retorno = -2491;
        var mensagem = "";
        // Tells the caller whether the final message already reached the screen, so it is not
        // shown twice.
        var mensagemExibida = false;
        IReadOnlyDictionary<ushort, string> dados;

        try
        {
            try
            {
                // Info 111, when present, goes to the customer display only; the null keeps the
                // operator line as it was.
                var textoAguarde = TextoDeTela(LerInfo(111));
                if (textoAguarde.Length > 0)
                {
                    Display(null, textoAguarde);
                }

                retorno = ConstantesPgWeb.PWRET_OK;
                var conversas = 0;
                // The loop goes on while the last code is -2497, -2493 or 0. For example, -2497
                // with two requests that are both answered makes ObterDados return 0 and the loop
                // calls ExecTransac again. A later 0 from ExecTransac breaks out, and a -2491 from
                // a cancel fails the condition and ends the loop.
                while (retorno is -2497 or -2493 or 0)
                {
                    // Both the vector and numParams are reset on every round, because ExecTransac
                    // writes the requests and their count into them.
                    Array.Clear(_vetor);
                    short numParams = 10;

                    retorno = _lib.ExecTransac(_vetor, ref numParams);

                    // -2493 means there is nothing to capture yet. The round is counted for the
                    // log and the loop pauses before polling again.
                    if (retorno == -2493)
                    {
                        conversas++;

                        // ESC aborts only while a QR screen is open. Abortar returns -2491, and
                        // the continue then fails the loop condition. Without a QR screen, an ESC
                        // pressed during the wait is discarded so it cannot act later.
                        if (_ultimoQr.Length > 0)
                        {
                            if (VerificarCancelamento())
                            {
                                retorno = Abortar();
                                continue;
                            }
                        }
                        else
                        {
                            DescartarCancelamento();
                        }

                        Pausar();
                    }
                    else
                    {
                        // Only answers other than -2493 are logged, each with the number of -2493
                        // rounds since the previous one, and then the counter starts over.
                        Registrar($"PW_iExecTransac -> {ConstantesPgWeb.NomeRetorno(retorno)}, NumParams {numParams}"
                            + (conversas > 0 ? $" (depois de {conversas} NOTHING)" : ""));
                        conversas = 0;

                        if (retorno == ConstantesPgWeb.PWRET_OK)
                        {
                            break;
                        }

                        if (retorno == -2497)
                        {
                            // The result of ObterDados replaces the code: 0 keeps the loop going
                            // and any other value ends it with that value.
                            retorno = ObterDados(numParams);
                        }
                    }
                }
            }
            catch (PgWebCapturaException ex)
            {
                // The message of a capture exception is written for the cashier and is used as it
                // stands.
                mensagem = ex.Message;
                Registrar("Erro na captura: " + ex.Message);

                // A failure while the code still holds a loop value (0, -2493, -2497) turns it
                // into -2591, so the run can never look approved. A code already outside the loop
                // is kept.
                if (retorno is -2497 or -2493 or 0)
                {
                    retorno = -2591;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Unexpected exceptions get a prefix before they reach the cashier.
                // OutOfMemoryException is not caught and only passes through the finally.
                mensagem = "Erro na transação TEF: " + ex.Message;
                Registrar($"Excecao na captura: {ex.GetType().Name}: {ex.Message}");

                if (retorno is -2497 or -2493 or 0)
                {
                    retorno = -2591;
                }
            }

            // The QR screen is closed whatever the outcome. The field is cleared first so nothing
            // later treats the QR as still shown.
            if (_ultimoQr.Length > 0)
            {
                _ultimoQr = "";
                FecharQr();
            }

            // A message is chosen only when no exception supplied one. For -2491, info 116 is
            // tried first and then the reason set by the PDV; other non-zero codes with no text
            // get the generic message. For example, a menu choice outside the range gives -2491
            // with empty info 116 and no reason, so the run ends with no message.
            if (mensagem.Length == 0)
            {
                mensagem = retorno switch
                {
                    0 => "",
                    -2491 => TextoDeTela(LerInfo(116)),
                    -2483 => TextoSemObrigatorios,
                    -2487 => TextoNaoInicializada,
                    -2498 => TextoNaoInstalado,
                    -2488 => TextoSemTransacao,
                    _ => TextoDeTela(LerInfo(66)),
                };

                if (mensagem.Length == 0 && retorno == -2491)
                {
                    mensagem = _motivoCancelamento;
                }
                if (mensagem.Length == 0 && retorno != -2491 && retorno != ConstantesPgWeb.PWRET_OK)
                {
                    mensagem = TextoFalhaGenerica(retorno);
                }
            }

            // Any message means the run did not end approved. The message is shown, info 117 goes
            // to the PIN-pad, the transaction is reverted if the library asks, and a 0 becomes
            // -2494 so a code of 0 never comes back with a message. A silent -2491 skips all of
            // this.
            if (mensagem.Length > 0)
            {
                MostrarMensagem(mensagem, MilissegundosMensagem);
                mensagemExibida = true;

                var textoPinPad = LerInfo(117).Trim();
                if (textoPinPad.Length > 0)
                {
                    // A PIN-pad display failure is only logged, so it cannot replace the result
                    // already decided.
                    try
                    {
                        var retornoDisplay = _lib.PPDisplay(textoPinPad);
                        Registrar($"PW_iPPDisplay(CNCPPMSG) -> {ConstantesPgWeb.NomeRetorno(retornoDisplay)}");
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        Registrar("PW_iPPDisplay(CNCPPMSG) falhou: " + ex.Message);
                    }
                }

                DesfazerEmAndamento();

                if (retorno == ConstantesPgWeb.PWRET_OK)
                {
                    retorno = -2494;
                }
            }
        }
        finally
        {
            // The result infos are read even when an exception escapes. The flag is cleared so no
            // later revert can touch this transaction, and the empty, non-null strings blank both
            // displays and their stored lines.
            dados = LerDadosDaTransacao();
            _emTransacao = false;
            Display("", "");
        }

        Registrar("Transacao terminou: " + ConstantesPgWeb.NomeRetorno(retorno) + (mensagem.Length > 0 ? " - " + mensagem : ""));
        return new ResultadoPgWeb
        {
            Retorno = retorno,
            Dados = dados,
            Mensagem = mensagem,
            MensagemExibida = mensagemExibida,
        };
    }

    /// <summary>
    /// Trata cada dado que o Exec pediu, mostrando o pedido ao operador ou respondendo
    /// automaticamente, até todos serem respondidos ou um deles não dar certo.
    /// </summary>
    private short ObterDados(short quantidade)
    {
        // The count from ExecTransac is clamped to 0 to 11. A negative count reads no entries, and
        // a larger one reads at most 11.
        var total = Math.Clamp((int)quantidade, 0, 11);
        var retorno = (short)ConstantesPgWeb.PWRET_OK;

        // Stops at the first answer that is not OK. The remaining requests stay unanswered and
        // that code goes back to Executar.
        for (var indiceLido = 0; retorno == ConstantesPgWeb.PWRET_OK && indiceLido < total; indiceLido++)
        {
            var dado = PwGetData.Ler(_vetor, indiceLido);
            Registrar($"Captura {indiceLido}: tipo {dado.TipoDeDado}, info {dado.Identificador}, opcoes {dado.NumOpcoesMenu},"
                + $" entrada cartao {dado.TipoEntradaCartao}, prompt '{TextoDeTela(dado.Prompt)}'");

            // Requests with a fixed answer skip the previous message and every screen.
            if (RespostaAutomatica(dado))
            {
                continue;
            }

            // The library's previous message for the request is shown before the request itself,
            // and only when it is not empty.
            var mensagemPrevia = TextoDeTela(dado.MsgPrevia);
            if (mensagemPrevia.Length > 0)
            {
                MostrarMensagem(mensagemPrevia, MilissegundosMensagem);
            }

            // A NumeroCapturas of zero counts as one. Each repetition calls the same handler with
            // the same entry index, and a non-OK answer stops the repetitions.
            var capturas = Math.Max((int)dado.NumeroCapturas, 1);
            for (var tentativa = 1; retorno == ConstantesPgWeb.PWRET_OK && tentativa <= capturas; tentativa++)
            {
                // PIN-pad operations receive the position of the request in the vector.
                var indiceCaptura = (ushort)indiceLido;

                switch (dado.TipoDeDado)
                {
                    case 1:
                        retorno = ObterDadoMenu(dado);
                        break;
                    case 2:
                    case 17:
                        retorno = ObterDadoDigitado(dado);
                        break;
                    case 3:
                        retorno = ObterDadoCartao(dado, indiceCaptura);
                        break;
                    case 5:
                        retorno = OperacaoPinPad(OperacaoPinPadPgWeb.GetData, indiceCaptura);
                        break;
                    case 6:
                        retorno = OperacaoPinPad(OperacaoPinPadPgWeb.GetPIN, indiceCaptura);
                        break;
                    case 9:
                        retorno = OperacaoPinPad(OperacaoPinPadPgWeb.GoOnChip, indiceCaptura);
                        break;
                    case 10:
                        retorno = OperacaoPinPad(OperacaoPinPadPgWeb.FinishChip, indiceCaptura);
                        break;
                    case 11:
                        retorno = OperacaoPinPad(OperacaoPinPadPgWeb.ConfirmData, indiceCaptura);
                        break;
                    case 12:
                        retorno = ObterDadoCodigoDeBarras(dado);
                        break;
                    case 13:
                        // The remove-card message appears once per PIN-pad use, and clearing the
                        // flag keeps a second type 13 from repeating it.
                        if (_usouPinPad)
                        {
                            Display(TextoRemoverCartao, TextoRemoverCartao);
                            _usouPinPad = false;
                        }
                        retorno = OperacaoPinPad(OperacaoPinPadPgWeb.RemoveCard, indiceCaptura);
                        break;
                    case 14:
                        retorno = OperacaoPinPad(OperacaoPinPadPgWeb.GenericCMD, indiceCaptura);
                        break;
                    case 16:
                        // No library call is made here. The capture ends as -2491 with
                        // TextoConfirmacaoPositiva as its reason, which Executar shows only when
                        // info 116 is empty.
                        Registrar("PWDAT_PPDATAPOSCNF: funcao ausente na DLL, transacao cancelada");
                        _motivoCancelamento = TextoConfirmacaoPositiva;
                        retorno = -2491;
                        break;
                    case 19:
                        retorno = OperacaoPinPad(OperacaoPinPadPgWeb.TestKey, indiceCaptura);
                        break;
                    case 18:
                        retorno = MostrarNoCheckout(dado);
                        break;
                    case 20:
                        retorno = MostrarQrCode(dado);
                        break;
                    default:
                        // A type not handled here throws, and Executar turns the loop code into
                        // -2591.
                        throw new PgWebCapturaException($"A PGWebLib pediu um tipo de dado que o PDV não trata ({dado.TipoDeDado}).");
                }
            }
        }

        return retorno;
    }

    /// <summary>
    /// Algumas informações pedem uma resposta fixa, que o PDV adiciona sem perguntar ao operador.
    /// </summary>
    private bool RespostaAutomatica(PwGetData dado)
    {
        // Only menu and typed requests (types 1, 2 and 17) can be answered automatically. Info
        // 32513 gets "1", 32514 gets "0", and every other info goes to the operator.
        if (dado.TipoDeDado is not (1 or 2 or 17))
        {
            return false;
        }

        var resposta = dado.Identificador switch
        {
            32513 => "1",
            32514 => "0",
            _ => "",
        };
        if (resposta.Length == 0)
        {
            return false;
        }

        // When the request is a menu, the fixed answer must be one of its values. Otherwise the
        // capture fails instead of sending a value the library did not offer.
        if (dado.NumOpcoesMenu > 0 && !dado.ValoresMenu.Contains(resposta))
        {
            throw new PgWebCapturaException($"A resposta automática '{resposta}' não é aceita pela PGWebLib para o parâmetro {dado.Identificador}.");
        }

        AdicionarParametro(dado.Identificador, resposta, sensivel: false);
        return true;
    }

    /// <summary>
    /// Shows the menu and sends the value at the chosen position of ValoresMenu. With
    /// TeclasDeAtalho 1, items are numbered from 1: for three options the texts start with "1 - ",
    /// "2 - " and "3 - ", and choice 2 sends ValoresMenu[2].
    /// </summary>
    private short ObterDadoMenu(PwGetData dado)
    {
        var itens = new List<string>(dado.NumOpcoesMenu);
        for (var indice = 0; indice < dado.NumOpcoesMenu; indice++)
        {
            var texto = TextoDeTela(dado.TextosMenu[indice]);
            itens.Add(dado.TeclasDeAtalho == 1 ? $"{indice + 1} - {texto}" : texto);
        }

        if (itens.Count == 0)
        {
            // An empty menu ends the capture as -2491 without calling the screen.
            return -2491;
        }

        int escolha;
        try
        {
            escolha = Esperar(_tela.EscolherNoMenuAsync(
                TextoDeTela(dado.Prompt),
                itens,
                dado.ItemInicial,
                dado.TeclasDeAtalho == 1));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar("Tela do menu falhou: " + ex.GetType().Name + ": " + ex.Message);
            _motivoCancelamento = TextoTelaFalhou;
            return -2491;
        }

        Registrar($"Menu {dado.Identificador}: opcao {escolha}");
        // Any index outside 0 to NumOpcoesMenu-1 ends the capture as -2491 with no reason.
        if (escolha < 0 || escolha >= dado.NumOpcoesMenu)
        {
            return -2491;
        }

        AdicionarParametro(dado.Identificador, dado.ValoresMenu[escolha], sensivel: false);
        return ConstantesPgWeb.PWRET_OK;
    }

    private short ObterDadoDigitado(PwGetData dado)
    {
        // A null answer means the operator cancelled or the screen failed. For info 28, only the
        // digits are kept after validation, and the value is always logged as a length.
        var valor = ObterDigitado(CampoDoGetData(dado));
        if (valor is null)
        {
            return -2491;
        }

        if (dado.Identificador == 28)
        {
            valor = ValidacaoCampoPgWeb.SoDigitos(valor);
        }

        AdicionarParametro(dado.Identificador, valor, sensivel: true);
        return ConstantesPgWeb.PWRET_OK;
    }

    private short ObterDadoCodigoDeBarras(PwGetData dado)
    {
        // The typed code goes as info 234 and the request's entry type as info 233, in that order.
        // A failure of either one throws.
        var codigo = ObterDigitado(CampoDoGetData(dado));
        if (codigo is null)
        {
            return -2491;
        }

        AdicionarParametro(234, codigo, sensivel: false);
        AdicionarParametro(233, dado.TipoEntradaCodigoBarras
            .ToString(System.Globalization.CultureInfo.InvariantCulture), sensivel: false);
        return ConstantesPgWeb.PWRET_OK;
    }

    private short ObterDadoCartao(PwGetData dado, ushort indice)
    {
        // A request with entry type 1 goes straight to typing. Otherwise the PIN-pad reads the
        // card, and only a -2486 from that operation falls back to typing.
        if (dado.TipoEntradaCartao == 1)
        {
            return ObterDadoCartaoDigitado(dado);
        }

        var retorno = OperacaoPinPad(OperacaoPinPadPgWeb.GetCard, indice);
        if (retorno != -2486)
        {
            return retorno;
        }

        return ObterDadoCartaoDigitado(dado);
    }

    private short ObterDadoCartaoDigitado(PwGetData dado)
    {
        var campo = CampoDoGetData(dado);
        // A read-only field is switched to numeric so the operator can still type the card number.
        if (campo.Tela.Tipo == TipoEntradaCampoTef.SomenteLeitura)
        {
            campo = campo with { Tela = campo.Tela with { Tipo = TipoEntradaCampoTef.Numerico } };
        }

        var cartao = ObterDigitado(campo);
        if (cartao is null)
        {
            return -2491;
        }

        // The card number is sent as info 193, and the log shows only its length.
        AdicionarParametro(193, cartao, sensivel: true);

        // A non-zero CapturarDataVencCartao ends here; the expiration is asked only when it is 0.
        if (dado.CapturarDataVencCartao != 0)
        {
            return ConstantesPgWeb.PWRET_OK;
        }

        // The expiration reuses the card field with the mask @@/@@, no initial value, sizes of 0
        // and validation 4. The answer is sent as info 194.
        var vencimento = campo with
        {
            Tela = campo.Tela with
            {
                Titulo = TituloVencimento,
                Mascara = "@@/@@",
                ValorInicial = "",
                TamanhoMinimo = 0,
                TamanhoMaximo = 0,
            },
            Validacao = 4,
        };

        var valor = ObterDigitado(vencimento);
        if (valor is null)
        {
            return -2491;
        }

        AdicionarParametro(194, valor, sensivel: true);

        return ConstantesPgWeb.PWRET_OK;
    }

    /// <summary>
    /// Mostra ao operador o campo do GetResult (tela, validações e mensagens) e devolve o valor
    /// digitado, ou null se ele cancelar. O que não passa na validação repete o campo.
    /// </summary>
    private string? ObterDigitado(CampoEmCaptura campo)
    {
        var tela = campo.Tela;
        var primeiraEntrada = "";

        // Asks repeatedly until a value passes or the operator cancels. The screen may change
        // between rounds, since the confirmation step swaps its title.
        while (true)
        {
            string? digitado;
            try
            {
                digitado = Esperar(_tela.ObterCampoAsync(tela));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Registrar("Tela do campo falhou: " + ex.GetType().Name + ": " + ex.Message);
                _motivoCancelamento = TextoTelaFalhou;
                return null;
            }

            if (digitado is null)
            {
                Registrar("Campo cancelado pelo operador");
                return null;
            }

            var valor = digitado.Trim();
            bool confere;
            string mensagemConfirmacao;

            // Validation 6 asks twice. For example, 1234 followed by 1243 fails the ordinal
            // compare, shows MsgValidacao or TextoDadoInvalido, and both entries are asked again
            // on the original screen. An empty first entry leaves primeiraEntrada empty, so the
            // next entry counts as the first one again.
            if (campo.Validacao == 6)
            {
                // A confirmação é entre o que o operador digitou e o que digitou na janela de
                // confirmação.
                if (primeiraEntrada.Length == 0)
                {
                    primeiraEntrada = valor;
                    var tituloConfirmacao = TextoDeTela(campo.MsgConfirmacao);
                    tela = tela with { Titulo = tituloConfirmacao.Length > 0 ? tituloConfirmacao : campo.Tela.Titulo };
                    continue;
                }

                confere = string.Equals(valor, primeiraEntrada, StringComparison.Ordinal);
                mensagemConfirmacao = confere ? "" : TextoDeTela(campo.MsgValidacao);
                if (!confere)
                {
                    primeiraEntrada = "";
                    tela = campo.Tela;
                }
            }
            else
            {
                // Other validations go to ValidacaoCampoPgWeb.Validar, which may rewrite the value
                // by ref and returns the alert text. Today's date is passed in.
                confere = ValidacaoCampoPgWeb.Validar(
                    ref valor, campo.Validacao, tela.Tipo, campo.ValorMinimo, campo.ValorMaximo,
                    TextoDeTela(campo.MsgValidacao), TextoDeTela(campo.MsgDadoMaior), TextoDeTela(campo.MsgDadoMenor),
                    DateTime.Today, out mensagemConfirmacao);
            }

            // Only the length is logged, because the field may hold a password or card data.
            Registrar($"Campo digitado ({valor.Length} caracteres): {(confere ? "valido" : "invalido")}");

            if (confere)
            {
                return valor;
            }

            // When OmiteMsgAlerta is set, an invalid entry just asks again without an alert.
            if (!campo.OmiteMsgAlerta)
            {
                MostrarMensagem(mensagemConfirmacao.Length > 0 ? mensagemConfirmacao : TextoDadoInvalido, MilissegundosMensagem);
            }
        }
    }

    /// <summary>
    /// Builds the field from the request. Validation codes above 6 become 0, and the mask and
    /// initial value are trimmed. Infos 245 and 246 become free, hidden fields with no validation
    /// and a fallback title, and info 60 loses its validation.
    /// </summary>
    private static CampoEmCaptura CampoDoGetData(PwGetData dado)
    {
        var tipoEntrada = CampoTef.TipoDoCodigo(dado.TiposEntradaPermitidos);
        byte validacao = dado.ValidacaoDado <= 6
            ? dado.ValidacaoDado
            : (byte)0;
        var ocultarDados = dado.OcultarDadosDigitados == 1;
        var titulo = TextoDeTela(dado.Prompt);

        switch (dado.Identificador)
        {
            case 245:
                validacao = 0;
                tipoEntrada = TipoEntradaCampoTef.Livre;
                ocultarDados = true;
                if (titulo.Length == 0)
                {
                    titulo = TituloSenhaGerente;
                }
                break;

            case 246:
                validacao = 0;
                tipoEntrada = TipoEntradaCampoTef.Livre;
                ocultarDados = true;
                if (titulo.Length == 0)
                {
                    titulo = TituloSenhaTecnica;
                }
                break;

            case 60:
                validacao = 0;
                break;
        }

        return new CampoEmCaptura
        {
            Tela = new DefinicaoCampoTef
            {
                Titulo = titulo,
                Mascara = dado.MascaraDeCaptura.Trim(),
                Tipo = tipoEntrada,
                TamanhoMinimo = dado.TamanhoMinimo,
                TamanhoMaximo = dado.TamanhoMaximo,
                Ocultar = ocultarDados,
                ValorInicial = dado.ValorInicial.Trim(),
            },
            Validacao = validacao,
            ValorMinimo = dado.ValorMinimo,
            ValorMaximo = dado.ValorMaximo,
            MsgValidacao = dado.MsgValidacao,
            MsgConfirmacao = dado.MsgConfirmacao,
            MsgDadoMaior = dado.MsgDadoMaior,
            MsgDadoMenor = dado.MsgDadoMenor,
            OmiteMsgAlerta = dado.OmiteMsgAlerta == 1,
        };
    }

    /// <summary>
    /// Shows the prompt on the customer display and lets ESC abort through the PIN-pad. Otherwise
    /// it answers the same info with an empty value so ExecTransac can go on.
    /// </summary>
    private short MostrarNoCheckout(PwGetData dado)
    {
        var prompt = TextoDeTela(dado.Prompt);
        if (prompt.Length > 0)
        {
            Display(null, prompt);
        }

        if (VerificarCancelamento())
        {
            return Abortar();
        }

        AdicionarParametro(dado.Identificador, "", sensivel: false);
        return ConstantesPgWeb.PWRET_OK;
    }

    /// <summary>
    /// O QR Code abre uma tela que fica aberta enquanto a resposta não chega; o operador pode
    /// cancelar a captura.
    /// </summary>
    private short MostrarQrCode(PwGetData dado)
    {
        // Info 8055 is read on every round, but the screen is called only when the text differs
        // from the last one shown. The same QR across rounds therefore keeps a single screen open.
        var qrCode = LerInfo(8055);
        if (!string.Equals(qrCode, _ultimoQr, StringComparison.Ordinal))
        {
            _ultimoQr = qrCode;
            Registrar($"QR Code {(qrCode.Length > 0 ? $"novo ({qrCode.Length} caracteres)" : "vazio")}");

            try
            {
                Esperar(_tela.ExibirQrCodeAsync(qrCode));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // If the QR cannot be shown, the PIN-pad capture is aborted and TextoQrNaoExibido
                // becomes the reason.
                Registrar("Tela do QR falhou: " + ex.GetType().Name + ": " + ex.Message);
                _motivoCancelamento = TextoQrNaoExibido;
                return Abortar();
            }
        }

        var prompt = TextoDeTela(dado.Prompt);
        if (prompt.Length > 0)
        {
            Display(null, prompt);
        }

        if (VerificarCancelamento())
        {
            return Abortar();
        }

        // The request is answered with an empty value; the QR screen stays open until the run ends
        // or a new QR replaces it.
        AdicionarParametro(dado.Identificador, "", sensivel: false);
        return ConstantesPgWeb.PWRET_OK;
    }

    /// <summary>
    /// Uma captura no PIN-pad: inicia a operação pedida e espera pelo EventLoop até a resposta
    /// ou até o operador cancelar.
    /// </summary>
    private short OperacaoPinPad(OperacaoPinPadPgWeb operacao, ushort indice)
    {
        // The flag is set before the call, so a later type 13 shows the remove-card message even
        // if this operation failed.
        _usouPinPad = true;

        // RemoveCard takes no index, and it is the only operation that falls into the default arm.
        var retorno = operacao switch
        {
            OperacaoPinPadPgWeb.GetCard => _lib.PPGetCard(indice),
            OperacaoPinPadPgWeb.GetPIN => _lib.PPGetPIN(indice),
            OperacaoPinPadPgWeb.GetData => _lib.PPGetData(indice),
            OperacaoPinPadPgWeb.GoOnChip => _lib.PPGoOnChip(indice),
            OperacaoPinPadPgWeb.FinishChip => _lib.PPFinishChip(indice),
            OperacaoPinPadPgWeb.ConfirmData => _lib.PPConfirmData(indice),
            OperacaoPinPadPgWeb.GenericCMD => _lib.PPGenericCMD(indice),
            OperacaoPinPadPgWeb.TestKey => _lib.PPTestKey(indice),
            _ => _lib.PPRemoveCard(),
        };
        Registrar($"PW_iPP{operacao}({indice}) -> {ConstantesPgWeb.NomeRetorno(retorno)}");

        // 0 means the operation started, so the event loop is awaited. For any other code, a text
        // in info 66 is thrown; without one the code is returned unchanged, such as the -2486 that
        // lets ObterDadoCartao fall back to typing.
        switch (retorno)
        {
            case -2499:
                throw new PgWebCapturaException(TextoIndiceInvalido);

            case -2487:
                throw new PgWebCapturaException(TextoNaoInicializada);

            case 0:
                return AguardarPinPad();

            default:
                var texto = TextoDeTela(LerInfo(66));
                if (texto.Length > 0)
                {
                    throw new PgWebCapturaException(texto);
                }

                return retorno;
        }
    }

    /// <summary>
    /// O EventLoop até o fim da operação no PIN-pad, mostrando nos visores o que ele pede e
    /// abortando se o operador cancelar.
    /// </summary>
    private short AguardarPinPad()
    {
        // The buffer is cleared before each round so an old text is never shown again.
        var buffer = new byte[TamanhoDisplay];

        while (true)
        {
            Array.Clear(buffer);
            var retorno = _lib.PPEventLoop(buffer);

            // -2493 pauses and -2495 copies the PIN-pad text to both displays. Codes 0, -2491,
            // -2490 and -2486 end the wait and are returned, and every other code throws.
            switch (retorno)
            {
                case -2493:
                    Pausar();
                    break;

                case -2495:
                    var visor = TextoDeTela(TextoTef.DeAnsi(buffer));
                    Registrar($"PW_iPPEventLoop -> DISPLAY '{visor}'");
                    Display(visor, visor);
                    break;

                case 0 or -2491 or -2490 or -2486:
                    Registrar($"PW_iPPEventLoop -> {ConstantesPgWeb.NomeRetorno(retorno)}");
                    return retorno;

                case -2484:
                    throw new PgWebCapturaException(TextoFalhaPinPad);

                case -2487:
                    throw new PgWebCapturaException(TextoNaoInicializada);

                case -2494:
                    throw new PgWebCapturaException(TextoSemCapturaPinPad);

                default:
                    var texto = TextoDeTela(LerInfo(66));
                    throw new PgWebCapturaException(texto.Length > 0 ? texto
                        : $"Falha no PIN-pad (retorno {ConstantesPgWeb.NomeRetorno(retorno)}).");
            }

            // ESC is checked after every round that does not end the wait, including display
            // rounds.
            if (VerificarCancelamento())
            {
                return Abortar();
            }
        }
    }

    /// <summary>
    /// Aborta a captura em curso no PIN-pad; a transação termina cancelada.
    /// </summary>
    private short Abortar()
    {
        // Returns -2491 whenever it does not throw. A failed abort throws for -2487, for -2484, or
        // when info 66 has a text.
        var retorno = _lib.PPAbort();
        Registrar($"PW_iPPAbort -> {ConstantesPgWeb.NomeRetorno(retorno)}");

        switch (retorno)
        {
            case -2487:
                throw new PgWebCapturaException(TextoNaoInicializada);

            case -2484:
                throw new PgWebCapturaException(TextoFalhaPinPad);

            case 0:
                return -2491;

            default:
                var texto = TextoDeTela(LerInfo(66));
                if (texto.Length > 0)
                {
                    throw new PgWebCapturaException(texto);
                }

                return -2491;
        }
    }

    /// <summary>
    /// Verifica se o operador pediu o cancelamento (ESC) e, se pediu, zera o pedido.
    /// </summary>
    private bool VerificarCancelamento()
    {
        // A failure while reading the flag counts as no ESC. A positive read clears the request,
        // so one ESC aborts only once.
        bool cancelou;
        try
        {
            cancelou = _tela.CancelamentoPedido;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar("Leitura do ESC falhou: " + ex.Message);
            return false;
        }

        if (!cancelou)
        {
            return false;
        }

        ZerarCancelamento();
        Registrar("ESC do operador: aborta a captura");
        return true;
    }

    /// <summary>
    /// A failure to clear the request is only logged. A stale ESC may then be read again by a later
    /// check.
    /// </summary>
    private void ZerarCancelamento()
    {
        try
        {
            _tela.ZerarCancelamento();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar("ZerarCancelamento falhou: " + ex.Message);
        }
    }

    /// <summary>
    /// Descarta, sem abortar a captura, o ESC do operador pego na espera entre voltas.
    /// </summary>
    private void DescartarCancelamento()
    {
        bool cancelou;
        try
        {
            cancelou = _tela.CancelamentoPedido;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar("Leitura do ESC falhou: " + ex.Message);
            return;
        }

        if (!cancelou)
        {
            return;
        }

        ZerarCancelamento();
        Registrar("ESC do operador na espera do host: descartado (aqui o PDV nao pode abortar)");
    }

    /// <summary>
    /// Desfaz uma transação que parou no meio do caminho.
    /// </summary>
    private void DesfazerEmAndamento()
    {
        // Does nothing when no transaction is open. Otherwise it reverts only when info 67 reads
        // "1".
        if (!_emTransacao)
        {
            return;
        }

        try
        {
            if (LerInfo(67).Trim() != "1")
            {
                return;
            }

            // Sends the status 274737, logged as REV_ABORT, with the trimmed infos 50, 68, 69, 54
            // and 53 in that order. Any exception is only logged.
            var retorno = _lib.Confirmation(
                274737u,
                LerInfo(50).Trim(),
                LerInfo(68).Trim(),
                LerInfo(69).Trim(),
                LerInfo(54).Trim(),
                LerInfo(53).Trim());
            Registrar($"PW_iConfirmation(REV_ABORT) -> {ConstantesPgWeb.NomeRetorno(retorno)}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar("Desfazimento da transacao em andamento falhou: " + ex.Message);
        }
    }

    /// <summary>
    /// Lê os dados do resultado da transação.
    /// </summary>
    private Dictionary<ushort, string> LerDadosDaTransacao()
    {
        // Only infos read successfully enter the dictionary, so an absent info is missing rather
        // than empty. Values reach the log only when ValorPodeIrParaOLog allows it; otherwise only
        // their length is logged.
        var resultado = new Dictionary<ushort, string>();
        var registro = new StringBuilder("Dados da transacao:");

        foreach (var info in ConstantesPgWeb.InfosDoResultado)
        {
            var valor = LerInfoOuNulo(_lib, info);
            if (valor is null)
            {
                continue;
            }

            resultado[info] = valor;
            registro.Append(' ').Append(info).Append('=')
                .Append(ConstantesPgWeb.ValorPodeIrParaOLog(info) ? valor : $"({valor.Length} car.)");
        }

        Registrar(registro.ToString());
        return resultado;
    }

    /// <summary>
    /// Absent or failed infos become an empty string, so callers test Length instead of null.
    /// </summary>
    private string LerInfo(ushort info) => LerInfoOuNulo(_lib, info) ?? "";

    /// <summary>Leitura avulsa de uma informação</summary>
    public static string LerInfo(IPgWebLib lib, ushort info) => LerInfoOuNulo(lib, info) ?? "";

    /// <summary>
    /// Two attempts: GetResult first gets 10 KiB, and only a -2492 answer triggers a second try
    /// with 64 KiB. Any other non-OK code, or an exception, gives null. The bytes are decoded by
    /// TextoTef.DeAnsi.
    /// </summary>
    private static string? LerInfoOuNulo(IPgWebLib lib, ushort info)
    {
        try
        {
            var buffer = new byte[TamanhoBufferResultado];
            var retorno = lib.GetResult(info, buffer);

            if (retorno == -2492)
            {
                // O valor não coube no buffer: lê de novo com um maior.
                buffer = new byte[TamanhoBufferResultadoMaior];
                retorno = lib.GetResult(info, buffer);
            }

            return retorno == ConstantesPgWeb.PWRET_OK ? TextoTef.DeAnsi(buffer) : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A informação é opcional: a falha na leitura vale como ausente.
            return null;
        }
    }

    /// <summary>
    /// A failed AddParam throws PgWebCapturaException and ends the capture. Sensitive values show
    /// up only as a length, both in the log and in the message.
    /// </summary>
    private void AdicionarParametro(ushort info, string valor, bool sensivel)
    {
        var retorno = _lib.AddParam(info, valor);
        Registrar($"PW_iAddParam({info}, {(sensivel ? $"({valor.Length} car.)" : ValorParaLog(info, valor))}) -> "
            + ConstantesPgWeb.NomeRetorno(retorno));

        if (retorno == ConstantesPgWeb.PWRET_OK)
        {
            return;
        }

        var descricao = retorno switch
        {
            -2499 => sensivel
                ? $"Valor inválido para o parâmetro {info} da PGWebLib."
                : $"Valor '{valor}' inválido para o parâmetro {info} da PGWebLib.",
            -2487 => TextoNaoInicializada,
            -2498 => TextoNaoInstalado,
            -2488 => TextoSemTransacao,
            _ => TextoDeTela(LerInfo(66)),
        };

        throw new PgWebCapturaException(descricao.Length > 0 ? descricao : TextoFalhaGenerica(retorno));
    }

    /// <summary>
    /// Infos 193, 194, 245 and 246 are logged as a length; a null value counts as empty.
    /// </summary>
    private static string ValorParaLog(ushort info, string? valor) => info switch
    {
        193 or 194 or 245 or 246
            => $"({(valor ?? "").Length} car.)",
        _ => valor ?? "",
    };

    /// <summary>
    /// A failing message screen is only logged and never shown again, so the capture goes on.
    /// </summary>
    private void MostrarMensagem(string mensagem, int milissegundos)
    {
        try
        {
            Esperar(_tela.MostrarMensagemAsync(mensagem, milissegundos));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar("Tela de mensagem falhou: " + ex.Message);
        }
    }

    /// <summary>
    /// A null argument keeps the stored line for that display, and the screen still receives the
    /// original arguments. For example, Display(null, "X") with stored lines "A" and "Y" stores "A"
    /// and "X" and passes (null, "X").
    /// </summary>
    private void Display(string? operador, string? cliente)
    {
        // A tela guarda o que já mostrou: display igual sai sem entrar na UI.
        var novoOperador = operador ?? _displayOperador;
        var novoCliente = cliente ?? _displayCliente;

        if (string.Equals(novoOperador, _displayOperador, StringComparison.Ordinal)
            && string.Equals(novoCliente, _displayCliente, StringComparison.Ordinal))
        {
            return;
        }

        _displayOperador = novoOperador;
        _displayCliente = novoCliente;

        try
        {
            Esperar(_tela.ExibirDisplayAsync(operador, cliente));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar("Display falhou: " + ex.Message);
        }
    }

    private void FecharQr()
    {
        // Sends an empty QR text through the same screen call, the value this class uses to close
        // the QR screen. A failure is only logged.
        try
        {
            Esperar(_tela.ExibirQrCodeAsync(""));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Registrar("Fechar o QR falhou: " + ex.Message);
        }
    }

    /// <summary>
    /// Thread.Sleep blocks the thread running the capture for the whole pause.
    /// </summary>
    private void Pausar()
    {
        if (_pausa > TimeSpan.Zero)
        {
            Thread.Sleep(_pausa);
        }
    }

    /// <summary>
    /// Blocks on the screen task. GetAwaiter().GetResult() rethrows the task's own exception
    /// instead of an AggregateException, so the callers' catches see it directly.
    /// </summary>
    private static T Esperar<T>(Task<T> tarefa) => tarefa.GetAwaiter().GetResult();

    private static void Esperar(Task tarefa) => tarefa.GetAwaiter().GetResult();

    /// <summary>
    /// The screen definition plus the validation data of one request. Being a record, it lets the
    /// card and expiration steps derive changed copies with with.
    /// </summary>
    private sealed record CampoEmCaptura
    {
        public DefinicaoCampoTef Tela { get; init; } = new();
        public byte Validacao { get; init; }
        public uint ValorMinimo { get; init; }
        public uint ValorMaximo { get; init; }
        public string MsgValidacao { get; init; } = "";
        public string MsgConfirmacao { get; init; } = "";
        public string MsgDadoMaior { get; init; } = "";
        public string MsgDadoMenor { get; init; } = "";
        public bool OmiteMsgAlerta { get; init; }
    }

    /// <summary>
    /// Selects the library call in OperacaoPinPad, and its name appears in the log line of that
    /// call.
    /// </summary>
    private enum OperacaoPinPadPgWeb
    {
        GetCard,
        GetPIN,
        GetData,
        GoOnChip,
        FinishChip,
        ConfirmData,
        GenericCMD,
        TestKey,
        RemoveCard,
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF and trims the result; null becomes empty. For example,
    /// "A\r\nB\r" becomes "A\nB".
    /// </summary>
    public static string TextoDeTela(string? texto)
    {
        return (texto ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
    }

    /// <summary>
    /// Last-resort message, used only when no fixed text or library text exists for the code.
    /// </summary>
    private static string TextoFalhaGenerica(short retorno) => $"Transação TEF não concluída (retorno {ConstantesPgWeb.NomeRetorno(retorno)}).";

    /// <summary>
    /// Every entry is prefixed with "PGWeb " and tagged with the transaction given to the
    /// constructor.
    /// </summary>
    private void Registrar(string texto)
    {
        _log.Registrar(_transacao, $"PGWeb {texto}");
    }
}
