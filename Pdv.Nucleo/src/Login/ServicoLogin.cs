using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Licenca;

namespace Pdv.Nucleo.Login;

/// <summary>
/// Serviço de login do PDV. Junta o cadastro vindo da API, o refresh do cache do usuário e do perfil,
/// o contrato da loja (gravado só quando vem do servidor oficial para a mesma loja), a situação
/// financeira e a licença (<see cref="Pdv.Nucleo.Licenca.GuardaLicenca"/> com os marcadores gravados
/// em <see cref="Pdv.Nucleo.Licenca.RepositorioLicenca"/>). O que falhar pelo caminho vira texto de
/// diagnóstico no veredito, sem trocar a decisão.
/// </summary>
public sealed class ServicoLogin
{
    /// Recusa quando a licença não pôde ser validada neste terminal.
    public const string MsgLicencaNaoValidada =
        "Nao foi possivel validar a licenca neste terminal. Conecte a internet e entre novamente.";

    /// Aviso ao operador quando o perfil não veio da API e não existe cópia local dele.
    public const string AvisoSemPermissoes =
        "Este usuario entrou sem as permissoes de venda. Conecte a internet e entre novamente para liberar as vendas.";

    private static readonly TextosDoPerfil SemTextosDoPerfil = new("", "");

    private readonly UsuarioRepositorio _usuarios;
    private readonly PerfilUsuarioRepositorio _perfis;
    private readonly FabricaConexao _fabrica;

    public ServicoLogin(
        FabricaConexao fabrica,
        UsuarioRepositorio usuarios,
        PerfilUsuarioRepositorio perfis)
    {
        _fabrica = fabrica ?? throw new ArgumentNullException(nameof(fabrica));
        _usuarios = usuarios ?? throw new ArgumentNullException(nameof(usuarios));
        _perfis = perfis ?? throw new ArgumentNullException(nameof(perfis));
    }

