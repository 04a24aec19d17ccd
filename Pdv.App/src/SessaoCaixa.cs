using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.App.Views;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Login;
using Pdv.Nucleo.Caixa;
using Pdv.Nucleo.Marca;
using Pdv.Nucleo.Venda;
using Pdv.Fiscal.Nfe;
using Pdv.Sync;
using Pdv.Sync.Api;
using System.IO;

namespace Pdv.App;

/// <summary>
/// A sessão de um caixa: a tela de venda, os orquestradores da venda e das
/// funções de caixa e o sincronizador automático. Trocar o número do caixa na
/// configuração desmonta a sessão atual e aplica uma nova na mesma janela;
/// quando isso não pode ser feito com segurança, o PDV é fechado e a próxima
/// abertura já entra no caixa salvo.
/// </summary>
public sealed class SessaoCaixa
{
    private readonly Pdv.Dados.Conexao.FabricaConexao _fabrica;
    private readonly ClienteApi _api;
    private readonly UsuarioLocal _usuario;
    private readonly MainWindow _principal;
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly Action _voltarAoLogin;
    /// <summary>
    /// _trocando and _saindo are only ever set to true in this class, except when the change did
    /// not take place. The policies use them to refuse overlapping change and logout requests.
    /// </summary>
    private bool _trocando;
    private bool _saindo;
    /// <summary>
    /// Reset every time the configuration opens. The save sets it, and it tells the caller to
    /// reconfigure the balance and restore focus.
    /// </summary>
    private bool _configuracaoGravada;
    private const string OrigemLog = "Troca de caixa";
    private const string OrigemLogSair = "Sair";

    // Ícone da confirmação de saída.
    private const string IconeSair = "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4 M16 17l5-5-5-5 M21 12H9";
    private const string TextoEncerrandoSessao = "Encerrando a sessão…";

    public int NumCaixa { get; }
    public VendaViewModel Tela { get; }
    public VendaOrquestrador Venda { get; }
    public FuncoesCaixaOrquestrador FuncoesCaixa { get; }
    public SincronizadorAutomatico Sincronizador { get; }

    /// <summary>Tarefa de partida da sessão; null antes de a janela principal abrir.</summary>
    public Task? Boot { get; private set; }

    private SessaoCaixa(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario,
        int numCaixa, MainWindow principal, IClassicDesktopStyleApplicationLifetime desktop,
        DadosDaTela dados, VendaViewModel? anterior, Action voltarAoLogin)
    {
        _fabrica = fabrica;
        _api = api;
        _usuario = usuario;
        _principal = principal;
        _desktop = desktop;
        _voltarAoLogin = voltarAoLogin;
        NumCaixa = numCaixa;
        Tela = new VendaViewModel
        {
            Operador = usuario.Email,
            Caixa = "CAIXA " + numCaixa,
            CaixaAberto = dados.CaixaAberto,
            UltimaCargaProduto = dados.UltimaCargaProduto,
            UltimaCargaCliente = dados.UltimaCargaCliente,
            UltimaCargaConfiguracao = dados.UltimaCargaConfiguracao,
            UltimaCargaBalanca = dados.UltimaCargaBalanca,
        };
        if (dados.Loja is not null)
        {
            Tela.RazaoSocial = dados.Loja.RazaoSocial;
            Tela.Cnpj = FormatarCnpj(dados.Loja.Cnpj);
            Tela.RamoAtividade = dados.Loja.TpoRamoAtividade;
        }
        else if (anterior is not null)
        {
            // Banco de consulta inacessível: mantém os dados da loja que a faixa
            // já exibia, em vez de trocar o nome por "---".
            Tela.RazaoSocial = anterior.RazaoSocial;
            Tela.Cnpj = anterior.Cnpj;
            Tela.RamoAtividade = anterior.RamoAtividade;
        }
        // Only a register change passes anterior. At the first startup the screen starts without
        // the "applying" state.
        if (anterior is not null)
        {
            // Na troca de caixa a sessão nova herda o espaço das colunas da que sai
            // e já nasce mostrando que o caixa está sendo aplicado.
            Tela.CopiarEspacoDasColunas(anterior);
            Tela.AtualizarRelogio();
            Tela.ProcessandoTrocaCaixa = true;
            Tela.Atividade = TextoAplicando(numCaixa);
        }
        // All three objects share this Tela and register number. A register change therefore
        // builds new ones instead of changing these.
        FuncoesCaixa = new FuncoesCaixaOrquestrador(fabrica, api, usuario, numCaixa, Tela);
        Venda = new VendaOrquestrador(fabrica, api, usuario, numCaixa, Tela);
        Sincronizador = new SincronizadorAutomatico(fabrica, api, usuario, numCaixa, principal, Tela, Venda,
            AtualizarRodapeAsync);
        // Lets the sale ask for an NF-e round right away instead of waiting for the next sync
        // cycle.
        Venda.PedirRodadaNfe = Sincronizador.PedirRodadaAgora;
    }

    /// <summary>Monta a sessão a partir dos dados já lidos — o boot e a troca usam a mesma montagem.</summary>
    public static SessaoCaixa Montar(FabricaConexao fabrica, ClienteApi api, UsuarioLocal usuario,
        int numCaixa, MainWindow principal, IClassicDesktopStyleApplicationLifetime desktop,
        DadosDaTela dados, VendaViewModel? anterior, Action voltarAoLogin)
        => new(fabrica, api, usuario, numCaixa, principal, desktop, dados, anterior, voltarAoLogin);

