namespace Pdv.Nucleo.Login;

/// <summary>
/// Situação da licença/loja consultada na API da revenda, já de posse da resposta.
///
/// <c>Verificado</c> diz se o servidor pôde afirmar o estado da loja. O bloqueio
/// só vale com ele — sem essa prova, bloquear seria expulsar loja certa.
/// </summary>
public sealed record SituacaoFinanceiraDaApi(
    bool Bloquear,
    bool Verificado,
    string Motivo,
    string Vencimento,
    int? DiasEmAtraso,
    string Mensagem);

/// <summary>
/// O resultado da consulta retorna separado do veredito da decisão.
/// </summary>
public readonly record struct ConsultaSituacaoFinanceira(SituacaoFinanceiraDaApi Situacao, string Falha = "");

/// <summary>
/// Resultado da decisão de login.
/// </summary>
public readonly record struct VereditoLogin(
    AcaoLogin Acao,
    string Mensagem,
    string Aviso,
    UsuarioLocal Usuario,
    bool Offline,
    string Diagnostico = "")
{
    public bool PodeEntrar => Acao == AcaoLogin.Entrar;
}

/// <summary>
/// Regras de negócio do login e do acesso, sem rede e sem UI.
/// </summary>
public static class PoliticaLogin
{
    public const string MsgCredencialInvalida = "Usuario ou senha invalidos.";
    public const string MsgSemCacheLocal = "Sem conexao com o servidor. Conecte a internet para o primeiro acesso deste usuario.";
    public const string MsgImplantacaoIncompleta = "Nao foi possivel concluir o primeiro acesso deste usuario. Tente novamente.";
    public const string MsgUsuarioInativo = "Usuario inativo!";
    public const string MsgContratoCancelado = "SEU CONTRATO ESTA CANCELADO!";
    public const string MsgSistemaBloqueado = "SISTEMA BLOQUEADO TEMPORARIAMENTE, FAVOR ENTRAR EM CONTATO COM O SUPORTE!";
    public const string MsgInadimplente = "SOLICITE AO RESPONSÁVEL PELA EMPRESA QUE ENTRE EM CONTATO COM NOSSO SUPORTE.";
    public const string MsgTrialExpirado = "Periode de Teste Gratis está expirado!";
    public const string MsgAcessoSuspenso = "ACESSO AO SISTEMA TEMPORARIAMENTE SUSPENSO. SOLICITE AO RESPONSÁVEL PELA EMPRESA QUE ENTRE EM CONTATO COM NOSSO SUPORTE.";

    /// <summary>
    /// Conclusão do login a partir da autenticação e do cadastro do usuário.
    /// `hoje` e `contratoDoServidor` existem pelo teste de validade do trial.
    /// </summary>
    public static VereditoLogin Decidir(
        ResultadoAutenticacao autenticacao,
        UsuarioLocal usuario,
        string senhaMd5Digitada,
        bool cadastroVeioDoCache = false,
        System.DateOnly? hoje = null,
        bool contratoDoServidor = true)
    {
        if (autenticacao == ResultadoAutenticacao.CredencialInvalida)
            return Recusar(MsgCredencialInvalida);

        bool servidorValidou = autenticacao == ResultadoAutenticacao.Ok;

        // With a server-validated login this means the local record was not saved; otherwise there
        // is no cache for this user.
        if (usuario is null)
            return Recusar(servidorValidou ? MsgImplantacaoIncompleta : MsgSemCacheLocal);

        // When the server confirmed the credentials on a fresh record, its check is enough.
        // Offline, or with a cached record, the typed hash must match the stored one.
        if ((!servidorValidou || cadastroVeioDoCache) && !SenhaConfere(senhaMd5Digitada, usuario.SenhaMd5))
            return Recusar(MsgCredencialInvalida);

        if (usuario.LojaCancelada)
            return Encerrar(MsgContratoCancelado);
        if (usuario.LojaBloqueada || usuario.LojaBloqueadaPelaRevenda)
            return Encerrar(MsgSistemaBloqueado);

        // The trial is checked only after the server validated and sent the contract, so an
        // offline login never expires a trial.
        if (servidorValidou && contratoDoServidor &&
            TrialVencido(usuario.TipoLicenca, usuario.VencimentoTrial,
                         hoje ?? System.DateOnly.FromDateTime(System.DateTime.Now)))
            return Encerrar(MsgTrialExpirado);

        // Store cancellation and blocking are checked first, so their message takes precedence
        // over an inactive user.
        if (!usuario.Ativo)
            return Recusar(MsgUsuarioInativo);

        string aviso = usuario.LojaInadimplente ? MsgInadimplente : "";
        return new VereditoLogin(AcaoLogin.Entrar, "", aviso, usuario, Offline: !servidorValidou);
    }