    /// <summary>
    /// Faz o login. Com <see cref="ResultadoAutenticacao.Ok"/> e um extrator do cadastro, o usuário é
    /// lido da API, o cache e o perfil são atualizados e o contrato da loja é consultado. Depois decide
    /// o acesso com <see cref="PoliticaLogin"/>, aplica a situação financeira e, por fim, a licença.
    /// </summary>
    public async Task<VereditoLogin> EntrarAsync(
        string email,
        string senha,
        ResultadoAutenticacao autenticacao,
        BuscarUsuarioNaApi? buscarNaApi = null,
        BuscarPerfilNaApi? buscarPerfilNaApi = null,
        bool servidorOficial = false,
        DateTime? dataDoServidor = null,
        BuscarLicencaNaApi? buscarLicencaNaApi = null,
        BuscarSituacaoFinanceiraNaApi? buscarSituacaoFinanceiraNaApi = null,
        CancellationToken ct = default)
    {
        // A null password is hashed as an empty string. The same hash goes to the API lookup, to
        // the cache and to PoliticaLogin.Decidir.
        var md5 = HashSenha.Md5(senha ?? "");

        // The cache is read before the API. If the API does not return the record, the decision
        // falls back to this local copy.
        var cached = await LerDoCacheAsync(email, ct).ConfigureAwait(false);
        var com = cached;
        var vemEstadoDoLogin = true;
        var diagnostico = "";
        var avisoDoPerfil = "";

        if (autenticacao == ResultadoAutenticacao.Ok && buscarNaApi is not null)
        {
            var daApi = await buscarNaApi(email ?? "", md5, ct).ConfigureAwait(false);

            if (daApi is not null)
            {
                com = await RefrescarCacheAsync(daApi, md5, ct).ConfigureAwait(false);
                // From here on the user comes from the API and not from the login state. Decidir
                // receives this as vemEstadoDoLogin.
                vemEstadoDoLogin = false;

                var (texto, textoDoPerfil) = await GravarPerfilAsync(daApi, buscarPerfilNaApi, ct)
                    .ConfigureAwait(false);
                avisoDoPerfil = texto;
                diagnostico = JuntarDiagnostico(diagnostico, textoDoPerfil);
            }
            else
            {
                // The cached copy stays in com and vemEstadoDoLogin stays true. Only the
                // diagnostic changes.
                diagnostico = JuntarDiagnostico(diagnostico, DiagnosticoLogin.CadastroNaoObtido(email ?? ""));
            }
        }

        // Contrato da loja: só o servidor oficial, para a mesma loja do cadastro, grava em tb_loja;
        // nos demais casos os bloqueios informados são somados ao que já estava gravado.
        var licencaLida = false;
        var contratoAplicado = false;
        // This starts as the caller's server date. Only the branch for the official server and the
        // same store can replace it with the contract's own date.
        DateTime? dataDoServidorDoContrato = dataDoServidor;
        var temContratoDaApi = false;

        // With no cached user and no API record, the store contract is not consulted at all.
        if (autenticacao == ResultadoAutenticacao.Ok && buscarLicencaNaApi is not null && com is not null)
        {
            var consulta = await buscarLicencaNaApi(ct).ConfigureAwait(false);
            var s = consulta.Licenca;
            // This is set even when the server is not official or the store differs. It alone
            // gates the financial-situation lookup further down.
            temContratoDaApi = s is not null;

            // This note is added on every non-official response, including one with no contract.
            if (!servidorOficial)
            {
                diagnostico = JuntarDiagnostico(diagnostico,
                    "Servidor de autenticacao nao e' o oficial da Ixbemex em https: a resposta do GET /api/v1/auth/lojas so' soma bloqueios (cancelado, bloqueado, teste vencido) ao que ja estava gravado, nada e' gravado em tb_loja e a abertura nao conta como validacao online da licenca.");
            }

            if (s is null)
            {
                diagnostico = JuntarDiagnostico(diagnostico, DiagnosticoLogin.LicencaNaoObtida(consulta.Falha));
            }
            else if (servidorOficial && s.CodEmpresa == com.CodEmpresa && s.CodLoja == com.CodLoja)
            {
                // If the write fails, the flags are still applied in memory and licencaLida still
                // becomes true. The failure only shows in the diagnostic.
                var gravou = await _usuarios.GravarContratoDaLojaAsync(
                    new ContratoParaGravar(com.CodEmpresa, com.CodLoja, s.Cancelada,
                        s.Bloqueada || s.BloqueadaPelaRevenda, s.Inadimplente, s.TipoLicenca,
                        s.VencimentoTrial, s.CodRevenda),
                    ct).ConfigureAwait(false);

                if (!gravou)
                {
                    diagnostico = JuntarDiagnostico(diagnostico,
                        DiagnosticoLogin.ContratoNaoGravado(com.CodEmpresa, com.CodLoja));
                }

                // Unlike the other branch, this one replaces the flags, so the server can clear a
                // block that was stored before.
                com = com with
                {
                    LojaCancelada = s.Cancelada,
                    LojaBloqueada = s.Bloqueada,
                    LojaBloqueadaPelaRevenda = s.BloqueadaPelaRevenda,
                    LojaInadimplente = s.Inadimplente,
                    TipoLicenca = s.TipoLicenca,
                    VencimentoTrial = s.VencimentoTrial,
                };
                // licencaLida is true only on this path, and it is the one that lets
                // AplicarLicencaAsync record an online validation.
                licencaLida = true;
                contratoAplicado = true;
                dataDoServidorDoContrato = s.DataDoServidor ?? dataDoServidorDoContrato;
            }
            else
            {
                // A non-official server with another store gets no store-mismatch note. The
                // earlier note already covers it.
                if (servidorOficial)
                {
                    diagnostico = JuntarDiagnostico(diagnostico,
                        DiagnosticoLogin.LicencaDeOutraLoja(s.CodEmpresa, s.CodLoja, com.CodEmpresa, com.CodLoja));
                }

                // Só soma os bloqueios informados pela API ao que já estava gravado; tipo e vencimento
                // do teste vêm da API.
                com = com with
                {
                    LojaCancelada = com.LojaCancelada || s.Cancelada,
                    LojaBloqueada = com.LojaBloqueada || s.Bloqueada,
                    LojaBloqueadaPelaRevenda = com.LojaBloqueadaPelaRevenda || s.BloqueadaPelaRevenda,
                    LojaInadimplente = com.LojaInadimplente || s.Inadimplente,
                    TipoLicenca = s.TipoLicenca,
                    VencimentoTrial = s.VencimentoTrial,
                };
                contratoAplicado = true;
            }
        }

        // The trial day is worked out from the local clock and the server date chosen above.
        DateOnly? diaDoTrial = PoliticaLogin.DiaDoTrial(DateTime.Now, dataDoServidorDoContrato);
        var veredito = PoliticaLogin.Decidir(autenticacao, com, md5, vemEstadoDoLogin, diaDoTrial,
            contratoAplicado);

        // Diagnostics are merged after Decidir so they are kept alongside whatever text it
        // produced, without changing PodeEntrar.
        if (diagnostico.Length > 0)
        {
            veredito = veredito with { Diagnostico = JuntarDiagnostico(veredito.Diagnostico, diagnostico) };
        }

        // A refusal here skips the financial check and the license. No license marker is read or
        // written.
        if (!veredito.PodeEntrar)
        {
            return veredito;
        }

        // A situação financeira só é consultada quando a API devolveu o contrato da loja.
        if (autenticacao == ResultadoAutenticacao.Ok && temContratoDaApi && buscarSituacaoFinanceiraNaApi is not null)
        {
            var consulta = await buscarSituacaoFinanceiraNaApi(ct).ConfigureAwait(false);
            var situacao = consulta.Situacao;

            if (situacao is null)
            {
                veredito = veredito with
                {
                    Diagnostico = JuntarDiagnostico(veredito.Diagnostico,
                        DiagnosticoLogin.SituacaoFinanceiraNaoObtida(consulta.Falha)),
                };
            }
            else if (!situacao.Verificado)
            {
                veredito = veredito with
                {
                    Diagnostico = JuntarDiagnostico(veredito.Diagnostico,
                        DiagnosticoLogin.SituacaoFinanceiraNaoVerificada(situacao.Motivo)),
                };
            }

            // This runs even when situacao is null or not verified. The result depends on
            // AplicarSituacaoFinanceira alone.
            veredito = PoliticaLogin.AplicarSituacaoFinanceira(veredito, situacao);

            if (!veredito.PodeEntrar)
            {
                // Encerrado pela situação financeira: a licença não é aplicada nem gravada.
                veredito = veredito with
                {
                    Diagnostico = JuntarDiagnostico(veredito.Diagnostico,
                        "Acesso encerrado pela situacao financeira: esta abertura NAO conta como validacao online da licenca: lic_last_online e marca d'agua intactos e o bloqueio nao e' gravado (cadastro, perfil e contrato do /lojas foram gravados como sempre)."),
                };

                return veredito;
            }
        }

        // The profile warning is added only after the financial check passes. Any earlier refusal
        // drops it.
        if (avisoDoPerfil.Length > 0)
        {
            veredito = veredito with { Aviso = JuntarAvisos(veredito.Aviso, avisoDoPerfil) };
        }

        return await AplicarLicencaAsync(veredito, autenticacao, servidorOficial, licencaLida, dataDoServidorDoContrato, ct)
            .ConfigureAwait(false);
    }

