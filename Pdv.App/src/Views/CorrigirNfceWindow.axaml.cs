using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using System.Threading.Tasks;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Janela modal para corrigir os itens de uma NFC-e em contingência.
/// "Dados do cadastro" (F2) traz descrição/NCM/CEST/unidade do cadastro de
/// produtos; "Salvar" (F3) grava as correções; "Prazo expirado" desiste da
/// NFC-e e a venda fica como não fiscal. ESC/Voltar apenas fecha.
/// </summary>
public partial class CorrigirNfceWindow: Window
{
    /// <summary>
    /// Handlers are Func&lt;Task&gt; so the window can await them; with no subscriber the button or
    /// key does nothing. A multicast delegate awaits only the last subscriber's task.
    /// </summary>
    public event Func<Task>? PediuAtualizarPeloCadastro;
    public event Func<Task>? PediuSalvar;
    public event Func<Task>? PediuPrazoExpirado;

    public CorrigirNfceWindow()
    {
        InitializeComponent();
        AddHandler(KeyDownEvent, AoPressionarTecla, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// async void: an exception thrown by the awaited handler is not returned to the caller and
    /// surfaces on the UI thread.
    /// </summary>
    private async void AoAtualizarPeloCadastro(object? r, RoutedEventArgs e)
        => await (PediuAtualizarPeloCadastro?.Invoke() ?? Task.CompletedTask);

    private async void AoSalvar(object? r, RoutedEventArgs e)
        => await (PediuSalvar?.Invoke() ?? Task.CompletedTask);

    private async void AoPrazoExpirado(object? r, RoutedEventArgs e)
        => await (PediuPrazoExpirado?.Invoke() ?? Task.CompletedTask);

    private void AoVoltar(object? r, RoutedEventArgs e) => Close();
    
    /// <summary>
    /// F2 and F3 mirror the buttons' Click handlers; Handled stops the key reaching the focused
    /// cell TextBox.
    /// </summary>
    private async void AoPressionarTecla(object? a, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F2: e.Handled = true; await (PediuAtualizarPeloCadastro?.Invoke() ?? Task.CompletedTask); break;
            case Key.F3: e.Handled = true; await (PediuSalvar?.Invoke() ?? Task.CompletedTask); break;
            // Escape only closes, saving nothing, like Voltar.
            case Key.Escape: e.Handled = true; Close(); break;
        }
    }
    
}
