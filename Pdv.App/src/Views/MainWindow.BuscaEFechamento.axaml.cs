/*
 * Manages the main window's product-photo preview, Enter handling for registering the current
 * item, and the close flow. While the description dropdown is open, selecting a product that has a
 * large photo shows it in a preview card. Pointer presses outside the open dropdown, or the hide
 * handler, clear that card. Closing is cancelled until a confirmation dialog approves it. The
 * approval sets a flag so that the second Closing event passes, after which AoFechar tears down
 * the session and the brand images.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Pdv.App.Marca;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Marca;

namespace Pdv.App.Views;

/// <summary>Janela principal do PDV.</summary>
public partial class MainWindow : Window
{
    private void AoMudarSelecaoDescricao(object? sender, SelectionChangedEventArgs e)
    {
        // The card is shown only when the dropdown is open, the selection is a ProdutoAmigavel and
        // a photo exists; every other case falls through and hides it.
        if (CampoDescricao.IsDropDownOpen
            && CampoDescricao.SelectedItem is ProdutoAmigavel produto)
        {
            var foto = FotosDeProduto.Grande(produto.Produto.CodPlu);
            if (foto != null)
            {
                FotoPreview.Source = foto;
                NomePreview.Text = produto.Nome;
                CartaoFotoPreview.IsVisible = true;
                return;
            }
        }
        CartaoFotoPreview.IsVisible = false;
    }

    private void OcultarPreview(object? sender, EventArgs e)
    {
        CartaoFotoPreview.IsVisible = false;
    }

    private void AoPressionarPonteiro(object? sender, PointerPressedEventArgs e)
    {
        // Clicks made while the list is open keep the preview visible.
        if (!CampoDescricao.IsDropDownOpen)
            CartaoFotoPreview.IsVisible = false;
    }

    private void AoAbrirBuscaProduto(object? sender, EventArgs e)
    {
        if (DataContext is VendaViewModel vm)
            vm.BuscaProdutoAberta = true;
    }

    private void AoFecharBuscaProduto(object? sender, EventArgs e)
    {
        if (DataContext is VendaViewModel vm)
            vm.BuscaProdutoAberta = false;
    }

    private async void AoTeclarDescricao(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Venda == null)
            return;
        // The event is marked handled before the await, while the key event is still being routed.
        e.Handled = true;
        await Venda.RegistrarAtualAsync();
    }

    /// <summary>Ação do chip TOTAL da venda: registra o item pelo Enter.</summary>
    private async void AoTeclarChipTotal(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        // Events that EhRepeticao flags are consumed without registering anything.
        if (TeclasPresas.EhRepeticao(e))
            return;
        // A RegistrarPeloChip delegate takes precedence, and the view model's RegistrarAtualAsync
        // is only the fallback.
        var registrar = RegistrarPeloChip;
        if (registrar != null)
            await registrar();
        else if (Venda != null)
            await Venda.RegistrarAtualAsync();
    }

    private void AoPressionarChipTotal(object? sender, PointerPressedEventArgs e)
    {
        _chipTrocadoPeloMouse = true;
    }

    private void AoFocarChipTotal(object? sender, FocusChangedEventArgs e)
    {
        _chipTrocadoPeloMouse = false;
    }

    /// <summary>Desmonta os serviços da sessão quando a janela fecha.</summary>
    private void AoFechar(object? sender, EventArgs e)
    {
        _relogio.Stop();
        // Unsubscribing stops brand changes from reaching the closed window.
        AplicadorDeMarca.Alterada -= AoMudarMarca;
        PararSessao?.Invoke();
        (LogoMarca.Source as Bitmap)?.Dispose();
        (MarcaDaguaLoja.Source as Bitmap)?.Dispose();
    }

    private async void AoPedirFechamento(object? sender, WindowClosingEventArgs e)
    {
        if (_fecharConfirmado)
            return;
        if (Venda?.InteracaoVendaBloqueada == true)
        {
            e.Cancel = true;
            return;
        }
        // Cancel must be set before the first await, because Closing reads it when the handler
        // yields.
        e.Cancel = true;
        // A second click on X while the dialog is pending is ignored.
        if (_perguntandoFechar)
            return;
        _perguntandoFechar = true;
        try
        {
            if (await ConfirmacaoWindow.PerguntarAsync(
                    this, "SAIR DO PDV",
                    "Deseja realmente fechar o PDV?",
                    "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4 M16 17l5-5-5-5 M21 12H9"))
            {
                // This flag is set before Close so that the re-raised Closing returns at the first
                // check.
                _fecharConfirmado = true;
                Close();
            }
        }
        catch
        {
            // Falha ao exibir a confirmação não trava o X.
        }
        finally
        {
            _perguntandoFechar = false;
        }
    }

    internal static double LarguraOcupada(Control c)
    {
        // With an explicit Width, margins are added; for example, Width 100 with margins 8 and 8
        // gives 116.
        if (!double.IsNaN(c.Width))
            return c.Width + c.Margin.Left + c.Margin.Right;
        return c.DesiredSize.Width;
    }
}
