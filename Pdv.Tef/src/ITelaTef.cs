namespace Pdv.Tef;

/// <summary>
/// Interface abstrata da apresentação do TEF. O TEF avisa a tela e ela decide como
/// mostrar — o produto fica independente da interface.
/// </summary>
public interface ITelaTef
{
    /// <summary>Abre a janela de aguardo — a rede fica um tempo em silêncio.</summary>
    Task AbrirAguardoAsync(string mensagem, bool permiteCancelar = true);

    /// <summary>
    /// Changes the text of the wait window that is already open, without closing it and opening it
    /// again.
    /// </summary>
    Task AtualizarAguardoAsync(string mensagem);

    /// <summary>
    /// Closes the wait window. It should be called on every way out of an operation, or the window
    /// stays on screen.
    /// </summary>
    Task FecharAguardoAsync();

    /// <summary>
    /// Se o operador pediu o cancelamento na tela de aguardo. O serviço o lê e
    /// encerra a operação pela biblioteca, que é quem sabe parar.
    /// </summary>
    bool CancelamentoPedido { get; }

    /// <summary>
    /// Clears the cancel request. Without this, a request left over from the last wait window would
    /// stop the next operation as soon as it starts.
    /// </summary>
    void ZerarCancelamento();

    /// <summary>Avisa e espera o OK.</summary>
    Task AvisarAsync(string mensagem);

    /// <summary>Pergunta; <c>true</c> é sim.</summary>
    Task<bool> PerguntarAsync(string mensagem);

    /// <summary>
    /// Menu de opções. Devolve o índice da escolhida (0 é a primeira), ou -1 se
    /// cancelar. A tela que não mostra menus cai no padrão, que cancela.
    /// </summary>
    Task<int> EscolherNoMenuAsync(string titulo, IReadOnlyList<string> opcoes, int itemInicial, bool teclasDeAtalho)
        => Task.FromResult(-1);

    /// <summary>
    /// Pede um campo ao operador. <c>null</c> é cancelar. A tela que não pede campos
    /// cai no padrão, que cancela.
    /// </summary>
    Task<string> ObterCampoAsync(DefinicaoCampoTef campo) => Task.FromResult<string>(null);

    /// <summary>
    /// Mensagem temporária. No padrão vira aviso comum.
    /// </summary>
    Task MostrarMensagemAsync(string mensagem, int milissegundos) => AvisarAsync(mensagem);

    /// <summary>
    /// Textos do operador e do cliente no visor. No padrão não mostra nada.
    /// </summary>
    Task ExibirDisplayAsync(string operador, string cliente) => Task.CompletedTask;

    /// <summary>
    /// O QR Code do PIX. Com texto vazio, apaga o que estava. A tela que não mostra
    /// QR Code falha quando há o que mostrar.
    /// </summary>
    Task ExibirQrCodeAsync(string dados)
        => string.IsNullOrEmpty(dados)
            ? Task.CompletedTask
            : Task.FromException(new NotSupportedException("Esta tela não mostra o QR Code do TEF."));

    /// <summary>
    /// Menu que também aceita voltar à tela anterior. A tela que não sabe voltar cai
    /// no menu comum: índice negativo é cancelar.
    /// </summary>
    async Task<EscolhaMenuTef> EscolherNoMenuComVoltarAsync(
        string titulo, IReadOnlyList<string> opcoes, int itemInicial, bool teclasDeAtalho, bool permiteVoltar)
    {
        // A screen that only overrides the plain menu still works here. Going back is never
        // reported, so permiteVoltar has no effect on it.
        var indice = await EscolherNoMenuAsync(titulo, opcoes, itemInicial, teclasDeAtalho).ConfigureAwait(false);
        // Every negative index means cancel, not only -1, so a screen returning -2 still cancels
        // instead of choosing an option.
        return indice < 0 ? EscolhaMenuTef.Cancelou : EscolhaMenuTef.Escolheu(indice);
    }

    /// <summary>
    /// Campo que também aceita voltar à tela anterior. A tela que não sabe voltar cai
    /// no pedido comum: <c>null</c> é cancelar.
    /// </summary>
    async Task<DigitacaoCampoTef> ObterCampoComVoltarAsync(DefinicaoCampoTef campo, bool permiteVoltar)
    {
        // When the default is used, only null means cancel. An empty string counts as a real
        // entry.
        var texto = await ObterCampoAsync(campo).ConfigureAwait(false);
        // Going back is never reported on this path, whatever permiteVoltar says.
        return texto == null ? DigitacaoCampoTef.Cancelou : DigitacaoCampoTef.Digitou(texto);
    }

    /// <summary>Pede a senha do supervisor. <c>null</c> é cancelar, o padrão.</summary>
    Task<string> ObterSupervisorAsync(string mensagem) => Task.FromResult<string>(null);

    /// <summary>
    /// Imprime agora uma via do comprovante. <c>true</c> se imprimiu; no padrão não
    /// imprime.
    /// </summary>
    Task<bool> ImprimirComprovanteAgoraAsync(string titulo, string via) => Task.FromResult(false);
}