    private async Task<UsuarioLocal?> LerDoCacheAsync(string email, CancellationToken ct)
    {
        var linha = await _usuarios.BuscarPorEmailAsync(email ?? "", ct).ConfigureAwait(false);
        return linha is null
            ? null
            : new UsuarioLocal(linha.Id, linha.DesEmail, linha.DesSenha,
                linha.CodEmpresa, linha.CodLoja, linha.CodPerfilUsuario,
                linha.CodRevenda, linha.FlgCancelado, linha.FlgBloqueado, linha.FlgInadimplente, linha.FlgStatus,
                false, linha.DesTipoLicenca, linha.DtaVencimentoTrial);
    }

    private async Task<UsuarioLocal> RefrescarCacheAsync(UsuarioDaApi daApi, string senhaMd5, CancellationToken ct)
    {
        // A store with no row here falls back to revenda 0, no blocks and an empty licence type
        // and trial date.
        var loja = await _usuarios.BuscarSituacaoLojaAsync(daApi.CodEmpresa, daApi.CodLoja, ct).ConfigureAwait(false);

        await _usuarios.GravarDoLoginAsync(
            new UsuarioParaGravar(daApi.Id, daApi.Nome, daApi.Email, senhaMd5,
                daApi.CodEmpresa, daApi.CodLoja, daApi.CodPerfilUsuario, daApi.Ativo), ct).ConfigureAwait(false);

        return new UsuarioLocal(daApi.Id, daApi.Email, senhaMd5,
            daApi.CodEmpresa, daApi.CodLoja, daApi.CodPerfilUsuario,
            loja?.CodRevenda ?? 0, loja?.Cancelada ?? false, loja?.Bloqueada ?? false, loja?.Inadimplente ?? false,
            daApi.Ativo, false, loja?.TipoLicenca ?? "", loja?.VencimentoTrial ?? "");
    }

