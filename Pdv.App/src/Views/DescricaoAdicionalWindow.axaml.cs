/*
 * Shows a modal, pre-filled description prompt that resolves through DialogoModal to the trimmed
 * text, or to null on cancel or Escape.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Pdv.App.Views;

/// <summary>
/// Modal que pede a descrição do produto para o cupom.
/// RETORNA a descrição digitada (string) ou null se cancelado.
/// </summary>
public partial class DescricaoAdicionalWindow : Window
{
    public DescricaoAdicionalWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        KeyDown += AoTeclar;
    }

    public static async Task<string?> PedirAsync(Window? dono, string descricaoAtual)
    {
        // The text is set before the window opens, so AoAbrir can focus and select all of it and
        // typing replaces it.
        var win = new DescricaoAdicionalWindow { CampoDescricao = { Text = descricaoAtual } };
        return await DialogoModal.MostrarAsync<string>(win, dono);
    }

    private void Confirmar()
    {
        // Null or whitespace-only text trims to empty, which shows the error label and leaves the
        // dialog open.
        var d = CampoDescricao.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(d)) { TextoErro.IsVisible = true; return; }
        Close(d);
    }

    private void AoConfirmar(object? r, RoutedEventArgs e) => Confirmar();
    private void AoCancelar(object? r, RoutedEventArgs e) => Close(null);

    private void AoAbrir(object? r, EventArgs e)
    {
        CampoDescricao.Focus();
        CampoDescricao.SelectAll();
    }

    private void AoTeclar(object? r, KeyEventArgs e)
    {
        // Enter goes through the same validation as the confirm button.
        if (e.Key == Key.Enter) { Confirmar(); e.Handled = true; }
        if (e.Key == Key.Escape) { Close(null); e.Handled = true; }
    }
}
