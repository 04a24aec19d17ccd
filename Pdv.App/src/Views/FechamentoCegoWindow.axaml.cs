/*
 * Runs a count-entry window where the keyboard moves focus through the text boxes inside
 * ListaFormas, and F3 or the save handler writes the counts through the view model. Each move,
 * focus loss or save first calls Formatar on the field's ContagemFormaItem, so typed values are
 * finalized before leaving or saving. The window refuses to close until the view model reports
 * Salvo, except on application or OS shutdown.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class FechamentoCegoWindow : Window
{
    public FechamentoCegoWindow()
    {
        InitializeComponent();
        // Height is capped at the second value of the tuple from AreaUtilDaTela.Medir.
        MaxHeight = AreaUtilDaTela.Medir().Item2;
        // Posting at Background priority lets pending higher-priority work, such as layout, run
        // before the first field is focused.
        Opened += (_, _) =>
            Dispatcher.UIThread.Post(() => FocarCampo(0), DispatcherPriority.Background);
        // Tunnel routing lets the window see keys before the focused TextBox, so Enter, arrows and
        // Tab navigate instead of editing.
        AddHandler(KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel);
        // campos não aceitam sinal de menos
        AddHandler(TextInputEvent,
            (_, e) => { if (e.Text != null && e.Text.Contains('-')) e.Handled = true; },
            RoutingStrategies.Tunnel);
        Closing += (_, e) =>
        {
            if (Vm?.Salvo == true) return;
            // sem salvar, só o encerramento do aplicativo ou do sistema fecha a janela
            if (e.CloseReason == WindowCloseReason.ApplicationShutdown
             || e.CloseReason == WindowCloseReason.OSShutdown) return;
            // Cancels the close while nothing has been saved and the reason is not a shutdown.
            e.Cancel = true;
        };
    }

    private FechamentoCegoViewModel? Vm => DataContext as FechamentoCegoViewModel;

    private void AoTeclar(object? remetente, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
            case Key.Down:
                e.Handled = true;
                Andar(1);
                break;
            case Key.Up:
                e.Handled = true;
                Andar(-1);
                break;
            case Key.Tab:
                e.Handled = true;
                Andar(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
                break;
            case Key.Escape:
                // Escape is consumed with no action, so it cannot trigger anything else.
                e.Handled = true;
                break;
            case Key.F3:
                e.Handled = true;
                Salvar();
                break;
        }
    }

    private void AoSalvar(object? r, RoutedEventArgs e) => Salvar();

    private void Salvar()
    {
        // finaliza o que estiver digitado por último antes de gravar
        foreach (var campo in Campos())
            (campo.DataContext as ContagemFormaItem)?.Formatar();
        Vm?.Salvar();
    }

    private void AoEntrarNoValor(object? remetente, RoutedEventArgs e)
    {
        if (remetente is TextBox campo)
            Dispatcher.UIThread.Post(campo.SelectAll, DispatcherPriority.Input);
    }

    private void AoSairDoValor(object? remetente, RoutedEventArgs e)
    {
        if (remetente is TextBox { DataContext: ContagemFormaItem item })
            item.Formatar();
    }

    private void Andar(int passo)
    {
        var campos = Campos();
        int atual = -1;
        for (int i = 0; i < campos.Count; i++)
            if (campos[i].IsKeyboardFocusWithin) { atual = i; break; }
        if (atual < 0)
        {
            FocarCampo(0);
            return;
        }

        // The index is clamped with no wrap-around: with 3 fields and focus on index 2, a step of
        // 1 gives 3, clamped to 2, so nothing moves.
        int proximo = Math.Clamp(atual + passo, 0, campos.Count - 1);
        if (proximo != atual)
        {
            if (campos[atual].DataContext is ContagemFormaItem item) item.Formatar();
            FocarCampo(proximo);
        }
    }

    private void FocarCampo(int indice)
    {
        var campos = Campos();
        // Out-of-range indexes, including any index when the list is empty, are ignored.
        if (indice < 0 || indice >= campos.Count) return;
        campos[indice].Focus();
        campos[indice].SelectAll();
    }

    /// <summary>
    /// The list is rebuilt from the visual tree on every call, so field order follows the visual
    /// tree and only realized text boxes are included.
    /// </summary>
    private System.Collections.Generic.List<TextBox> Campos() =>
        ListaFormas.GetVisualDescendants().OfType<TextBox>().ToList();
}
