using System.Collections.Generic;
using System.Threading.Tasks;
using Pdv.Nucleo.Venda;
using Pdv.Tef;

namespace Pdv.App;

/// <summary>Desfecho de uma cobrança vinculada até a gravação na finalização.</summary>
public sealed record CobrancaTefNaFinalizacao(
    bool Aprovada, string Mensagem, TransacaoTef? Transacao, decimal ValorRegistrado,
    bool Indeterminada = false, IReadOnlyList<TransacaoTef>? Canceladas = null)
{
    /// <summary>
    /// A refusal records zero as the value, with no transaction.
    /// </summary>
    public static CobrancaTefNaFinalizacao Recusada(string mensagem)
        => new(false, mensagem, null, 0m);

    /// <summary>Desfecho indeterminado — o TEF não confirmou nem negou a cobrança.</summary>
    public static CobrancaTefNaFinalizacao SemDesfecho(string mensagem)
        => new(false, mensagem, null, 0m, Indeterminada: true);
}

/// <summary>Uma transação do TEF que o PDV não conseguiu confirmar nem recuperar.</summary>
public sealed record PendenciaTef(TransacaoTef Transacao, string Motivo);

/// <summary>Resultado da recuperação automática das transações abertas no TEF.</summary>
public sealed record RecuperacaoTef(
    int Resolvidas, IReadOnlyList<string> Avisos, IReadOnlyList<PendenciaTef> SemDesfecho,
    IReadOnlyList<TransacaoTef>? Canceladas = null);

/// <summary>
/// Interface gráfica do TEF sobre a janela do PDV. Toda a exibição da DLL chega aqui — nunca uma
/// janela solta, que ficaria atrás do caixa.
/// </summary>
public sealed class TelaTef : ITelaTef
{
    private Views.TefAguardoWindow? _aguardo;
    private Task? _aguardoFechou;

    /// <summary>O aguardo atual é a imagem do display do cliente, não uma operação nossa.</summary>
    private bool _aguardoDoDisplay;
    private Views.TefQrWindow? _qr;
    private Task? _qrFechou;

    public Avalonia.Controls.Window Dono { get; set; }

    /// <summary>
    /// Dados do caixa para pedir o supervisor e imprimir vias; sem ele, nenhum dos dois acontece.
    /// </summary>
    public ContextoTelaTef? Contexto { get; init; }

    public TelaTef(Avalonia.Controls.Window dono)
    {
        Dono = dono ?? throw new System.ArgumentNullException(nameof(dono));
    }

    /// <summary>
    /// O operador cancelou na janela atual — pelo botão dela ou por Esc no teclado do PDV. Vale só
    /// para o pedido corrente; <see cref="ZerarCancelamento"/> limpa ao começar outro.
    /// </summary>
    public bool CancelamentoPedido => _aguardo?.CancelamentoPedido == true || _qr?.CancelamentoPedido == true;

    public void ZerarCancelamento()
    {
        _aguardo?.ZerarCancelamento();
        _qr?.ZerarCancelamento();
    }

    public Task AbrirAguardoAsync(string mensagem, bool permiteCancelar = true) =>
        NaInterfaceAsync(() =>
        {
            // Reuses an open waiting window instead of stacking a second one; it now belongs to
            // our operation, not to the display.
            if (_aguardo is { Fechada: false })
            {
                _aguardo.DefinirMensagem(mensagem, permiteCancelar);
                _aguardoDoDisplay = false;
            }
            else
            {
                _aguardo = Views.TefAguardoWindow.Mostrar(Dono, mensagem, permiteCancelar, out var fechou);
                _aguardoFechou = fechou;
                _aguardoDoDisplay = false;
            }
        });

    public Task AtualizarAguardoAsync(string mensagem) =>
        NaInterfaceAsync(() =>
        {
            if (_aguardo is { Fechada: false })
                _aguardo.AtualizarMensagem(mensagem);
        });

    /// <summary>
    /// The close task is captured inside the UI call but awaited outside it, so awaiting it never
    /// blocks the UI thread that has to finish closing the window.
    /// </summary>
    public async Task FecharAguardoAsync()
    {
        Task? fechou = null;
        await NaInterfaceAsync(() =>
        {
            _aguardo?.Fechar();
            _aguardo = null;
            fechou = _aguardoFechou;
            _aguardoFechou = null;
            _aguardoDoDisplay = false;
            // Clearing the stored display text stops a later display call from reviving old
            // operator or customer text in a new window.
            _displayOperador = _displayCliente = "";
        });
        if (fechou is not null)
            await fechou;
    }

