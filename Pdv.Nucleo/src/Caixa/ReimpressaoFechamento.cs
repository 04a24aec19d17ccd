using Pdv.Dados.Repositorios;

namespace Pdv.Nucleo.Caixa;

/// <summary>
/// Quando o caixa pode reimprimir o fechamento de um turno. Funcao pura, sem
/// janela, para o teste pegar.
/// </summary>
public static class ReimpressaoFechamento
{
    /// <summary>Nenhum turno foi escolhido.</summary>
    public const string NenhumSelecionado = "Nenhum registro selecionado!";

    /// <summary>
    /// Com o fechamento <b>cego</b> ligado, um turno ainda aberto nao e reimpresso.
    /// </summary>
    public const string CegoComCaixaAberto =
        "Quando o fechamento cego está habilitado, não é possível reimprimir caixa aberto!";

    /// <summary>
    /// Refusal when the turn was opened by a user other than the one logged in.
    /// </summary>
    public const string OutroUsuario = "Usuário logado diferente do fechamento!";

    /// <summary>
    /// O motivo por que o turno nao pode ser reimpresso, ou nulo se pode seguir.
    /// O <b>administrador</b> passa por cima do usuario logado.
    /// </summary>
    public static string? MotivoDeRecusa(
        AberturaParaReimpressao? turno, bool cegoLigado, bool administrador, int codUsuarioLogado)
    {
        // The checks run in this order, so a missing turn wins over the blind-close rule, and that
        // wins over the user check.
        if (turno is null)
            return NenhumSelecionado;
        // A turn with no Fechamento is still open; it is refused only when blind closing is on.
        if (cegoLigado && turno.Fechamento is null)
            return CegoComCaixaAberto;
        // An administrator may reprint any user's turn, but the blind-close rule still applies.
        if (!administrador && turno.CodUsuario != codUsuarioLogado)
            return OutroUsuario;
        return null;
    }
}
