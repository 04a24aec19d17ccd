/*
 * Builds, in code, the controls for three templates: a titled group with a list of info chips
 * (Build_2), a single chip (Build_4), and a product row with an optional thumbnail, description
 * and chips (Build_5). Every value shown comes from a path-only binding, so each tree reads its
 * data from the DataContext that Avalonia assigns to the template instance. Each chip list gets a
 * wrapping panel from a separate builder and builds one tree per item with the matching item
 * builder.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class OrcamentoWindow : Window
{
    private partial class XamlClosure_28
    {
        // Grupo com título e chips de informação dispostos em linhas que quebram.
        public static Control Build_2(IServiceProvider? services)
        {
            var painel = new StackPanel
            {
                Margin = new Thickness(0, 3, 0, 3),
                Spacing = 5
            };

            var titulo = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            // A path-only Binding resolves against the current DataContext, so the group item must
            // expose Titulo and Chips.
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            painel.Children.Add(titulo);

            // Both templates run again for each instance: every ItemsControl gets its own new
            // panel and every ChipInfo item its own new tree. The data-template arguments are
            // ignored because the chip tree binds through its DataContext.
            var chips = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => Build_3(services)),
                ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => Build_4(services))
            };
            chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
            painel.Children.Add(chips);

            return painel;
        }

        public static Panel Build_3(IServiceProvider? services)
        {
            // A default WrapPanel lays chips out left to right and starts a new line when the
            // width runs out.
            return new WrapPanel();
        }

        // Chip: rótulo pequeno e valor, ambos na cor do chip, sobre o fundo do chip.
        public static Control Build_4(IServiceProvider? services)
        {
            var borda = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 6, 3)
            };
            borda.Bind(Border.BackgroundProperty, new Binding("Fundo"));

            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            borda.Child = linha;

            var rotulo = new TextBlock
            {
                FontSize = 8.5,
                FontWeight = FontWeight.Bold,
                Opacity = 0.65,
                VerticalAlignment = VerticalAlignment.Center
            };
            rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            rotulo.Bind(TextBlock.ForegroundProperty, new Binding("Cor"));
            linha.Children.Add(rotulo);

            var valor = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
            valor.Bind(TextBlock.ForegroundProperty, new Binding("Cor"));
            linha.Children.Add(valor);

            return borda;
        }

        // Linha de produto: miniatura opcional, descrição e chips.
        public static Control Build_5(IServiceProvider? services)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(2, 4, 2, 4)
            };

            var moldura = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            };
            moldura.Bind(Visual.IsVisibleProperty, new Binding("TemImagem"));

            var imagem = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            imagem.Bind(Image.SourceProperty, new Binding("Imagem"));
            moldura.Child = imagem;
            grid.Children.Add(moldura);

            var detalhes = new StackPanel
            {
                Margin = new Thickness(0, 2, 0, 2),
                Spacing = 5
            };
            // Column 1 is the star column, so the details take the remaining width and the
            // description wraps within it.
            Grid.SetColumn(detalhes, 1);
            grid.Children.Add(detalhes);

            var descricao = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
            detalhes.Children.Add(descricao);

            var chips = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => Build_6(services)),
                ItemTemplate = new FuncDataTemplate<ChipInfo>((_, _) => (Control)Build_7(services))
            };
            chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
            detalhes.Children.Add(chips);

            return grid;
        }

        public static Panel Build_6(IServiceProvider? services)
        {
            return new WrapPanel();
        }
    }
}