    /// <summary>
    /// Grava o perfil que veio da API. Se ele não veio e não existe cópia local, devolve o aviso ao
    /// operador e o texto de diagnóstico.
    /// </summary>
    private async Task<TextosDoPerfil> GravarPerfilAsync(
        UsuarioDaApi daApi, BuscarPerfilNaApi? buscarPerfilNaApi, CancellationToken ct)
    {
        // With no profile code or no fetcher, no warning is raised even if there is no local
        // profile.
        if (daApi.CodPerfilUsuario <= 0 || buscarPerfilNaApi is null)
        {
            return SemTextosDoPerfil;
        }

        var perfil = await buscarPerfilNaApi(daApi.CodPerfilUsuario, ct).ConfigureAwait(false);
        if (perfil is null)
        {
            // A missing API profile is silent when a local copy exists. Otherwise the operator
            // gets AvisoSemPermissoes.
            return await _perfis.ExisteAsync(daApi.CodPerfilUsuario, ct).ConfigureAwait(false)
                ? SemTextosDoPerfil
                : new TextosDoPerfil(
                    AvisoSemPermissoes,
                    DiagnosticoLogin.PerfilNaoObtido(daApi.CodPerfilUsuario));
        }

        // A profile empresa or loja that is zero or negative is replaced by the user's own codes.
        await _perfis.GravarDoLoginAsync(
            new PerfilParaGravar(
                perfil.Id, perfil.Descricao,
                perfil.CodEmpresa > 0 ? perfil.CodEmpresa : daApi.CodEmpresa,
                perfil.CodLoja > 0 ? perfil.CodLoja : daApi.CodLoja,
                perfil.Administrador, perfil.Venda, perfil.ContasPagar, perfil.ContasReceber,
                perfil.PdvVisaoGeral, perfil.PdvVendas, perfil.PdvPreVendas, perfil.PdvConsignado,
                perfil.PdvOrcamento, perfil.PdvOrdemServico, perfil.PdvRecebimento,
                perfil.VendaEmEspera, perfil.Pedido),
            ct).ConfigureAwait(false);

        return SemTextosDoPerfil;
    }

