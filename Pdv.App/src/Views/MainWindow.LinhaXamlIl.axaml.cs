/*
 * Builds the visual tree for one item row of the main window's list: a bordered 13-column grid
 * with read-only cells, two editable text boxes, a delete button and a full-width strike line.
 * Most values come from compiled bindings on the row's own DataContext. Some cells take their
 * visibility instead from the enclosing Window's DataContext cast to VendaViewModel, and colours
 * come from dynamic resources looked up by key. The local helpers build each binding path, then
 * set the context's ProvideTargetProperty around ProvideValue. Focus and click events go to
 * handlers on the MainWindow taken from the context's root object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Pdv.App.ViewModels;
namespace Pdv.App.Views;
public partial class MainWindow : Window
{
    private partial class XamlClosure_26
    {
        /// <summary>
        /// Returns the row's root Border. The context built from the service provider serves as the
        /// ProvideValue context for every binding and resource, and gives the window whose methods
        /// become the event handlers.
        /// </summary>
        public static object Build_5(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
            MainWindow janela = context.RootObject;
            // Including Bubble means each handler also receives these events when they are raised
            // on a descendant of the control they are attached to, not only on the control itself.
            RoutingStrategies estrategias = RoutingStrategies.Direct | RoutingStrategies.Bubble;

            // One-step path from the element's own DataContext, read through an
            // INotifyPropertyChanged accessor, so the target updates whenever that property raises
            // a change notification.
            CompiledBindingExtension Ligacao(IPropertyInfo propriedade) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(propriedade, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // Same path as Ligacao, but Not() inverts the boolean result: a source value of true
            // reaches the target as false.
            CompiledBindingExtension LigacaoNegada(IPropertyInfo propriedade) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Not()
                    .Property(propriedade, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // Walks up to the first Window ancestor (level 0), reads its DataContext through the
            // Avalonia property accessor, casts it to VendaViewModel and reads the given property
            // there. A single sale-level value can therefore show or hide the same cell in every
            // row.
            CompiledBindingExtension LigacaoDaVenda(IPropertyInfo propriedade) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(Window), 0)
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<VendaViewModel>()
                    .Property(propriedade, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // alvo is either an AvaloniaProperty or a "class:<name>" string. It is set only for
            // the duration of ProvideValue and cleared afterwards, so the next extension does not
            // see a stale target.
            CompiledBinding Prover(CompiledBindingExtension extensao, object alvo)
            {
                context.ProvideTargetProperty = alvo;
                CompiledBinding ligacao = extensao.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return ligacao;
            }

            void Vincular(AvaloniaObject alvo, AvaloniaProperty propriedade, CompiledBindingExtension extensao)
            {
                alvo.Bind(propriedade, Prover(extensao, propriedade));
            }

            void VincularClasse(StyledElement alvo, string classe, CompiledBindingExtension extensao)
            {
                // The "class:" prefix marks a class target. BindClass adds the class while the
                // bound value is true and removes it when it is false.
                StyledElementExtensions.BindClass(alvo, classe, Prover(extensao, "class:" + classe), null);
            }

            // DynamicResourceExtension yields a binding that follows the resource key, so the
            // brush changes if the resource behind the key is replaced while the row is alive.
            void VincularRecurso(AvaloniaObject alvo, AvaloniaProperty propriedade, string chave)
            {
                context.ProvideTargetProperty = propriedade;
                BindingBase recurso = new DynamicResourceExtension(chave).ProvideValue(context);
                context.ProvideTargetProperty = null;
                alvo.Bind(propriedade, recurso);
            }

            // Row container: only the bottom edge gets a 1-pixel border in the PdvBorda brush,
            // which acts as the separator between rows.
            Border linha = new Border();
            linha.Classes.Add("linha");
            VincularClasse(linha, "par", Ligacao(XamlIlHelpers.udh()));
            linha.Padding = new Thickness(14, 10, 14, 10);
            VincularRecurso(linha, Border.BorderBrushProperty, "PdvBorda");
            linha.BorderThickness = new Thickness(0, 0, 0, 1);

            Grid grade = new Grid();
            linha.Child = grade;
            // Columns 0–12 hold, in order: number, code, barcode, product, three text cells,
            // quantity, column 8, price, discount, total and delete. Only column 3 is star-sized,
            // so the product takes the width left over after the fixed-width cells.
            grade.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto");
            // This style sits in the grid's Styles, so it reaches every TextBlock and Button in
            // the grid's subtree, including those nested inside the product cell. A value set
            // locally on a control, as on coluna8, still takes precedence.
            Style centralizar = new Style
            {
                Selector = Selectors.Or(
                    Selectors.OfType(null, typeof(TextBlock)),
                    Selectors.OfType(null, typeof(Button)))
            };
            centralizar.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            grade.Styles.Add(centralizar);

            // No Grid.SetColumn call here, so the number cell stays in the default column 0.
            TextBlock numero = new TextBlock();
            grade.Children.Add(numero);
            numero.Classes.Add("num");
            Vincular(numero, TextBlock.TextProperty, Ligacao(XamlIlHelpers.udk()));
            numero.Width = 34;
            VincularRecurso(numero, TextBlock.ForegroundProperty, "PdvRotulo");
            numero.FontSize = 13;

            TextBlock codigo = new TextBlock();
            grade.Children.Add(codigo);
            Grid.SetColumn(codigo, 1);
            codigo.Classes.Add("num");
            Vincular(codigo, TextBlock.TextProperty, Ligacao(XamlIlHelpers.udn()));
            codigo.Width = 86;
            VincularRecurso(codigo, TextBlock.ForegroundProperty, "PdvRotulo");
            codigo.FontSize = 13;
            codigo.TextTrimming = TextTrimming.CharacterEllipsis;
            // Visibility comes from the sale, not the item. When it is false, the cell is hidden
            // in every row and its Auto column shrinks to zero width. The same pattern applies to
            // columns 2, 4, 5, 6, 8 and 10.
            Vincular(codigo, Visual.IsVisibleProperty, LigacaoDaVenda(XamlIlHelpers.ubt()));

            TextBlock codigoBarras = new TextBlock();
            grade.Children.Add(codigoBarras);
            Grid.SetColumn(codigoBarras, 2);
            codigoBarras.Classes.Add("num");
            Vincular(codigoBarras, TextBlock.TextProperty, Ligacao(XamlIlHelpers.udq()));
            codigoBarras.Width = 116;
            VincularRecurso(codigoBarras, TextBlock.ForegroundProperty, "PdvRotulo");
            codigoBarras.FontSize = 13;
            codigoBarras.TextTrimming = TextTrimming.CharacterEllipsis;
            Vincular(codigoBarras, Visual.IsVisibleProperty, LigacaoDaVenda(XamlIlHelpers.ubv()));

            // Nested two-column grid: a thumbnail sized to its content on the left, and the name
            // and badge stack filling the rest. The right margin keeps 10 pixels between the
            // product cell and column 4.
            Grid produto = new Grid();
            grade.Children.Add(produto);
            Grid.SetColumn(produto, 3);
            produto.ColumnDefinitions = new ColumnDefinitions("Auto,*");
            produto.Margin = new Thickness(0, 0, 10, 0);

            Border moldura = new Border();
            produto.Children.Add(moldura);
            moldura.Width = 28;
            moldura.Height = 28;
            moldura.CornerRadius = new CornerRadius(5);
            // Clipping keeps the UniformToFill image from drawing outside the 28×28 frame.
            moldura.ClipToBounds = true;
            moldura.VerticalAlignment = VerticalAlignment.Center;
            moldura.Margin = new Thickness(0, 0, 8, 0);
            Vincular(moldura, Visual.IsVisibleProperty, Ligacao(XamlIlHelpers.uds()));

            Image foto = new Image();
            moldura.Child = foto;
            Vincular(foto, Image.SourceProperty, Ligacao(XamlIlHelpers.udu()));
            // UniformToFill scales the image until it covers the whole frame and crops the
            // overflow. For example, a 56×28 source becomes 56×28 drawn into 28×28, so half its
            // width is cut off.
            foto.Stretch = Stretch.UniformToFill;

            StackPanel descricao = new StackPanel();
            produto.Children.Add(descricao);
            Grid.SetColumn(descricao, 1);
            descricao.VerticalAlignment = VerticalAlignment.Center;
            descricao.Spacing = 3;

            TextBlock nome = new TextBlock();
            descricao.Children.Add(nome);
            Vincular(nome, TextBlock.TextProperty, Ligacao(XamlIlHelpers.udx()));
            nome.FontSize = 15;
            VincularRecurso(nome, TextBlock.ForegroundProperty, "PdvTextoSuave");
            nome.TextTrimming = TextTrimming.CharacterEllipsis;

            // Badge under the product name. Its visibility and text are bound separately (udz and
            // uec), and its tooltip is fixed text.
            Border selo = new Border();
            descricao.Children.Add(selo);
            VincularRecurso(selo, Border.BackgroundProperty, "MarcaSuave");
            selo.CornerRadius = new CornerRadius(4);
            selo.Padding = new Thickness(6, 1, 6, 1);
            selo.HorizontalAlignment = HorizontalAlignment.Left;
            Vincular(selo, Visual.IsVisibleProperty, Ligacao(XamlIlHelpers.udz()));
            ToolTip.SetTip(selo, "Item importado deste documento");

            TextBlock textoSelo = new TextBlock();
            selo.Child = textoSelo;
            Vincular(textoSelo, TextBlock.TextProperty, Ligacao(XamlIlHelpers.uec()));
            textoSelo.FontSize = 9;
            textoSelo.FontWeight = FontWeight.Bold;
            textoSelo.LetterSpacing = 0.4;
            VincularRecurso(textoSelo, TextBlock.ForegroundProperty, "MarcaSecundaria");

            TextBlock coluna4 = new TextBlock();
            grade.Children.Add(coluna4);
            Grid.SetColumn(coluna4, 4);
            Vincular(coluna4, TextBlock.TextProperty, Ligacao(XamlIlHelpers.uef()));
            coluna4.Width = 70;
            coluna4.FontSize = 13;
            VincularRecurso(coluna4, TextBlock.ForegroundProperty, "PdvRotulo");
            coluna4.TextTrimming = TextTrimming.CharacterEllipsis;
            Vincular(coluna4, Visual.IsVisibleProperty, LigacaoDaVenda(XamlIlHelpers.ubx()));

            TextBlock coluna5 = new TextBlock();
            grade.Children.Add(coluna5);
            Grid.SetColumn(coluna5, 5);
            Vincular(coluna5, TextBlock.TextProperty, Ligacao(XamlIlHelpers.uei()));
            coluna5.Width = 66;
            coluna5.FontSize = 13;
            VincularRecurso(coluna5, TextBlock.ForegroundProperty, "PdvRotulo");
            coluna5.TextTrimming = TextTrimming.CharacterEllipsis;
            Vincular(coluna5, Visual.IsVisibleProperty, LigacaoDaVenda(XamlIlHelpers.ubz()));

            TextBlock coluna6 = new TextBlock();
            grade.Children.Add(coluna6);
            Grid.SetColumn(coluna6, 6);
            Vincular(coluna6, TextBlock.TextProperty, Ligacao(XamlIlHelpers.uel()));
            coluna6.Width = 86;
            coluna6.FontSize = 13;
            VincularRecurso(coluna6, TextBlock.ForegroundProperty, "PdvRotulo");
            coluna6.TextTrimming = TextTrimming.CharacterEllipsis;
            Vincular(coluna6, Visual.IsVisibleProperty, LigacaoDaVenda(XamlIlHelpers.ucb()));

            // Besides "edicao", this box also carries the class name held in ClasseQuantidade.
            TextBox quantidade = new TextBox();
            grade.Children.Add(quantidade);
            Grid.SetColumn(quantidade, 7);
            quantidade.Classes.Add("edicao");
            quantidade.Classes.Add(ClasseQuantidade);
            // One negated value drives both the "bloqueada" class and IsReadOnly, so a read-only
            // box is always also styled as locked. When ueo is true, the box is editable and
            // carries no such class.
            VincularClasse(quantidade, "bloqueada", LigacaoNegada(XamlIlHelpers.ueo()));
            Vincular(quantidade, TextBox.IsReadOnlyProperty, LigacaoNegada(XamlIlHelpers.ueo()));
            CompiledBindingExtension textoQuantidade = Ligacao(XamlIlHelpers.uer());
            // OneWay means typing never writes back through this binding, while any change in the
            // source replaces the box's text. The edited text reaches the item only through code
            // such as the focus handlers below.
            textoQuantidade.Mode = BindingMode.OneWay;
            Vincular(quantidade, TextBox.TextProperty, textoQuantidade);
            quantidade.Width = 70;
            Vincular(quantidade, ToolTip.TipProperty, Ligacao(XamlIlHelpers.uet()));
            // The quantity and discount boxes both use the same two window handlers. Those
            // handlers therefore receive events from either editor and can tell them apart only
            // through the sender or the event source.
            quantidade.AddHandler(InputElement.GotFocusEvent, new EventHandler<RoutedEventArgs>(janela.AoEntrarNaCelula), estrategias);
            quantidade.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(janela.AoSairDaCelula), estrategias);

            TextBlock coluna8 = new TextBlock();
            grade.Children.Add(coluna8);
            Grid.SetColumn(coluna8, 8);
            Vincular(coluna8, TextBlock.TextProperty, Ligacao(XamlIlHelpers.uew()));
            coluna8.Width = 42;
            coluna8.FontSize = 11;
            coluna8.TextAlignment = TextAlignment.Center;
            coluna8.VerticalAlignment = VerticalAlignment.Center;
            VincularRecurso(coluna8, TextBlock.ForegroundProperty, "PdvRotulo");
            Vincular(coluna8, Visual.IsVisibleProperty, LigacaoDaVenda(XamlIlHelpers.uce()));

            TextBlock preco = new TextBlock();
            grade.Children.Add(preco);
            Grid.SetColumn(preco, 9);
            preco.Classes.Add("num");
            Vincular(preco, TextBlock.TextProperty, Ligacao(XamlIlHelpers.uez()));
            preco.Width = 92;
            preco.TextAlignment = TextAlignment.Right;
            VincularRecurso(preco, TextBlock.ForegroundProperty, "PdvRotulo");
            preco.FontSize = 14;

            // Discount editor, following the quantity pattern with its own class name
            // (ClasseDesconto), lock value (ufc), text and tooltip. Unlike quantity, its
            // visibility also depends on the sale.
            TextBox desconto = new TextBox();
            grade.Children.Add(desconto);
            Grid.SetColumn(desconto, 10);
            desconto.Classes.Add("edicao");
            desconto.Classes.Add(ClasseDesconto);
            VincularClasse(desconto, "bloqueada", LigacaoNegada(XamlIlHelpers.ufc()));
            Vincular(desconto, TextBox.IsReadOnlyProperty, LigacaoNegada(XamlIlHelpers.ufc()));
            CompiledBindingExtension textoDesconto = Ligacao(XamlIlHelpers.uff());
            textoDesconto.Mode = BindingMode.OneWay;
            Vincular(desconto, TextBox.TextProperty, textoDesconto);
            desconto.Width = 74;
            Vincular(desconto, ToolTip.TipProperty, Ligacao(XamlIlHelpers.ufh()));
            desconto.AddHandler(InputElement.GotFocusEvent, new EventHandler<RoutedEventArgs>(janela.AoEntrarNaCelula), estrategias);
            desconto.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(janela.AoSairDaCelula), estrategias);
            Vincular(desconto, Visual.IsVisibleProperty, LigacaoDaVenda(XamlIlHelpers.uch()));

            TextBlock total = new TextBlock();
            grade.Children.Add(total);
            Grid.SetColumn(total, 11);
            total.Classes.Add("num");
            Vincular(total, TextBlock.TextProperty, Ligacao(XamlIlHelpers.ufk()));
            total.Width = 106;
            total.TextAlignment = TextAlignment.Right;
            VincularRecurso(total, TextBlock.ForegroundProperty, "PdvTexto");
            total.FontSize = 15;
            total.FontWeight = FontWeight.SemiBold;

            // Each row's button calls the same window handler, AoExcluirItem.
            Button excluir = new Button();
            grade.Children.Add(excluir);
            Grid.SetColumn(excluir, 12);
            excluir.Content = "✕";
            excluir.Margin = new Thickness(8, 0, 0, 0);
            excluir.Width = 30;
            excluir.HorizontalContentAlignment = HorizontalAlignment.Center;
            ToolTip.SetTip(excluir, "Cancelar este item");
            excluir.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(janela.AoExcluirItem), estrategias);
            excluir.Classes.Add("excluir");
            // ufn is the same value that shows the strike line, so the button gets the "cancelado"
            // class exactly while the line is visible.
            VincularClasse(excluir, "cancelado", Ligacao(XamlIlHelpers.ufn()));

            // The line spans all 13 columns and is vertically centred at 1 pixel high, drawing a
            // strike through the whole row. As the last child added, it is drawn above the cells.
            Rectangle risco = new Rectangle();
            grade.Children.Add(risco);
            Grid.SetColumnSpan(risco, 13);
            risco.Height = 1;
            VincularRecurso(risco, Shape.FillProperty, "PdvAlerta");
            risco.VerticalAlignment = VerticalAlignment.Center;
            Vincular(risco, Visual.IsVisibleProperty, Ligacao(XamlIlHelpers.ufn()));

            // The Border built above is the root of the row, returned as object.
            return linha;
        }
    }
}
