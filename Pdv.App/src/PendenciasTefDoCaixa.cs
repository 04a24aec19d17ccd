using System.Net.NetworkInformation;

using Avalonia.Controls;

using Pdv.App.Views;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Venda;
using Pdv.Tef;
using Pdv.Tef.SiTef;

namespace Pdv.App;

/// <summary>
/// As transações TEF que ficaram abertas no caixa, e o que fazer com elas. Elas ficam no jornal até serem
/// conferidas: a abertura, a saída e a troca de caixa conferem cada uma, imprimem os comprovantes de
/// cancelamento e oferecem o descarte (com o fiscal de caixa) do que não teve desfecho.
/// A tela de SAIR trava enquanto qualquer uma delas estiver aberta.
/// </summary>
public static class PendenciasTefDoCaixa
{
    #region textos
    /// <summary>O que a tela mostra enquanto a conferência está no ar.</summary>
    public const string TextoConferindo = "Conferindo transações TEF pendentes…";

    /// <summary>
    /// O motivo da pendência que não deu para conferir agora (sem internet e/ou o TEF não respondeu).
    /// </summary>
    public const string MotivoSemConferencia = "Não foi possível conferir esta transação agora (sem internet, ou o TEF não respondeu).";

    /// <summary>O aviso no descarte de uma pendência que o SiTef não tem — ela não tem como sumir ali.</summary>
    public const string AvisoDescarteSemPendenciaNoSiTef = "O SiTef não tem nenhuma transação pendente deste cupom: o descarte não confirma nem desfaz nada no SiTef.";
    #endregion

    #region quando falta confirmar o pagamento
    /// <summary>
    /// Esta transação ficou para trás DEPOIS de a venda ser gravada: um provedor dedicado com a transação
    /// pendente ou aprovada, e a venda já tem código ou chave da NFC-e. Só falta confirmar o pagamento.
    /// A cobrança <see cref="TipoCobrancaTef.Pix"/> fica fora.
    /// </summary>
    public static bool FaltaConfirmarPagamentoDaVenda(TransacaoTef transacao)
    {
        ArgumentNullException.ThrowIfNull(transacao);

        // Only a dedicated provider in the Pendente or Aprovada state qualifies. Any other state
        // returns false even if the sale is recorded.
        var deTerminal = transacao.Provedor.EhDedicado()
                         && transacao.Estado is EstadoTransacaoTef.Solicitada or EstadoTransacaoTef.Aprovada;
        // A PixQrCode charge never counts. A sale counts as recorded with CodVenda above zero or a
        // non-blank NFC-e key. A null or all-whitespace key does not count.
        var quitada = deTerminal && transacao.Tipo != TipoCobrancaTef.Pix
                      && (transacao.CodVenda > 0 || (transacao.ChaveNfce ?? "").Trim().Length > 0);

        return quitada;
    }

    /// <summary>O motivo escrito na pendência cujo pagamento falta confirmar.</summary>
    public static string MotivoFaltaConfirmar(TransacaoTef transacao)
    {
        ArgumentNullException.ThrowIfNull(transacao);

        var nome = transacao.Provedor.Nome();
        // With CodVenda zero or negative, the sentence leaves out the sale number.
        var aberta = transacao.CodVenda > 0 ? $"A venda {transacao.CodVenda} está gravada" : "A venda está gravada";
        // Only Aprovada says the payment just needs confirming. Every other state says approval
        // itself was not confirmed.
        return transacao.Estado == EstadoTransacaoTef.Aprovada
            ? aberta + $" e só falta CONFIRMAR o pagamento no {nome}."
            : aberta + $" e o {nome} não confirmou a aprovação: se o cartão foi aprovado, falta CONFIRMAR o pagamento.";
    }
    #endregion

