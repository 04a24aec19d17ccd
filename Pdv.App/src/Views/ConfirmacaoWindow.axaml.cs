/*
 * Asks a yes/no question in a modal window and returns the answer: PerguntarAsync fills the texts
 * and optional icon, then awaits DialogoModal.MostrarAsync until Enter, Escape or a button closes
 * the window.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Pdv.App.Teclado;

namespace Pdv.App.Views;

public partial class ConfirmacaoWindow : Window
{
    public ConfirmacaoWindow()
    {
        InitializeComponent();
        Opened += (_, _) => BotaoSim.Focus();
        // Tunnel routing lets the window catch Enter and Escape before the focused control does;
        // Enter closes with true and Escape with false.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key is not (Key.Return or Key.Escape)) return;
            e.Handled = true;
            // Key events flagged as repeats stay handled but don't close the window.
            if (TeclasPresas.EhRepeticao(e)) return;
            Close(e.Key == Key.Return);
        }, RoutingStrategies.Tunnel);
    }

    private void AoConfirmar(object? r, RoutedEventArgs e) { Close(true); }
    private void AoNegar(object? r, RoutedEventArgs e) { Close(false); }

    public static async Task<bool> PerguntarAsync(Window dono, string titulo, string mensagem, string? iconeData = null)
    {
        var janela = new ConfirmacaoWindow();
        janela.Titulo.Text = titulo;
        janela.Mensagem.Text = mensagem;
        if (iconeData != null)
        {
            janela.Icone.Data = Geometry.Parse(iconeData);
            janela.Icone.IsVisible = true;
        }
        return await DialogoModal.MostrarAsync<bool>(janela, dono);
    }
}
