using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Pdv.App.Views;

/// <summary>
/// Dialogo do limite de credito: nao foi possivel consultar o limite de credito do
/// cliente. O operador escolhe: voltar, tentar de novo ou liberar com permissao do
/// fiscal. Resultado em <see cref="PerguntarAsync"/>.
/// </summary>
public partial class LimiteCreditoWindow : Window
{
    public LimiteCreditoWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        KeyDown += AoTeclar;
    }

    /// <summary>
    /// Initial focus goes to the supervisor release button, so pressing Enter or Space right after
    /// opening releases the sale with the supervisor; Esc reaches Voltar through IsCancel.
    /// </summary>
    private void AoAbrir(object? r, EventArgs e) => BotaoFiscal.Focus();

    private void AoTeclar(object? r, KeyEventArgs e)
    {
        // Only F2 and F3 are handled here; marking them Handled keeps the key from also reaching
        // controls or the owner window after Close.
        switch (e.Key)
        {
            case Key.F2:
                e.Handled = true;
                Close(OpcaoLimiteCredito.TentarNovamente);
                return;
            case Key.F3:
                e.Handled = true;
                Close(OpcaoLimiteCredito.LiberarComFiscal);
                return;
        }
    }

    private void AoVoltar(object? r, RoutedEventArgs e) => Close(OpcaoLimiteCredito.Voltar);

    private void AoTentarNovamente(object? r, RoutedEventArgs e) =>
        Close(OpcaoLimiteCredito.TentarNovamente);

    private void AoLiberarFiscal(object? r, RoutedEventArgs e) =>
        Close(OpcaoLimiteCredito.LiberarComFiscal);

    /// <summary>Exibe o dialogo e retorna qual opcao o operador escolheu.</summary>
    public static async Task<OpcaoLimiteCredito> PerguntarAsync(Window dono)
    {
        var janela = new LimiteCreditoWindow();
        // Awaits until one of the Close calls supplies the chosen option.
        return await DialogoModal.MostrarAsync<OpcaoLimiteCredito>(janela, dono);
    }
}