    /// <summary>
    /// A API da revenda é fonte com prova: o bloqueio só vale quando
    /// <c>Verificado</c> vem verdadeiro.
    /// </summary>
    public static VereditoLogin AplicarSituacaoFinanceira(VereditoLogin veredito, SituacaoFinanceiraDaApi situacao)
    {
        // Only a verdict that would let the user in can be turned into a block; refusals keep
        // their own message.
        if (!veredito.PodeEntrar)
            return veredito;
        // A missing or unverified answer never blocks.
        if (situacao is null || !situacao.Bloquear || !situacao.Verificado)
            return veredito;

        return new VereditoLogin(
            AcaoLogin.Encerrar,
            TextoDoBloqueioFinanceiro(situacao.Mensagem),
            Aviso: "", Usuario: null, Offline: false, Diagnostico: veredito.Diagnostico);
    }

    /// <summary>
    /// A mensagem do servidor, quando houver; do contrário, o texto padrão de
    /// acesso suspenso.
    /// </summary>
    public static string TextoDoBloqueioFinanceiro(string mensagem)
    {
        string texto = (mensagem ?? "").Trim();
        return texto.Length > 0 ? texto : MsgAcessoSuspenso;
    }

    /// <summary>
    /// Só vale para trial (tipo de licença <c>T</c>) e com data lida:
    /// trial sem vencimento reconhecível não bloqueia.
    /// </summary>
    public static bool TrialVencido(string tipoLicenca, string vencimentoTrial, System.DateOnly hoje)
    {
        // Only an exact, case-sensitive "T" after trimming counts as a trial.
        if (!string.Equals((tipoLicenca ?? "").Trim(), "T", System.StringComparison.Ordinal))
            return false;

        // The expiry day itself still enters; blocking starts the day after.
        return LerVencimentoTrial(vencimentoTrial) is { } venc && venc < hoje;
    }

    /// <summary>Lê <c>vencimento_trial</c> no formato documentado do legado (dd/MM/yyyy). </summary>
    public static System.DateOnly? LerVencimentoTrial(string texto)
    {
        string t = (texto ?? "").Trim();
        if (t.Length < 10)
            return null;

        // Only positions 0-1, 3-4 and 6-9 are read, so any separator works and text after the
        // tenth character is ignored: "05-03-2024 10:00" becomes "05/03/2024".
        string ddmmyyyy = t[..2] + "/" + t.Substring(3, 2) + "/" + t.Substring(6, 4);
        return System.DateOnly.TryParseExact(
            ddmmyyyy, "dd/MM/yyyy",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// Dia que o contrato trial confere: o do relógio do servidor quando ele o deu e o
    /// do computador está atrasado dois dias ou mais — do contrário, o do computador.
    /// Sem o horário do servidor, vale o do computador.
    /// </summary>
    public static System.DateOnly DiaDoTrial(System.DateTime agoraLocal, System.DateTime? agoraDoServidor)
    {
        System.DateOnly diaLocal = System.DateOnly.FromDateTime(agoraLocal);
        if (agoraDoServidor is not { } agora)
            return diaLocal;

        System.DateOnly diaNoServidor = System.DateOnly.FromDateTime(agora);
        int derivaEmDias = diaNoServidor.DayNumber - diaLocal.DayNumber;
        // Positive drift means the computer is behind the server. Server on the 12th and computer
        // on the 10th gives the 12th; a one-day lag or a computer ahead of the server keeps the
        // local day.
        return derivaEmDias >= 2 ? diaNoServidor : diaLocal;
    }

    private static bool SenhaConfere(string digitada, string armazenada)
    {
        if (string.IsNullOrWhiteSpace(digitada) || string.IsNullOrWhiteSpace(armazenada))
            return false;

        // Hashes are compared trimmed and case-insensitively, so upper- and lower-case hex match.
        // A blank value on either side never matches.
        return string.Equals(digitada.Trim(), armazenada.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    private static VereditoLogin Recusar(string mensagem) =>
        new(AcaoLogin.Recusar, mensagem, "", null, Offline: false);

    private static VereditoLogin Encerrar(string mensagem) =>
        new(AcaoLogin.Encerrar, mensagem, "", null, Offline: false);
}
