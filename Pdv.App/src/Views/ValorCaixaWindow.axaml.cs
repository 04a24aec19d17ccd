/*
 * Window where a value is typed into CampoValor and an option is picked in ComboForma. Confirm and
 * cancel go to the ValorCaixaViewModel found in DataContext, and nothing happens if DataContext is
 * another type. Key handlers cover repeated Enter, Escape, and moving focus from the combo back to
 * the value field.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ValorCaixaWindow : Window
{
    public ValorCaixaWindow()
    {
        InitializeComponent();
        // Tunnel routing sees the key before child controls do, so a repeated Enter from a held
        // key is marked handled before any child control receives it.
        AddHandler(KeyDownEvent, static (_, e) =>
        {
            if (e.Key == Key.Enter && TeclasPresas.EhRepeticao(e))
                e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Opened += AoAbrir;
        KeyDown += AoTeclar;
        ComboForma.AddHandler(KeyDownEvent, AoTeclarForma, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void AoConfirmar(object? r, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as ValorCaixaViewModel)?.Confirmar();
    }
    private void AoCancelar(object? r, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as ValorCaixaViewModel)?.Cancelar();
    }

    /// <summary>
    /// Selecting the text on open lets the first keystroke replace the existing value.
    /// </summary>
    private void AoAbrir(object? sender, EventArgs e)
    {
        CampoValor.Focus();
        CampoValor.SelectAll();
    }

    private void AoTeclar(object? sender, KeyEventArgs e)
    {
        // Only Escape is handled here, and it cancels through the view model; other keys keep
        // routing.
        if (e.Key != Key.Escape)
            return;
        (DataContext as ValorCaixaViewModel)?.Cancelar();
        e.Handled = true;
    }

    private void AoTeclarForma(object? sender, KeyEventArgs e)
    {
        // While the dropdown is open, Enter is left to the combo so it can commit the choice;
        // otherwise Enter jumps to the value field.
        if (e.Key != Key.Enter || ComboForma.IsDropDownOpen)
            return;
        e.Handled = true;
        CampoValor.Focus();
        CampoValor.SelectAll();
    }
}
