using System.Globalization;

namespace Pdv.Tef.SiTef;

/// <summary>
/// O laco interativo da CliSiTef: <c>Inicia</c> e depois <c>Continua</c> ate o retorno final. Cada volta
/// traz um comando que o PDV mostra na tela e responde no proximo <c>Continua</c>; os campos guardados
/// (comando 0) montam o resultado na volta.
/// </summary>
public sealed class CapturaCliSiTef
{
    /// <summary>
    /// Limite de voltas da drenagem: sem ele, uma CliSiTef que nunca encerra depois do Continua=-1
    /// prenderia o laco para sempre.
    /// </summary>
    public const int LimiteDeDrenagem = 1000;

    /// <summary>O texto do comando 22 quando a CliSiTef nao manda nenhum.</summary>
    public const string TextoPressioneEnter = "PRESSIONE <ENTER>";

    /// <summary>O aguardo com o Abortar que o PDV mantem no ar na carteira digital.</summary>
    public const string TextoAbortarCarteira = "Aguardando o pagamento na carteira digital. ESC para abortar.";

    /// <summary>A tela do PDV falhou: o PDV encerra a operacao.</summary>
    public const string TextoTelaFalhou = "Não foi possível mostrar a tela do TEF. A transação foi cancelada.";

    public const string TextoValorInvalido = "Valor inválido. Digite novamente.";

    public const string TextoSemFimDaDrenagem = "A CliSiTef não encerrou a operação cancelada pelo PDV.";

    public const string TituloSupervisor = "SUPERVISOR TEF";

    /// <summary>Titulo da tela de campo quando a CliSiTef nao manda texto.</summary>
    public const string TituloCampoGenerico = "INFORME O DADO PEDIDO PELO SITEF";

    /// <summary>
    /// Titulo da via do cliente impressa no ADM (TipoCampo 121); a via do estabelecimento (TipoCampo 122)
    /// chega em outra volta.
    /// </summary>
    public const string TituloViaCliente = "VIA DO CLIENTE";

    public const string TituloViaEstabelecimento = "VIA DO ESTABELECIMENTO";

    /// <summary>A mascara de moeda da tela de valor monetario.</summary>
    public const string MascaraMoeda = "R$";

    private readonly ITelaTef _tela;
    private readonly LogTef _log;
    private readonly Guid? _transacao;
    private readonly Dictionary<int, string> _preenchidas = new();
    private OperacaoCliSiTef _operacao = new();
    private RespostaCliSiTef _resposta = new();
    private string _tituloMenu = "";
    private string _cabecalho = "";
    private string _dica = "";
    private string _ultimaMensagem = "";
    private string _displayOperador = "";
    private string _displayCliente = "";
    private int _ultimoComandoRegistrado = -1;
    private bool _carteiraDigital;
    private bool _qrNaTela;
    private bool _cancelamentoAvisado;
    private bool _reimpressaoAvisada;
    private volatile bool _iniciaChamado;

    // O minimo e o maximo do campo da volta, guardados pelo RegistrarVolta para a definicao da tela.
    private short _minimoDaVolta;
    private short _maximoDaVolta;

    public CapturaCliSiTef(ITelaTef tela, LogTef log, Guid? transacao = null)
    {
        _tela = tela ?? throw new ArgumentNullException(nameof(tela));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _transacao = transacao;
    }

    public void PreencherResposta(int tipoCampo, string valor) => _preenchidas[tipoCampo] = valor ?? "";

    /// <summary>
    /// Uma operacao inteira: a linha abre a biblioteca, o laco roda ate o desfecho, com a tela do PDV
    /// respondendo; sem a DLL, o resultado traz a falha da linha.
    /// </summary>
    public Task<ResultadoCapturaCliSiTef> ExecutarAsync(
        LinhaCliSiTef linha,
        ConfiguracaoCliSiTef configuracao,
        OperacaoCliSiTef operacao)
    {
        ArgumentNullException.ThrowIfNull(linha);
        ArgumentNullException.ThrowIfNull(operacao);

        // Cleared before the library opens, so SemDll can report whether the failure came after
        // Inicia was called.
        _iniciaChamado = false;
        return linha.ExecutarAsync(
            configuracao,
            lib => Executar(lib, operacao),
            falha =>
            {
                // The caller's prefilled answers last for one run only, even when the library
                // never opens.
                _preenchidas.Clear();
                Registrar($"laco nao executado: {falha.Falha} {falha.Mensagem}{(_iniciaChamado ? " (depois do Inicia)" : "")}");
                return ResultadoCapturaCliSiTef.SemDll(falha, _iniciaChamado);
            },
            _transacao);
    }

    /// <summary>O laco, com a biblioteca ja aberta — o caminho testado sem a DLL.</summary>
    public ResultadoCapturaCliSiTef Executar(ICliSiTef lib, OperacaoCliSiTef operacao)
    {
        ArgumentNullException.ThrowIfNull(lib);
        ArgumentNullException.ThrowIfNull(operacao);

        Comecar(operacao);
        try
        {
            return Rodar(lib);
        }
        finally
        {
            // Prefilled answers are cleared on every exit, normal or not, so a later run never
            // answers with stale data.
            _preenchidas.Clear();
        }
    }

