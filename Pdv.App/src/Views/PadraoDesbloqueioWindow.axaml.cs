using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pdv.App.Teclado;
using Pdv.Perifericos;

namespace Pdv.App.Views;

/// <summary>
/// Janela que pede a senha de padrão de desbloqueio do aparelho. O operador liga os nove pontos
/// na ordem do padrão, pelo desenho ou pelas teclas 1 a 9, e confirma. Quem chama a janela
/// recebe o padrão e decide o que fazer com ele.
/// </summary>
public partial class PadraoDesbloqueioWindow : Window
{
    public const string MsgMinimo = "Ligue pelo menos 2 pontos.";

    public PadraoDesbloqueioWindow()
    {
        InitializeComponent();

        Grade.PropertyChanged += (_, e) =>
        {
            if (e.Property == GradePadraoDesbloqueio.PadraoProperty) Atualizar();
        };
        // Sets the label and button for the initial, possibly preloaded, pattern, since no change
        // event has fired yet.
        Atualizar();

        // O teclado também desenha: 1 a 9 marcam o ponto, Backspace tira o último,
        // Delete limpa, Enter usa o padrão e Esc volta sem ele.
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // Posted so activation and focus happen after the window is shown. Otherwise the grid
            // might not have focus when the first key arrives.
            Activate();
            Grade.Focus();
        });
        // Tunnel routing lets the window see each key before the focused grid does. Keys it marks
        // as handled never reach the grid.
        AddHandler(InputElement.KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel, false);
    }

    /// <summary>
    /// Abre a janela (modal sob <paramref name="dono"/>) e devolve o padrão escolhido no formato
    /// <c>A-B-C</c> — ou <c>null</c> se o operador desistiu. Se <paramref name="senhaAtual"/>
    /// já for um padrão, ele vem pronto no desenho.
    /// </summary>
    public static async Task<string?> PedirAsync(Window dono, string senhaAtual)
    {
        var janela = new PadraoDesbloqueioWindow();

        var padrao = PadraoDesbloqueio.Ler(senhaAtual);
        // If senhaAtual does not read as a pattern, the grid starts empty.
        if (padrao is not null)
            janela.Grade.Padrao = PadraoDesbloqueio.Formatar(padrao);

        return await DialogoModal.MostrarAsync<string>(janela, dono);
    }

    /// <summary>Mapeia as teclas 1 a 9 (da linha de cima ou do teclado numérico) no ponto 1..9.</summary>
    internal static int? PontoDaTecla(Key tecla) => tecla switch
    {
        >= Key.D1 and <= Key.D9 => tecla - Key.D1 + 1,    // de cima da alfanumérica
        >= Key.NumPad1 and <= Key.NumPad9 => tecla - Key.NumPad1 + 1, // do teclado numérico
        _ => null,
    };

    private void AoTeclar(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Closing with no result makes PedirAsync return null.
            Close();
            return;
        }
        // Escape is checked before this so it still closes with modifiers held. Ctrl, Alt or Meta
        // combined with a digit must not add a point.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return;

        if (PontoDaTecla(e.Key) is { } ponto)
        {
            e.Handled = true;
            Grade.Acrescentar(ponto);
            return;
        }
        switch (e.Key)
        {
            case Key.Back:
                e.Handled = true;
                Grade.TirarUltimo();
                break;
            case Key.Delete:
                e.Handled = true;
                Grade.Limpar();
                break;
            case Key.Enter:
                // Enter usa o padrão; a repetição de uma tecla presa não conta.
                e.Handled = true;
                if (!TeclasPresas.EhRepeticao(e)) Usar();
                break;
        }
    }

    private void Atualizar()
    {
        var pontos = Grade.Pontos;
        var temPadrao = pontos.Count >= 2;
        BotaoUsar.IsEnabled = temPadrao;
        TextoPadrao.Text = temPadrao
            ? $"Padrão: {string.Join(" - ", pontos)}"
            : MsgMinimo;
        TextoPadrao.Classes.Set("vazio", !temPadrao);
        // Any change to the pattern ends a previous warning.
        TextoPadrao.Classes.Set("alerta", false);
    }

    private void Usar()
    {
        var pontos = Grade.Pontos;
        // Enter calls this even while BotaoUsar is disabled, so the two-point minimum is checked
        // again here.
        if (pontos.Count < 2)
        {
            // The warning style lasts until the next change to the pattern, because Atualizar
            // always clears it.
            TextoPadrao.Classes.Set("alerta", true);
            return;
        }
        Close(PadraoDesbloqueio.Formatar(pontos));
    }

    private void AoUsar(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Usar();

    private void AoLimpar(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Grade.Limpar();
        Grade.Focus();
    }

    private void AoVoltar(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