    /// <summary>
    /// O aviso no descarte de uma cobrança ainda não confirmada: sem o registro, ninguém mais envia a
    /// confirmação e o provedor desfaz a cobrança.
    /// </summary>
    public static string AvisoDescarteDesfazPagamento(ProvedorTef provedor)
    {
        var nome = provedor.Nome();
        return $"ATENÇÃO: esta cobrança ainda não foi confirmada no {nome}. Se você descartar o "
               + $"registro, ninguém mais envia a confirmação e o {nome} DESFAZ a cobrança: a venda "
               + "fica gravada sem o pagamento. Só descarte depois de conferir na maquininha ou no portal.";
    }

    #region conferência no boot
    /// <summary>
    /// Há alguma pendência TEF aberta neste caixa?
    /// </summary>
    public static bool ExisteAberta(int codEmpresa, int codLoja, int numCaixa)
    {
        return new JornalTef().ExisteAbertaDoCaixa(codEmpresa, codLoja, numCaixa);
    }

    /// <summary>
    /// O caixa DESTA máquina fala com um SiTef? Basta o arquivo do canal do CliSiTef ou a DLL do CliSiTef
    /// no diretório de trabalho.
    /// </summary>
    public static bool MaquinaComSiTef(string diretorioTrabalho = null)
    {
        try
        {
            // A null directory means the CliSiTef default working directory.
            var dir = diretorioTrabalho ?? CaminhoCliSiTef.DiretorioTrabalhoPadrao();
            // Either file alone is enough to treat the machine as talking to a SiTef.
            return File.Exists(Path.Combine(dir, "clisitef-canal.txt"))
                   || File.Exists(Path.Combine(dir, "CliSiTef64I.dll"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false; // sem como ler, trata como máquina sem SiTef
        }
    }
    #endregion

    #region sem desfecho
    /// <summary>
    /// O aviso da pendência sem desfecho cujo descarte não é oferecido: o PDV continua acompanhando a
    /// transação e confere de novo na próxima abertura.
    /// </summary>
    public static string AvisoSemDesfechoSemPergunta(PendenciaTef pendencia)
    {
        ArgumentNullException.ThrowIfNull(pendencia);
        return "Transação TEF sem desfecho: " + pendencia.Transacao.Descricao() + ".\n" + pendencia.Motivo
               + "\nO PDV continua acompanhando esta transação e confere de novo na próxima abertura.";
    }

    public static async Task<bool> PodePerguntarDescarteAsync(TefDaFinalizacao tef, PendenciaTef pendencia, List<string> avisos)
    {
        ArgumentNullException.ThrowIfNull(tef);
        ArgumentNullException.ThrowIfNull(pendencia);
        ArgumentNullException.ThrowIfNull(avisos);

        // Outside the Empresa provider the discard question is always allowed. For Empresa the TEF
        // decides.
        if (pendencia.Transacao.Provedor != ProvedorTef.SiTef)
        {
            return true;
        }

        if (await tef.PodeOferecerDescarteAsync(pendencia.Transacao))
        {
            return true;
        }

        // When discard is not offered, only a notice is added. The record stays open and keeps
        // blocking exit.
        avisos.Add(AvisoSemDesfechoSemPergunta(pendencia));
        return false;
    }
    #endregion

    #region quais do caixa travam a saída
    /// <summary>
    /// Das transações ABERTAS no jornal, as que impedem que ESTE caixa SAIA: as que este caixa abriu e que
    /// não estão entre as <paramref name="protegidas"/>. Com o jornal fiscal ilegível, nenhuma.
    /// </summary>
    public static IReadOnlyList<TransacaoTef> QueImpedem(
        IEnumerable<TransacaoTef> abertas,
        int numCaixa,
        IReadOnlySet<Guid> protegidas,
        bool fiscalIlegivel)
    {
        ArgumentNullException.ThrowIfNull(abertas);
        ArgumentNullException.ThrowIfNull(protegidas);

        // An unreadable fiscal journal means protection cannot be known. Nothing is reported as
        // blocking, so the register is never stuck on TEF because of that.
        if (fiscalIlegivel)
        {
            return Array.Empty<TransacaoTef>();
        }

        var minhas = new List<TransacaoTef>();
        // Only NumCaixa is compared here. Callers pass lists already narrowed to the company and
        // store by ListarAbertasAsync.
        minhas.AddRange(abertas.Where(t => t.NumCaixa == numCaixa && !protegidas.Contains(t.Id)));
        return minhas;
    }

    /// <summary>
    /// A frase + a lista do que ainda trava o caixa.
    /// </summary>
    public static string MotivoComAsTransacoes(string frase, IReadOnlyList<TransacaoTef> restantes)
    {
        ArgumentNullException.ThrowIfNull(restantes);

        // With nothing left, only the sentence is returned, with no trailing blank lines.
        if (restantes.Count == 0)
        {
            return frase;
        }

        // One line per transaction, separated from the sentence by a blank line.
        var linhas = string.Join('\n', restantes.Select(t => t.Descricao()));
        return frase + "\n\n" + linhas;
    }

    /// <summary>
    /// Confere as pendências e, se for o caso, devolve o MOTIVO da recusa (frase + as transações que travam).
    /// <c>null</c> quando a saída pode seguir.
    /// </summary>
    public static async Task<string> MotivoParaRecusarAsync(
        Window dono,
        Pdv.Dados.Conexao.FabricaConexao fabrica,
        UsuarioLocal usuario,
        int numCaixa,
        string frase)
    {
        var restantes = await ConferirAsync(dono, fabrica, usuario, numCaixa, descartarQualquerAberta: true);

        // A null result means the configuration was unreadable or the check failed. It yields no
        // reason, just like an empty list, so exit is allowed in both cases.
        return restantes == null || restantes.Count == 0
            ? null
            : MotivoComAsTransacoes(frase, restantes);
    }

    /// <summary>
    /// A conferência INTEIRA do caixa: confere as pendências no TEF, imprime o comprovante de cancelamento do
    /// que cancelou e oferece o descarte, com o fiscal de caixa, do que ficou sem desfecho.
    /// Devolve as transações que AINDA travam este caixa (<see cref="QueImpedem"/>) — <c>null</c> quando a
    /// configuração do TEF não pôde ser lida ou a conferência falhou.
    /// </summary>
    /// <param name="descartarQualquerAberta">
    /// <c>true</c> oferece o descarte também das transações abertas do caixa no jornal, além das que a
    /// conferência deixou sem desfecho.
    /// </param>
    /// <param name="boot">
    /// <c>true</c> na abertura: confere no boot, e confere mesmo sem transação aberta quando a máquina fala
    /// com um SiTef.
    /// </param>
    public static async Task<IReadOnlyList<TransacaoTef>> ConferirAsync(
        Window dono,
        Pdv.Dados.Conexao.FabricaConexao fabrica,
        UsuarioLocal usuario,
        int numCaixa,
        bool descartarQualquerAberta,
        bool boot = false)
    {
        var log = new LogTef();

        try
        {
            var jornal = new JornalTef();

            // Sem transação aberta no caixa não há o que conferir, salvo no boot de uma máquina com SiTef.
            if (!jornal.ExisteAbertaDoCaixa(usuario.CodEmpresa, usuario.CodLoja, numCaixa)
                && !(boot && MaquinaComSiTef()))
            {
                return Array.Empty<TransacaoTef>();
            }

            ConfiguracaoTef config;
            try
            {
                var repositorio = new ConfiguracaoTefRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa);
                var dados = await repositorio.CarregarAsync(CancellationToken.None);
                config = TefDaFinalizacao.Converter(dados, numCaixa, usuario.Email);
                GatilhoCanalCliSiTef.MarcarSeSiTef(config);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Sem a configuração do TEF não há como conferir. O caixa tem que poder SAIR assim mesmo.
                log.Registrar(null, "CONFERENCIA: configuracao do TEF ilegivel: " + ex.Message);
                await AvisarSemFalharAsync(dono, "Não foi possível ler a configuração do TEF para conferir as transações pendentes: " + ex.Message);
                return null;
            }

            // Fora do provedor Empresa, sem transação aberta no caixa não há o que conferir.
            if (config.Provedor != ProvedorTef.SiTef
                && !jornal.ExisteAbertaDoCaixa(usuario.CodEmpresa, usuario.CodLoja, numCaixa))
            {
                return Array.Empty<TransacaoTef>();
            }

            var fabricaTef = FabricaTef.Criar(config, log);

            var tef = new TefDaFinalizacao(
                config,
                fabricaTef,
                jornal,
                new TelaTef(dono) { Contexto = ContextoTelaTef.DoCaixa(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa) },
                new TefVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja),
                log,
                usuario.CodEmpresa,
                usuario.CodLoja,
                numCaixa,
                usuario.Id);

            // As transações que o jornal fiscal ainda protege, e os registros dele que não puderam ser lidos.
            var (protegidas, ilegiveis) = await JornalVendaFiscal.TransacoesTefPendentesAsync();

            // Missing network availability is only passed along as a flag. The check still runs
            // and decides for itself what to do offline.
            var semInternet = !NetworkInterface.GetIsNetworkAvailable();

            var resultado = boot
                ? await tef.ConferirNoBootAsync(protegidas, ilegiveis, semInternet)
                : await tef.ResolverPendenciasAsync(protegidas, ilegiveis, semInternet);

            var avisos = resultado.Avisos.ToList();

            // Imprime os comprovantes de cancelamento do que a conferência cancelou.
            var cancelados = tef.RetirarComprovantesDeCancelamento();
            // Cancellation receipts are printed before the discard offer. Print failures reach
            // avisos through the callback rather than as exceptions.
            if (cancelados.Count > 0)
            {
                await ImpressaoComprovanteTef.ImprimirCancelamentosAsync(
                    dono,
                    fabrica,
                    usuario.CodEmpresa,
                    usuario.CodLoja,
                    numCaixa,
                    cancelados,
                    avisos.Add);
            }

            // Open records beyond the unresolved ones are offered for discard only when every
            // fiscal journal record could be read. Otherwise only resultado.SemDesfecho is
            // offered, since protegidas may be incomplete.
            var restantes = descartarQualquerAberta && ilegiveis.Count == 0
                ? (await jornal.ListarAbertasAsync(usuario.CodEmpresa, usuario.CodLoja)).Transacoes
                : null;

            var paraDescartar = ParaDescartar(tef, resultado, restantes, numCaixa, protegidas);

            if (paraDescartar.Count > 0)
            {
                await OferecerDescarteAsync(dono, fabrica, usuario, numCaixa, tef, paraDescartar, avisos);
            }

            if (avisos.Count > 0)
            {
                await AvisoWindow.MostrarAsync(dono, string.Join("\n\n", avisos), "TEF PENDENTE");
            }

            // The journal is read again after printing and discards, so the returned list reflects
            // what was discarded in this same pass.
            var depois = (await jornal.ListarAbertasAsync(usuario.CodEmpresa, usuario.CodLoja)).Transacoes;
            // With unreadable fiscal records this returns an empty list, so the TEF check never
            // blocks exit in that case.
            return QueImpedem(depois, numCaixa, protegidas, ilegiveis.Count > 0);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Registrar(null, "CONFERENCIA das pendencias TEF falhou: " + ex.GetType().Name + ": " + ex.Message);

            await AvisarSemFalharAsync(dono,
                "Não foi possível conferir as transações TEF pendentes: " + ex.Message);

            return null;
        }
    }