    private void Comecar(OperacaoCliSiTef operacao)
    {
        _operacao = operacao;
        _resposta = new RespostaCliSiTef();
        _tituloMenu = "";
        _cabecalho = "";
        _dica = "";
        _ultimaMensagem = "";
        _carteiraDigital = false;
        _qrNaTela = false;
        _cancelamentoAvisado = false;
        _reimpressaoAvisada = false;
        _displayOperador = "";
        _displayCliente = "";
        _ultimoComandoRegistrado = -1;
        _iniciaChamado = false;
    }

    private ResultadoCapturaCliSiTef Rodar(ICliSiTef lib)
    {
        // A key pressed during an earlier operation must not cancel this one.
        ZerarCancelamento();       // a tecla da tentativa anterior nao conta

        var op = _operacao;
        var valor = op.Valor is { } v ? ValorSiTef.Formatar(v) : "";

        int retornoInicia;
        try
        {
            // Set before the call, so a throw inside Inicia still counts as "after Inicia" in the
            // result.
            _iniciaChamado = true;
            retornoInicia = lib.Inicia((int)op.Funcao, valor, op.CupomFiscal, op.DataFiscal, op.HoraFiscal, op.Operador, op.ParamAdic);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"IniciaFuncaoSiTefInterativo({(int)op.Funcao}) falhou: {e.GetType().Name}: {e.Message}");
            // With no return code the outcome is indeterminate and asks for a post-check; the loop
            // never started.
            return Concluir(null, null, false, $"Erro na CliSiTef: {e.Message}", drenou: false);
        }

        Registrar(
            $"IniciaFuncaoSiTefInterativo({(int)op.Funcao}, valor '{valor}', cupom {op.CupomFiscal}, " +
            $"data {op.DataFiscal}, hora {op.HoraFiscal}, '{ParametrosCliSiTef.MascararToken(op.ParamAdic)}') -> {retornoInicia}");

