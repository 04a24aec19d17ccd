namespace Pdv.App;

/// <summary>
/// O que o PDV sabe sobre si, no instante em que alguém pede para trocar o número do caixa.
/// A troca troca a base do estabelecimento — conexão, pendências fiscais, venda — então só é
/// segura com tudo isso conhecido e vazio. Cada sinal carrega o porquê de importar.
/// </summary>
/// <remarks>
/// Os sinais entram já resolvidos em "sim/não": a tela decompõe cada um antes de consultar a
/// política (ver <see cref="PoliticaTrocaCaixa"/>), para que a regra fique testável sem a tela.
/// </remarks>
/// <param name="TrocaEmAndamento">Já há outra troca sendo aplicada.</param>
/// <param name="InicializacaoConcluida">A conferência inicial do caixa em uso terminou.</param>
/// <param name="OperacaoEmAndamento">Relatório ou recebimento correndo: trocar por cima seria misturar contextos.</param>
/// <param name="OutraTelaAberta">Janelas abertas sobre o caixa atual; elas continuam operando a base antiga.</param>
/// <param name="LeituraFalhou">Sem a leitura de pendências não há como afirmar que o caixa está limpo.</param>
/// <param name="FiscalPendenteDoCaixa">Venda fiscal pendente naquele caixa: reiniciar lá é o caminho, não trocar de número.</param>
/// <param name="FiscalPendenteDoDestino">O caixa de destino já tem venda fiscal pendente.</param>
/// <param name="MarcadorDeLimpezaPendente">A venda anterior ficou concluída e o PDV só deixou a limpeza pendente: não é venda em curso, é cobrança para o reinício.</param>
/// <param name="CarrinhoComItens">Carrinho em memória. A sessão atual pode já ter limpado os itens no armazenamento, e só esta condição captura isso.</param>
/// <param name="ItensNoTemporario">Itens salvos no temporário do caixa em uso.</param>
/// <param name="TransacaoTefAberta">Transação TEF sem desfecho que só pode ser resolvida com o número do caixa atual.</param>
/// <param name="DestinoAbertoPorOutroUsuario">
/// Mensagem de recusa quando o caixa de destino está em uso por outro usuário; não vale
/// quando o destino tem venda fiscal pendente.
/// </param>
public readonly record struct EstadoParaTrocaCaixa(
    bool TrocaEmAndamento,
    bool InicializacaoConcluida,
    bool OperacaoEmAndamento,
    bool OutraTelaAberta,
    bool LeituraFalhou,
    bool FiscalPendenteDoCaixa,
    bool FiscalPendenteDoDestino,
    bool MarcadorDeLimpezaPendente,
    bool CarrinhoComItens,
    int ItensNoTemporario,
    bool TransacaoTefAberta = false,
    string? DestinoAbertoPorOutroUsuario = null);

/// <summary>
/// Regra da troca de caixa, pura: depende só do estado do PDV que a tela decompõe em
/// <see cref="EstadoParaTrocaCaixa"/>.
/// </summary>
public static class PoliticaTrocaCaixa
{
    /// <summary>Mensagem exibida quando uma troca já está em curso.</summary>
    public const string TrocaJaEmAndamento =
        "Aguarde: a troca de caixa anterior ainda está sendo aplicada.";

    /// <summary>Mensagem exibida antes de a conferência inicial do caixa terminar.</summary>
    public const string InicializacaoPendente =
        "O PDV ainda está conferindo as vendas deste caixa. Aguarde e tente novamente.";

    /// <summary>Mensagem exibida quando há operação em andamento.</summary>
    public const string OperacaoPendente =
        "Conclua a operação em andamento antes de trocar o caixa.";

    /// <summary>Mensagem exibida quando há outra tela aberta sobre o caixa atual.</summary>
    public const string OutraTelaPendente =
        "Feche as outras telas abertas antes de trocar o caixa.";

    /// <summary>Mensagem exibida quando a tela não conseguiu confirmar que o caixa está limpo.</summary>
    public const string LeituraIndisponivel =
        "Não foi possível conferir a venda deste caixa agora. Tente novamente.";

    /// <summary>Mensagem exibida quando o caixa atual tem venda fiscal pendente.</summary>
    public const string FiscalPendente =
        "Existe uma venda fiscal pendente neste caixa. Reinicie o PDV neste caixa para concluir a recuperação; se o aviso continuar depois de reiniciar, chame o suporte antes de trocar o número.";