    /// <summary>
    /// As pendências SEM DESFECHO da conferência mais as abertas deste caixa que ainda não estão na lista e
    /// que nenhum outro terminal SiTef avisou (<see cref="TefDaFinalizacao.AvisadaPorOutroTerminalSiTef"/>).
    /// </summary>
    public static List<PendenciaTef> ParaDescartar(TefDaFinalizacao tef, RecuperacaoTef resultado, IReadOnlyList<TransacaoTef> abertas, int numCaixa, IReadOnlySet<Guid> protegidas)
    {
        ArgumentNullException.ThrowIfNull(tef);
        ArgumentNullException.ThrowIfNull(resultado);
        ArgumentNullException.ThrowIfNull(protegidas);

        // The list is copied so the check's result is not changed by the additions below.
        var paraDescartar = resultado.SemDesfecho.ToList();

        if (abertas == null)
        {
            return paraDescartar;
        }

        // fiscalIlegivel is false because ConferirAsync passes abertas as null whenever there are
        // unreadable records.
        foreach (var transacao in QueImpedem(abertas, numCaixa, protegidas, fiscalIlegivel: false))
        {
            // An open record that the check already left unresolved is not added twice. It keeps
            // the check's own reason.
            if (paraDescartar.Any(p => p.Transacao.Id == transacao.Id))
            {
                continue;
            }

            // A transaction reported by another SiTef terminal is left out of the discard offer.
            if (tef.AvisadaPorOutroTerminalSiTef(transacao.Id))
            {
                continue;
            }

            // The same reason text as the check is used when the sale is recorded and only payment
            // confirmation is missing. Any other open record gets the generic "could not check"
            // text.
            var motivo = FaltaConfirmarPagamentoDaVenda(transacao)
                ? MotivoFaltaConfirmar(transacao)
                : MotivoSemConferencia;

            paraDescartar.Add(new PendenciaTef(transacao, motivo));
        }

        return paraDescartar;
    }

