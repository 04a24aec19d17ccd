/*
 * Builds, in code rather than markup, the controls for a titled group of colored chips and for a
 * supplier row. CriarGrupoDeChips stacks a title over an ItemsControl that lays chips out in a
 * WrapPanel and draws each item with CriarChip. Every value comes from bindings resolved against
 * the inherited DataContext, so the group's object needs Titulo and Chips, and each chip's object
 * needs Fundo, Rotulo, Valor and Cor. CriarLinhaFornecedor binds Iniciais and Fornecedor.Nome and
 * takes its colors from application resources. The methods keep no state and return new controls
 * on every call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views {
    /// <summary>
    /// Venda em consignado: escolhe o fornecedor dono do estoque.
    /// </summary>
    public partial class ConsignadoWindow : Window
    {
        private static Control CriarGrupoDeChips()
        {
            var grupo = new StackPanel
            {
                Margin = new Thickness(0, 3, 0, 3),
                Spacing = 5
            };

            var titulo = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            // The ! indexer binds to the DataContext, so the title follows the group object's
            // Titulo property instead of holding fixed text.
            titulo[!TextBlock.TextProperty] = new Binding("Titulo");
            grupo.Children.Add(titulo);

            var chips = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(CriarPainelDeChips),
                ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => CriarChip())
            };
            chips[!ItemsControl.ItemsSourceProperty] = new Binding("Chips");
            grupo.Children.Add(chips);

            return grupo;
        }

        /// <summary>
        /// A WrapPanel moves chips onto a new line when the row runs out of width.
        /// </summary>
        private static Panel? CriarPainelDeChips() => new WrapPanel();

        private static Control CriarChip()
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 6, 3)
            };
            chip[!Border.BackgroundProperty] = new Binding("Fundo");

            var conteudo = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            chip.Child = conteudo;

            var rotulo = new TextBlock
            {
                FontSize = 8.5,
                FontWeight = FontWeight.Bold,
                Opacity = 0.65,
                VerticalAlignment = VerticalAlignment.Center
            };
            rotulo[!TextBlock.TextProperty] = new Binding("Rotulo");
            // The label and the value share Cor so they match. The smaller size and 0.65 opacity
            // make the label read as secondary.
            rotulo[!TextBlock.ForegroundProperty] = new Binding("Cor");
            conteudo.Children.Add(rotulo);

            var valor = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            valor[!TextBlock.TextProperty] = new Binding("Valor");
            valor[!TextBlock.ForegroundProperty] = new Binding("Cor");
            conteudo.Children.Add(valor);

            return chip;
        }

        private static Control CriarLinhaFornecedor()
        {
            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 2, 0, 2)
            };

            var avatar = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13)
            };
            // The brush is looked up by resource key from the avatar's position in the tree, so it
            // follows whatever PdvRosaSuave resolves to there.
            avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("PdvRosaSuave"));
            linha.Children.Add(avatar);

            var iniciais = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iniciais[!TextBlock.TextProperty] = new Binding("Iniciais");
            iniciais.Bind(TextBlock.ForegroundProperty, iniciais.GetResourceObservable("PdvMarcaRosa"));
            avatar.Child = iniciais;

            var nome = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The dotted path reads Nome from the nested Fornecedor object of the row's
            // DataContext.
            nome[!TextBlock.TextProperty] = new Binding("Fornecedor.Nome");
            linha.Children.Add(nome);

            return linha;
        }
    }
}
