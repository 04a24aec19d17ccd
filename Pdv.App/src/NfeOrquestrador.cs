/*
 * Orchestrates NF-e issuance at the point of sale. It checks the preconditions in order: the
 * module flag, the customer, that the sale has no service items, the API token, the network and an
 * A1 certificate. It then builds the fiscal draft from the cart and opens the NF-e window, wiring
 * callbacks for context loading, calculation, emission and lookups into a FluxoEmissaoNfe.
 * AbrirAsync serves a new sale and RetomarAsync resumes a pending note from its journal; both go
 * through PrepararAsync and MostrarAsync. Each disposes the certificate opened during preparation
 * once the window closes. SessaoNfe is the mutable state those callbacks share: the ERP context,
 * whether it has loaded, and the customer name.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using Avalonia.Controls;
using Dapper;
using Npgsql;
using Pdv.App.ViewModels;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Fiscal;
using Pdv.Fiscal.Nfe;
using Pdv.Nucleo.Venda;
using Pdv.Sync.Api;
using Pdv.App.Views;

namespace Pdv.App;

/// <summary>Junta o montador fiscal, a TelaNfe e o emissor: é o único que conhece os três de uma vez.</summary>
internal static class NfeOrquestrador
{
    /// <summary>
    /// Invariant culture keeps the numbers written into messages, and the IBGE codes parsed from
    /// text, independent of the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal const string TextoSemModulo = "A loja não tem o módulo fiscal de NF-e liberado no ERP. Fale com o suporte.";

    internal const string TextoSemCliente = "Para emitir NF-e, escolha um cliente cadastrado. Só o CPF/CNPJ na nota não basta.";

    /// <summary>
    /// RecusaDoToken returns this text. RetomarAsync matches it, along with TextoSemRede, and
    /// replaces either with a reconnect-and-restart instruction that names the reserved number.
    /// </summary>
    internal const string TextoLoginOffline = "Sem internet não é possível emitir NF-e. O PDV entrou sem internet: saia e entre de novo para emitir.";

    internal const string TextoSemRede = "Sem internet não é possível emitir NF-e.";

    internal const string TextoSemCertificado = "Não há certificado digital A1 neste PDV. Faça a carga dos dados e tente de novo.";

    internal const string TextoCertificadoSemTipo =
        "O certificado digital deste PDV veio sem o tipo (A1) na carga. O PDV só emite NF-e com certificado A1: faça a carga dos dados e tente de novo.";

    internal const string TextoNaoMontou = "Não foi possível montar os dados da NF-e.";

    /// <summary>
    /// Returned by TextoErroContexto when there is no error object at all or the ERP never
    /// answered.
    /// </summary>
    private const string TextoContextoSemResposta = "O ERP não respondeu. Confira a internet e tente de novo.";

    /// <summary>
    /// Abre a TelaNfe da venda e cuida da confirmação fiscal. <paramref name="escolhasDaTroca"/> só vem quando o cliente
    /// foi trocado: as escolhas dos campos de saída viram as do cliente novo, o resto segue a mesma venda. Nunca devolve
    /// null: toda saída tem um Resultado, mesmo a que não passou da pré-condição.
    /// </summary>
    internal static async Task<SaidaNfe> AbrirAsync(Window dono, FabricaConexao fabrica, ClienteApi api,
        Pdv.Nucleo.Login.UsuarioLocal usuario, int numCaixa, VendaRepositorio vendas,
        VendaParaGravar venda, string nomeCliente, bool permiteNfe,
        Func<VendaParaGravar, string, CancellationToken, Task<VendaGravada>> gravar,
        EscolhasNfe? escolhasDaTroca = null)
    {
        // nomeCliente is not checked because SessaoNfe turns null into an empty string, and
        // CarregarContextoAsync later fills an empty name from the ERP context.
        ArgumentNullException.ThrowIfNull(dono);
        ArgumentNullException.ThrowIfNull(fabrica);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(usuario);
        ArgumentNullException.ThrowIfNull(vendas);
        ArgumentNullException.ThrowIfNull(venda);
        ArgumentNullException.ThrowIfNull(gravar);

        // A new sale has no cupom number yet, so 0 goes to the draft builder. RetomarAsync passes
        // the journal's number instead.
        var preparo = await PrepararAsync(fabrica, api, usuario, numCaixa, venda, permiteNfe, 0);
        var recusa = preparo.Recusa;
        // On a refusal, PrepararAsync returns no certificate, so nothing needs disposing on this
        // early exit.
        if (recusa is not null)
            return new SaidaNfe(null, recusa, null);

        // This method owns the opened certificate from here on. The finally block disposes it
        // after the window closes, including when MostrarAsync throws.
        var certificado = preparo.Certificado;
        try
        {
            var servico = new ServicoNfe(api);
            // PrepararAsync has already refused a customer code that is null or not positive, so
            // the ?? 0 fallback does not decide anything on this path.
            var sessao = new SessaoNfe(preparo.Montada!.Venda, venda.CodCliente ?? 0, nomeCliente, preparo.TpAmbLocal)
            {
                EscolhasDaTroca = escolhasDaTroca,
            };
            // A new sale starts the flow with the unsaved sale, no journal and retomada false, and
            // the caller's gravar delegate is the one that stores the sale.
            var fluxo = new FluxoEmissaoNfe(
                Dependencias(sessao, new EmissorNfe(certificado!) { NumCaixa = numCaixa }, servico, vendas, usuario,
                    numCaixa, usuario.Id, gravar, retomada: false), venda, null);

            // Desisting here calls the flow directly with no supervisor step. Customer switching
            // is enabled, and the default voltouPendenteViraIndeterminada=true lets MostrarAsync
            // close a pending flow when the operator backs out.
            var resultado = await MostrarAsync(dono, fabrica, api, usuario, numCaixa, sessao, servico, fluxo,
                (_, ct) => fluxo.DesistirAsync("desistência do operador", ct),
                permiteTrocarCliente: true);

            // The journal, and any error raised while concluding it, travel with the result so the
            // caller can report a journal that was left open.
            return new SaidaNfe(resultado, null, fluxo.Jornal, fluxo.ErroAoConcluirJornal);
        }
        finally
        {
            certificado?.Dispose();
        }
    }

    /// <summary>
    /// Confere modo, cliente, produtos, token e certificado sem gravar nada.
    /// </summary>
    internal static async Task<RecusaPreCondicaoNfe?> ConferirModoNfeAsync(
        FabricaConexao fabrica,
        ClienteApi api,
        Pdv.Nucleo.Login.UsuarioLocal usuario,
        int numCaixa,
        IReadOnlyList<ItemVenda> itens,
        long? codCliente,
        bool permiteNfe)
    {
        ArgumentNullException.ThrowIfNull(fabrica);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(usuario);
        ArgumentNullException.ThrowIfNull(itens);

        // Same checks as PrepararAsync, but with no network probe and no draft assembly: only the
        // service list of the items is read, and nothing is written.
        if (RecusaDoModulo(permiteNfe) is { } sem)
            return sem;
        if (RecusaDoCliente(codCliente) is { } clienteRecusa)
            return clienteRecusa;

        var montador = new VendaNfeDoCarrinho(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        var servicos = await montador.ServicosAsync(itens);
        if (RecusaDosServicos(servicos) is { } servicosRecusa)
            return servicosRecusa;

        if (RecusaDoToken(api.Token) is { } tokenRecusa)
            return tokenRecusa;

        // The certificate is opened only to prove that it opens, then disposed at once. The
        // environment value is discarded.
        var (certificado, _, recusaCert) = await CertificadoAsync(fabrica, usuario, numCaixa);
        certificado?.Dispose();
        return recusaCert;
    }

    /// <summary>
    /// Retoma a NF-e pendente de um journal: confere se ela pode ser retomada neste caixa, reabre a TelaNfe com o
    /// rascunho e a reserva do journal e avisa o operador do desfecho. Desistir exige a autorização do fiscal de caixa.
    /// </summary>
    internal static async Task<ResultadoRetomadaNfe> RetomarAsync(Window dono, FabricaConexao fabrica, ClienteApi api,
        Pdv.Nucleo.Login.UsuarioLocal usuario, int numCaixa, ImpressaoDeCupom impressao, JornalVendaFiscal jornal,
        bool exigeCartaoFiscal, Action? nfeAutorizada = null)
    {
        ArgumentNullException.ThrowIfNull(dono);
        ArgumentNullException.ThrowIfNull(fabrica);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(usuario);
        ArgumentNullException.ThrowIfNull(impressao);
        ArgumentNullException.ThrowIfNull(jornal);

        // A journal that cannot be resumed is reported to the operator and stays Pendente; no
        // window is opened.
        var impedimento = ImpedimentoDaRetomada(jornal, usuario.CodEmpresa, usuario.CodLoja, numCaixa);
        if (impedimento is not null)
        {
            await AvisarSemFalharAsync(dono, impedimento, "NF-e");
            return Retomada(DesfechoRetomadaNfe.Pendente, impedimento, jornal);
        }

        // Nfe cannot be null here because ImpedimentoDaRetomada refuses any journal without it.
        var nfe = jornal.Nfe!;
        var venda = jornal.Venda!;

        // Passing true skips the module check on resume, and the journal's cupom number is built
        // into the draft.
        var preparo = await PrepararAsync(fabrica, api, usuario, numCaixa, venda, true, nfe.NumCupom);
        if (preparo.Recusa is { } impede)
        {
            // Network refusals become a restart instruction that names the reservation, e.g.
            // "...concluir a NF-e nº 123." or "nº pendente." when the journal holds no active
            // reservation.
            string texto = impede.Texto is TextoSemRede or TextoLoginOffline
                ? "Conecte a internet e reinicie o PDV para concluir a NF-e nº " + NumeroDaReserva(jornal) + "."
                : impede.Texto;
            await AvisarSemFalharAsync(dono, texto, "NF-e");
            return Retomada(DesfechoRetomadaNfe.Pendente, texto, jornal);
        }

        var certificado = preparo.Certificado;
        try
        {
            // The repository is built with the journal's user code rather than the current
            // operator's, so the sale is recorded under the user who started it.
            var vendas = new VendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, jornal.CodUsuario);
            var servico = new ServicoNfe(api);
            // The name is left empty for CarregarContextoAsync to fill from the ERP. The journal's
            // saved choices become the initial choices, so the screen reopens as it was left.
            var sessao = new SessaoNfe(preparo.Montada!.Venda, venda.CodCliente ?? 0, "", preparo.TpAmbLocal)
            {
                EscolhasIniciais = nfe.Escolhas,
            };
            // Saving goes through ChaveNfeNoTef.GravarAsync, with the repository's GravarAsync as
            // the writer it receives. The journal is handed to the flow so that it works from the
            // existing reservation.
            var fluxo = new FluxoEmissaoNfe(
                Dependencias(sessao, new EmissorNfe(certificado!) { NumCaixa = numCaixa }, servico, vendas, usuario,
                    numCaixa, jornal.CodUsuario,
                    gravar: (completa, _, ct) => ChaveNfeNoTef.GravarAsync(completa, usuario.CodEmpresa, usuario.CodLoja, vendas.GravarAsync, ct),
                    retomada: true), venda, jornal);

            // Captured by the desist callback so that the supervisor dialog is owned by the NF-e
            // window once it exists, falling back to the owner window before that.
            NfeWindow? janelaTela = null;
            var resultado = await MostrarAsync(dono, fabrica, api, usuario, numCaixa, sessao, servico, fluxo,
                async (_, ct) =>
                {
                    // Na retomada, desistir da reserva pede a autorização do fiscal de caixa.
                    var fiscal = await FiscalCaixaWindow.PedirAsync(janelaTela ?? dono,
                        new FiscalCaixaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja), exigeCartaoFiscal);
                    // Without the supervisor's authorization the callback throws, so
                    // fluxo.DesistirAsync is never reached and the reservation stays.
                    if (fiscal is null)
                        throw new InvalidOperationException("a desistência exige a autorização do fiscal de caixa.");
                    return await fluxo.DesistirAsync("desistência na retomada da NF-e", ct);
                },
                janelaCriada: janela => janelaTela = janela,
                voltouPendenteViraIndeterminada: false);

            switch (resultado.Desfecho)
            {
                case DesfechoTelaNfe.Autorizada:
                {
                    // Pending items from DANFE printing, the missing ledger entries, the journal
                    // and the ERP callback are gathered into one list and shown in a single
                    // message, only when at least one exists.
                    var avisos = new List<string>();
                    var danfe = resultado.Resultado?.NfeProc;
                    if (!string.IsNullOrEmpty(danfe))
                        await impressao.ImprimirDanfeNfeAsync(dono, avisos.Add, danfe);
                    // The resumed flow lists the haver, cashback and adjustment audit entries as
                    // not done, for the operator to check in the ERP.
                    var naoFeito = LancamentosNaoFeitos(venda);
                    if (naoFeito is not null)
                        avisos.Add(naoFeito);
                    if (fluxo.ErroAoConcluirJornal is { } erroJornal)
                        avisos.Add("Journal fiscal: " + erroJornal);
                    // Called before the warning is shown, so a failure of the ERP callback ends up
                    // in the same message.
                    PedirRodada(nfeAutorizada, avisos);
                    if (avisos.Count > 0)
                        await AvisarSemFalharAsync(dono,
                            "A VENDA COM A NF-e FOI CONCLUÍDA E NÃO DEVE SER FINALIZADA NOVAMENTE. Ficaram pendências:\n\n" +
                            string.Join("\n", avisos),
                            "VENDA CONCLUÍDA COM PENDÊNCIAS");
                    // Concluida carries the sale that the window reports as saved.
                    return Retomada(DesfechoRetomadaNfe.Concluida, "", jornal) with
                    {
                        Gravada = resultado.Gravada,
                    };
                }
                case DesfechoTelaNfe.Denegada:
                    await AvisarSemFalharAsync(dono, resultado.Mensagem, "NF-E DENEGADA");
                    return Retomada(DesfechoRetomadaNfe.Denegada, resultado.Mensagem, jornal);
                // The note is authorized but the local sale is not stored. The outcome stays
                // Pendente so that the sale is recovered on restart, not transmitted again.
                case DesfechoTelaNfe.AutorizadaSemGravacao:
                {
                    var avisos = new List<string>();
                    // The flow's preserved authorized result is preferred, so the DANFE can still
                    // be printed when the window's own result lacks the protocol XML.
                    var danfe = (fluxo.ResultadoAutorizado ?? resultado.Resultado)?.NfeProc;
                    if (!string.IsNullOrEmpty(danfe))
                        await impressao.ImprimirDanfeNfeAsync(dono, avisos.Add, danfe);
                    string texto = "A NF-e foi autorizada, mas a venda local ainda precisa ser recuperada. NÃO TRANSMITA NOVAMENTE. Reinicie o PDV antes de iniciar outra venda. Detalhe: "
                        + resultado.Mensagem
                        + (avisos.Count > 0 ? "\n\n" + string.Join("\n", avisos) : "");
                    await AvisarSemFalharAsync(dono, texto, "VENDA FISCAL PENDENTE DE RECUPERAÇÃO");
                    return Retomada(DesfechoRetomadaNfe.Pendente, texto, jornal);
                }
                // If the flow already ended, for example after an authorized desist, the operator
                // gave up. Otherwise EncerrarAoVoltar(false) supplies the reason, or a default
                // text, and the sale stays blocked.
                case DesfechoTelaNfe.Voltou:
                    if (fluxo.Encerrado)
                        return Retomada(DesfechoRetomadaNfe.Desistiu, resultado.Mensagem, jornal);
                    return Retomada(DesfechoRetomadaNfe.Pendente,
                        fluxo.EncerrarAoVoltar(concluirSemPendencia: false)
                            ?? "A NF-e desta venda não foi concluída. A venda continua bloqueada até reiniciar o PDV.",
                        jornal);
                // Covers Indeterminada and any other outcome: the note is left for reconciliation
                // and stays Pendente.
                default:
                    await AvisarSemFalharAsync(dono, resultado.Mensagem, "NF-E PENDENTE DE CONCILIAÇÃO");
                    return Retomada(DesfechoRetomadaNfe.Pendente, resultado.Mensagem, jornal);
            }
        }
        finally
        {
            certificado?.Dispose();
        }
    }

    /// <summary>O texto do AVISO acrescentado quando <paramref name="venda"/> traz
    /// lançamento que não foi feito, ou null quando nenhum falta.</summary>
    internal static string? LancamentosNaoFeitos(VendaParaGravar venda)
    {
        ArgumentNullException.ThrowIfNull(venda);

        var faltas = new List<string>();
        // Each item is listed once. The increase audit takes precedence over the discount audit,
        // so a sale with both lists only the increase.
        if (venda.Formas.Any(f => f.FlgHaver)) faltas.Add("baixa do haver");
        if (venda.ValCashback > 0m) faltas.Add("cashback");
        if (venda.ValAcrescimo > 0m) faltas.Add("auditoria do acréscimo");
        else if (venda.ValDesconto > 0m) faltas.Add("auditoria do desconto");
        if (faltas.Count == 0)
            return null;
        // Example: a haver payment plus a discount of 5 gives "Lançamentos desta venda que não
        // foram feitos: baixa do haver, auditoria do desconto. Confira no ERP."
        return "Lançamentos desta venda que não foram feitos: " + string.Join(", ", faltas) + ". Confira no ERP.";
    }

    /// <summary>
    /// Por que uma NF-e pendente não pode ser retomada agora, ou null quando pode.
    /// </summary>
    internal static string? ImpedimentoDaRetomada(JornalVendaFiscal jornal, int codEmpresa, int codLoja, int numCaixa)
    {
        ArgumentNullException.ThrowIfNull(jornal);

        // The checks run in order: not an NF-e, another register, already authorized, then a
        // pending SEFAZ attempt. Only the first reason that matches is returned.
        if (!jornal.EhNfe || jornal.Nfe is null)
            return "Este journal não é de uma NF-e: nada a retomar.";
        // A mismatch in any of company, store or register blocks the resume, but the message names
        // only the journal's register number.
        if (jornal.CodEmpresa != codEmpresa || jornal.CodLoja != codLoja || jornal.NumCaixa != numCaixa)
            return "A NF-e pendente é do caixa " + jornal.NumCaixa.ToString(Inv) + ": retome-a nesse caixa.";
        if (jornal.TemResultadoFiscal || jornal.VendaComNfeAutorizada() is not null)
            return "A NF-e desta venda já foi autorizada: reinicie o PDV para a venda ser recuperada.";
        // A recorded attempt still Enviando or Indeterminada blocks resuming until it is checked
        // against SEFAZ, which the message asks to happen after a restart with internet.
        if (jornal.TentativasNfe.Any(t => t.Estado is EstadoTentativaNfe.Enviando or EstadoTentativaNfe.Indeterminada))
            return "A NF-e desta venda ainda precisa ser conferida com a SEFAZ: conecte a internet e reinicie o PDV.";
        return null;
    }

    // Pré-condições

    internal static RecusaPreCondicaoNfe? RecusaDoModulo(bool permiteNfe)
        => permiteNfe ? null : new RecusaPreCondicaoNfe(TextoSemModulo);

    /// <summary>
    /// A null, zero or negative code is refused. The refusal carries FocoPreCondicaoNfe.Cliente for
    /// the screen.
    /// </summary>
    internal static RecusaPreCondicaoNfe? RecusaDoCliente(long? codCliente)
        => codCliente is > 0 ? null : new RecusaPreCondicaoNfe(TextoSemCliente, FocoPreCondicaoNfe.Cliente);

    internal static RecusaPreCondicaoNfe? RecusaDosServicos(IReadOnlyList<ServicoVendaNfe> servicos)
    {
        ArgumentNullException.ThrowIfNull(servicos);
        // An empty list passes. Otherwise only the first service is named, even when the sale has
        // several.
        if (servicos.Count == 0)
            return null;

        // A blank description falls back to the PLU code, e.g. CodPlu 42 gives "código 42".
        string descricao = servicos[0].Descricao?.Trim() ?? "";
        if (descricao.Length == 0)
            descricao = "código " + servicos[0].CodPlu.ToString(Inv);
        return new RecusaPreCondicaoNfe(
            "A NF-e do PDV só leva produtos, e esta venda tem o serviço " + descricao +
            ". Retire o serviço, transmita a NFC-e (F9) ou emita a NF-e pelo ERP.",
            FocoPreCondicaoNfe.Forma);
    }

    /// <summary>
    /// A null or whitespace token means the login happened offline, so the text asks for a fresh
    /// login rather than a connection.
    /// </summary>
    internal static RecusaPreCondicaoNfe? RecusaDoToken(string? token)
        => string.IsNullOrWhiteSpace(token)
            ? new RecusaPreCondicaoNfe(TextoLoginOffline)
            : null;

    /// <summary>
    /// Checked in order: missing certificate, blank type, then a type other than A1. The comparison
    /// ignores case, so "a1" passes and "A3" is refused with its type named.
    /// </summary>
    internal static RecusaPreCondicaoNfe? RecusaDoCertificado(CertificadoFiscalLocal? certificado)
    {
        if (certificado is null)
            return new RecusaPreCondicaoNfe(TextoSemCertificado);

        string tipo = certificado.TpoCertificado?.Trim() ?? "";
        if (tipo.Length == 0)
            return new RecusaPreCondicaoNfe(TextoCertificadoSemTipo);
        if (!string.Equals(tipo, "A1", StringComparison.OrdinalIgnoreCase))
            return new RecusaPreCondicaoNfe(
                "O certificado digital da loja é do tipo " + tipo +
                ". O PDV só emite NF-e com certificado A1.");
        return null;
    }

    /// <summary>
    /// Abre o certificado digital da loja. Uma falha ao abrir vira recusa com a mensagem do erro.
    /// </summary>
    internal static (System.Security.Cryptography.X509Certificates.X509Certificate2? Cert, RecusaPreCondicaoNfe? Recusa)
        AbrirCertificado(CertificadoFiscalLocal certificado)
    {
        ArgumentNullException.ThrowIfNull(certificado);
        try
        {
            // Only a CryptographicException becomes a refusal; any other exception propagates to
            // the caller.
            return (certificado.Abrir(), null);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            return (null, new RecusaPreCondicaoNfe(
                "Não foi possível abrir o certificado digital: " + ex.Message.Trim().TrimEnd('.') +
                ". Faça a carga dos dados e tente de novo."));
        }
    }

    // Erro do contexto

    /// <summary>
    /// O texto do que o ERP recusou no contexto, na voz do caixa. Os códigos conhecidos viram texto próprio;
    /// o resto sai com o texto do ERP, ou o código, ou o status HTTP.
    /// </summary>
    internal static string TextoErroContexto(ErroApiNfe? erro, string? nomeCliente)
    {
        // No error object, or no response, gives the fixed no-answer text. An unauthorized
        // response means the session expired, whatever the code.
        if (erro is null || erro.SemResposta)
            return TextoContextoSemResposta;

        if (erro.NaoAutorizado)
            return "A sessão com o ERP expirou. Saia e entre de novo no PDV para emitir NF-e.";

        // The fallback runs ERP text, then error code, then status, e.g. empty text, null code and
        // status 503 give "HTTP 503".
        var libera = (erro.Texto ?? "").Trim();
        if (libera.Length == 0)
            libera = erro.Codigo ?? "HTTP " + erro.Status.ToString(Inv);
        // The customer's trimmed name goes into the not-found message, or "desta venda" when no
        // name is known.
        string quem = string.IsNullOrWhiteSpace(nomeCliente) ? "desta venda" : nomeCliente.Trim();

        // Configuration codes keep the ERP's own text, made into a sentence by Frase, and send the
        // operator to support. An unreadable response is worded apart from a plain refusal.
        return erro.Codigo switch
        {
            "CLIENTE_NAO_ENCONTRADO" =>
                "O cliente " + quem + " não foi encontrado no ERP. Confira o cadastro e tente de novo.",
            "LOJA_SEM_MODULO_FISCAL"
            or "CERTIFICADO_AUSENTE"
            or "CERTIFICADO_DUPLICADO"
            or "CERTIFICADO_NAO_A1"
            or "SERIE_INVALIDA"
            or "LOJA_CONFIG_INVALIDA" => Frase(libera) + " Fale com o suporte.",

            _ when erro.RespostaIlegivel =>
                "O ERP mandou dados da NF-e que o PDV não reconhece (" + libera.TrimEnd('.') + "). Avise o suporte.",
            _ => "O ERP recusou o pedido: " + libera.TrimEnd('.') + ". Avise o suporte.",
        };
    }

    // Cálculo e dados para a tela

    internal static CalculoTelaNfe CalcularComMotor(ContextoFiscalNfe contexto, VendaNfe venda, EscolhasNfe escolhas,
        int tpAmbLocal)
    {
        // The engine computes the draft and the validator checks it, including against the local
        // environment, so the screen always receives the draft and its validation together.
        var rascunho = MotorFiscalNfe.Calcular(contexto, venda, escolhas);
        return new CalculoTelaNfe(rascunho,
            ValidadorNfe.Validar(contexto, venda, escolhas, rascunho, tpAmbLocal));
    }

    /// <summary>
    /// A transportadora para a tela. Cidade e UF vêm do ERP; o que faltar é completado pelo cadastro
    /// local de cidades da loja.
    /// </summary>
    internal static TransportadoraAmigavel TransportadoraParaTela(TransportadoraNfeErp transportadora,
        IReadOnlyDictionary<long, (string Nome, string Uf)> cidadesLocais)
    {
        ArgumentNullException.ThrowIfNull(transportadora);
        ArgumentNullException.ThrowIfNull(cidadesLocais);

        // ERP values win. Local data only fills a blank city or UF, and only when CodCidade is
        // present and found in the map.
        string cidade = transportadora.Cidade?.Trim() ?? "";
        string uf = transportadora.Uf?.Trim() ?? "";
        if (transportadora.CodCidade is { } codCidade && cidadesLocais.TryGetValue(codCidade, out var local))
        {
            // Example: ERP city "" and UF "SP" with a local entry ("Campinas", "SP") gives city
            // "Campinas" and UF "SP".
            if (cidade.Length == 0) cidade = (local.Nome ?? "").Trim();
            if (uf.Length == 0) uf = (local.Uf ?? "").Trim();
        }

        // Null text fields become empty strings, so the screen never receives null text.
        return new TransportadoraAmigavel(transportadora.CodPessoa, transportadora.Nome ?? "",
            transportadora.CpfCnpj ?? "", transportadora.Ie ?? "", transportadora.Endereco ?? "",
            transportadora.CodCidade, cidade, uf);
    }

    /// <summary>
    /// Abre a TelaNfe com o rascunho montado e roda o ciclo de contexto e emissão. Sem resultado da janela,
    /// vale o fechamento do fluxo e, na falta dele, a volta.
    /// </summary>
    private static async Task<ResultadoTelaNfe> MostrarAsync(Window dono, FabricaConexao fabrica, ClienteApi api,
        Pdv.Nucleo.Login.UsuarioLocal usuario, int numCaixa, SessaoNfe sessao, ServicoNfe servico, FluxoEmissaoNfe fluxo,
        Func<NumeracaoNfe, CancellationToken, Task<ResultadoTelaNfe>> desistir, Action<NfeWindow>? janelaCriada = null,
        bool voltouPendenteViraIndeterminada = true, bool permiteTrocarCliente = false)
    {
        // Cities, CEP lookups and cadastro editing use ClienteRepositorio, while the customer
        // search used when switching customers goes through RecebimentoRepositorio.
        var clientes = new ClienteRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);
        var buscaDeClientes = new RecebimentoRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
        // Declared before the view model so that the edit lambda captures the variable and sees
        // the window assigned below. Before that assignment EditarCadastroAsync receives null and
        // reports no change.
        NfeWindow? janela = null;
        var vm = new NfeViewModel(
            (uf, ct) => CarregarContextoAsync(sessao, servico, fluxo, uf, ct),
            fluxo.Calcular,
            (escolhas, progresso, ct) => EmitirAsync(fluxo, escolhas, progresso, ct),
            (texto, ct) => BuscarCidadesAsync(clientes, texto, ct),
            (_, ct) => TransportadorasAsync(fabrica, servico, ct),
            sessao.IdCliente > 0 ? () => EditarCadastroAsync(janela, clientes, fabrica, api, usuario, numCaixa, sessao.IdCliente) : null,
            desistir,
            buscarClientes: permiteTrocarCliente
                ? (texto, ct) => BuscarClientesAsync(buscaDeClientes, texto, ct)
                : null,
            buscarCep: (cep, ct) => BuscarCepAsync(clientes, cep, ct));
        janela = new NfeWindow { DataContext = vm };
        janelaCriada?.Invoke(janela);

        ResultadoTelaNfe resultado;
        try
        {
            var modal = DialogoModal.MostrarAsync<ResultadoTelaNfe>(janela, dono);
            // The outcome is chosen in order: the modal's return, the window's Resultado, the
            // flow's Fechamento, and finally Voltou.
            resultado = await modal ?? janela.Resultado ?? fluxo.Fechamento ?? ResultadoTelaNfe.Voltou(null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && fluxo.Jornal is not null)
        {
            // Com o journal já criado, a nota pode ter sido autorizada: o desfecho sai do estado do fluxo.
            resultado = fluxo.Fechamento
                ?? (fluxo.ResultadoFiscalPreservado
                    ? ResultadoTelaNfe.AutorizadaSemGravacao(ex, fluxo.ResultadoAutorizado)
                    : ResultadoTelaNfe.Indeterminada(FluxoEmissaoNfe.TextoIndeterminada(ex.Message), null));
        }

        // Only when enabled, a Voltou or TrocouCliente whose flow still had something open is
        // closed with concluirSemPendencia true. If that yields a text, the outcome becomes
        // Indeterminada with it.
        if (voltouPendenteViraIndeterminada && resultado.Desfecho is DesfechoTelaNfe.Voltou or DesfechoTelaNfe.TrocouCliente)
            if (fluxo.EncerrarAoVoltar(concluirSemPendencia: true) is { } texto)
                resultado = ResultadoTelaNfe.Indeterminada(texto, null);
        return resultado;
    }

    /// <summary>
    /// Busca no ERP o contexto fiscal do destinatário, dos impostos e das NCMs da venda e monta as escolhas
    /// iniciais da tela.
    /// </summary>
    private static async Task<DadosTelaNfe> CarregarContextoAsync(SessaoNfe sessao, ServicoNfe servico,
        FluxoEmissaoNfe fluxo, string uf, CancellationToken ct)
    {
        long codDestinatario = sessao.IdCliente;
        // Only positive tax codes are sent, each once.
        IReadOnlyList<long> codImpostosVenda =
            [.. sessao.Venda.Itens.Select(i => i.CodImposto).Where(c => c > 0).Distinct()];

        // As NCMs distintas da venda.
        IReadOnlyList<string> ncmsVenda =
            [.. sessao.Venda.Itens.Select(i => (i.Ncm ?? "").Trim())
                .Where(n => n.Length > 0).Distinct(StringComparer.Ordinal)];

        var pedido = new PedidoContextoNfe(codDestinatario, codImpostosVenda, ncmsVenda, uf);
        var api = await servico.ContextoAsync(pedido, ct);
        // The cancellation check comes after the call, so a cancelled load neither stores its
        // context nor reports an ERP error.
        ct.ThrowIfCancellationRequested();
        if (!api.Ok || api.Valor is null)
            throw new ErroTelaNfe(TextoErroContexto(api.Erro, sessao.NomeCliente));

        var contexto = api.Valor;
        // The context is stored before the choices are built. The Contexto and Calcular delegates
        // in Dependencias throw until this assignment has happened at least once.
        sessao.Contexto = contexto;
        if (string.IsNullOrWhiteSpace(sessao.NomeCliente))
            sessao.NomeCliente = contexto.Cliente?.DesNome ?? "";

        // No primeiro contexto valem as escolhas iniciais, quando houver; senão, o padrão.
        var escolhas = (sessao.Carregou ? null : sessao.EscolhasIniciais)
            ?? EscolhasNfePadrao.Montar(contexto, sessao.Venda);
        // The customer-switch merge also applies only on the first load, carrying the choices made
        // for the previous customer onto the new one's defaults.
        if (!sessao.Carregou && sessao.EscolhasDaTroca is { } anteriores)
            escolhas = EscolhasAposTrocaDeCliente(escolhas, anteriores);
        // Set only after a successful load, so a failed first attempt still uses the initial
        // choices on the next try.
        sessao.Carregou = true;
        return new DadosTelaNfe(contexto, sessao.Venda, escolhas)
        {
            NumeroReservado = fluxo.ReservaAtual,
        };
    }

    /// <summary>
    /// Emite e, se algo inesperado acontecer depois de a nota já estar autorizada, fecha a tela como
    /// autorizada sem gravação.
    /// </summary>
    private static async Task<EmissaoTelaNfe> EmitirAsync(FluxoEmissaoNfe fluxo, EscolhasNfe escolhas,
        IProgress<string>? progresso, CancellationToken ct)
    {
        try
        {
            // Exceptions pass through to the view model unless the flow has already preserved an
            // authorized fiscal result. In that case the window closes as authorized without
            // saving, so the note is not sent again.
            return await fluxo.EmitirAsync(escolhas, progresso, ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && fluxo.ResultadoFiscalPreservado)
        {
            return EmissaoTelaNfe.Fechar(ResultadoTelaNfe.AutorizadaSemGravacao(ex, fluxo.ResultadoAutorizado));
        }
    }

    /// <summary>
    /// O padrão do cliente novo sobre as escolhas anteriores: o que vem do cliente troca, o que foi operado
    /// na venda (transporte, data de saída, observação, entrega) continua.
    /// </summary>
    internal static EscolhasNfe EscolhasAposTrocaDeCliente(EscolhasNfe padraoDoNovo, EscolhasNfe anteriores)
    {
        ArgumentNullException.ThrowIfNull(padraoDoNovo);
        ArgumentNullException.ThrowIfNull(anteriores);
        // The customer-derived fields come from the new defaults, and the operator's transport,
        // exit date, note and delivery place are kept.
        return padraoDoNovo with
        {
            DhSaiEnt = anteriores.DhSaiEnt,
            Transporte = anteriores.Transporte,
            ObservacaoOperador = anteriores.ObservacaoOperador,
            LocalEntrega = anteriores.LocalEntrega,
            RetiradaNaLoja = anteriores.LocalEntrega is null && padraoDoNovo.RetiradaNaLoja,
        };
    }

    /// <summary>
    /// O endereço do CEP para o destinatário: o serviço de CEP resolve o endereço e o cadastro de cidades
    /// da loja fecha a cidade.
    /// </summary>
    private static async Task<EnderecoCepNfe?> BuscarCepAsync(ClienteRepositorio clientes, string cep, CancellationToken ct)
    {
        var endereco = await new ServicoCep().BuscarAsync(cep, ct);
        // Returns null when the CEP service returns nothing, so nothing of the address is filled.
        if (endereco is null)
            return null;

        var cidade = await CidadeDoCepAsync(
            endereco,
            (ibge, c) => BuscarCidadesPorIbgeAsync(clientes, ibge, c),
            (nome, c) => BuscarCidadesAsync(clientes, nome, c),
            ct);
        // Street and district become empty strings when missing, and the city may be null when no
        // local match exists.
        return new EnderecoCepNfe(endereco.Logradouro ?? "", endereco.Bairro ?? "", cidade);
    }

    /// <summary>
    /// A cidade do cadastro local para um endereço de CEP. O IBGE casa a cidade de modo exato; na falta dele
    /// entra o nome, sem acento e em caixa alta, e a UF confere.
    /// </summary>
    internal static async Task<CidadeNfeAmigavel?> CidadeDoCepAsync(
        EnderecoCep endereco,
        Func<int, CancellationToken, Task<IReadOnlyList<CidadeNfeAmigavel>>> porIbge,
        Func<string, CancellationToken, Task<IReadOnlyList<CidadeNfeAmigavel>>> porNome,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(endereco);
        ArgumentNullException.ThrowIfNull(porIbge);
        ArgumentNullException.ThrowIfNull(porNome);

        string ibgeTexto = (endereco.Ibge ?? "").Trim();
        // The IBGE path runs only for exactly seven digits with no sign or spaces and a value
        // above zero, e.g. "1234567"; "12345" or " 123456 " go straight to the name search.
        if (ibgeTexto.Length == 7 && int.TryParse(ibgeTexto, NumberStyles.None, Inv, out int ibge) && ibge > 0)
        {
            try
            {
                var porIbgeLista = await porIbge(ibge, ct);
                string uf = (endereco.Uf ?? "").Trim().ToUpperInvariant();
                // A city in the address's UF is preferred; otherwise the first row for that IBGE
                // code is taken.
                var cidade = porIbgeLista.FirstOrDefault(c => (c.Uf ?? "").Trim().ToUpperInvariant() == uf)
                    ?? porIbgeLista.FirstOrDefault();
                if (cidade is not null)
                    return cidade;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
                // Sem resposta pelo IBGE, segue a busca pelo nome.
            }
        }

        // The name search runs only for a non-blank city and yields an empty list on failure.
        // CidadeDoCep then matches against that list, by IBGE first and then by name.
        IReadOnlyList<CidadeNfeAmigavel> porNomeLista = Array.Empty<CidadeNfeAmigavel>();
        if ((endereco.Cidade ?? "").Trim().Length > 0)
        {
            try { porNomeLista = await porNome(endereco.Cidade!, ct); }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
                porNomeLista = Array.Empty<CidadeNfeAmigavel>();
            }
        }

        return CidadeDoCep(endereco, porNomeLista);
    }

    /// <summary>Casa a cidade do endereço de CEP na lista: IBGE exato primeiro; depois nome sem acento e UF.</summary>
    internal static CidadeNfeAmigavel? CidadeDoCep(EnderecoCep endereco, IReadOnlyList<CidadeNfeAmigavel> cidades)
    {
        ArgumentNullException.ThrowIfNull(endereco);
        ArgumentNullException.ThrowIfNull(cidades);

        // This check has no seven-digit rule, so any positive number that parses is tried against
        // CodIbge.
        if (int.TryParse((endereco.Ibge ?? "").Trim(), NumberStyles.None, Inv, out int ibge) && ibge > 0)
        {
            var porIbge = cidades.FirstOrDefault(c => c.CodIbge == ibge);
            if (porIbge is not null)
                return porIbge;
        }

        string nome = NomeSemAcento(endereco.Cidade);
        string uf = (endereco.Uf ?? "").Trim().ToUpperInvariant();
        // A name match needs both the city name and the UF; if either is blank, no city is
        // returned.
        if (nome.Length == 0 || uf.Length == 0)
            return null;
        return cidades.FirstOrDefault(c =>
            (c.Uf ?? "").Trim().ToUpperInvariant() == uf && NomeSemAcento(c.Nome) == nome);
    }

    private static string NomeSemAcento(string? texto)
    {
        // FormD splits accented letters into base plus mark. The marks are dropped, and FormC
        // recomposes the rest, e.g. "Goiânia" becomes "GOIANIA".
        string normal = (texto ?? "").Trim().ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(normal.Length);
        foreach (char c in normal)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }
        return builder.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Os clientes que casam a busca: o texto vira também código quando é um número positivo.
    /// </summary>
    private static async Task<IReadOnlyList<ClienteAmigavel>> BuscarClientesAsync(
        RecebimentoRepositorio clientes, string? texto, CancellationToken ct)
    {
        string busca = (texto ?? "").Trim();
        // A positive number is also searched as a code; "0", negatives and non-numeric text search
        // by text only.
        long? codigo = long.TryParse(busca, out long achado) && achado > 0 ? achado : null;
        var linhas = await clientes.BuscarClientesAsync(codigo, busca, ct);
        return [.. linhas.Select(c => new ClienteAmigavel(c))];
    }

    /// <summary>As cidades do cadastro local que casam o texto da busca.</summary>
    private static async Task<IReadOnlyList<CidadeNfeAmigavel>> BuscarCidadesAsync(
        ClienteRepositorio clientes, string? texto, CancellationToken ct)
    {
        // Null text is searched as an empty string.
        var linhas = await clientes.BuscarCidadesComIbgeAsync(texto ?? "", ct);
        return [.. linhas.Select(c => new CidadeNfeAmigavel(c.CodCidade, c.Nome, c.Uf, c.CodIbge))];
    }

    /// <summary>As cidades do cadastro local com um IBGE. Lista vazia quando a loja não tem essa cidade
    /// no cadastro.</summary>
    private static async Task<IReadOnlyList<CidadeNfeAmigavel>> BuscarCidadesPorIbgeAsync(
        ClienteRepositorio clientes, int ibge, CancellationToken ct)
    {
        var linhas = await clientes.BuscarCidadesPorIbgeAsync(ibge, ct);
        return [.. linhas.Select(c => new CidadeNfeAmigavel(c.CodCidade, c.Nome, c.Uf, c.CodIbge))];
    }

    /// <summary>
    /// As transportadoras cadastradas no ERP, com o município completado pelo cadastro local da loja.
    /// Sem resposta, vale a falha de comunicação do ERP.
    /// </summary>
    private static async Task<IReadOnlyList<TransportadoraAmigavel>> TransportadorasAsync(
        FabricaConexao fabrica, ServicoNfe servico, CancellationToken ct)
    {
        var api = await servico.TransportadorasAsync(ct);
        if (!api.Ok || api.Valor is null)
            throw new ErroTelaNfe(api.Erro?.Texto ?? "As transportadoras não vieram do ERP.");

        var lista = api.Valor;
        // Carriers without a city code map to 0, which CidadesLocaisAsync filters out.
        var cidades = await CidadesLocaisAsync(fabrica, lista.Select(t => t.CodCidade ?? 0), ct);
        return [.. lista.Select(t => TransportadoraParaTela(t, cidades))];
    }

    /// <summary>
    /// Nome e UF das cidades pelo código do cadastro local, numa consulta só. Sem banco ou com erro,
    /// o mapa sai vazio: a transportadora aparece sem o munícipio, mas nada do resto da tela cai.
    /// </summary>
    private static async Task<IReadOnlyDictionary<long, (string Nome, string Uf)>> CidadesLocaisAsync(
        FabricaConexao fabrica, IEnumerable<long> codigos, CancellationToken ct)
    {
        // Only positive, distinct codes are queried. With none, the database is not opened at all.
        var ids = codigos.Where(c => c > 0).Distinct().ToArray();
        var cidades = new Dictionary<long, (string Nome, string Uf)>();
        if (ids.Length == 0)
            return cidades;

        try
        {
            await using var conexao = await fabrica.AbrirAsync(ct);
            // The codes go as one array parameter matched with any(), in a single query. The left
            // join keeps cities without a state, whose UF comes back empty.
            var linhas = await conexao.QueryAsync<CidadeLocal>(new CommandDefinition(
                """
                select cast(c.cod_cidade as bigint) as CodCidade,
                       coalesce(c.des_cidade, '')   as Nome,
                       coalesce(e.des_sigla, '')    as Uf
                from tb_cidade c
                left join tb_estado e on c.cod_estado = e.cod_estado
                where c.cod_cidade = any(@ids)
                """,
                new { ids }, cancellationToken: ct));
            // Assigning by indexer tolerates a code that appears twice in the rows.
            foreach (var linha in linhas)
                cidades[linha.CodCidade] = (linha.Nome, linha.Uf);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // A partial map is dropped on failure, so the carriers simply appear without a city;
            // cancellation still propagates.
            cidades.Clear();
        }
        return cidades;
    }

    private sealed record CidadeLocal(long CodCidade, string Nome, string Uf);

    /// <summary>Abre o cadastro do cliente e diz se ele mudou.</summary>
    private static async Task<bool> EditarCadastroAsync(Window? dona, ClienteRepositorio clientes, FabricaConexao fabrica,
        ClienteApi api, Pdv.Nucleo.Login.UsuarioLocal usuario, int numCaixa, long codCliente)
    {
        // Null when the window has not been created yet, in which case there is nothing to own the
        // cadastro window.
        if (dona is null) return false;
        var antes = await clientes.BuscarPessoaCompletaAsync(codCliente);
        await new ClientesOrquestrador(fabrica, api, usuario, numCaixa).AbrirCadastroAsync(dona, codCliente);
        var depois = await clientes.BuscarPessoaCompletaAsync(codCliente);
        // True only when the customer still exists afterwards and the two reads differ according
        // to the type's != operator.
        return depois is not null && depois != antes;
    }

    // Preparo da janela

    /// <summary>Confere as pré-condições, monta o rascunho da venda e lê o ambiente e o certificado. O certificado
    /// sai já aberto.</summary>
    private static async Task<PreparoNfe> PrepararAsync(FabricaConexao fabrica, ClienteApi api,
        Pdv.Nucleo.Login.UsuarioLocal usuario, int numCaixa, VendaParaGravar venda, bool permiteNfe,
        long numCupom)
    {
        // Local checks run first (module, customer, draft, services, token), then the network
        // probe, and the certificate is opened last, so an earlier refusal never leaves a
        // certificate open.
        if (RecusaDoModulo(permiteNfe) is { } sem)
            return Recusado(sem);
        if (RecusaDoCliente(venda.CodCliente) is { } semCliente)
            return Recusado(semCliente);

        VendaNfeMontada? montada;
        try
        {
            var montador = new VendaNfeDoCarrinho(fabrica, usuario.CodEmpresa, usuario.CodLoja);
            montada = await montador.MontarAsync(venda.Itens, venda.Formas, venda.Observacao,
                numCaixa, numCupom, venda.IndPres);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure while assembling the draft, except running out of memory, becomes a
            // refusal that carries the exception message.
            return Recusado(new RecusaPreCondicaoNfe("Não foi possível montar os dados da NF-e. Detalhe: " + ex.Message));
        }
        // A null draft is reported as the store missing from the local database, with a request to
        // load the data again.
        if (montada is null)
            return Recusado(new RecusaPreCondicaoNfe(
                "Não foi possível montar os dados da NF-e. A loja não foi encontrada no banco local: faça a carga dos dados."));

        // Serviço na venda: a NF-e do PDV só leva produtos.
        if (RecusaDosServicos(montada.Servicos) is { } servicosNaVenda)
            return Recusado(servicosNaVenda);

        if (RecusaDoToken(api.Token) is { } token)
            return Recusado(token);
        // The probe runs only after a token exists, because it is an authenticated call.
        if (!await TemRedeAsync(api))
            return Recusado(new RecusaPreCondicaoNfe(TextoSemRede));

        var (certificado, tpAmbLocal, recusa) = await CertificadoAsync(fabrica, usuario, numCaixa);
        // The certificate is returned only when there is no refusal. A certificate that fails to
        // open comes back null together with its refusal.
        return recusa is not null
            ? Recusado(recusa)
            : new PreparoNfe(null, montada, certificado, tpAmbLocal);
    }

    /// <summary>
    /// Há rede quando alguma interface está ativa e a sonda autenticada da API responde. Erro na sonda conta
    /// como sem rede.
    /// </summary>
    private static async Task<bool> TemRedeAsync(ClienteApi api)
    {
        // The operating system's check avoids the API probe when no interface is up. The probe
        // itself receives the local time.
        if (!NetworkInterface.GetIsNetworkAvailable())
            return false;
        try
        {
            return await api.SondarAsync(DateTime.Now);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the store's certificate, checks its type and opens it. Any read failure becomes a
    /// refusal with the error text, and the environment is 0 whenever there is a refusal.
    /// </summary>
    private static async Task<(System.Security.Cryptography.X509Certificates.X509Certificate2? Certificado, int TpAmbLocal, RecusaPreCondicaoNfe? Recusa)> CertificadoAsync(
        FabricaConexao fabrica, Pdv.Nucleo.Login.UsuarioLocal usuario, int numCaixa)
    {
        CertificadoFiscalLocal? local;
        try
        {
            var repo = new ConfiguracaoFiscalRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa);
            local = await repo.CarregarCertificadoAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return (null, 0, new RecusaPreCondicaoNfe(
                "Não foi possível ler o certificado digital deste PDV: " + ex.Message.Trim().TrimEnd('.') + "."));
        }

        if (RecusaDoCertificado(local) is { } recusa)
            return (null, 0, recusa);

        // local is not null here because RecusaDoCertificado refuses a null certificate.
        var (cert, recusaAberto) = AbrirCertificado(local!);
        return (cert, local!.TpAmb, recusaAberto);
    }

    /// <summary>
    /// A refused preparation carries no draft, no certificate and environment 0.
    /// </summary>
    private static PreparoNfe Recusado(RecusaPreCondicaoNfe recusa)
        => new(recusa, null, null, 0);

    /// <summary>O preparo da emissão: a recusa, ou a venda montada, o certificado aberto e o ambiente local.</summary>
    private sealed record PreparoNfe(RecusaPreCondicaoNfe? Recusa, VendaNfeMontada? Montada,
        System.Security.Cryptography.X509Certificates.X509Certificate2? Certificado, int TpAmbLocal);

    /// <summary>O estado da tela de NF-e de uma venda: rascunho, destinatário, contexto e escolhas.</summary>
    private sealed class SessaoNfe
    {
        public SessaoNfe(VendaNfe venda, long idCliente, string? nomeCliente, int tpAmbLocal)
        {
            Venda = venda;
            IdCliente = idCliente;
            NomeCliente = nomeCliente ?? "";
            TpAmbLocal = tpAmbLocal;
        }

        public VendaNfe Venda { get; }

        public long IdCliente { get; }

        public string NomeCliente { get; set; }

        public int TpAmbLocal { get; }

        public ContextoFiscalNfe? Contexto { get; set; }

        /// <summary>
        /// False until the first context load succeeds, which is what limits the initial and
        /// customer-switch choices to that first load.
        /// </summary>
        public bool Carregou { get; set; }

        /// <summary>
        /// Set on resume from the journal's saved choices.
        /// </summary>
        public EscolhasNfe? EscolhasIniciais { get; init; }

        /// <summary>
        /// Set only when a new sale reopens after a customer switch.
        /// </summary>
        public EscolhasNfe? EscolhasDaTroca { get; init; }
    }

    // Dependências do fluxo

    /// <summary>As dependências do fluxo de emissão: contexto, cálculo, emissor, reservas, journal, gravação
    /// e auditoria.</summary>
    private static DependenciasEmissaoNfe Dependencias(SessaoNfe sessao, EmissorNfe emissor, ServicoNfe servico,
        VendaRepositorio vendas, Pdv.Nucleo.Login.UsuarioLocal usuario, int numCaixa, int codUsuarioDaVenda,
        Func<VendaParaGravar, string, CancellationToken, Task<VendaGravada>> gravar, bool retomada)
    {
        // The Contexto and Calcular delegates throw until the window has loaded the ERP context.
        // Calcular stamps the cupom number onto a copy of the draft, so the session's draft keeps
        // its own number.
        return new DependenciasEmissaoNfe
        {
            CodEmpresa = usuario.CodEmpresa,
            CodLoja = usuario.CodLoja,
            NumCaixa = numCaixa,
            Contexto = () => sessao.Contexto
                ?? throw new InvalidOperationException("O contexto da NF-e ainda não veio do ERP."),
            Calcular = (cupom, escolhas) => CalcularComMotor(
                sessao.Contexto ?? throw new InvalidOperationException("O contexto da NF-e ainda não veio do ERP."),
                sessao.Venda with { NumCupom = cupom }, escolhas, sessao.TpAmbLocal),
            SefazOperando = emissor.SefazOperandoAsync,
            PreValidar = emissor.PreValidar,
            Emitir = emissor.EmitirAsync,
            Reservar = servico.ReservarAsync,
            ProximoCupom = vendas.ProximoCupomAsync,
            ReservarCupom = vendas.ReservarNumeroCupomAsync,
            CriarJornal = (venda, numCupom, escolhas, ct) => JornalVendaFiscal.CriarNfeAsync(usuario.CodEmpresa,
                usuario.CodLoja, numCaixa, codUsuarioDaVenda, venda, numCupom, escolhas, ct: ct),
            Pastas = PastasNfe.Padrao,
            Gravar = gravar,
            Auditar = (tipo, obs, valor, numCupom, ct) => vendas.RegistrarAuditoriaAsync(tipo, obs, valor, numCupom,
                0, ct),
            Retomada = retomada,
        };
    }

    /// <summary>
    /// Runs the optional ERP callback after an authorization. A failure becomes a warning line
    /// instead of interrupting the resume.
    /// </summary>
    private static void PedirRodada(Action? nfeAutorizada, List<string> avisos)
    {
        if (nfeAutorizada is null)
            return;
        try { nfeAutorizada(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            avisos.Add("Envio ao ERP: " + ex.Message);
        }
    }

    // Retomada

    private static ResultadoRetomadaNfe Retomada(DesfechoRetomadaNfe desfecho, string mensagem,
        JornalVendaFiscal jornal)
        => new(desfecho, mensagem, null) { JornalResolvido = !File.Exists(jornal.Arquivo) };

    /// <summary>O número da reserva ativa para o aviso de retomada, ou "pendente" quando não há reserva.</summary>
    private static string NumeroDaReserva(JornalVendaFiscal jornal)
        => jornal.ReservaAtiva is { } reserva
            ? reserva.NumNF.ToString(Inv)
            : "pendente";

    // Avisos

    private static string Frase(string texto) => texto.EndsWith('.') ? texto : texto + ".";

    /// <summary>
    /// Shows a warning and swallows any failure except running out of memory, so a warning that
    /// cannot be displayed never changes the outcome already decided.
    /// </summary>
    private static async Task AvisarSemFalharAsync(Window dono, string texto, string titulo)
    {
        try
        {
            await AvisoWindow.MostrarAsync(dono, texto, titulo, true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }
}
