/*
 * A modal dialog lists the selected favorite products, where each row's buttons add, subtract or
 * remove the item and a text box sets its quantity through the view model. Every way out (Escape,
 * the close button or the window closing) first commits the quantity in whichever text box has
 * focus. If the view model rejects that quantity, the box is reset to the item's current quantity
 * with its text selected, and the window stays open. When an item leaves the selection, focus is
 * moved to the close button by a posted dispatcher call.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ItensSelecionadosFavoritosWindow : Window
{
    /// <summary>
    /// Null when DataContext is not this view model, so the handlers then change nothing.
    /// </summary>
    private ProdutosFavoritosViewModel? Vm => DataContext as ProdutosFavoritosViewModel;

    public ItensSelecionadosFavoritosWindow()
    {
        InitializeComponent();

        Opened += (_, _) => BotaoFechar.Focus();

        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
                return;
            // Escape closes only if the focused quantity is accepted, and it is marked handled
            // only when the window closes.
            if (!AplicarQuantidadeEmFoco())
                return;
            Close();
            e.Handled = true;
        };

        // Closing is guarded too, so a close started some other way still commits or rejects the
        // focused edit.
        Closing += (_, e) =>
        {
            if (!AplicarQuantidadeEmFoco())
                e.Cancel = true;
        };
    }

    public static Task MostrarAsync(Window dono, ProdutosFavoritosViewModel vm)
    {
        var janela = new ItensSelecionadosFavoritosWindow { DataContext = vm };
        // Example: an owner 1000 wide gives 952, clamped to 860. This is skipped while the owner's
        // size is zero or not finite.
        if (double.IsFinite(dono.Bounds.Width) && dono.Bounds.Width > 0)
            janela.Width = Math.Clamp(dono.Bounds.Width - 48, janela.MinWidth, 860);
        if (double.IsFinite(dono.Bounds.Height) && dono.Bounds.Height > 0)
            janela.Height = Math.Clamp(dono.Bounds.Height - 48, janela.MinHeight, 600);
        return DialogoModal.MostrarAsync(janela, dono);
    }

    private void AoIncrementarProduto(object? remetente, RoutedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is ProdutoFavoritoItem item)
            Vm?.Incrementar(item);
        e.Handled = true;
    }

    private void AoDiminuirProduto(object? remetente, RoutedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is ProdutoFavoritoItem item)
        {
            Vm?.Decrementar(item);
            // Focus moves only if decrementing removed the item from the selection.
            if (!item.Selecionado)
                Dispatcher.UIThread.Post(() => BotaoFechar.Focus());
        }
        e.Handled = true;
    }

    private void AoRemoverSelecionado(object? remetente, RoutedEventArgs e)
    {
        if ((remetente as Control)?.DataContext is ProdutoFavoritoItem item)
        {
            Vm?.Remover(item);
            Dispatcher.UIThread.Post(() => BotaoFechar.Focus());
        }
        e.Handled = true;
    }

    private void AoEditarQuantidade(object? remetente, RoutedEventArgs e)
    {
        AplicarQuantidade(remetente as TextBox);
    }

    private void AoTeclarQuantidade(object? remetente, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || remetente is not TextBox editor)
            return;

        var item = editor.DataContext as ProdutoFavoritoItem;
        // While the item stays selected, Enter keeps the user in the box with its text selected
        // for the next entry.
        if (AplicarQuantidade(editor))
        {
            if (item?.Selecionado == true)
                editor.SelectAll();
            else
                Dispatcher.UIThread.Post(() => BotaoFechar.Focus());
        }
        e.Handled = true;
    }

    private bool AplicarQuantidadeEmFoco()
    {
        // True when no text box has focus, so there is nothing pending to block closing.
        return TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not TextBox campo
            || AplicarQuantidade(campo);
    }

    private bool AplicarQuantidade(TextBox? campo)
    {
        if (campo?.DataContext is not ProdutoFavoritoItem item)
            return true;

        // A null Vm or any result other than false counts as accepted, so only an explicit false
        // rejects the text.
        if (Vm?.DefinirQuantidade(item, campo.Text) != false)
            return true;

        campo.Text = item.QuantidadeSemUnidadeTexto;
        campo.SelectAll();
        return false;
    }

    private async void AoLimparSelecao(object? remetente, RoutedEventArgs e)
    {
        var vm = Vm;
        // There is nothing to confirm when there is no view model or no selection.
        if (vm?.TemSelecionados != true)
            return;

        if (await ConfirmacaoWindow.PerguntarAsync(
                this,
                "Limpar seleção",
                $"Remover {vm.ItensSelecionadosTexto}?\nVocê precisará selecioná-los novamente.",
                "M4 7h16 M9 7V4h6v3 M6 7l1 14h10l1-14 M10 11v6 M14 11v6"))
        {
            vm.LimparSelecao();
            Dispatcher.UIThread.Post(() => BotaoFechar.Focus());
        }
    }

    private void AoFechar(object? remetente, RoutedEventArgs e)
    {
        if (AplicarQuantidadeEmFoco())
            Close();
    }
}