    /// <summary>
    /// O que a tela mostra ao entrar: a loja, o estado do caixa e as últimas
    /// cargas. Cada leitura que falha deixa o valor padrão.
    /// </summary>
    public static async Task<DadosDaTela> LerDadosDaTelaAsync(FabricaConexao fabrica,
        UsuarioLocal usuario, int numCaixa)
    {
        LojaLinha? loja = null;
        try
        {
            // The three reads are independent. Each failure keeps its default, and the screen
            // still opens.
            loja = await new LojaRepositorio(fabrica).BuscarAsync(usuario.CodEmpresa, usuario.CodLoja)
                .ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Banco de consulta inacessível: a tela segue com "---".
        }
        var caixaAberto = false;
        var caixa = new CaixaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
        EstadoCaixa? estado = null;
        try
        {
            estado = await caixa.ObterEstadoAsync().ConfigureAwait(false);
            // The state is kept even when closed, so the check for another user can use it.
            caixaAberto = estado.Value.Aberto;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // mantém "ABRIR CAIXA"
        }
        // Aviso de caixa aberto por outro usuário, já na entrada.
        string? caixaDeOutroUsuario = null;
        // Unlike the reads above, this call is not wrapped in a try, so its failure reaches the
        // caller.
        if (estado is { } estadoCaixa && estadoCaixa.AbertoPorOutroUsuario(usuario.Id))
        {
            caixaDeOutroUsuario = await caixa.AvisoAbertoPorOutroUsuarioAsync(estadoCaixa).ConfigureAwait(false);
        }
        var produto = FuncoesCaixaViewModel.FormatarDataCarga(null);
        var cliente = FuncoesCaixaViewModel.FormatarDataCarga(null);
        var configuracao = FuncoesCaixaViewModel.FormatarDataCarga(null);
        var balanca = FuncoesCaixaViewModel.FormatarDataCarga(null);
        try
        {
            var p = await new ParametroRepositorio(fabrica, new IdentidadeTerminal(usuario.CodEmpresa, usuario.CodLoja, numCaixa))
                .ObterConfigPdvAsync().ConfigureAwait(false);
            produto = FuncoesCaixaViewModel.FormatarDataCarga(p.Data("dta_ultima_carga_produto"));
            cliente = FuncoesCaixaViewModel.FormatarDataCarga(p.Data("dta_ultima_carga_cliente"));
            configuracao = FuncoesCaixaViewModel.FormatarDataCarga(p.Data("dta_alteracao"));
            balanca = FuncoesCaixaViewModel.FormatarDataCarga(p.Data("dta_ultima_carga_balanca"));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // rodapé em "Última carga: ---" até o banco de consulta aparecer
        }
        return new DadosDaTela(loja, caixaAberto, produto, cliente, configuracao, balanca, caixaDeOutroUsuario);
    }

    /// <summary>Só o aviso de caixa deixado por outro usuário, para o login.</summary>
    public static async Task<string?> LerCaixaDeOutroUsuarioAsync(FabricaConexao fabrica, UsuarioLocal usuario, int numCaixa)
    {
        var caixa = new CaixaRepositorio(fabrica, usuario.CodEmpresa, usuario.CodLoja, numCaixa, usuario.Id);
        // Failures are not caught here. The caller decides what happens without this read.
        EstadoCaixa estado = await caixa.ObterEstadoAsync().ConfigureAwait(false);
        return estado.AbertoPorOutroUsuario(usuario.Id)
            ? await caixa.AvisoAbertoPorOutroUsuarioAsync(estado).ConfigureAwait(false) : null;
    }

    /// <summary>Liga a janela principal a esta sessão.</summary>
    public void AplicarNa(MainWindow principal)
    {
        principal.DataContext = Tela;
        principal.Venda = Venda;
        principal.AbrirFuncoesCaixa = AbrirFuncoesCaixaAsync;
        principal.AbrirConfiguracao = AbrirConfiguracaoAsync;
        principal.PararSessao = Sincronizador.Parar;
        principal.Sair = SairAsync;
        principal.LimparBusca();
        principal.CarregarMarcaDagua(LogoDaLoja.CaminhoDoCliente(_usuario.CodEmpresa, _usuario.CodLoja));
    }

    /// <summary>Parte a sessão quando a janela principal abre, uma vez só.</summary>
    public void AoAbrirPrincipal(object? remetente, EventArgs e)
    {
        // Runs only the first time the window opens. On a register change the new session sets its
        // own Boot directly, because the same window does not raise the open event again.
        Boot ??= IniciarAsync();
    }

