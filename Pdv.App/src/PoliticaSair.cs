namespace Pdv.App;

/// <summary>
/// O estado que decide se a tela de SAIR pode sair de fato: saída ou troca de caixa em curso, a
/// inicialização, uma operação pendente, outra tela aberta, a venda em andamento e as pendências de TEF.
/// </summary>
public readonly record struct EstadoParaSair(
    bool SaidaEmAndamento,
    bool TrocaDeCaixaEmAndamento,
    bool InicializacaoConcluida,
    bool OperacaoEmAndamento,
    bool OutraTelaAberta,
    bool CarrinhoComItens,
    bool ItemEmEdicao,
    // Pendência de TEF deste caixa.
    bool TransacaoTefAberta = false);

/// <summary>
/// A decisão e o texto da tela/comando <b>SAIR</b>, fora da janela: todos os caminhos de saída chamam
/// exatamente a mesma regra, e ela é testável sem subir uma janela.
/// </summary>
public static class PoliticaSair
{
    /// <summary>Título do diálogo de confirmação.</summary>
    public const string Titulo = "SAIR";

    /// <summary>A pergunta exibida no diálogo de confirmação.</summary>
    public const string Pergunta = "Sair e voltar para a tela de acesso? O caixa continua aberto para a próxima operadora.";

    /// <summary>A mensagem devolvida ao usuario quando outra saída ainda está sendo concluída.</summary>
    public const string SaidaJaEmAndamento = "Aguarde: a saída já está sendo concluída.";

    /// <summary>A mensagem devolvida ao usuario quando a troca de caixa ainda esta sendo aplicada.</summary>
    public const string TrocaDeCaixaPendente = "Aguarde: a troca de caixa ainda está sendo aplicada.";

    /// <summary>
    /// A mensagem devolvida ao usuario quando a conferência das vendas do caixa ainda não foi concluída.
    /// </summary>
    public const string InicializacaoPendente = "O PDV ainda está conferindo as vendas deste caixa. Aguarde e tente novamente.";

    /// <summary>A mensagem devolvida ao usuario quando uma operação ainda está em andamento.</summary>
    public const string OperacaoPendente = "Conclua a operação em andamento antes de sair.";

    /// <summary>A mensagem devolvida ao usuario quando outra janela de operação ainda está aberta.</summary>
    public const string OutraTelaPendente = "Feche as outras telas abertas antes de sair.";

    /// <summary>A mensagem devolvida ao usuario quando a venda ainda tem item carregado.</summary>
    public const string VendaEmAndamento = "Existe uma venda em andamento. Finalize ou cancele a venda antes de sair.";

    /// <summary>A mensagem devolvida quando os campos ainda têm um produto aguardando ser adicionado.</summary>
    public const string ItemPreparado = "Há um produto preparado nos campos. Adicione-o ou pressione ESC para limpar antes de sair.";

    /// <summary>
    /// A mensagem devolvida quando o caixa tem transação TEF sem desfecho: é preciso resolvê-la ou descartar
    /// o registro (exige o fiscal de caixa) antes de sair.
    /// </summary>
    public const string TransacaoTefPendente = "Existe transação TEF sem desfecho neste caixa. Resolva-a, ou descarte o registro com o fiscal de caixa, antes de sair:";

    /// <summary>
    /// A decisão: <c>null</c> quando pode sair, senão o texto da resposta. A ordem (e portanto o que
    /// prevalece com mais de um motivo): saída já em curso &gt; troca de caixa pendente &gt; inicialização
    /// pendente &gt; operação pendente &gt; outra tela aberta &gt; itens na venda &gt; campos preparados &gt;
    /// transação TEF sem desfecho.
    /// </summary>
    public static string? MotivoParaRecusar(EstadoParaSair e)
    {
        // The first true condition wins, so only one reason is shown even when several apply.
        if (e.SaidaEmAndamento)
        {
            return SaidaJaEmAndamento;
        }

        if (e.TrocaDeCaixaEmAndamento)
        {
            return TrocaDeCaixaPendente;
        }

        // This check is negated: the default value of the struct, with InicializacaoConcluida
        // false, always refuses with InicializacaoPendente.
        if (!e.InicializacaoConcluida)
        {
            return InicializacaoPendente;
        }

        // Checks for work already in progress come before checks on the sale, so the operator is
        // first told to wait or finish the operation.
        if (e.OperacaoEmAndamento)
        {
            return OperacaoPendente;
        }

        if (e.OutraTelaAberta)
        {
            return OutraTelaPendente;
        }

        // Items in the sale are checked before a prepared item, so a sale with items reports
        // VendaEmAndamento even if the fields also hold a product.
        if (e.CarrinhoComItens)
        {
            return VendaEmAndamento;
        }

        if (e.ItemEmEdicao)
        {
            return ItemPreparado;
        }

        // TEF comes last, so a TEF pending item only shows once everything else is clear.
        // TransacaoTefAberta defaults to false, so callers that do not set it never get this
        // refusal.
        return e.TransacaoTefAberta ? TransacaoTefPendente : null;
    }
}
