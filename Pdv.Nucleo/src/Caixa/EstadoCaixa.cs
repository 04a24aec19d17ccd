namespace Pdv.Nucleo.Caixa;

/// <summary>
/// Foto do caixa: se esta aberto e quando. Imutavel e sem rede, para a tela
/// decidir o que aciona sem consultar o banco.
/// </summary>
public readonly record struct EstadoCaixa(
    bool Aberto,
    DateTime? AbertoEm,
    int CodUsuarioAbertura)
{
    /// <summary>
    /// Caixa aberto em dia que nao e hoje: o turno de outro dia ainda nao foi fechado.
    /// </summary>
    public bool AbertoDeOutroDia(DateTime hoje) =>
        Aberto && AbertoEm is { } aberto && aberto.Date < hoje.Date;

    /// <summary>
    /// O fechamento de outro dia so e oferecido a quem abriu o caixa.
    /// </summary>
    public bool OfereceFechamentoDeOutroDia(DateTime agora, int codUsuarioLogado) =>
        AbertoDeOutroDia(agora) && !AbertoPorOutroUsuario(codUsuarioLogado);

    /// <summary>
    /// O caixa aberto foi aberto por outro usuario.
    /// </summary>
    public bool AbertoPorOutroUsuario(int codUsuarioLogado) =>
        Aberto && CodUsuarioAbertura is not 0 && CodUsuarioAbertura != codUsuarioLogado;

    /// <summary>
    /// O aviso de caixa aberto por outro usuario, com o <b>e-mail</b> de quem esta com o
    /// caixa: <c>CAIXA ABERTO com outro usuário (&lt;e-mail&gt;), favor fechar nesse usuário</c>.
    /// Sem o e-mail, o aviso mostra o codigo do usuario. Pura: quem de fato consegue
    /// ler o e-mail (o repositorio de usuario) fica fora.
    /// </summary>
    public string AvisoAbertoPorOutroUsuario(string? emailDeQuemAbriu)
    {
        // A blank or whitespace-only e-mail counts as missing, so the notice falls back to the
        // opener's code instead of showing empty parentheses.
        string quem = string.IsNullOrWhiteSpace(emailDeQuemAbriu)
            ? $"código {CodUsuarioAbertura}, e-mail não encontrado neste terminal"
            : emailDeQuemAbriu!.Trim();
        // The text is fixed and shown as is; only the part in parentheses varies with the e-mail.
        return $"CAIXA ABERTO com outro usuário ({quem}), favor fechar nesse usuário para poder abrir com um outro!";
    }
}