    /// <summary>
    /// Pergunta pendência por pendência se o registro deve ser descartado; o descarte exige o fiscal de caixa.
    /// </summary>
    private static async Task OferecerDescarteAsync(
        Window dono, Pdv.Dados.Conexao.FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa,
        TefDaFinalizacao tef, IReadOnlyList<PendenciaTef> pendencias, List<string> avisos)
    {
        var porCartao = false;

        try
        {
            var venda = await new ConfiguracaoVendaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa)
                .CarregarAsync();
            // If reading the sale configuration fails, porCartao stays false.
            porCartao = venda.FlgExigeCartaoFiscal;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Sem a configuração da venda, o fiscal é pedido sem exigir o cartão.
        }

        var fiscais = new FiscalCaixaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja);

        foreach (var pendencia in pendencias)
        {
            // Order per pending item: whether asking is allowed, then operator confirmation, then
            // the supervisor, then the discard. A refusal at any step skips to the next item
            // without discarding.
            if (!await PodePerguntarDescarteAsync(tef, pendencia, avisos))
            {
                continue;
            }
            if (!await ConfirmacaoWindow.PerguntarAsync(
                    dono,
                    "TEF PENDENTE",
                    "Transação TEF sem desfecho: " + pendencia.Transacao.Descricao() + ".\n" + pendencia.Motivo + "\n\n"
                    + (tef.DescarteConferidoNoSiTef(pendencia.Transacao)
                        ? AvisoDescarteSemPendenciaNoSiTef + "\n\n"
                        : FaltaConfirmarPagamentoDaVenda(pendencia.Transacao)
                            ? AvisoDescarteDesfazPagamento(pendencia.Transacao.Provedor) + "\n\n"
                            : "")
                    + "Confira na maquininha ou no portal. Descartar este registro? O PDV deixará de acompanhar esta transação (exige o fiscal de caixa).",
                    null))
            {
                continue;
            }
            var fiscal = await FiscalCaixaWindow.PedirAsync(dono, fiscais, porCartao);

            if (fiscal == null)
            {
                continue; // sem fiscal a pendência fica para a próxima abertura
            }

            var erro = await tef.DescartarManualAsync(pendencia.Transacao.Id, fiscal.Value);

            // Discard errors are gathered into avisos. ConferirAsync shows them together with the
            // other notices after all items are processed.
            if (erro != null)
            {
                avisos.Add("O registro TEF não pôde ser descartado: " + erro);
            }
        }
    }

    /// <summary>Um aviso de conferência nunca pode quebrar a abertura/fechamento.</summary>
    private static async Task AvisarSemFalharAsync(Window dono, string texto)
    {
        try
        {
            // Errors from the notice window are swallowed so a failure to show a notice never
            // stops the caller.
            await AvisoWindow.MostrarAsync(dono, texto, "TEF");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Sem janela no momento (não há dono vivo): não tira a saída.
        }
    }
    #endregion
}
