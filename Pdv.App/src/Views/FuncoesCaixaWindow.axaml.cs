/*
 * Code-behind for the cash-register functions window: it turns function keys and button clicks
 * into calls on the FuncoesCaixaViewModel held in DataContext. Cash operations go to
 * PedirOperacaoAsync with a text name, and data loads go to PedirCargaAsync with a TipoCarga
 * value. The view model's Ocupado flag is the shared state: while it is true, keys are swallowed,
 * the back button does nothing and the window refuses to close.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Janela "Funções": a grade de botões das operações de caixa e das cargas.
/// Esc fecha a janela.
/// Atalhos: F1 Abertura, F2 Suprimento, F3 Sangria, F4 Fechamento, F5 Recebimento,
/// F6 Abre gaveta, F7 Cli.Parcial, F8 Prod.Parcial, F9 Prod.Completa,
/// F10 Cli.Completa, F11 Configuração, F12 Carga Balança.
/// </summary>
public partial class FuncoesCaixaWindow : Window
{
    /// <summary>
    /// Read from DataContext on every access, so it is null whenever DataContext is not a
    /// FuncoesCaixaViewModel.
    /// </summary>
    private FuncoesCaixaViewModel? Vm => DataContext as FuncoesCaixaViewModel;

    public FuncoesCaixaWindow() => InitializeComponent();

    private async void AoTeclar(object? remetente, KeyEventArgs e)
    {
        // With no view model the key is left unhandled and passes on to other handlers.
        if (Vm is null) return;
        // Marked handled before the Ocupado check, so keys pressed while an operation runs are
        // swallowed rather than passed on.
        e.Handled = true;
        if (Vm.Ocupado) return;
        switch (e.Key)
        {
            // Escape closes only when Teclado.TeclasPresas.EhRepeticao returns false for this
            // event.
            case Key.Escape: if (!Teclado.TeclasPresas.EhRepeticao(e)) Close(); break;
            case Key.F1: await Vm.PedirOperacaoAsync("Abertura"); break;
            case Key.F2: await Vm.PedirOperacaoAsync("Suprimento"); break;
            case Key.F3: await Vm.PedirOperacaoAsync("Sangria"); break;
            case Key.F4: await Vm.PedirOperacaoAsync("Fechamento"); break;
            case Key.F5: await Vm.PedirOperacaoAsync("Recebimento"); break;
            case Key.F6: await Vm.PedirOperacaoAsync("Abre gaveta"); break;
            case Key.F8: await Vm.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.ProdutoParcial); break;
            case Key.F9: await Vm.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.ProdutoCompleta); break;
            case Key.F7: await Vm.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.ClienteParcial); break;
            case Key.F10: await Vm.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.ClienteCompleta); break;
            case Key.F11: await Vm.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.Configuracao); break;
            case Key.F12: await Vm.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.Balanca); break;
            // Keys outside the table are given back as unhandled, undoing the earlier Handled =
            // true.
            default: e.Handled = false; break;
        }
    }

    /// <summary>
    /// With no view model, Vm?.Ocupado is null, which is not true, so the window still closes.
    /// </summary>
    private void AoVoltar(object? r, Avalonia.Interactivity.RoutedEventArgs e) { if (Vm?.Ocupado != true) Close(); }
    /// <summary>
    /// The ?? Task.CompletedTask gives await a finished task when Vm is null, so the click does
    /// nothing instead of throwing.
    /// </summary>
    private async void AoAbrir(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Abertura") ?? Task.CompletedTask);
    private async void AoSuprimento(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Suprimento") ?? Task.CompletedTask);
    private async void AoGaveta(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Abre gaveta") ?? Task.CompletedTask);
    private async void AoFechar(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Fechamento") ?? Task.CompletedTask);
    private async void AoSangria(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Sangria") ?? Task.CompletedTask);
    private async void AoRecebimento(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Recebimento") ?? Task.CompletedTask);
    /// <summary>
    /// Consulta saldo, Cadastro cliente, Vale presente, Reimpressão fechamento, TEF ADM and Visão
    /// geral have buttons only and no key in AoTeclar.
    /// </summary>
    private async void AoConsultaSaldo(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Consulta saldo") ?? Task.CompletedTask);
    private async void AoCadCliente(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Cadastro cliente") ?? Task.CompletedTask);
    private async void AoValePresente(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Vale presente") ?? Task.CompletedTask);
    private async void AoReimprimirFechamento(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Reimpressão fechamento") ?? Task.CompletedTask);
    private async void AoTefAdm(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("TEF ADM") ?? Task.CompletedTask);
    private async void AoVisaoGeral(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirOperacaoAsync("Visão geral") ?? Task.CompletedTask);
    private async void AoProdutosParcial(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.ProdutoParcial) ?? Task.CompletedTask);
    private async void AoProdutosCompleta(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.ProdutoCompleta) ?? Task.CompletedTask);
    private async void AoClientesParcial(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.ClienteParcial) ?? Task.CompletedTask);
    private async void AoClientesCompleta(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.ClienteCompleta) ?? Task.CompletedTask);
    private async void AoConfiguracao(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.Configuracao) ?? Task.CompletedTask);
    private async void AoBalanca(object? r, Avalonia.Interactivity.RoutedEventArgs e) => await (Vm?.PedirCargaAsync(Pdv.App.ViewModels.TipoCarga.Balanca) ?? Task.CompletedTask);

    /// <summary>
    /// Runs for every close request, including Close from Escape and from AoVoltar. It is the final
    /// guard that keeps the window open while the view model is busy.
    /// </summary>
    private void AoFecharJanela(object? remetente, Avalonia.Controls.WindowClosingEventArgs e)
    {
        // A missing view model counts as not busy, so closing is allowed.
        if (Vm?.Ocupado ?? false) e.Cancel = true;
    }
}
