/*
 * Runs a modal dialog where the operator scans codes with quantities to build a return draft. Each
 * scan goes to the injected Devolver delegate along with the current draft, and the result either
 * reserves a line in the view model or shows an error. Scans that arrive while one is still being
 * processed are queued and drained in order. Closing is cancelled unless Fechar set the flag
 * first: F3 or Confirm returns the lines in reservation order, and leaving any other way returns
 * null. The flags _bipando and _perguntando keep keys and buttons from interleaving with a scan or
 * the discard prompt.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class DevolverPorLeitorWindow : Window
{
    private bool _bipando;
    private bool _perguntando;
    /// <summary>
    /// Holds scans entered while _bipando is true; the BiparAsync call already running drains it in
    /// arrival order.
    /// </summary>
    private readonly Queue<(string Codigo, decimal Qtd)> _pendentes = new();
    /// <summary>
    /// Set only by Fechar; every other close attempt is cancelled in the Closing handler.
    /// </summary>
    private bool _permitirFechar;

    public BipagemDoLeitor? Devolver { get; set; }

    private DevolverPorLeitorViewModel Vm => (DevolverPorLeitorViewModel)DataContext!;

    public DevolverPorLeitorWindow()
    {
        InitializeComponent();
        Opened += (_, _) => FocarCodigo();
        // A close from the title bar is cancelled and sent through VoltarAsync so the discard
        // prompt still applies; while scanning or asking it is just ignored.
        Closing += (_, e) => { if (!_permitirFechar) { e.Cancel = true; if (!_bipando && !_perguntando) _ = VoltarAsync(); } };

        CampoCodigo.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await BiparAsync();
        };

        // Enter na Qtd volta para o Código.
        CampoQtd.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            FocarCodigo();
        };

        // Tunnel routing lets the window see these keys before the focused text box handles them.
        AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            if (_bipando || _perguntando) return;
            if (e.Key is Key.Escape or Key.F5) { e.Handled = true; await VoltarAsync(); }
            else if (e.Key == Key.F3) { e.Handled = true; Confirmar(); }
        }, RoutingStrategies.Tunnel);
    }

    public static async Task<IReadOnlyList<LinhaDevolucaoLeitor>?> PedirAsync(Window dono,
        BipagemDoLeitor devolver)
    {
        ArgumentNullException.ThrowIfNull(devolver);
        var janela = new DevolverPorLeitorWindow { DataContext = new DevolverPorLeitorViewModel(), Devolver = devolver };
        // The result is null whenever the window closed through Fechar(null).
        return await DialogoModal.MostrarAsync<IReadOnlyList<LinhaDevolucaoLeitor>>(janela, dono);
    }

    private void FocarCodigo() { CampoCodigo.Focus(); CampoCodigo.SelectAll(); }
    private void FocarQtd() { CampoQtd.Focus(); CampoQtd.SelectAll(); }

    private void Confirmar() => Fechar(Vm.NaOrdemDaReserva);

    private void Fechar(IReadOnlyList<LinhaDevolucaoLeitor>? rascunho)
    {
        _permitirFechar = true;
        Close(rascunho);
    }

    private async Task VoltarAsync()
    {
        // With no lines there is nothing to discard, so it closes without asking.
        if (Vm.SemLinhas) { Fechar(null); return; }
        _perguntando = true;
        try
        {
            // A false answer leaves the window open with the draft intact.
            if (!await ConfirmacaoWindow.PerguntarAsync(this, "DEVOLVER POR LEITOR",
                "Sair sem confirmar descarta as peças bipadas. Voce tem certeza?")) return;
        }
        finally { _perguntando = false; }
        Fechar(null);
    }

    private async void AoVoltar(object? s, RoutedEventArgs e)
    {
        if (_bipando || _perguntando) return;
        await VoltarAsync();
    }

    private void AoConfirmar(object? s, RoutedEventArgs e) { if (!_bipando && !_perguntando) Confirmar(); }

    private async void AoDevolver(object? s, RoutedEventArgs e) => await BiparAsync();

    private void AoMenos(object? s, RoutedEventArgs e)
    {
        if ((s as Control)?.DataContext is not LinhaDevolucaoLeitor linha) return;
        Vm.Menos(linha);
        FocarCodigo();
    }

    private void AoMais(object? s, RoutedEventArgs e)
    {
        if ((s as Control)?.DataContext is not LinhaDevolucaoLeitor linha) return;
        Vm.Mais(linha);
        FocarCodigo();
    }

    // O bip vai à fila enquanto outro é processado, o erro é limpo antes de
    // cada bip e o catch reporta no card.
    private async Task BiparAsync()
    {
        if (Devolver is null) return;
        string codigo = Vm.Codigo;
        if (codigo.Length == 0) { FocarCodigo(); return; }
        if (!Vm.TryLerQuantidade(out decimal quantidade)) { FocarQtd(); return; }
        // Input is cleared before queueing so the next code can be typed at once.
        Vm.LimparEntrada();

        if (_bipando) { _pendentes.Enqueue((codigo, quantidade)); return; }
        _bipando = true;
        try
        {
            (string Codigo, decimal Qtd) atual = (codigo, quantidade);
            while (true)
            {
                await ProcessarBipagemAsync(atual.Codigo, atual.Qtd);
                // For quick scans A, B and C, A is processed here while B and C wait in the queue,
                // then this loop handles B and then C.
                if (!_pendentes.TryDequeue(out var proximo)) break;
                atual = proximo;
            }
        }
        finally { _bipando = false; if (IsVisible) FocarCodigo(); }
    }

    private async Task ProcessarBipagemAsync(string codigo, decimal quantidade)
    {
        try
        {
            Vm.LimparErro();
            DevolucaoBipada resultado = await Devolver!(codigo, quantidade, Vm.Rascunho);
            // A non-empty Erro wins, so no line is reserved for that scan.
            if (resultado.Erro.Length > 0) { Vm.InformarErro(resultado.Erro); return; }
            if (resultado.Item is { } linha)
                Vm.Reservar(linha, quantidade);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Reporting instead of rethrowing keeps the loop in BiparAsync draining the remaining
            // queued scans.
            Vm.InformarErro(ex.Message);
        }
    }
}
