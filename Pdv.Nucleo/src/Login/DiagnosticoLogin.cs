namespace Pdv.Nucleo.Login;

/// <summary>
/// Os textos que o login registra quando uma leitura da API do login não bateu com o que
/// o terminal precisa guardar. Esta classe guarda texto, não muda a decisão do acesso.
/// </summary>
public static class DiagnosticoLogin
{
    /// <summary>
    /// Messages here are plain ASCII, written without accented letters, and new ones should follow.
    /// A blank falha or motivo is dropped or shown as "nao informado", otherwise it is trimmed.
    /// Other string arguments go in as given, and a null one becomes empty text through
    /// concatenation.
    /// </summary>
    public const string Origem = "login";

    /// <summary>
    /// Built only from literals joined by +, which the compiler folds, so it can stay a const. This
    /// class only holds the words. If the login's handling of this case changes, this text has to
    /// be reworded by hand to match.
    /// </summary>
    public const string ContratoDeServidorNaoOficial =
        "Servidor de autenticacao nao e' o oficial da Ixbemex em https: a resposta do GET "
        + "/api/v1/auth/lojas so' soma bloqueios (cancelado, bloqueado, teste vencido) ao que "
        + "ja estava gravado, nada e' gravado em tb_loja e a abertura nao conta como validacao "
        + "online da licenca.";

    /// <summary>
    /// States that the license was not validated online and that the block is not saved, while
    /// cadastro, profile and contract were. Keep it in line with what the login actually writes in
    /// this case, because the log reader relies on it.
    /// </summary>
    public const string BloqueioFinanceiro =
        "Acesso encerrado pela situacao financeira: esta abertura NAO conta como validacao "
        + "online da licenca: lic_last_online e marca d'agua intactos e o bloqueio nao e' "
        + "gravado (cadastro, perfil e contrato do /lojas foram gravados como sempre).";

    /// <summary>Licença validada online, mas nenhuma fonte de marcador aceitou a gravação.</summary>
    public static string MarcadoresNaoGravados(string resumoDasFontes)
        => "Licenca validada online, mas nenhuma das tres fontes de marcador aceitou "
         + "a gravacao; o prazo offline NAO foi renovado nesta abertura. "
         + resumoDasFontes;

    /// <summary>Só parte das três fontes de marcador aceitou a gravação.</summary>
    public static string MarcadoresGravadosEmParte(int fontes, string resumoDasFontes)
        => $"Marcador de licenca gravado em {fontes} de 3 fontes. {resumoDasFontes}";

    /// <summary>Acesso offline recusado porque nenhuma fonte de marcador aceitou a gravação.</summary>
    public static string MarcadoresNaoGravadosOffline(string resumoDasFontes)
        => "Acesso offline recusado: nenhuma das tres fontes de marcador aceitou a "
         + "gravacao, e sem isso a contagem de dias offline nao se sustenta. " + resumoDasFontes;

    /// <summary>O perfil do usuário não veio da API e não existe no terminal.</summary>
    public static string PerfilNaoObtido(int codPerfil)
        => $"Perfil {codPerfil} nao veio da API e nao existe em tb_perfil_usuario neste "
         +  "terminal: venda, pre-venda, consignado, orcamento e recebimento vao ser "
         +  "recusados por permissao.";

    /// <summary>O cadastro do usuário não veio depois da autenticação.</summary>
    public static string CadastroNaoObtido(string email)
        => $"GET do cadastro do usuario '{email}' nao devolveu dados depois de o "
         + "/auth/signin autenticar: a implantacao deste terminal nao pode ser concluida.";

    /// <summary>A situação do contrato não veio da API depois da autenticação.</summary>
    public static string LicencaNaoObtida(string falha)
        => "GET /api/v1/auth/lojas nao devolveu a situacao do contrato depois de o "
         + "/auth/signin autenticar"
         + (string.IsNullOrWhiteSpace(falha) ? "" : " (" + falha.Trim() + ")")
         + ": login decidido com cancelado/bloqueado gravados em tb_loja (periodo de "
         + "teste nao cobrado, como no legado), e esta abertura NAO conta como validacao "
         + "online da licenca.";

    /// <summary>A API devolveu a situação de uma loja diferente da do terminal.</summary>
    public static string LicencaDeOutraLoja(int empresaDaApi, int lojaDaApi, int empresa, int loja)
        => $"GET /api/v1/auth/lojas devolveu a loja {lojaDaApi} da empresa {empresaDaApi}, "
         + $"mas o usuario opera a loja {loja} da empresa {empresa}: situacao do contrato "
         + "nao gravada em tb_loja e sem contar como validacao online; os bloqueios que ela "
         + "traz valem nesta abertura, somados aos de tb_loja.";

    /// <summary>A situação do contrato foi lida, mas tb_loja não aceitou a gravação.</summary>
    public static string ContratoNaoGravado(int empresa, int loja)
        => $"Situacao do contrato lida no /api/v1/auth/lojas, mas tb_loja nao aceitou a gravacao "
         + $"da loja {loja} da empresa {empresa} (id sob outra empresa?): o login offline vai "
         + "cobrar o que ja estava gravado.";

    /// <summary>
    /// O GET de situação financeira falhou: não bloqueia e o login segue sem ela.
    /// </summary>
    public static string SituacaoFinanceiraNaoObtida(string falha)
        => "GET /api/v1/auth/licenca/situacao-financeira nao devolveu a situacao financeira"
         + (string.IsNullOrWhiteSpace(falha) ? "" : " (" + falha.Trim() + ")") + ": nao bloqueia, o "
         + "login seguiu sem ela.";

    /// <summary>
    /// O servidor respondeu sem verificar a situação financeira: não bloqueia.
    /// </summary>
    public static string SituacaoFinanceiraNaoVerificada(string motivo)
        => "Situacao financeira nao verificada pelo servidor (motivo "
         + (string.IsNullOrWhiteSpace(motivo) ? "nao informado" : motivo.Trim())
         + "): nao bloqueia, o login seguiu sem ela.";

    /// <summary>
    /// Uma gravação no banco local do terminal falhou durante o login.
    /// </summary>
    public static string BancoLocalIndisponivel(string erro)
        => "Banco de dados local do terminal nao respondeu durante o login: " + erro;
}
