/*
 * Builds, entirely in code, the card that shows one product in this window and lets the user
 * change its quantity. Every visible value is a binding path ("Nome", "PrecoTexto",
 * "QuantidadeTexto" and so on) resolved against whatever DataContext the card inherits, so one
 * card tree can serve any item. Clicks and quantity edits are routed to the window's instance
 * handlers. Theme colours come from named resources through VincularRecurso, while CriarEtiqueta
 * builds the small bound labels used in the details column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Pdv.App.Views
{
    public partial class ProdutosFavoritosWindow : Window
    {
        /// <summary>
        /// Each call returns a fresh tree with its Border as the root and sets no DataContext, so
        /// the caller must supply one. It is an instance method because it subscribes the window's
        /// own handlers; a static version could not reference them.
        /// </summary>
        private Control CriarCardProduto()
        {
            var card = new Border
            {
                Height = 176,
                Margin = new Thickness(0, 0, 10, 10)
            };
            card.Classes.Add("cardProduto");
            // The "selecionado" style class is added or removed as the bound Selecionado value
            // changes, so styles targeting .cardProduto.selecionado only apply to selected items.
            card.BindClass("selecionado", new Binding("Selecionado"), null);

            // Row 0 takes all height left after the fixed 42-pixel footer row: with the card's
            // 176-pixel height, that leaves 134 pixels for the product area before borders and
            // padding.
            var grade = new Grid { RowDefinitions = new RowDefinitions("*,42") };
            card.Child = grade;

            // The whole upper area is a Button wired to the same handler as the "+" button, so
            // clicking anywhere on the product adds one more step of quantity.
            var areaProduto = new Button();
            Grid.SetRow(areaProduto, 0);
            areaProduto.Classes.Add("areaProduto");
            areaProduto.Click += AoIncrementarProduto;
            grade.Children.Add(areaProduto);

            // The 78-pixel first column matches the photo frame's width, so the details column
            // starts right after the frame plus the 10-pixel spacing.
            var conteudo = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("78,*"),
                ColumnSpacing = 10
            };
            areaProduto.Content = conteudo;

            var moldura = new Border
            {
                Width = 78,
                Height = 88,
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Top
            };
            // The background follows the "PdvPainelInterno" resource live instead of copying a
            // brush once, so a theme change repaints the frame.
            VincularRecurso(moldura, Border.BackgroundProperty, "PdvPainelInterno");
            conteudo.Children.Add(moldura);

            // Photo and placeholder share one grid cell; TemFoto and SemFoto decide which is
            // shown, so the view model must keep them opposite or both overlap.
            var areaFoto = new Grid();
            moldura.Child = areaFoto;

            var foto = new Image { Stretch = Stretch.UniformToFill };
            foto.Bind(Image.SourceProperty, new Binding("Foto"));
            foto.Bind(Visual.IsVisibleProperty, new Binding("TemFoto"));
            areaFoto.Children.Add(foto);

            var semFoto = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 4
            };
            semFoto.Bind(Visual.IsVisibleProperty, new Binding("SemFoto"));
            areaFoto.Children.Add(semFoto);

            var iniciais = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            iniciais.Bind(TextBlock.TextProperty, new Binding("Iniciais"));
            VincularRecurso(iniciais, TextBlock.ForegroundProperty, "MarcaSecundaria");
            semFoto.Children.Add(iniciais);

            var rotuloSemFoto = new TextBlock
            {
                Text = "SEM FOTO",
                FontSize = 8,
                FontWeight = FontWeight.Bold
            };
            VincularRecurso(rotuloSemFoto, TextBlock.ForegroundProperty, "PdvRotulo");
            semFoto.Children.Add(rotuloSemFoto);

            // Rows are name, tags, brand and prices; the star row absorbs free space so the prices
            // stay pinned to the bottom even when the brand is hidden.
            var detalhes = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
            Grid.SetColumn(detalhes, 1);
            conteudo.Children.Add(detalhes);

            var nome = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 38
            };
            nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
            detalhes.Children.Add(nome);

            var etiquetas = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetRow(etiquetas, 1);
            etiquetas.Children.Add(CriarEtiqueta("Codigo"));
            etiquetas.Children.Add(CriarEtiqueta("Unidade"));
            detalhes.Children.Add(etiquetas);

            var descricao = new TextBlock
            {
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(descricao, 2);
            descricao.Bind(TextBlock.TextProperty, new Binding("Marca"));
            VincularRecurso(descricao, TextBlock.ForegroundProperty, "PdvTextoSuave");
            // When TemMarca is false the brand text collapses, but its star row still reserves the
            // gap above the prices.
            descricao.Bind(Visual.IsVisibleProperty, new Binding("TemMarca"));
            detalhes.Children.Add(descricao);

            var precos = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetRow(precos, 3);
            detalhes.Children.Add(precos);

            var preco = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold
            };
            preco.Bind(TextBlock.TextProperty, new Binding("PrecoTexto"));
            VincularRecurso(preco, TextBlock.ForegroundProperty, "PdvSucesso");
            precos.Children.Add(preco);

            // The badge uses fixed ARGB literals rather than theme resources, so its colours stay
            // the same in every theme.
            var seloPromocao = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFDCFCE7u),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "PROMO",
                    FontSize = 8.5,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(0xFF15803Du)
                }
            };
            seloPromocao.Bind(Visual.IsVisibleProperty, new Binding("EmPromocao"));
            precos.Children.Add(seloPromocao);

            var precoAnterior = new TextBlock
            {
                FontSize = 9.5,
                TextDecorations = TextDecorations.Strikethrough,
                VerticalAlignment = VerticalAlignment.Center
            };
            precoAnterior.Bind(TextBlock.TextProperty, new Binding("PrecoAnteriorTexto"));
            VincularRecurso(precoAnterior, TextBlock.ForegroundProperty, "PdvRotulo");
            // Bound to the same EmPromocao flag as the badge, so the struck-through old price and
            // the PROMO badge always appear or hide together.
            precoAnterior.Bind(Visual.IsVisibleProperty, new Binding("EmPromocao"));
            precos.Children.Add(precoAnterior);

            var rodape = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(8, 5, 8, 5)
            };
            Grid.SetRow(rodape, 1);
            VincularRecurso(rodape, Border.BorderBrushProperty, "PdvBorda");
            grade.Children.Add(rodape);

            // Columns hold minus, quantity, subtotal and plus; the star column gives the subtotal
            // whatever width remains and trims it with an ellipsis when it runs out.
            var controles = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                ColumnSpacing = 5
            };
            rodape.Child = controles;

            var botaoMenos = new Button
            {
                Content = "−",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            botaoMenos.Classes.Add("passo");
            botaoMenos.Classes.Add("passoMenos");
            // Minus is enabled only while Selecionado is true; plus has no such binding and stays
            // enabled.
            botaoMenos.Bind(InputElement.IsEnabledProperty, new Binding("Selecionado"));
            ToolTip.SetTip(botaoMenos, "Diminuir quantidade");
            botaoMenos.Click += AoDiminuirProduto;
            controles.Children.Add(botaoMenos);

            var quantidade = new TextBox
            {
                Width = 64,
                Height = 30,
                Padding = new Thickness(5, 2, 5, 2),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 11.5
            };
            Grid.SetColumn(quantidade, 1);
            // OneWay means typing never writes back to QuantidadeTexto; the typed text is read by
            // the LostFocus and KeyDown handlers instead, and any later change of QuantidadeTexto
            // overwrites what is in the box.
            quantidade.Bind(TextBox.TextProperty, new Binding("QuantidadeTexto") { Mode = BindingMode.OneWay });
            ToolTip.SetTip(quantidade, "Quantidade (até 3 casas decimais)");
            quantidade.LostFocus += AoEditarQuantidade;
            quantidade.KeyDown += AoTeclarQuantidade;
            controles.Children.Add(quantidade);

            var subtotal = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(subtotal, 2);
            subtotal.Bind(TextBlock.TextProperty, new Binding("SubtotalTexto"));
            controles.Children.Add(subtotal);

            var botaoMais = new Button
            {
                Content = "+",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(botaoMais, 3);
            botaoMais.Classes.Add("passo");
            botaoMais.Classes.Add("passoMais");
            ToolTip.SetTip(botaoMais, "Aumentar quantidade");
            // Shares AoIncrementarProduto with the product area, so both paths reach the same
            // increment logic.
            botaoMais.Click += AoIncrementarProduto;
            controles.Children.Add(botaoMais);

            return card;
        }

        /// <summary>
        /// Binds the label's text to the given path, for example "Codigo" or "Unidade", and colours
        /// it with the "PdvRotulo" resource.
        /// </summary>
        private static TextBlock CriarEtiqueta(string caminho)
        {
            var etiqueta = new TextBlock
            {
                FontSize = 9.5,
                FontWeight = FontWeight.Bold
            };
            etiqueta.Bind(TextBlock.TextProperty, new Binding(caminho));
            VincularRecurso(etiqueta, TextBlock.ForegroundProperty, "PdvRotulo");
            return etiqueta;
        }

        /// <summary>
        /// GetResourceObservable searches for the key starting at the target control and emits a
        /// new value whenever the resolved resource changes. The binding therefore still works when
        /// the control is built before it joins the window's tree, and it follows later theme
        /// switches.
        /// </summary>
        private static void VincularRecurso(Control alvo, AvaloniaProperty propriedade, string chave)
        {
            alvo.Bind(propriedade, alvo.GetResourceObservable(chave));
        }
    }
}
