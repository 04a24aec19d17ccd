using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Pdv.App.Teclado;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Tela do orçamento.
/// </summary>
public partial class OrcamentoWindow : Window
{
    /// <summary>
    /// Cadastra o cliente e, se a tela segue aberta e editável, devolve o foco
    /// ao campo do cliente.
    /// </summary>
    private async Task AoConfirmarAsync()
    {
        await Executar(CadastrarCliente);
        // Cadastrar can close the window or lock editing. Moving focus there would be pointless
        // then, so it is skipped.
        if (IsVisible && (Vm?.PodeEditar ?? false))
            CampoCliente.Focus();
    }

    /// <summary>
    /// Esc e as teclas de função mantidas pressionadas não repetem o atalho.
    /// </summary>
    private static void IgnorarAtalhoRepetido(object? sender, KeyEventArgs e)
    {
        // Only Esc and F1–F24 are filtered. A held-down letter or digit still repeats in the text
        // fields.
        var atalho = e.Key is >= Key.F1 and <= Key.F24 || e.Key == Key.Escape;
        if (atalho && TeclasPresas.EhRepeticao(e))
            e.Handled = true;
    }

    /// <summary>
    /// Ao digitar em quantidade, unitário ou total da entrada, repassa o texto ao
    /// modelo e recalcula o campo que depende dele.
    /// </summary>
    private void AcompanharCampoDeEntrada(TextBox campo)
    {
        campo.TextChanged += (_, _) =>
        {
            // TextChanged also fires when the model writes into the field. Only typing by the user
            // is passed on, so the model's own update does not come back and start a loop.
            if (!campo.IsKeyboardFocusWithin)
                return;
            var vm = Vm;
            if (vm == null || !vm.PodeEditar || !vm.TemProdutoEntrada)
                return;

            if (campo == CampoQtd)
            {
                vm.QuantidadeEntrada = campo.Text ?? "";
                vm.RecalcularTotalEntrada();
            }
            else if (campo == CampoUnitario)
            {
                vm.UnitarioEntrada = campo.Text ?? "";
                vm.RecalcularTotalEntrada();
            }
            else
            {
                // A typed total recalculates the unit price instead of the total. Passing false is
                // what keeps the two fields from recalculating each other in a loop.
                vm.TotalEntrada = campo.Text ?? "";
                vm.RecalcularUnitarioEntrada(false);
            }
        };
    }

    public async Task ConfirmarAsync(bool whatsApp)
    {
        await Executar(() => Confirmar?.Invoke(whatsApp) ?? Task.CompletedTask);
        // Runs after every confirmation, whatever the result, so focus lands on the field tied to
        // any error.
        FocarPeloErro();
    }

    private async void AoClicarAcao(object? sender, RoutedEventArgs e)
    {
        await ComCelulaAplicadaAsync(() => ExecutarAcaoAsync(sender));
    }

    /// <summary>A ação do botão do topo clicado: importar ou sincronizar.</summary>
    private Task ExecutarAcaoAsync(object? botao) =>
        Executar(botao == BotaoImportar ? Importar : botao == BotaoSincronizar ? Sincronizar : null);

    /// <summary>
    /// Remove o item da linha do botão e devolve o foco ao campo do produto.
    /// </summary>
    private async void AoClicarRemoverItem(object? s, RoutedEventArgs e)
    {
        if (Vm?.PodeEditar != true || s is not Control { DataContext: ItemOrcamentoTela item })
            return;

        // With no Remover handler the item is removed only from the model. With one, the removal
        // goes through Executar like the other actions.
        if (Remover == null)
            Vm.Remover(item);
        else
            await Executar(() => Remover(item));
        CampoProduto.Focus();
    }

    /// <summary>
    /// Aplica primeiro a célula da lista que está em edição; se isso abrir um
    /// diálogo, fechar a tela ou travar a edição, a ação não roda. Ao fim o foco
    /// volta à célula.
    /// </summary>
    private async Task ComCelulaAplicadaAsync(Func<Task> acao)
    {
        if (Travada || _modalAberto)
            return;

        // The cell is found by keyboard focus, so it has to be looked up before EditarCampo runs.
        // Later focus moves would hide which item and which field were being edited.
        var celula = ListaItens.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(t => t.IsKeyboardFocusWithin && t.DataContext is ItemOrcamentoTela);
        var item = celula?.DataContext as ItemOrcamentoTela;
        var desconto = celula?.Classes.Contains("descontoItem") ?? false;

        if (celula != null && (Vm?.PodeEditar ?? false))
        {
            // The open-dialog count is taken before the edit. A different count afterwards means
            // the edit opened or closed a dialog, and then the action must not run.
            var modais = DialogoModal.ModaisJaAbertos(this);
            await EditarCampo(celula, desconto);
            // The action is cancelled if the window closed or editing got locked during the edit.
            // The focus still goes back to the cell.
            if (DialogoModal.ModaisJaAbertos(this) != modais || !IsVisible || Vm?.PodeEditar != true)
            {
                VoltarACelula(item, desconto);
                return;
            }
        }

        await acao();
        VoltarACelula(item, desconto);
    }

    /// <summary>
    /// Linha com o círculo das iniciais e o nome ao lado.
    /// </summary>
    private static Control CriarLinhaDeCliente()
    {
        var iniciais = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        iniciais.Bind(TextBlock.TextProperty, new Binding("Iniciais"));
        // Bound through the resource observable, so the color follows theme changes after the
        // control is created.
        iniciais.Bind(TextBlock.ForegroundProperty, iniciais.GetResourceObservable("PdvMarcaRosa"));

        var circulo = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Child = iniciais,
        };
        circulo.Bind(Border.BackgroundProperty, circulo.GetResourceObservable("PdvRosaSuave"));

        var nome = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nome.Bind(TextBlock.TextProperty, new Binding("Cliente.Nome"));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 2, 0, 2),
            Children = { circulo, nome },
        };
    }
}
