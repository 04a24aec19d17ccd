using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Janela do botão Configuração. Fora de campo de texto, Enter confirma os
/// parâmetros; Esc descarta.
/// </summary>
public partial class ConfiguracaoWindow : Window
{
    /// <summary>Diz se o Enter confirma a janela: no combo já aberto deixa a tecla
    /// para confirmar/fechar a lista.</summary>
    private static bool EngoleOEnter(object? origem) =>
        origem is ComboBox cb ? !cb.IsDropDownOpen : origem is Button;

    /// <summary>Abre a escolha do caixa e devolve o número escolhido
    /// (null se não escolheu nenhum).</summary>
    public Func<Window, Task<int?>>? SelecionarCaixa { get; set; }

    private async void AoSelecionarCaixa(object? remetente, RoutedEventArgs e)
    {
        if (SelecionarCaixa is null) return;
        int? num = await SelecionarCaixa(this);
        // Zero, negative or null means no register was picked, so NumCaixa keeps its value.
        if (num is > 0 && DataContext is ConfiguracaoViewModel vm)
            vm.NumCaixa = num.Value.ToString();
    }

    /// <summary>Impede a janela de fechar pelo X ou Alt+F4 no meio de um teste
    /// da balança, para o leitor isolado não ficar aberto.</summary>
    private void AoFechando(object? a, WindowClosingEventArgs e)
    {
        // Fechar pelo código (Confirmar) não é barrado.
        if (e.IsProgrammatic || e.CloseReason != WindowCloseReason.WindowClosing) return;

        // Only a user close is cancelled while TestandoBalanca is true.
        if (DataContext is ConfiguracaoViewModel { TestandoBalanca: true })
            e.Cancel = true;
    }

    private void AoSoltarTecla(object? a, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        (DataContext as ConfiguracaoViewModel)?.CancelarCommand.Execute(null);
        // Marked handled even without a view model so Esc goes no further.
        e.Handled = true;
    }

    private void AoTeclarTunel(object? a, KeyEventArgs e)
    {
        // The Enter handler only fires for a Button or a ComboBox whose list is closed; in an open
        // list Enter is left to pick the item, and in text fields it passes through.
        if (e.Key != Key.Enter || !EngoleOEnter(e.Source)) return;
        // Handled is set before the repeat check so a held Enter is still swallowed and never
        // reaches the focused button as a click.
        e.Handled = true;
        if (TeclasPresas.EhRepeticao(e)) return;

        if (DataContext is ConfiguracaoViewModel vm && vm.ConfirmarCommand.CanExecute(null))
            vm.ConfirmarCommand.Execute(null);
    }
}