        // So o 10000 abre o laco; qualquer outro retorno encerra ja no Inicia.
        return retornoInicia == 10000
            ? Laco(lib)
            : Concluir(retornoInicia, retornoInicia, lacoComecou: false, erro: null, drenou: false);
    }

    /// <summary>
    /// O laco, ate o retorno final. Uma falha da CliSiTef ou da tela passa a drenagem: Continua=-1 em
    /// toda volta, guardando so os dados do comando 0, ate a CliSiTef encerrar a operacao.
    /// </summary>
    private ResultadoCapturaCliSiTef Laco(ICliSiTef lib)
    {
        int comando = 0, tipoCampo = 0;
        short tamMin = 0, tamMax = 0;
        // The buffer keeps one byte past the longest reply: Responder copies at most Length-1
        // bytes, so the reply always ends in a zero byte.
        var buffer = new byte[20001];
        int continuacao = 0;

        int voltas = 0;
        bool drenando = false;
        string? falha = null;

        while (true)
        {
            int retorno;
            try
            {
                // comando, tipoCampo, tamMin and tamMax go by ref; they carry the next command
                // back, so a reply always pairs with the command that came before it.
                retorno = lib.Continua(ref comando, ref tipoCampo, ref tamMin, ref tamMax, buffer, continuacao);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Registrar($"ContinuaFuncaoSiTefInterativo({continuacao}) falhou: {e.GetType().Name}: {e.Message}");
                // A second exception while draining ends at once, keeping the first failure's
                // text; retorno stays null, so the outcome is indeterminate and asks for a
                // post-check.
                if (drenando)
                {
                    return Concluir(null, 10000, lacoComecou: true,
                        falha ?? $"Erro na CliSiTef: {e.Message}", drenou: true);
                }

                falha = $"Erro na CliSiTef: {e.Message}";
                // Drain before setting drenando: the buffer still holds this command's data, and
                // Drenar clears it unless the command was 0.
                continuacao = Drenar(comando, buffer);
                drenando = true;
                continue;
            }

            // Any return other than 10000 is final, even while draining, and the recorded failure
            // text goes with it, so the operator still sees why the operation stopped.
            if (retorno != 10000)
            {
                return Concluir(retorno, 10000, lacoComecou: true, falha, drenou: drenando);
            }

            if (drenando)
            {
                // The count only grows while draining; the normal dialog has no turn limit, since
                // each normal turn waits for the operator.
                if (++voltas > LimiteDeDrenagem)
                {
                    Registrar($"drenagem sem fim depois de {LimiteDeDrenagem} voltas: desiste");
                    return Concluir(10000, 10000,
                        lacoComecou: true, TextoSemFimDaDrenagem, drenou: true);
                }

                // Na drenagem so o comando 0 guarda dado.
                if (comando == 0)
                {
                    // Only fields stored while draining are kept, so the receipts and NSUs of an
                    // operation that still finished reach the result.
                    Anotar(tipoCampo, TextoTef.DeAnsi(buffer));
                }

                continuacao = Drenar(comando, buffer);
            }
            else
            {
                // RegistrarVolta also stores the minimum and maximum that Definicao reads, so it
                // must run before Tratar.
                RegistrarVolta(comando, tipoCampo, tamMin, tamMax);
                try
                {
                    continuacao = Tratar(comando, tipoCampo, tamMax, buffer);
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    Registrar($"tela falhou no comando {comando} (TipoCampo {tipoCampo}): {e.GetType().Name}: {e.Message}");
                    // A screen failure replaces any earlier failure text; the operation then
                    // drains and ends with this message.
                    falha = TextoTelaFalhou;
                    continuacao = Drenar(comando, buffer);
                    drenando = true;
                    Registrar("drenagem: Continua=-1 em toda volta ate' o retorno final (L4)");
                    continue;
                }

                // -1 aqui so entrega a resposta: a CliSiTef ainda pode mandar comandos ate o retorno final.
                if (continuacao == -1)
                {
                    Registrar("o PDV encerra a operacao: Continua=-1; a CliSiTef ainda pode mandar comandos (secao 3.5, item 4)");
                }
            }
        }
    }

    // =================================================================================
    // A drenagem: Continua=-1 em toda volta ate a CliSiTef encerrar a operacao
    // =================================================================================

    private static int Drenar(int comando, byte[] buffer)
    {
        // No comando 0 o buffer traz o dado guardado e nao se limpa; em qualquer outro a volta e' limpa antes.
        SemRespostaSeNaoForGuardar(comando, buffer);
        return -1;
    }

    // =================================================================================
    // O despacho: cada comando da CliSiTef vira uma tela, e toda tela vira um Continua
    // =================================================================================

    private int Tratar(int comando, int tipoCampo, short maximo, byte[] buffer)
    {
        var texto = TextoTef.DeAnsi(buffer);

        switch ((ComandoCliSiTef)comando)
        {
            case ComandoCliSiTef.GuardarDado:
                return Guardar(tipoCampo, texto);
            case ComandoCliSiTef.MensagemOperador:
                Mensagem(texto, operador: true, cliente: false);
                return Responder(buffer);
            case ComandoCliSiTef.MensagemCliente:
                Mensagem(texto, operador: false, cliente: true);
                return Responder(buffer);
            case ComandoCliSiTef.MensagemOperadorECliente:
                Mensagem(texto, operador: true, cliente: true);
                // The reply is cleared first; the return decides between going on (0) and ending
                // (-1).
                Responder(buffer);
                // Na carteira digital, o ESC do operador no comando 3 encerra a operacao.
                return _carteiraDigital && PediuCancelamento("comando 3 da carteira digital") ? -1 : 0;
            case ComandoCliSiTef.TituloMenu:
                _tituloMenu = texto.Trim();
                return Responder(buffer);
            case ComandoCliSiTef.RemoverTituloMenu:
                _tituloMenu = "";
                return Responder(buffer);
            case ComandoCliSiTef.RemoverMensagemOperador:
                Display(operador: "", cliente: null);
                return Responder(buffer);
            case ComandoCliSiTef.RemoverMensagemCliente:
                Display(operador: null, cliente: "");
                return Responder(buffer);
            case ComandoCliSiTef.RemoverMensagemOperadorECliente:
                Display(operador: "", cliente: "");
                return Responder(buffer);
            case ComandoCliSiTef.CabecalhoAdicional:
                _cabecalho = texto.Trim();
                AtualizarAguardo();
                return Responder(buffer);
            case ComandoCliSiTef.RemoverCabecalhoAdicional:
                _cabecalho = "";
                AtualizarAguardo();
                return Responder(buffer);
            case ComandoCliSiTef.PerguntaSimNao:
                var sim = Esperar(_tela.PerguntarAsync(TextoDeTela(texto)));
                Registrar($"comando 20 (TipoCampo {tipoCampo}): {(sim ? "sim" : "nao")}");
                // The library expects "0" for yes and "1" for no.
                return Responder(buffer, sim ? "0" : "1");
            case ComandoCliSiTef.Menu:
                return Menu(texto, buffer, identificado: false);
            case ComandoCliSiTef.MenuIdentificado:
                Registrar("comando 42 (menu identificado) sem o PDV pedir: tratado como o 21");
                return Menu(texto, buffer, identificado: true);
            case ComandoCliSiTef.AguardarTecla:
                Avisar(texto);
                return Responder(buffer);
            case ComandoCliSiTef.Interromper:
                Responder(buffer);
                return PediuCancelamento("comando 23") ? -1 : 0;
            case ComandoCliSiTef.ColetaSemOperador:
                // A field the caller did not prefill is answered empty; the operator is never
                // asked.
                var pedido = _preenchidas.TryGetValue(tipoCampo, out var p) ? p : "";
                Registrar($"comando 29 (TipoCampo {tipoCampo}): {ParaLog(comando, tipoCampo, pedido)}");
                return Responder(buffer, pedido);
            case ComandoCliSiTef.Campo:
            case ComandoCliSiTef.CampoMascarado:
                return Campo(comando, tipoCampo, texto, buffer);
            case ComandoCliSiTef.Cheque:
                // TipoCampo 504 is the service fee in any command that can carry it; it is
                // answered with zero.
                return tipoCampo == 504
                    ? TaxaDeServico(comando, buffer, "0")
                    : Digitar(comando, tipoCampo, buffer, Definicao(tipoCampo, texto, TipoEntradaCampoTef.Numerico),
                        d => "0:" + d);
            case ComandoCliSiTef.CodigoDeBarras:
                return tipoCampo == 504
                    ? TaxaDeServico(comando, buffer, "0")
                    : Digitar(comando, tipoCampo, buffer, Definicao(tipoCampo, texto, TipoEntradaCampoTef.Numerico),
                        d => "0:" + d);
            case ComandoCliSiTef.ValorMonetario:
                return tipoCampo == 504
                    ? TaxaDeServico(comando, buffer, ValorSiTef.FormatarCentavos(0))
                    : Digitar(comando, tipoCampo, buffer, DefinicaoValor(tipoCampo, texto),
                        d => LerCentavosDaTela(d) is { } centavos ? ValorSiTef.FormatarCentavos(centavos) : null);
            case ComandoCliSiTef.ExibirQrCode:
                Registrar($"comando 50: QR Code na tela ({texto.Length} car.)");
                Esperar(_tela.ExibirQrCodeAsync(texto));
                // Set only after the QR shows, so Concluir closes it only once it was really
                // displayed.
                _qrNaTela = true;
                return Responder(buffer);
            case ComandoCliSiTef.RemoverQrCode:
                FecharQr();
                return Responder(buffer);
            case ComandoCliSiTef.RodapeQrCode:
                Display(operador: TextoDeTela(texto), cliente: null);
                Responder(buffer);
                // ESC is read on every footer turn, since the library repeats this command while
                // it waits for the QR payment.
                return PediuCancelamento("comando 52 (QR Code)") ? -1 : 0;
            default:
                // Um comando fora da tabela, com tamanho maximo, vira coleta do operador; sem ele, segue com 0.
                return Desconhecido(comando, tipoCampo, texto, maximo, buffer);
        }
    }

    // =================================================================================
    // Os campos que a CliSiTef guarda para o PDV
    // =================================================================================

    private int Guardar(int tipoCampo, string valor)
    {
        // Every field is stored and logged before the per-field handling, including 121 and 122 in
        // ADM.
        Anotar(tipoCampo, valor);

        switch (tipoCampo)
        {
            case 0:
                // Abort waiting is shown only when the QR is not on the PDV screen.
                if (EhCarteiraDigital() && !_operacao.QrCodeNaTela)
                {
                    MostrarAbortar();
                }

                break;

            case 121:
                if (_operacao.Administrativa)
                {
                    // Sem a via impressa, Continua=-1.
                    return ImprimirAgora(TituloViaCliente, valor) ? 0 : -1;
                }

                break;

            case 122:
                if (_operacao.Administrativa)
                {
                    return ImprimirAgora(TituloViaEstabelecimento, valor) ? 0 : -1;
                }

                break;
        }

        return 0;                           // 0 segue o laco; ele so termina com o retorno da DLL
    }

    /// <summary>
    /// Anota o campo guardado e trata os que mudam a operacao: a carteira digital (107), a dica da
    /// proxima tela (2355), o cancelamento no ADM (110 a 112) e a reimpressao no ADM.
    /// </summary>
    private void Anotar(int tipoCampo, string valor)
    {
        _resposta.Adicionar(tipoCampo, valor);
        Registrar($"guardado {tipoCampo}=" +
            (ConstantesCliSiTef.ValorPodeIrParaOLog(tipoCampo) ? valor : $"({valor.Length} car.)"));

        switch (tipoCampo)
        {
            case 107:
                _carteiraDigital = true;
                break;
            case 2355:
                // The hint goes into the title of the next field screen only, and Definicao clears
                // it after use.
                _dica = TextoDeTela(valor);
                break;
            case 110:
            case 111:
            case 112:
                if (_operacao.Administrativa)
                {
                    AvisarCancelamento();
                    break;
                }

                break;
            default:
                if (_operacao.Administrativa && ConstantesCliSiTef.EhReimpressao(tipoCampo))
                {
                    AvisarReimpressao(tipoCampo);
                }

                break;
        }
    }

    /// <summary>Avisa o provedor, uma vez por operacao, que o ADM foi uma reimpressao.</summary>
    private void AvisarReimpressao(int codigo)
    {
        // Once per operation, even when several reprint codes arrive; the flag is reset in
        // Comecar.
        if (_reimpressaoAvisada)
        {
            return;
        }

        _reimpressaoAvisada = true;
        try
        {
            // A failing callback is logged but does not stop the dialog.
            _operacao.AoReceberReimpressao?.Invoke(codigo);
            Registrar($"opcao {codigo} no ADM: reimpressao avisada ao provedor (sem Finaliza, secao 3.7)");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"opcao {codigo} no ADM: a marca de reimpressao falhou: {e.GetType().Name}: {e.Message}");
        }
    }

    private bool EhCarteiraDigital() =>
        _operacao.Funcao == FuncaoCliSiTef.VendaCarteiraDigital || _carteiraDigital;

    /// <summary>Avisa o provedor, uma vez por operacao, do cancelamento recebido no ADM.</summary>
    private void AvisarCancelamento()
    {
        if (_cancelamentoAvisado)
        {
            return;
        }

        // Set before the callback, so a callback that throws is not called again in this
        // operation.
        _cancelamentoAvisado = true;
        try
        {
            _operacao.AoReceberCancelamento?.Invoke();
            Registrar("TipoCampo 110 no ADM: cancelamento avisado ao provedor (SITEF_CANCELAMENTO)");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"TipoCampo 110 no ADM: a marca de cancelamento falhou: {e.GetType().Name}: {e.Message}");
        }
    }

    private bool ImprimirAgora(string titulo, string via)
    {
        // An empty receipt counts as printed, so the operation goes on.
        if (via.Length == 0)
        {
            Registrar($"ADM: {titulo} vazia, nada a imprimir");
            return true;
        }

        bool ok;
        try
        {
            ok = Esperar(_tela.ImprimirComprovanteAgoraAsync(titulo, via));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"ADM: impressao da {titulo} falhou: {e.GetType().Name}: {e.Message}");
            ok = false;
        }

        Registrar($"ADM: {titulo}{(ok ? " impressa" : " NAO impressa: Continua=-1")}");
        return ok;
    }

    // =================================================================================
    // O menu, a coleta e a leitura a mais
    // =================================================================================

    private int Menu(string texto, byte[] buffer, bool identificado)
    {
        var opcoes = LerMenu(texto, identificado);
        if (opcoes.Count == 0)
        {
            Registrar("menu vazio: encerra");
            // With no readable option the operation ends, instead of answering an empty choice.
            return Responder(buffer, null, -1);
        }

        var escolha = Esperar(_tela.EscolherNoMenuComVoltarAsync(
            _tituloMenu, opcoes.Select(i => i.Descricao).ToList(), 0, false, true));
        switch (escolha.Desfecho)
        {
            case DesfechoTelaTef.Cancelou:
                Registrar("menu: cancelado pelo operador");
                return Responder(buffer, null, -1);
            case DesfechoTelaTef.Voltou:
                Registrar("menu: VOLTAR (Continua=1)");
                // Continua=1 asks the library to go back to the previous step.
                return Responder(buffer, null, 1);
        }

        // A screen index outside the list ends the operation instead of throwing on the lookup.
        if (escolha.Indice < 0 || escolha.Indice >= opcoes.Count)
        {
            Registrar($"menu: indice {escolha.Indice} fora das {opcoes.Count} opcoes: encerra");
            return Responder(buffer, null, -1);
        }

        var codigo = opcoes[escolha.Indice].Codigo;
        Registrar($"menu ({opcoes.Count} opcoes): escolhida {codigo} '{opcoes[escolha.Indice].Descricao}'");
        return Responder(buffer, codigo);
    }

    /// <summary>
    /// O texto do menu: codigo, dois pontos e descricao, com um ponto-e-virgula entre opcoes. O menu
    /// identificado traz um cabecalho antes da primeira barra vertical e uma terceira parte depois do
    /// segundo dois pontos.
    /// </summary>
    internal static IReadOnlyList<(string Codigo, string Descricao)> LerMenu(string texto, bool identificado)
    {
        var bruto = texto ?? "";
        if (identificado)
        {
            var antes = bruto.IndexOf('|');
            if (antes >= 0)
            {
                // Everything up to and including the first bar is dropped; with no bar the whole
                // text is read as options.
                bruto = bruto[(antes + 1)..];
            }
        }

        var opcoes = new List<(string, string)>();
        foreach (var parte in bruto.Split(';'))
        {
            var item = parte.Trim();
            var dois = item.IndexOf(':');
            // Parts with no colon, or with an empty code before it, are skipped; "1:Debito;;:x"
            // gives one option.
            if (dois <= 0)
            {
                continue;
            }

            var codigo = item[..dois].Trim();
            var descricao = item[(dois + 1)..];
            if (identificado)
            {
                var terceiros = descricao.IndexOf(':');
                if (terceiros >= 0)
                {
                    // In the identified menu only the text between the first and second colon is
                    // shown; "1:Debito:D" shows "Debito".
                    descricao = descricao[..terceiros];
                }
            }

            opcoes.Add((codigo, TextoDeTela(descricao)));
        }

        return opcoes;
    }

    private int Campo(int comando, int tipoCampo, string texto, byte[] buffer)
    {
        switch (tipoCampo)
        {
            case 500:
                var titulo = TextoDeTela(texto);
                var supervisor = Esperar(_tela.ObterSupervisorAsync(titulo.Length > 0 ? titulo : TituloSupervisor));
                // An empty supervisor password counts as giving up, and the operation ends.
                if (string.IsNullOrEmpty(supervisor))
                {
                    Registrar("supervisor (TipoCampo 500): desistencia, Continua=-1");
                    return Responder(buffer, null, -1);
                }

                Registrar($"supervisor (TipoCampo 500) informado ({supervisor.Length} car.)");
                return Responder(buffer, supervisor);
            case 504:
                // A taxa de servico segue com zero, sem perguntar ao operador.
                return TaxaDeServico(comando, buffer, zero: "0");
            default:
                // Only 505, the installments, is numeric; other fields in 30/34/41 take free text.
                var entrada = tipoCampo == 505
                    ? TipoEntradaCampoTef.Numerico
                    : TipoEntradaCampoTef.Livre;
                return Digitar(comando, tipoCampo, buffer,
                    Definicao(tipoCampo, texto, entrada) with
                    {
                        // O 41 e' a senha do cartao: a tela a oculta e nasce vazia.
                        Ocultar = comando == 41,
                        ValorInicial = comando == 41 ? "" : Padrao(tipoCampo),
                    },
                    d => d);
        }
    }

    /// <summary>Responde a taxa de servico (TipoCampo 504) sem perguntar ao operador.</summary>
    private int TaxaDeServico(int comando, byte[] buffer, string zero)
    {
        Registrar($"TipoCampo 504 (taxa de servico) no comando {comando}: '{zero}' automatico");
        return Responder(buffer, zero);
    }

    private int Desconhecido(int comando, int tipoCampo, string texto, short maximo, byte[] buffer)
    {
        // Comando fora da tabela: sem tamanho maximo segue com 0; com tamanho, vira coleta do operador.
        if (maximo <= 0)
        {
            Registrar($"comando desconhecido {comando} (TipoCampo {tipoCampo}) sem TamMax: segue com 0");
            return Responder(buffer);
        }

        Registrar($"comando desconhecido {comando} (TipoCampo {tipoCampo}, TamMax {maximo}): coleta do operador");
        return Digitar(
            comando, tipoCampo, buffer,
            Definicao(tipoCampo, texto, TipoEntradaCampoTef.Livre),
            d => d);
    }

    // =================================================================================
    // As definicoes das telas de campo
    // =================================================================================

    private DefinicaoCampoTef Definicao(int tipoCampo, string texto, TipoEntradaCampoTef tipo)
    {
        var titulo = TextoDeTela(texto);
        if (titulo.Length == 0)
        {
            titulo = TituloCampoGenerico;
        }

        if (_dica.Length > 0)
        {
            // For example title "CPF" with hint "opcional" becomes "CPF (opcional)".
            titulo += $" ({_dica})";
            _dica = "";
        }

        return new DefinicaoCampoTef
        {
            Titulo = titulo,
            Tipo = tipo,
            TamanhoMinimo = _minimoDaVolta,
            TamanhoMaximo = _maximoDaVolta,
            ValorInicial = Padrao(tipoCampo),
        };
    }

    /// <summary>O valor monetario, com a mascara de moeda e o padrao em reais.</summary>
    private DefinicaoCampoTef DefinicaoValor(int tipoCampo, string texto) =>
        Definicao(tipoCampo, texto, TipoEntradaCampoTef.Numerico) with
        {
            Mascara = MascaraMoeda,
            TamanhoMinimo = 0,
            TamanhoMaximo = 0,
            ValorInicial = LerCentavosDaTela(Padrao(tipoCampo)) is { } centavos ? CampoTef.RespostaMoeda(centavos) : "",
        };

    // O valor que a tela traz preenchido: as parcelas (505), o valor da operacao (146), nada no
    // supervisor (500) e, nos demais, o que o chamador preencheu.
    private string Padrao(int tipoCampo) =>
        tipoCampo == 505 && _operacao.ParcelasPadrao is { } parcelas
            ? parcelas.ToString(CultureInfo.InvariantCulture)
            : tipoCampo == 146 && _operacao.Valor is { } valor
                ? ValorSiTef.Formatar(valor)
                : tipoCampo == 500
                    ? ""
                    : _preenchidas.TryGetValue(tipoCampo, out var p) ? p : "";

    private int Digitar(
        int comando, int tipoCampo, byte[] buffer, DefinicaoCampoTef definicao, Func<string, string?> converter)
    {
        while (true)
        {
            var digitado = Esperar(_tela.ObterCampoComVoltarAsync(definicao, true));
            switch (digitado.Desfecho)
            {
                case DesfechoTelaTef.Cancelou:
                    Registrar($"comando {comando} (TipoCampo {tipoCampo}): cancelado pelo operador");
                    return Responder(buffer, null, -1);
                case DesfechoTelaTef.Voltou:
                    Registrar($"comando {comando} (TipoCampo {tipoCampo}): VOLTAR (Continua=1)");
                    return Responder(buffer, null, 1);
            }

            // A resposta vai sem os brancos das pontas, menos a senha do comando 41.
            var digitadoLimpo = comando == 41 ? digitado.Texto : digitado.Texto.Trim();
            var resposta = converter(digitadoLimpo);
            if (resposta is not null)
            {
                Registrar($"comando {comando} (TipoCampo {tipoCampo}) respondido: {ParaLog(comando, tipoCampo, resposta)}");
                return Responder(buffer, resposta);
            }

            Registrar($"comando {comando} (TipoCampo {tipoCampo}): resposta invalida, pede de novo");
            // An invalid entry does not end the operation; the same field is asked again until the
            // operator answers, cancels or goes back.
            MostrarMensagem(TextoValorInvalido);
        }
    }

    /// <summary>O texto da CliSiTef para centavos; nulo se nao vier numero.</summary>
    private static long? LerCentavosDaTela(string texto)
    {
        var limpo = (texto ?? "").Trim();
        if (limpo.Length == 0)
        {
            return null;
        }

        // Digits only are read as whole cents; for example "1050" is 1050 cents. Other forms go to
        // ValorSiTef.
        if (limpo.All(char.IsAsciiDigit))
        {
            // Digits that overflow a long give null, which counts as an invalid value.
            return long.TryParse(limpo, NumberStyles.None, CultureInfo.InvariantCulture, out var inteiro)
                ? inteiro
                : null;
        }

        return ValorSiTef.LerCentavos(limpo);
    }

    private static int Responder(byte[] buffer, string? resposta = null, int continua = 0)
    {
        // The whole buffer is zeroed first, so no part of the incoming text stays behind a shorter
        // reply.
        Array.Clear(buffer);
        if (!string.IsNullOrEmpty(resposta))
        {
            var bytes = TextoTef.ParaAnsi(resposta);
            // Longer replies are cut to Length-1 bytes, so the last byte stays zero.
            bytes.AsSpan(0, Math.Min(bytes.Length, buffer.Length - 1)).CopyTo(buffer);
        }

        return continua;
    }

    private static void SemRespostaSeNaoForGuardar(int comando, byte[] buffer)
    {
        // On command 0 the buffer is left as it is; any other command gets an empty reply.
        if (comando != 0)
        {
            Array.Clear(buffer);
        }
    }

    // =================================================================================
    // A conclusao
    // =================================================================================

    private ResultadoCapturaCliSiTef Concluir(
        int? retorno, int? retornoInicia, bool lacoComecou, string? erro, bool drenou)
    {
        if (_qrNaTela)
        {
            // The QR is closed on every ending, including failures, so it does not stay on the
            // screen.
            FecharQr();
        }

        var vias = ViasSiTef.Montar(_resposta);
        var (classificacao, posChecagem) = Classificar(retorno, lacoComecou, erro is not null);

        // As anomalias de um pagamento aprovado: sem o 161, sem os NSU e sem vias.
        var anomalias = new List<string>();
        // Missing fields are only reported as anomalies; they never change the outcome.
        if (EhPagamento(_operacao.Funcao) && classificacao == ClassificacaoCliSiTef.Aprovada)
        {
            if (!_resposta.Tem(161))
            {
                anomalias.Add("aprovada sem o 161");
            }

            if (!_resposta.Tem(133))
            {
                anomalias.Add("aprovada sem o 133 (NSU SiTef)");
            }

            if (!_resposta.Tem(134))
            {
                anomalias.Add("aprovada sem o 134 (NSU host)");
            }

            if (vias.Vazias)
            {
                anomalias.Add("aprovada sem vias (121/122)");
            }
        }

        foreach (var anomalia in anomalias)
        {
            Registrar($"ANOMALIA: {anomalia}");
        }

        // A failure text wins over the text for the return code; with neither the message is
        // empty.
        var mensagem = erro ?? (retorno is { } codigo ? ConstantesCliSiTef.TextoDoRetorno(codigo) : "");
        Registrar($"fim do laco: retorno {retorno?.ToString(CultureInfo.InvariantCulture) ?? "nenhum"}, " +
            $"{classificacao}{(posChecagem ? " (pede pos-checagem)" : "")}" +
            $"{(drenou ? ", drenado" : "")}; campos: {_resposta.ParaLog()}");

        return new ResultadoCapturaCliSiTef
        {
            RetornoDoInicia = retornoInicia,
            Retorno = retorno,
            LacoComecou = lacoComecou,
            Resposta = _resposta,
            Vias = vias,
            Drenou = drenou,
            Classificacao = classificacao,
            PedePosChecagem = posChecagem,
            Mensagem = mensagem,
            UltimaMensagemCliSiTef = _ultimaMensagem,
            Anomalias = anomalias,
        };
    }

    /// <summary>
    /// O retorno final em classificacao: 0 aprovada; os positivos e os codigos de negativa pedem
    /// pos-checagem; os de cancelamento so sao negada segura antes de o laco comecar; o resto fica
    /// indeterminado ate a pos-checagem.
    /// </summary>
    internal static (ClassificacaoCliSiTef Classificacao, bool PosChecagem) Classificar(
        int? retorno, bool lacoComecou, bool excecao)
    {
        // An exception, or a missing return, means nothing is known about the outcome.
        if (excecao || retorno is null)
        {
            return (ClassificacaoCliSiTef.IndeterminadaAtePosChecagem, true);
        }

        var codigo = retorno.Value;
        if (codigo == 0)
        {
            return (ClassificacaoCliSiTef.Aprovada, false);
        }

        // Positive codes and these are denials that still ask for a post-check.
        if (codigo > 0 || codigo is -50 or -43 or -41 or -40 or -15 or -6 or -2)
        {
            return (ClassificacaoCliSiTef.Negada, true);
        }

        // These codes are a safe denial only before the loop; once the loop ran they fall through
        // to indeterminate.
        if (!lacoComecou && codigo is -20 or -12 or -10 or -9 or -8 or -4 or -3 or -1)
        {
            return (ClassificacaoCliSiTef.Negada, false);
        }

        return (ClassificacaoCliSiTef.IndeterminadaAtePosChecagem, true);
    }

    private static bool EhPagamento(FuncaoCliSiTef funcao) =>
        funcao is FuncaoCliSiTef.Pagamento or FuncaoCliSiTef.Debito or FuncaoCliSiTef.Credito
                  or FuncaoCliSiTef.CartaoBeneficio or FuncaoCliSiTef.VendaCarteiraDigital;

    // =================================================================================
    // O ESC do operador
    // =================================================================================

    /// <summary>
    /// Le o ESC do operador; se ele foi pedido, zera a tecla e o chamador responde Continua=-1.
    /// </summary>
    private bool PediuCancelamento(string onde)
    {
        bool pediu;
        try
        {
            pediu = _tela.CancelamentoPedido;              // ESC do operador
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"leitura do ESC falhou: {e.Message}");
            // If the key cannot be read, it counts as not pressed and the operation goes on.
            return false;
        }

        if (!pediu)
        {
            return false;
        }

        // The key is cleared so the same press does not cancel again in a later turn.
        ZerarCancelamento();
        Registrar($"ESC do operador no {onde}: Continua=-1");
        return true;
    }

    private void ZerarCancelamento()
    {
        try
        {
            _tela.ZerarCancelamento();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"ZerarCancelamento falhou: {e.Message}");
        }
    }

    // =================================================================================
    // As telas sem resposta
    // =================================================================================

    private void Mensagem(string texto, bool operador, bool cliente)
    {
        var t = TextoDeTela(texto);
        if (t.Length > 0)
        {
            _ultimaMensagem = t;
        }

        Display(operador ? t : null, cliente ? t : null);
    }

    /// <summary>
    /// A mensagem no display do operador ou no do cliente, sem trocar a tela; o que ja esta no
    /// display nao sai de novo.
    /// </summary>
    private void Display(string? operador, string? cliente)
    {
        // null keeps the current text and "" clears it; the screen receives the raw values, so
        // null still means "don't touch".
        var novoOperador = operador ?? _displayOperador;           // null = intacto, "" = apaga
        var novoCliente = cliente ?? _displayCliente;

        // An unchanged display is not sent again, which keeps repeated command turns from
        // redrawing the screen.
        if (string.Equals(novoOperador, _displayOperador, StringComparison.Ordinal) &&
            string.Equals(novoCliente, _displayCliente, StringComparison.Ordinal))
        {
            return;
        }

        // The state is updated before the screen call, so a failing display is not retried with
        // the same text.
        _displayOperador = novoOperador;
        _displayCliente = novoCliente;
        Registrar($"display: operador '{novoOperador}', cliente '{novoCliente}'");
        try
        {
            Esperar(_tela.ExibirDisplayAsync(operador, cliente));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"display falhou: {e.Message}");
        }
    }

    private void Avisar(string texto)
    {
        var mensagem = TextoDeTela(texto);
        if (mensagem.Length == 0)
        {
            mensagem = TextoPressioneEnter;
        }

        _ultimaMensagem = mensagem;
        Registrar($"comando 22: '{mensagem}'");
        try
        {
            Esperar(_tela.AvisarAsync(mensagem));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"aviso falhou: {e.Message}");
        }
    }

    private void MostrarMensagem(string mensagem)
    {
        try
        {
            Esperar(_tela.MostrarMensagemAsync(mensagem, 0));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"mensagem falhou: {e.Message}");
        }
    }

    /// <summary>O aguardo com o Abortar na carteira digital, quando o QR nao esta na tela.</summary>
    private void MostrarAbortar()
    {
        Registrar("TipoCampo 0 na carteira sem a string do QR: aguardo com o Abortar");
        try
        {
            Esperar(_tela.AbrirAguardoAsync(TextoAbortarCarteira, true));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"aguardo do Abortar falhou: {e.Message}");
        }
    }

    /// <summary>O cabecalho do comando 53 soma ao texto do aguardo, nao o substitui.</summary>
    private void AtualizarAguardo()
    {
        var texto = _operacao.TextoDoAguardo;
        if (_cabecalho.Length > 0)
        {
            // For example wait text "Aguarde" and header "Loja 1" show as two lines.
            texto = texto.Length > 0 ? texto + "\n" + _cabecalho : _cabecalho;
        }

        try
        {
            Esperar(_tela.AtualizarAguardoAsync(texto));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"cabecalho do aguardo falhou: {e.Message}");
        }
    }

    private void FecharQr()
    {
        // Cleared before the call, so a failure here still counts as closed and is not retried at
        // the end.
        _qrNaTela = false;
        try
        {
            // An empty QR text closes the QR on the screen.
            Esperar(_tela.ExibirQrCodeAsync(""));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Registrar($"fechar o QR falhou: {e.Message}");
        }
    }

    /// <summary>
    /// The loop is synchronous because Continua runs inside it; each screen task is waited for
    /// here, and its exceptions come out unwrapped.
    /// </summary>
    private static T Esperar<T>(Task<T> tarefa) => tarefa.GetAwaiter().GetResult();
    private static void Esperar(Task tarefa) => tarefa.GetAwaiter().GetResult();

    /// <summary>
    /// Line breaks become \n and the ends are trimmed; an all-blank text becomes empty, and callers
    /// then use their default texts.
    /// </summary>
    public static string TextoDeTela(string? texto) =>
        (texto ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();

    /// <summary>Oculta no log as respostas que nao podem ir para ele.</summary>
    private static string ParaLog(int comando, int tipoCampo, string resposta) =>
        ConstantesCliSiTef.RespostaPodeIrParaOLog(comando, tipoCampo)
            ? $"'{resposta}'" : $"({resposta.Length} car.)";

    /// <summary>
    /// O registro de cada volta: a repeticao seguida dos comandos 23 e 52 nao se registra; as
    /// demais voltas aparecem inteiras.
    /// </summary>
    private void RegistrarVolta(int comando, int tipoCampo, short minimo, short maximo)
    {
        // Only 23 and 52 repeat while waiting, so only their runs are muted; a different command
        // in between makes them log again.
        var repetida = comando == _ultimoComandoRegistrado &&
            (comando == 23 ||
             comando == 52);
        _ultimoComandoRegistrado = comando;
        _minimoDaVolta = minimo;
        _maximoDaVolta = maximo;
        if (repetida)
        {
            return;
        }

        Registrar($"Continua -> 10000: comando {comando}, TipoCampo {tipoCampo}, tam {minimo}-{maximo}");
    }

    private void Registrar(string texto) => _log.Registrar(_transacao, $"CliSiTef {texto}");
}