    /// <summary>
    /// Partida da sessão: recupera as vendas fiscais pendentes, concilia as NF-e
    /// pendentes, confere as transações TEF, prepara a venda e, sem pendência,
    /// oferece fechar o caixa deixado aberto de outro dia; por fim liga o
    /// sincronizador. Qualquer falha bloqueia a venda.
    /// </summary>
    public async Task IniciarAsync()
    {
        try
        {
            var recuperacaoFiscal = await JornalVendaFiscal.RecuperarAsync(
                _fabrica, _usuario.CodEmpresa, _usuario.CodLoja, NumCaixa);
            var conciliacaoNfe = await ConciliarNfeNoBootAsync(recuperacaoFiscal);
            recuperacaoFiscal = conciliacaoNfe.Recuperacao;
            // The temporary bag is cleared only when a sale was actually recovered. The message
            // covers both the count and the information notes.
            if (recuperacaoFiscal.Recuperadas > 0)
            {
                // Venda recuperada: a sacola temporária não vale mais.
                await new VendaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, NumCaixa, _usuario.Id).LimparTempAsync();
                Tela.MensagemEhErro = false;
                Tela.Mensagem = TextoDasRecuperadas(recuperacaoFiscal);
            }
            // Information notes can exist with no recovered sale. In that case the message is set
            // here alone.
            if (recuperacaoFiscal.Informacoes.Count > 0)
            {
                Tela.MensagemEhErro = false;
                Tela.Mensagem = TextoDasRecuperadas(recuperacaoFiscal);
            }
            // TEF is checked before the sale is prepared.
            await ConferirTefNoBootAsync();
            await Venda.IniciarAsync(_principal);
            // The NF-e alerts are shown only after the sale is prepared and the main window is in
            // use.
            await AvisarNfeNoBootAsync(conciliacaoNfe.Alertas);
            if (recuperacaoFiscal.Avisos.Count > 0)
            {
                var textoPendencia = TextoDaPendenciaFiscal(recuperacaoFiscal.Avisos);
                // Blocks the sale before retrying the NF-e. Resolved items then go through
                // RevisarPendenciaFiscal.
                Venda.BloquearPorPendenciaFiscal(textoPendencia);
                Tela.MensagemEhErro = true;
                // Toda pendência aparece no texto da tela, não só a primeira
                Tela.Mensagem = textoPendencia;
                // Retrying is offered only when the sale was prepared. With a failed preparation
                // the block remains.
                if (conciliacaoNfe.ParaRetomar.Count > 0 && !Venda.FalhouAoPreparar)
                {
                    recuperacaoFiscal = await RetomarNfeNoBootAsync(
                        conciliacaoNfe.ParaRetomar, recuperacaoFiscal, textoPendencia);
                }
            }
            // Sem pendência fiscal e sem sacola, oferece fechar o caixa de outro dia.
            if (!Venda.FalhouAoPreparar && recuperacaoFiscal.Avisos.Count == 0 && !Venda.CarrinhoComItens)
            {
                await OferecerFechamentoDeOutroDiaAsync();
            }
            // The synchronizer starts last. Any earlier failure skips it and leaves the sale
            // blocked.
            await Sincronizador.IniciarAsync();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar("Boot", e);
            // Any failure during startup blocks selling. Without a completed fiscal recovery,
            // selling again could duplicate a sale.
            Venda.BloquearPorPendenciaFiscal("Falha ao conferir as vendas fiscais pendentes. A venda foi bloqueada para evitar duplicidade; reinicie o PDV.");
        }
    }

    /// <summary>Confere as transações TEF pendentes deste caixa na partida.</summary>
    private async Task ConferirTefNoBootAsync()
    {
        // Skips the check, and leaves the activity text alone, when there is no open transaction
        // for this register and the machine has no SiTef.
        if (!PendenciasTefDoCaixa.ExisteAberta(_usuario.CodEmpresa, _usuario.CodLoja, NumCaixa)
            && !PendenciasTefDoCaixa.MaquinaComSiTef())
        {
            return;
        }
        // Devolve a atividade anterior ao fim, se ninguém a trocou no meio.
        var atividadeAntes = Tela.Atividade;
        Tela.Atividade = "Conferindo transações TEF pendentes…";
        try
        {
            await PendenciasTefDoCaixa.ConferirAsync(_principal, _fabrica, _usuario,
                NumCaixa, false, true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar("Boot", e);
        }
        finally
        {
            // Restores the earlier text only if nothing else changed it during the check.
            if (Tela.Atividade == "Conferindo transações TEF pendentes…")
            {
                Tela.Atividade = atividadeAntes;
            }
        }
    }

    /// <summary>Atualiza só o rodapé (cargas) — barato; chamado ao fim de cada ciclo.</summary>
    private async Task AtualizarRodapeAsync()
    {
        try
        {
            var p = await new ParametroRepositorio(_fabrica, new IdentidadeTerminal(_usuario.CodEmpresa, _usuario.CodLoja, NumCaixa))
                .ObterConfigPdvAsync();
            Tela.UltimaCargaProduto = FuncoesCaixaViewModel.FormatarDataCarga(p.Data("dta_ultima_carga_produto"));
            Tela.UltimaCargaCliente = FuncoesCaixaViewModel.FormatarDataCarga(p.Data("dta_ultima_carga_cliente"));
            Tela.UltimaCargaConfiguracao = FuncoesCaixaViewModel.FormatarDataCarga(p.Data("dta_alteracao"));
            Tela.UltimaCargaBalanca = FuncoesCaixaViewModel.FormatarDataCarga(p.Data("dta_ultima_carga_balanca"));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // mantém o valor atual
        }
    }

    internal static string TextoDasRecuperadas(JornalVendaFiscal.ResultadoRecuperacao recuperacao)
    {
        ArgumentNullException.ThrowIfNull(recuperacao);
        // For example, Recuperadas 3 and RecuperadasNfe 1 give 2: "2 vendas fiscais pendentes
        // recuperadas com segurança." If the NF-e count is larger, the result is 0 and there is no
        // count sentence.
        var outras = Math.Max(0, recuperacao.Recuperadas - recuperacao.RecuperadasNfe);
        var partes = new List<string>();
        if (outras == 1)
        {
            partes.Add("Venda fiscal pendente recuperada com segurança.");
        }
        else if (outras > 1)
        {
            partes.Add($"{outras} vendas fiscais pendentes recuperadas com segurança.");
        }
        // Blank notes are left out, so the join never produces double spaces from empty items.
        partes.AddRange(recuperacao.Informacoes.Where(i => !string.IsNullOrWhiteSpace(i)));
        return string.Join(" ", partes);
    }

    private static string TextoDaPendenciaFiscal(IEnumerable<string> avisos) =>
        "Existe uma pendência fiscal que precisa de conferência antes de vender:\n"
        + string.Join("\n", avisos);

    private ConciliacaoNfeNoBoot NovaConciliacaoNfe() => new(new DependenciasConciliacaoNfe
    {
        CodEmpresa = _usuario.CodEmpresa,
        CodLoja = _usuario.CodLoja,
        NumCaixa = NumCaixa,
        Pastas = PastasNfe.Padrao,
        Gravar = (codUsuario, venda, ct) =>
            ChaveNfeNoTef.GravarAsync(venda, _usuario.CodEmpresa, _usuario.CodLoja,
                new VendaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, NumCaixa, codUsuario).GravarAsync, ct),
        AbrirSefaz = ct => ConciliacaoNfeNoBoot.AbrirSefazAsync(_fabrica, _api, _usuario, NumCaixa, ct),
        Auditar = (auditoria, ct) => new VendaRepositorio(
                _fabrica, _usuario.CodEmpresa, _usuario.CodLoja, NumCaixa, auditoria.CodUsuario)
            .RegistrarAuditoriaAsync(auditoria.Tipo, auditoria.Obs, auditoria.Valor,
                auditoria.NumCupom, auditoria.CodFiscal, ct),
    });

    private async Task<ResultadoConciliacaoNfe> ConciliarNfeNoBootAsync(
        JornalVendaFiscal.ResultadoRecuperacao recuperacao)
    {
        ResultadoConciliacaoNfe semMudanca = new(
            recuperacao,
            Array.Empty<NfeParaRetomar>(),
            Array.Empty<AlertaNfeNoBoot>());
        // With no pending NF-e the recovery result is returned unchanged, with no lists to retry
        // or alert.
        if (recuperacao.NfePendentes.Count == 0) return semMudanca;

        var atividadeAntes = Tela.Atividade;
        Tela.Atividade = "Conferindo NF-e pendente…";
        try
        {
            return await NovaConciliacaoNfe().ExecutarAsync(recuperacao);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar("Boot", e);
            // If the reconciliation fails, the original recovery is kept. Its warnings still block
            // the sale.
            return semMudanca;
        }
        finally
        {
            // Restores the earlier activity only if it is still the NF-e text.
            if (Tela.Atividade == "Conferindo NF-e pendente…")
                Tela.Atividade = atividadeAntes;
        }
    }

    private async Task AvisarNfeNoBootAsync(IReadOnlyList<AlertaNfeNoBoot> alertas)
    {
        // Um diálogo de cada vez.
        foreach (var alerta in alertas)
            await AvisarSemFalharAsync(alerta.Texto, alerta.Titulo);
    }

    private async Task<JornalVendaFiscal.ResultadoRecuperacao> RetomarNfeNoBootAsync(
        IReadOnlyList<NfeParaRetomar> paraRetomar,
        JornalVendaFiscal.ResultadoRecuperacao recuperacao,
        string motivo)
    {
        // Cada NF-e parada é oferecida em seu próprio diálogo; as resolvidas saem
        // da lista de avisos.
        var restantes = new List<string>(recuperacao.Avisos);
        foreach (var nfe in paraRetomar)
        {
            bool resolvido;
            // The NF-e items are handled one at a time, in list order. A failure leaves that
            // warning in place and moves on to the next.
            try { resolvido = await RetomarUmaNfeAsync(nfe); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A falha não derruba a partida: o aviso fiscal segue na tela.
                LogCarga.Gravar("Boot", e);
                resolvido = false;
            }
            // Remove drops one matching occurrence of this NF-e's warning text.
            if (resolvido) restantes.Remove(nfe.Aviso);
        }
        // Equal counts mean nothing was resolved, so the block is not revised.
        if (restantes.Count == recuperacao.Avisos.Count) return recuperacao;
        // Passing null when no warnings remain releases the block. The list shrinks only if the
        // sale accepted the revision.
        return Venda.RevisarPendenciaFiscal(motivo,
                restantes.Count == 0 ? null : TextoDaPendenciaFiscal(restantes))
            ? recuperacao with { Avisos = restantes }
            : recuperacao;
    }

    /// <summary>
    /// Oferece retomar a NF-e parada e, recusada a retomada, desistir dela.
    /// Sem rede nada é feito e o aviso segue.
    /// </summary>
    /// <returns>Verdadeiro se o aviso se encerrou — retomado de fato ou desistido.</returns>
    private async Task<bool> RetomarUmaNfeAsync(NfeParaRetomar nfe)
    {
        // Without a network, retrying is not attempted and the warning stays.
        if (!await ConciliacaoNfeNoBoot.TemRedeAsync(_api))
        {
            await AvisarSemFalharAsync(
                ConciliacaoNfeNoBoot.TextoSemRedeParaRetomar(nfe), "NF-e");
            return false;
        }
        if (await ConfirmacaoWindow.PerguntarAsync(_principal,
                "RETOMAR NF-e", ConciliacaoNfeNoBoot.TextoRetomar(nfe)))
        {
            return await RetomarNfeAsync(nfe);
        }
        // Declining the retry leads to the offer to give up. Declining both keeps the warning.
        if (!await ConfirmacaoWindow.PerguntarAsync(_principal,
                "DESISTIR DA NF-e", ConciliacaoNfeNoBoot.TextoDesistir(nfe)))
        {
            return false;
        }
        return await DesistirDaNfeNoBootAsync(nfe);
    }

    /// <summary>Retoma a NF-e parada a partir do seu jornal.</summary>
    private async Task<bool> RetomarNfeAsync(NfeParaRetomar nfe)
    {
        var jornal = await JornalVendaFiscal.AbrirAsync(nfe.Arquivo);
        var resultado = await NfeOrquestrador.RetomarAsync(
            _principal, _fabrica, _api, _usuario, NumCaixa,
            new ImpressaoDeCupom(_fabrica, _usuario, NumCaixa), jornal, Venda.ExigeCartaoFiscal);
        if (resultado.Desfecho == DesfechoRetomadaNfe.Concluida)
        {
            await Venda.ConcluirVendaRetomadaAsync();
        }
        // TEF is checked again when the journal was resolved or the sale completed. Only a
        // resolved journal clears the warning.
        if (resultado.JornalResolvido || resultado.Desfecho ==
            DesfechoRetomadaNfe.Concluida)
        {
            await ConferirTefNoBootAsync();
        }
        return resultado.JornalResolvido;
    }

    private async Task<bool> DesistirDaNfeNoBootAsync(NfeParaRetomar nfe)
    {
        var funcao = await FiscalCaixaWindow.PedirAsync(_principal,
            new FiscalCaixaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja),
            Venda.ExigeCartaoFiscal, FuncaoFiscal.CancelarCupom, 0m);
        // Giving up needs a fiscal function. Cancelling here keeps the warning.
        if (funcao is null) return false;  // o aviso segue no boot

        string? aviso = null;
        try
        {
            var jornal = await JornalVendaFiscal.AbrirAsync(nfe.Arquivo);
            aviso = await NovaConciliacaoNfe().DesistirAsync(jornal, funcao.Value);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar("Boot", e);
            await AvisarSemFalharAsync(ConciliacaoNfeNoBoot.TextoDesistenciaNaoConcluida(e.Message), "DESISTIR DA NF-e");
        }
        // Arquivo ainda presente: a desistência não se concluiu e o aviso segue.
        if (!File.Exists(nfe.Arquivo))
        {
            await ConferirTefNoBootAsync();
            if (aviso is not null) await AvisarSemFalharAsync(aviso, "NF-e");
            return true;
        }
        return false;
    }

    /// <summary>Mostra um aviso na partida; falha do diálogo só vai para o log.</summary>
    private async Task AvisarSemFalharAsync(string texto, string titulo)
    {
        try { await AvisoWindow.MostrarAsync(_principal, texto, titulo, true); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar("Boot", e);
        }
    }

    /// <summary>
    /// Oferece fechar o caixa deixado aberto de outro dia; se a conferência
    /// falhar, avisa na tela. Depois devolve o foco à venda.
    /// </summary>
    private async Task OferecerFechamentoDeOutroDiaAsync()
    {
        try
        {
            await FuncoesCaixa.OferecerFechamentoDeOutroDiaAsync(_principal);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar("Boot", e);
            Tela.MensagemEhErro = true;
            Tela.Mensagem = "Não foi possível conferir se o caixa ficou aberto de outro dia. "
                + "Se ficou, feche pelo F1 (Funções de Caixa).";
        }
        // Posted to the UI thread so the focus change runs after the dialogs have finished
        // closing.
        Dispatcher.UIThread.Post(FocarPrincipalSeAtiva);
    }

    /// <summary>
    /// Só devolve o foco à venda se a janela principal estiver ativa, para não
    /// roubar o teclado de outra janela aberta por cima.
    /// </summary>
    private void FocarPrincipalSeAtiva()
    {
        // The sale only gets focus back when the main window is active.
        if (_principal.IsActive)
        {
            Venda.FocarPadrao();
        }
    }

    private async Task AbrirFuncoesCaixaAsync(Window dono)
    {
        // The bag state is passed in, so the register functions know whether the bag has items.
        await FuncoesCaixa.AbrirAsync(dono, Venda.CarrinhoComItens);
        // o que foi feito nas funções de caixa pode mudar a configuração e a abertura
        await Venda.RecarregarConfiguracaoAsync();
        await Venda.RelerAberturaDoCaixaAsync();
    }

    private async Task AbrirConfiguracaoAsync(Window dono)
    {
        var repo = new ConfigMaquinaRepositorio(_fabrica);
        var cfgVm = new ConfiguracaoViewModel(repo)
        {
            // a identificação da loja aparece na própria tela
            RazaoSocial = Tela.RazaoSocial,
            Cnpj = Tela.Cnpj,
        };
        var gravada = await repo.LerAsync();
        cfgVm.Carregar(gravada);

        var janela = new ConfiguracaoWindow { DataContext = cfgVm };
        janela.SelecionarCaixa = async donoDaEscolha =>
        {
            var d = new SelecionarCaixaViewModel(new ServicoPdv(_api), new Pdv.Dados.Repositorios.PdvRepositorio(_fabrica),
                _usuario.CodEmpresa, _usuario.CodLoja, gravada.NumCaixa);
            var escolhaJanela = new SelecionarCaixaWindow { DataContext = d };
            int? escolhido = null;
            d.Escolheu += num => { escolhido = num; escolhaJanela.Close(); };
            d.Cancelou += escolhaJanela.Close;
            await DialogoModal.MostrarAsync(escolhaJanela, donoDaEscolha);
            return escolhido;
        };
        cfgVm.ValidarAntesDeGravar = config => MotivoParaNaoTrocarAsync(config, janela);
        cfgVm.AvisoPedido = texto => AvisarNaConfiguracaoAsync(janela, texto);

        cfgVm.TestarBalanca = Venda.TestarBalancaAsync;

        var configuracaoFechada = Task.CompletedTask;
        _configuracaoGravada = false;
        // The lambda captures the variable, not its current value. It therefore sees the modal's
        // task assigned two lines below, because Salvou can only fire while that dialog is
        // showing.
        cfgVm.Salvou += salva => TrocarCaixaAsync(salva, janela, configuracaoFechada);
        cfgVm.Cancelou += janela.Close;

        configuracaoFechada = DialogoModal.MostrarAsync(janela, dono);
        await configuracaoFechada;
        // Salvou runs the register change inside the confirm command. Waiting for that command's
        // task ensures any change has finished before the DataContext check below.
        await Task.WhenAny(cfgVm.ConfirmarCommand.ExecutionTask ?? Task.CompletedTask);
        // After a successful change the window shows the new session's Tela. Only when this
        // session is still the visible one may it clear its own change flags.
        if (ReferenceEquals(_principal.DataContext, Tela))
        {
            // A sessão continua a visível: nada foi trocado.
            _trocando = false;
            Tela.ProcessandoTrocaCaixa = false;
            if (_configuracaoGravada)
            {
                // The balance is reconfigured only after a save. A cancelled dialog leaves the
                // device untouched.
                await Venda.ReconfigurarBalancaAsync();
            }
            if (_configuracaoGravada && !Venda.ItemEmEdicao)
                Dispatcher.UIThread.Post(FocarPrincipalSeAtiva);
        }
    }

    /// <summary>
    /// Aviso pedido pela configuração: abre sobre ela se ainda estiver à mostra;
    /// senão, ou se o diálogo falhar, o texto vai para a mensagem da tela.
    /// </summary>
    private async Task AvisarNaConfiguracaoAsync(Window configuracao, string texto)
    {
        try
        {
            // A hidden configuration window cannot own the warning. The text then goes to the
            // screen message.
            if (configuracao.IsVisible)
            {
                await AvisoWindow.MostrarAsync(configuracao, texto, "ATENÇÃO", true);
                return;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar(OrigemLog, e);
        }
        Tela.MensagemEhErro = true;
        Tela.Mensagem = texto;
    }

    /// <summary>
    /// O motivo para recusar a troca para o caixa escolhido, ou null quando ela
    /// pode seguir — nesse caso a troca já fica marcada como em andamento.
    /// </summary>
    private async Task<string?> MotivoParaNaoTrocarAsync(ConfigMaquina config,
        Window configuracao)
    {
        const string motivoTef = "Existe transação TEF sem desfecho neste caixa: ela só pode ser resolvida neste número de caixa. Resolva-a, ou descarte o registro com o fiscal de caixa, antes de trocar o número:";
        // Saving without a session change needs no checks, and it does not mark a change as in
        // progress.
        if (!PoliticaTrocaCaixa.TrocaSessao(NumCaixa, config.NumCaixa)) return null;
        bool carregarItensIndisponivel = false, pendenciaFiscalAqui = false;
        bool pendenciaFiscalNoNovo = false, vendaTemporariaConcluida = false;
        var itensNoCaixaAtual = 0;
        bool pendenciaTef = false;
        // Any failed read sets only carregarItensIndisponivel. The values read before the failure
        // keep their values and the later ones stay false or zero.
        try
        {
            pendenciaTef = PendenciasTefDoCaixa.ExisteAberta(
                _usuario.CodEmpresa, _usuario.CodLoja, NumCaixa);
            pendenciaFiscalAqui = JornalVendaFiscal.ExistePendente(
                _usuario.CodEmpresa, _usuario.CodLoja, NumCaixa, null);
            pendenciaFiscalNoNovo = JornalVendaFiscal.ExistePendente(
                _usuario.CodEmpresa, _usuario.CodLoja, config.NumCaixa, null);
            vendaTemporariaConcluida = new MarcadorVendaTemporariaConcluida(null)
                .Existe(_usuario.CodEmpresa, _usuario.CodLoja, NumCaixa);
            var itensSalvos = await new VendaRepositorio(_fabrica, _usuario.CodEmpresa, _usuario.CodLoja, NumCaixa, _usuario.Id)
                .CarregarTempAsync();
            itensNoCaixaAtual = itensSalvos.Count;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            carregarItensIndisponivel = true;
            LogCarga.Gravar(OrigemLog, e);
        }
        // Turno do caixa escolhido aberto por outro usuário; sem leitura, a
        // conferência depois de gravar decide.
        string? caixaDeOutroUsuario = null;
        try
        {
            // If this read fails, the check after saving decides. At 712 that check sends the
            // operator back to login.
            caixaDeOutroUsuario = await LerCaixaDeOutroUsuarioAsync(_fabrica, _usuario, config.NumCaixa);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar([$"Caixa {NumCaixa} -> {config.NumCaixa}: turno do caixa escolhido não conferido antes de gravar " +
                $"({e.GetType().Name} — {e.Message}); a conferência depois de gravar decide."], OrigemLog);
        }
        var estado = new EstadoParaTrocaCaixa(
            _trocando, Boot is { IsCompleted: true }, Venda.OperacaoEmAndamento,
            _principal.OwnedWindows.Any(j => !ReferenceEquals(j, configuracao)), carregarItensIndisponivel,
            pendenciaFiscalAqui, pendenciaFiscalNoNovo, vendaTemporariaConcluida, Venda.CarrinhoComItens,
            itensNoCaixaAtual, pendenciaTef, caixaDeOutroUsuario);
        var motivo = PoliticaTrocaCaixa.MotivoParaRecusar(estado);
        // This is a plain text comparison. It only matches while PoliticaTrocaCaixa returns
        // exactly this wording for an open TEF transaction.
        if (motivo == motivoTef)
        {
            // A transação TEF pode ser resolvida ali mesmo; resolvida, o motivo é
            // recalculado sem ela.
            motivo = await PendenciasTefDoCaixa.MotivoParaRecusarAsync(configuracao,
                    _fabrica, _usuario, NumCaixa, motivoTef)
                ?? PoliticaTrocaCaixa.MotivoParaRecusar(estado with { TransacaoTefAberta = false });
        }
        if (motivo is not null)
        {
            LogCarga.Gravar([$"Caixa {NumCaixa} -> {config.NumCaixa}: recusada. {motivo}"], OrigemLog);
            return motivo;
        }
        // Reaching this point means the policy allowed a register opened by another user. It is
        // only logged here.
        if (caixaDeOutroUsuario is not null)
        {
            LogCarga.Gravar([$"Caixa {NumCaixa} -> {config.NumCaixa}: aberto por outro usuário, mas com venda fiscal " +
                $"pendente do caixa {config.NumCaixa} neste terminal; grava e volta à tela de acesso."], OrigemLog);
        }
        // The mark is set before the configuration is written. A second save or a logout is then
        // refused while the change runs.
        _trocando = true;
        Tela.ProcessandoTrocaCaixa = true;
        return null;
    }

    private async Task TrocarCaixaAsync(
        ConfigMaquina salva, Window configuracao, Task configuracaoFechada)
    {
        _configuracaoGravada = true;
        // Saving the same register number just closes the dialog. _configuracaoGravada is already
        // true, so the balance still gets reconfigured.
        if (!PoliticaTrocaCaixa.TrocaSessao(NumCaixa, salva.NumCaixa))
        {
            configuracao.Close();
            return;
        }
        var novo = salva.NumCaixa;
        AguardeWindow? aguarde = null;
        var aguardeFechou = Task.CompletedTask;
        SessaoCaixa nova;
        try
        {
            // Vale o número gravado no instante da troca.
            var numNoArquivo = await new ParametroRepositorio(_fabrica,
                    new IdentidadeTerminal(0, 0, 0))
                .ObterNumeroCaixaAsync();
            if (!PoliticaTrocaCaixa.TrocaSessao(NumCaixa, numNoArquivo))
            {
                configuracao.Close();
                return;
            }
            novo = numNoArquivo;
            _trocando = true;
            Tela.ProcessandoTrocaCaixa = true;
            if (configuracao.IsVisible)
            {
                configuracao.Close();
            }
            // The configuration modal must be fully closed before the wait window opens over the
            // main window.
            await configuracaoFechada;
            aguarde = AguardeWindow.Mostrar(_principal, TextoAplicando(novo), out aguardeFechou);
            LogCarga.Gravar([$"Caixa {NumCaixa} -> {novo}: iniciada."], OrigemLog);
            // Stops sync, the balance and the sale, with LimiteParaEncerrar as the limit. A change
            // needs only the automatic loads to have stopped; a pending send does not block it.
            var saida = await EncerrarAsync(OrigemLog);
            // If the loads have not stopped, the program is closed instead of starting a second
            // session alongside them. The new number is already saved.
            if (!saida.CargasPararam)
            {
                await EncerrarAplicativoParaAplicarAsync(novo,
                    $"a carga automática do caixa {NumCaixa} não parou em {LimiteParaEncerrar.TotalSeconds:0} s",
                    configuracao, configuracaoFechada, aguarde, aguardeFechou);
                return;
            }
            var dados = await LerDadosDaTelaAsync(_fabrica, _usuario, novo);
            // Caixa aberto por outro usuário: a sessão nova não é montada e a
            // operadora volta à tela de acesso.
            if (dados.CaixaDeOutroUsuario is { } avisoNovo)
            {
                LogCarga.Gravar([$"Caixa {NumCaixa} -> {novo}: aberto por outro usuário; volta à tela de acesso."],
                    OrigemLog);
                await FecharAguardeAsync(aguarde, aguardeFechou, OrigemLog);
                await VoltarAoLoginComCaixaDeOutroUsuarioAsync(avisoNovo);
                return;
            }
            // The old Tela is passed as anterior. The new session keeps the store details, the
            // column space, and the "applying" state on screen.
            nova = Montar(_fabrica, _api, _usuario, novo, _principal, _desktop, dados, Tela, _voltarAoLogin);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Sem sessão nova montada, o PDV é fechado; o número já está salvo.
            await EncerrarAplicativoParaAplicarAsync(novo,
                $"{e.GetType().Name} — {e.Message}",
                configuracao, configuracaoFechada, aguarde, aguardeFechou);
            return;
        }
        try
        {
            nova.AplicarNa(_principal);
            await FecharAguardeAsync(aguarde, aguardeFechou, OrigemLog);
            nova.Boot = nova.IniciarAsync();
            await nova.Boot;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar(OrigemLog, e);
            await FecharAguardeAsync(aguarde, aguardeFechou, OrigemLog);
            var sessaoFalha = nova;
            // Boot must not be null. Otherwise MotivoParaNaoSair on the new session would treat
            // its start as still pending and refuse to log out.
            sessaoFalha.Boot ??= Task.CompletedTask;
            nova.Venda.BloquearPorPendenciaFiscal(
                $"Não foi possível preparar o caixa {novo}. A venda foi bloqueada; reinicie o PDV.");
        }
        finally
        {
            nova.Tela.ProcessandoTrocaCaixa = false;
            // The "applying" text is cleared only if nothing replaced it during the new start.
            if (nova.Tela.Atividade == TextoAplicando(novo))
            {
                nova.Tela.Atividade = "";
            }
            // The success message appears only when the start left no message of its own and
            // preparation did not fail.
            if (string.IsNullOrWhiteSpace(nova.Tela.Mensagem) && !nova.Venda.FalhouAoPreparar)
            {
                nova.Tela.MensagemEhErro = false;
                nova.Tela.Mensagem = $"Caixa {novo} aplicado.";
            }
            Dispatcher.UIThread.Post(nova.Venda.FocarPadrao);
            LogCarga.Gravar([$"Caixa {NumCaixa} -> {novo}: concluída."], OrigemLog);
        }
    }

    /// <summary>
    /// Mostra o aviso de caixa aberto por outro usuário e volta à tela de acesso.
    /// Falha do diálogo não segura a volta.
    /// </summary>
    private async Task VoltarAoLoginComCaixaDeOutroUsuarioAsync(string aviso)
    {
        try
        {
            await AvisoWindow.MostrarAsync(_principal, aviso, "ATENÇÃO", true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar(OrigemLog, e);
        }
        await EncerrarEVoltarAoLoginAsync(null, Task.CompletedTask);
    }

    private async Task<EncerramentoDaSessao> EncerrarAsync(string origem)
    {
        var saida = await Sincronizador.EncerrarAsync(LimiteParaEncerrar, origem);
        await Venda.DesativarBalancaAsync();
        Venda.EncerrarSessao();
        // A send counts as finished if the synchronizer reported it finished, or if no send is in
        // progress after shutdown.
        return saida with
        {
            EnvioTerminou = saida.EnvioTerminou || !Sincronizador.EnvioEmAndamento,
        };
    }

    /// <summary>
    /// A troca não pôde ser aplicada agora: o PDV fecha e a próxima abertura do
    /// executável entra no caixa já salvo.
    /// </summary>
    private async Task EncerrarAplicativoParaAplicarAsync(int novo, string motivoTecnico,
        Window configuracao, Task configuracaoFechada,
        AguardeWindow? aguarde, Task aguardeFechou)
    {
        LogCarga.Gravar([$"Caixa {NumCaixa} -> {novo}: não aplicada ({motivoTecnico}). O PDV será fechado."],
            OrigemLog);
        Tela.ProcessandoTrocaCaixa = false;
        try
        {
            if (configuracao.IsVisible) configuracao.Close();
            // Waits for the modal to close only once it is hidden, so this never waits on a window
            // still on screen.
            if (!configuracao.IsVisible) await configuracaoFechada;
            await FecharAguardeAsync(aguarde, aguardeFechou, OrigemLog);
            await AvisoWindow.MostrarAsync(_principal,
                $"O caixa {novo} foi salvo, mas não pôde ser aplicado agora. " +
                $"O PDV será fechado; ao abrir de novo ele já entra no caixa {novo}.",
                "CAIXA", true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar(OrigemLog, e);
        }
        // Shutdown happens even if closing the dialogs or showing the warning failed.
        _desktop.Shutdown();
    }

    /// <summary>Sair: confere se pode, pede confirmação e volta à tela de acesso.</summary>
    private async Task SairAsync()
    {
        const string motivoTef = "Existe transação TEF sem desfecho neste caixa. Resolva-a, ou descarte o registro com o fiscal de caixa, antes de sair:";
        // Like the register change, an open TEF transaction can be resolved right in the dialog. A
        // null result lets the logout continue.
        var motivo = MotivoParaNaoSair();
        if (motivo == motivoTef)
        {
            motivo = await PendenciasTefDoCaixa.MotivoParaRecusarAsync(_principal, _fabrica, _usuario, NumCaixa, motivoTef);
        }
        if (motivo is not null)
        {
            LogCarga.Gravar([$"Caixa {NumCaixa}: saída recusada. {motivo}"], OrigemLogSair);
            await AvisoWindow.MostrarAsync(_principal, motivo, "SAIR", true);
            return;
        }
        if (!await ConfirmacaoWindow.PerguntarAsync(_principal, "SAIR",
                "Sair e voltar para a tela de acesso? O caixa continua aberto para a próxima operadora.", IconeSair))
        {
            return;
        }
        // The flag is set before shutting down, so a second logout request is refused by
        // MotivoParaNaoSair.
        _saindo = true;
        Tela.ProcessandoSaida = true;
        var aguarde = AguardeWindow.Mostrar(_principal, TextoEncerrandoSessao, out var aguardeFechou);
        LogCarga.Gravar([$"Caixa {NumCaixa}: saída iniciada."], OrigemLogSair);
        await EncerrarEVoltarAoLoginAsync(aguarde, aguardeFechou);
    }

    private async Task EncerrarEVoltarAoLoginAsync(
        AguardeWindow? aguarde, Task aguardeFechou)
    {
        try
        {
            var saida = await EncerrarAsync(OrigemLogSair);
            // Logging out requires both conditions: the loads stopped and the pending send
            // finished. Either failure closes the program, and the message names which one.
            if (!saida.CargasPararam || !saida.EnvioTerminou)
            {
                await EncerrarAplicativoParaSairAsync(
                    saida.CargasPararam
                        ? $"o envio de pendentes do caixa {NumCaixa} não terminou em {LimiteParaEncerrar.TotalSeconds:0} s"
                        : $"a carga automática do caixa {NumCaixa} não parou em {LimiteParaEncerrar.TotalSeconds:0} s",
                    aguarde, aguardeFechou);
                return;
            }

            await FecharAguardeAsync(aguarde, aguardeFechou, OrigemLogSair);
            // The login callback runs before the main window closes for logout.
            _voltarAoLogin();
            _principal.FecharParaDeslogar();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            await EncerrarAplicativoParaSairAsync($"{e.GetType().Name} — {e.Message}", aguarde, aguardeFechou);
        }
    }

    private string? MotivoParaNaoSair() =>
        PoliticaSair.MotivoParaRecusar(new EstadoParaSair(
            _saindo, _trocando, Boot is { IsCompleted: true }, Venda.OperacaoEmAndamento,
            _principal.OwnedWindows.Count > 0 || _principal.ConfiguracaoEmUso,
            Venda.CarrinhoComItens, Venda.ItemEmEdicao,
            PendenciasTefDoCaixa.ExisteAberta(_usuario.CodEmpresa, _usuario.CodLoja, NumCaixa)));

    /// <summary>
    /// A saída não pôde ser concluída: o PDV fecha e a próxima operadora entra
    /// pela tela de acesso.
    /// </summary>
    private async Task EncerrarAplicativoParaSairAsync(string motivoTecnico,
        AguardeWindow? aguarde, Task aguardeFechou)
    {
        LogCarga.Gravar([$"Caixa {NumCaixa}: saída não concluída ({motivoTecnico}). O PDV será fechado."],
            OrigemLogSair);
        Tela.ProcessandoSaida = false;
        try
        {
            await FecharAguardeAsync(aguarde, aguardeFechou, OrigemLogSair);
            await AvisoWindow.MostrarAsync(_principal,
                "Não foi possível encerrar a sessão desta operadora agora. O PDV será fechado; " +
                "ao abrir de novo, a próxima operadora entra pela tela de acesso. O caixa continua aberto.",
                "SAIR", true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar(OrigemLogSair, e);
        }
        // Shutdown must not stop to ask whether to close the window. The operator was already
        // warned.
        _principal.DispensarPerguntaDeFechar();
        _desktop.Shutdown();
    }

    /// <summary>
    /// One limit applies to both the register change and the logout. The messages show it as "30
    /// s".
    /// </summary>
    private static readonly TimeSpan LimiteParaEncerrar = TimeSpan.FromSeconds(30);

    /// <summary>
    /// O que a tela mostra ao entrar: a loja, o estado do caixa, as datas das
    /// últimas cargas e o aviso de caixa aberto por outro usuário.
    /// </summary>
    public sealed record DadosDaTela(LojaLinha? Loja, bool CaixaAberto,
        string UltimaCargaProduto, string UltimaCargaCliente,
        string UltimaCargaConfiguracao,
        string UltimaCargaBalanca,
        string? CaixaDeOutroUsuario);

    private static string TextoAplicando(int numCaixa) => $"Aplicando o caixa {numCaixa}…";

    // CNPJ com 14 dígitos sai formatado; qualquer outro valor sai como veio.
    private static string FormatarCnpj(string cru)
    {
        // Only digits are kept. For example, "12345678000190" becomes "12.345.678/0001-90". Any
        // other number of digits returns the raw text.
        var d = new string(cru.Where(char.IsDigit).ToArray());
        return d.Length == 14
            ? $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}"
            : cru;
    }

    /// <summary>Fecha a janela de aguarde, se houver; falha só vai para o log.</summary>
    private static async Task FecharAguardeAsync(AguardeWindow? aguarde, Task fechou, string origem)
    {
        // A null wait window means none was opened, as when going back to login after a warning.
        if (aguarde is null)
        {
            return;
        }
        try
        {
            aguarde.Fechar();
            // Waits until the window has actually closed, so the next dialog does not overlap it.
            await fechou;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogCarga.Gravar(origem, e);
        }
    }
}
