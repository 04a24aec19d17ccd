/*
 * Avalonia window that shows a given error message and closes itself when its handler is invoked.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Pdv.App.Views;

/// <summary>Janela exibida quando a aplicação não consegue iniciar.</summary>
public partial class JanelaDeErro : Window
{
    public JanelaDeErro()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so TextoDoErro exists before its text is
    /// set.
    /// </summary>
    public JanelaDeErro(string mensagem) : this()
    {
        TextoDoErro.Text = mensagem;
    }

    private void AoFechar(object remetente, RoutedEventArgs e)
    {
        Close();
    }
}
