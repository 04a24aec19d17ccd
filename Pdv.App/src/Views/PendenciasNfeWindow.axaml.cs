using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class PendenciasNfeWindow : Window
{
    public PendenciasNfeWindow()
    {
        InitializeComponent();

        // Posted rather than run inline so the list items already have containers when focus is
        // placed; ContainerFromIndex returns null before layout.
        Opened += (_, _) => Dispatcher.UIThread.Post(FocarEscolhida);
        Lista.SelectionChanged += (_, _) => AtualizarBotao();
        // Tunnel routing lets the window see Escape and Enter before the focused ListBoxItem does,
        // so the list never consumes Enter and Escape works whatever has focus.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    Close(null);
                    return;

                case Key.Enter:
                    e.Handled = true;
                    // An item without Alvo leaves the window open, matching the disabled button.
                    IrAoCampoDaEscolhida();
                    return;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Traz a janela para a frente e põe o foco na pendência selecionada
    /// (a primeira, se nenhuma veio escolhida), para o Enter já agir sobre ela.
    /// </summary>
    private void FocarEscolhida()
    {
        Activate();
        if (Lista.ItemCount > 0)
        {
            Lista.SelectedIndex = Lista.SelectedIndex < 0 ? 0 : Lista.SelectedIndex;
            Lista.ContainerFromIndex(Lista.SelectedIndex)?.Focus();
        }
        else
        {
            // With an empty list nothing else can take focus, so the window itself must be
            // focusable or Escape would have no target.
            Focusable = true;
            Focus();
        }

        AtualizarBotao();
    }

    /// <summary>
    /// "IR AO CAMPO" só faz sentido quando a pendência na seleção traz um
    /// alvo. Desabilitado, dá para ver na hora que clicar não faz nada — em
    /// vez do botão aceitar o clique e fechar a janela sem movimento algum.
    /// </summary>
    private void AtualizarBotao()
    {
        BotaoIrAoCampo.IsEnabled = (Lista.SelectedItem as PendenciaTela)?.Alvo is not null;
    }

    private void IrAoCampoDaEscolhida()
    {
        if ((Lista.SelectedItem as PendenciaTela)?.Alvo is { } alvo)
        {
            Close(alvo);
        }
    }

    private void AoIrAoCampo(object? remetente, RoutedEventArgs e)
    {
        IrAoCampoDaEscolhida();
    }

    private void AoIrAoCampoDaLinha(object? remetente, RoutedEventArgs e)
    {
        // Uses the row's own item, not the selection, because the row button is not focusable and
        // clicking it may not change the selection.
        if (remetente is Control { DataContext: PendenciaTela { Alvo: { } alvo } })
        {
            Close(alvo);
        }
    }

    private void AoVoltar(object? remetente, RoutedEventArgs e)
    {
        Close(null);
    }

    /// <summary>
    /// Returns the chosen field's Alvo, or null when the operator goes back.
    /// </summary>
    public static async Task<AlvoPendencia?> MostrarAsync(
        Window dono,
        string titulo,
        string orientacao,
        IReadOnlyList<PendenciaTela> pendencias,
        PendenciaTela? escolhida = null)
    {
        var janela = new PendenciasNfeWindow();
        janela.Titulo.Text = titulo;
        janela.Orientacao.Text = orientacao;
        janela.Lista.ItemsSource = pendencias;

        if (escolhida is not null)
        {
            // A pendência escolhida vem selecionada, para o operador não ter
            // de procurar na lista.
            janela.Lista.SelectedItem = escolhida;
        }

        return await DialogoModal.MostrarAsync<AlvoPendencia>(janela, dono);
    }
}