    /// <summary>
    /// Aplica a licença sobre um veredito já liberado. Com a licença lida do servidor oficial, grava a
    /// validação online; sem ela, decide pelos marcadores gravados, grava os novos marcadores e recusa
    /// quando nada foi gravado ou a licença não libera. Perto do fim do prazo sem conexão, avisa o
    /// operador com a contagem de dias.
    /// </summary>
    private async Task<VereditoLogin> AplicarLicencaAsync(
        VereditoLogin veredito,
        ResultadoAutenticacao autenticacao,
        bool servidorOficial,
        bool licencaLida,
        DateTime? dataDoServidor,
        CancellationToken ct)
    {
        // This is only reached after PodeEntrar, so the user is taken as present.
        var u = veredito.Usuario!;
        var guarda = new RepositorioLicenca(_fabrica, u.CodEmpresa, u.CodLoja);

        // Online validation needs all three: authentication Ok, the official server, and the
        // contract read for the same store.
        var comServidor = autenticacao == ResultadoAutenticacao.Ok && servidorOficial && licencaLida;
        var hoje = DateOnly.FromDateTime(DateTime.Now);

        if (comServidor)
        {
            // The server's date is preferred, and the local clock is used only when none came
            // back.
            var agora = dataDoServidor ?? DateTime.Now;
            var gravacao = await guarda.GravarValidacaoOnlineAsync(agora, hoje, ct).ConfigureAwait(false);

            veredito = AnotarPersistencia(veredito, gravacao);
        }
        else
        {
            var marcadores = await guarda.LerAsync(ct).ConfigureAwait(false);
            // false means offline: the decision rests only on the stored markers and today's local
            // date.
            var decisao = GuardaLicenca.Decidir(false, hoje, marcadores);

            if (decisao.GravarMarcadores is { } novos)
            {
                var gravacao = await guarda.GravarMarcadoresAsync(novos, ct).ConfigureAwait(false);

                // Sem nenhum marcador gravado fora do servidor, a licença não pode ser validada.
                if (gravacao.Fontes == FontesDeValidacao.Nenhuma)
                {
                    // The refusal drops the user and any earlier warning. Only the diagnostic is
                    // carried over.
                    return new VereditoLogin(AcaoLogin.Recusar, MsgLicencaNaoValidada, "", null, true,
                        JuntarDiagnostico(veredito.Diagnostico,
                            DiagnosticoLogin.MarcadoresNaoGravadosOffline(gravacao.Resumo)));
                }

                veredito = AnotarPersistencia(veredito, gravacao);
            }

            // The markers are written before this check, so they are kept even when the licence
            // refuses.
            if (!decisao.Liberado)
            {
                return new VereditoLogin(AcaoLogin.Recusar, decisao.Motivo, "", null, true, veredito.Diagnostico);
            }

            var aviso = veredito.Aviso;
            // Example: DiasOffline 5 gives diasRestantes 2 and shows the warning, while
            // DiasOffline 4 gives 3 and shows none.
            var diasRestantes = 7 - decisao.DiasOffline;

            if (diasRestantes <= 2)
            {
                var avisoSemConexao =
                    $"Sem comunicacao com o servidor ha {decisao.DiasOffline} dias. " +
                    $"Conecte a internet em ate {diasRestantes} dia(s) para nao bloquear o PDV.";

                aviso = JuntarAvisos(aviso, avisoSemConexao);
            }

            veredito = veredito with { Aviso = aviso };
        }

        return veredito;
    }

    /// <summary>
    /// Anota no diagnóstico do veredito os marcadores que não foram gravados (todos ou parte deles).
    /// Com todos gravados, o veredito volta como veio.
    /// </summary>
    public static VereditoLogin AnotarPersistencia(
        VereditoLogin veredito, GravacaoMarcadores gravacao)
    {
        // With every source written there is nothing to report, and the same veredito is returned.
        if (gravacao.Fontes == FontesDeValidacao.Todas)
        {
            return veredito;
        }

        var diagnostico = gravacao.Fontes == FontesDeValidacao.Nenhuma
            ? DiagnosticoLogin.MarcadoresNaoGravados(gravacao.Resumo)
            : DiagnosticoLogin.MarcadoresGravadosEmParte(gravacao.Fontes, gravacao.Resumo);

        return veredito with { Diagnostico = JuntarDiagnostico(veredito.Diagnostico, diagnostico) };
    }

    // Avisos separados por uma linha em branco.
    private static string JuntarAvisos(string atual, string novo) =>
        !string.IsNullOrEmpty(atual) ? $"{atual}\n\n{novo}" : novo;

    // Diagnóstico vazio não acrescenta nada.
    private static string JuntarDiagnostico(string atual, string novo) =>
        string.IsNullOrEmpty(novo) ? atual : (string.IsNullOrEmpty(atual) ? novo : $"{atual}\n{novo}");

    private readonly record struct TextosDoPerfil(string ParaOperador, string ParaOLog);
}
