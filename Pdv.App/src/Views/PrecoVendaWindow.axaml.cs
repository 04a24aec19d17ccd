/*
 * Shows a modal choice between two sale prices, formatted in Brazilian reais, and returns the
 * chosen one. EscolherAsync fills the window and then awaits it. The buttons or F1/F2 close it
 * with the matching price, and Escape closes it with null.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Pdv.Nucleo;

namespace Pdv.App.Views;

public partial class PrecoVendaWindow : Window
{
    /// <summary>
    /// Set by EscolherAsync before the window is shown. The handlers close with these exact values,
    /// not with the formatted text.
    /// </summary>
    private decimal _preco1, _preco2;

    public PrecoVendaWindow()
    {
        InitializeComponent();
        KeyDown += AoTecla;
    }

    public static async Task<decimal?> EscolherAsync(Window? dono, decimal preco1, decimal preco2, string descricao = "")
    {
        var j = new PrecoVendaWindow { _preco1 = preco1, _preco2 = preco2 };
        j.TextoPreco1.Text = "R$ " + preco1.ToString("#,##0.00", PtBr);
        j.TextoPreco2.Text = "R$ " + preco2.ToString("#,##0.00", PtBr);
        j.TextoProduto.Text = descricao;
        // A description that is only whitespace hides the product line.
        j.TextoProduto.IsVisible = descricao.Trim().Length > 0;
        return await DialogoModal.MostrarAsync<decimal?>(j, dono);
    }
    private void AoEscolher1(object? r, RoutedEventArgs e) { Close(_preco1); }
    private void AoEscolher2(object? r, RoutedEventArgs e) { Close(_preco2); }
    private static readonly CultureInfo PtBr = new("pt-BR");
    private void AoTecla(object? s, KeyEventArgs e)
    {
        // Only these three keys are marked handled, so any other key keeps propagating.
        if (e.Key == Key.F1) { Close(_preco1); e.Handled = true; }
        else if (e.Key == Key.F2) { Close(_preco2); e.Handled = true; }
        else if (e.Key == Key.Escape) { Close(null); e.Handled = true; }
    }
}