    /// <summary>
    /// Mensagem exibida quando a venda anterior terminou e ficou uma limpeza que só o
    /// reinício faz.
    /// </summary>
    public const string LimpezaPendente =
        "A última venda deste caixa já foi concluída e ficou uma limpeza pendente. Não repita a venda: reinicie o PDV neste caixa antes de trocar o número.";

    /// <summary>Mensagem exibida quando existe venda, carrinho em memória ou temporário com itens.</summary>
    public const string VendaEmAndamento =
        "Existe uma venda em andamento neste caixa. Finalize ou cancele a venda antes de trocar o número do caixa.";

    /// <summary>Mensagem exibida quando há transação TEF sem desfecho no caixa atual.</summary>
    public const string TransacaoTefPendente =
        "Existe transação TEF sem desfecho neste caixa: ela só pode ser resolvida neste número de caixa. Resolva-a, ou descarte o registro com o fiscal de caixa, antes de trocar o número:";

    /// <summary>
    /// Indica se a sessão do PDV em uso deve passar ao caixa salvo: só quando o número mudou.
    /// </summary>
    public static bool TrocaSessao(int caixaEmUso, int caixaSalvo) => caixaEmUso != caixaSalvo;

    /// <returns>
    /// <c>null</c> quando a troca pode acontecer; caso contrário, a mensagem com o motivo.
    /// </returns>
    public static string? MotivoParaRecusar(EstadoParaTrocaCaixa e)
    {
        // The checks run in a fixed order, and the first match decides which message the operator
        // sees. Moving a check changes the message whenever several conditions hold at once.
        if (e.TrocaEmAndamento)
        {
            return TrocaJaEmAndamento;
        }

        // Before the startup check ends, the state of this register is unknown, so every later
        // check is skipped.
        if (!e.InicializacaoConcluida)
        {
            return InicializacaoPendente;
        }

        if (e.OperacaoEmAndamento)
        {
            return OperacaoPendente;
        }

        if (e.OutraTelaAberta)
        {
            return OutraTelaPendente;
        }

        var donoDestino = e.DestinoAbertoPorOutroUsuario;
        // The destination owner's text is returned as it is, as the refusal message. It is ignored
        // when the destination has a pending fiscal sale, and that case is allowed through further
        // down.
        if (donoDestino is not null && !e.FiscalPendenteDoDestino)
        {
            return donoDestino;
        }

        // From here on, a failed read stops the evaluation. None of the pending fiscal, cleanup,
        // TEF or cart flags below are consulted when it is set.
        if (e.LeituraFalhou)
        {
            return LeituraIndisponivel;
        }

        // A pending fiscal sale here outranks the cleanup marker and the TEF transaction. The
        // operator is told to restart on this register rather than to switch.
        if (e.FiscalPendenteDoCaixa)
        {
            return FiscalPendente;
        }

        if (e.MarcadorDeLimpezaPendente)
        {
            return LimpezaPendente;
        }

        // This is checked before the cart, so an open TEF transaction is reported even when a sale
        // is also in progress.
        if (e.TransacaoTefAberta)
        {
            return TransacaoTefPendente;
        }

        // Returning null here permits the switch only when the cart and the temporary store are
        // empty; otherwise the checks below still refuse it. Every refusal above it still applies.
        if (e.FiscalPendenteDoDestino && !e.CarrinhoComItens && e.ItensNoTemporario <= 0)
        {
            return null;
        }

        // This must stay ahead of the next test. Otherwise a temporary store with items and an
        // empty cart would be reported as a sale in progress. For example, ItensNoTemporario = 3
        // with CarrinhoComItens = false gives LimpezaPendente, while the same 3 items with
        // CarrinhoComItens = true give VendaEmAndamento.
        if (e.ItensNoTemporario > 0 && !e.CarrinhoComItens)
        {
            // A venda anterior terminou e ficou o temporário cuja limpeza é feita pelo
            // reinício: não é venda em curso, é cobrança de reiniciar antes da troca.
            return LimpezaPendente;
        }

        // Only a positive count counts as items, so zero or a negative ItensNoTemporario is
        // treated as empty.
        if (e.CarrinhoComItens || e.ItensNoTemporario > 0)
        {
            return VendaEmAndamento;
        }

        // Reached only when every flag is clear and the count is zero or less.
        return null;
    }
}