    public Task AvisarAsync(string mensagem) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            Views.AvisoWindow.MostrarAsync(JanelaDeCima(), mensagem, "TEF", true));

    public Task<bool> PerguntarAsync(string mensagem) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            Views.ConfirmacaoWindow.PerguntarAsync(JanelaDeCima(), "TEF", mensagem));

    public Task<int> EscolherNoMenuAsync(string titulo, IReadOnlyList<string> opcoes, int itemInicial,
        bool teclasDeAtalho) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => Views.TefMenuWindow.EscolherAsync(JanelaDeCima(), titulo, opcoes, itemInicial, teclasDeAtalho));

    public Task<string?> ObterCampoAsync(DefinicaoCampoTef campo) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => Views.TefCampoWindow.ObterAsync(JanelaDeCima(), campo));

    public Task MostrarMensagemAsync(string mensagem, int milissegundos) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => Views.TefMensagemWindow.MostrarAsync(JanelaDeCima(), mensagem, milissegundos));

    /// <summary>
    /// Operador e cliente ficam guardados aqui; um valor nulo mantém o anterior.
    /// </summary>
    private string _displayOperador = "";
    private string _displayCliente = "";

    /// <summary>
    /// O cliente vê o que acontece na maquininha, já que ele é quem digita o PIN. Sem aguardo
    /// aberto, o display abre um; quando fica vazio, fecha o que ele mesmo abriu.
    /// </summary>
    public async Task ExibirDisplayAsync(string operador, string cliente)
    {
        Task? fechou = null;
        await NaInterfaceAsync(() =>
        {
            if (operador is not null) _displayOperador = operador;
            if (cliente is not null) _displayCliente = cliente;
            var vazio = _displayOperador.Length == 0 && _displayCliente.Length == 0;

            // With no open waiting window, an empty display opens nothing; otherwise the display
            // opens its own window and marks it as such, so clearing it later closes only what it
            // opened.
            if (_aguardo is not { Fechada: false })
            {
                if (vazio) return;
                _aguardo = Views.TefAguardoWindow.Mostrar(Dono, "", true, out var f);
                _aguardoFechou = f;
                _aguardoDoDisplay = true;
                _aguardo.DefinirDisplay(_displayOperador, _displayCliente);
                return;
            }

            // Passes the raw arguments, not the stored values, so a null here lets the window keep
            // its own previous text for that side.
            _aguardo.DefinirDisplay(operador, cliente);

            // A DLL manda limpar o display quando o cliente termina — volta a ser o nosso "aguarde".
            if (vazio && _aguardoDoDisplay)
            {
                _aguardo.Fechar();
                _aguardo = null;
                fechou = _aguardoFechou;
                _aguardoFechou = null;
                _aguardoDoDisplay = false;
            }
        });
        // Awaited after leaving the UI thread, for the same reason as in FecharAguardoAsync.
        if (fechou is not null)
            await fechou;
    }

    /// <summary>
    /// A imagem do PIX no meio da venda. Fica sobre o aguardo, não no lugar dele; dados vazios
    /// fecham a janela.
    /// </summary>
    public async Task ExibirQrCodeAsync(string dados)
    {
        Task? fechou = null;
        await NaInterfaceAsync(() =>
        {
            // Null or empty data closes the QR window and leaves the waiting window underneath
            // untouched.
            if (string.IsNullOrEmpty(dados))
            {
                _qr?.Fechar();
                _qr = null;
                fechou = _qrFechou;
                _qrFechou = null;
                return;
            }

            if (_qr is { Fechada: false })
            {
                _qr.DefinirDados(dados);
                return;
            }

            // Opened over the topmost window, so the QR sits above the waiting window rather than
            // replacing it.
            _qr = Views.TefQrWindow.Mostrar(JanelaDeCima(), dados, out var f);
            _qrFechou = f;
        });
        if (fechou is not null)
            await fechou;
    }

    public Task<EscolhaMenuTef> EscolherNoMenuComVoltarAsync(string titulo, IReadOnlyList<string> opcoes,
        int itemInicial, bool teclasDeAtalho, bool permiteVoltar) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            Views.TefMenuWindow.EscolherComVoltarAsync(
                JanelaDeCima(), titulo, opcoes, itemInicial, teclasDeAtalho, permiteVoltar));

    public Task<DigitacaoCampoTef> ObterCampoComVoltarAsync(DefinicaoCampoTef campo, bool permiteVoltar) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            Views.TefCampoWindow.ObterComVoltarAsync(JanelaDeCima(), campo, permiteVoltar));

    /// <summary>Título do pedir-supervisor.</summary>
    public const string RotuloSupervisor = "SUPERVISOR TEF";

    public async Task<string?> ObterSupervisorAsync(string mensagem)
    {
        // Without a context no supervisor can be asked, and null is returned as if none was given.
        if (Contexto is not null)
        {
            var porCartao = await Contexto.LerPorCartaoAsync();

            var cpf = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                () => Views.FiscalCaixaWindow.PedirAsync(JanelaDeCima(), Contexto.Fiscais, porCartao,
                    Pdv.Nucleo.Venda.FuncaoFiscal.LiberacaoDeCliente, 0m, RotuloSupervisor));
            // Invariant culture keeps the number free of culture-specific formatting.
            return cpf?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>
    /// Imprime uma via no papel do PDV. Falha de impressão vira aviso, não exceção.
    /// </summary>
    public async Task<bool> ImprimirComprovanteAgoraAsync(string titulo, string via)
    {
        // Without a context nothing is printed and the call reports false.
        if (Contexto is null) return false;

        // The printer reports errors through this callback; they are shown together only when
        // printing failed.
        var erros = new System.Collections.Generic.List<string>();
        var impressa = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => Contexto.ImprimirViaAsync(JanelaDeCima(), titulo, via, erros.Add));

        // A failed print with no reported error returns false without a warning.
        if (!impressa && erros.Count > 0)
            await AvisarAsync(string.Join("\n\n", erros));
        return impressa;
    }

    /// <summary>
    /// A janela visível mais acima: o QR vence o aguardo, que vence a janela do caixa.
    /// </summary>
    private Avalonia.Controls.Window JanelaDeCima()
    {
        // A window that is closed or hidden is skipped, so a dialog is never parented to something
        // the operator cannot see.
        if (_qr is { Fechada: false } qr && qr.IsVisible) return qr;
        if (_aguardo is { Fechada: false } aguardo && aguardo.IsVisible) return aguardo;
        return Dono;
    }

    /// <summary>
    /// Runs inline when already on the UI thread, avoiding a dispatcher round trip; field state is
    /// only touched on the UI thread.
    /// </summary>
    private static async Task NaInterfaceAsync(System.Action acao)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            acao();
        else
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(acao);
    }
}
