/*
 * Builds the entire favourite-products window in code instead of loading markup: the constructor
 * runs the layout build, then attaches window and search-box event handlers. MontarLayout sets the
 * window properties, registers every style, and assembles a three-row grid of header, body and
 * footer. It registers the section list and the search box by name in a NameScope that is attached
 * to the window only after the tree is built. Controls take their data from view-model properties
 * through bindings and their colours from theme resources looked up by key. The estreita window
 * class switches several sizes to narrower values.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using AvControl = Avalonia.Controls.Control;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ProdutosFavoritosWindow : Window
{
    /// <summary>
    /// Event subscriptions come after InitializeComponent because the controls, including the
    /// search box, exist only once the layout has been built.
    /// </summary>
    public ProdutosFavoritosWindow()
    {
        InitializeComponent();
        Opened += AoAbrirJanela;
        SizeChanged += AoMudarTamanho;
        Closed += AoFecharJanela;
        KeyDown += AoTeclarJanela;
        // This handler is attached to the search box in addition to the window-level KeyDown
        // handler. A key pressed in the box can therefore reach both handlers as the event
        // bubbles.
        CampoBusca.KeyDown += AoTeclarBusca;
    }

    private void InitializeComponent()
    {
        MontarLayout();
    }

    /// <summary>
    /// Runs once from InitializeComponent. It creates and registers the named controls, so calling
    /// it again would build a second tree and register the same names again.
    /// </summary>
    private void MontarLayout()
    {
        // Collects the names "ListaSecoes" and "CampoBusca" while the tree is built. It becomes
        // the window's scope only at the end of this method.
        var escopo = new NameScope();

        MinWidth = 720;
        MinHeight = 560;
        // The window opens maximized. The 720 by 560 minimum limits how far it can shrink once the
        // user restores and resizes it.
        WindowState = WindowState.Maximized;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Binding to a DynamicResourceExtension, rather than assigning a brush, keeps the
        // background linked to the "PdvFundo" resource, so a changed resource repaints the window.
        this.Bind(BackgroundProperty, Recurso("PdvFundo"));
        Title = "Produtos favoritos";

        AdicionarEstilos();

        // Header row fixed at 60 px, footer at 78 px; the body takes whatever height remains. Each
        // child picks its row through Grid.SetRow inside its builder.
        var raiz = new Grid { RowDefinitions = new RowDefinitions("60,*,78") };
        raiz.Children.Add(CriarCabecalho());
        raiz.Children.Add(CriarCorpo(escopo));
        raiz.Children.Add(CriarRodape());
        Content = raiz;

        // The scope is attached and completed only after both registrations have run, so name
        // lookups on this window see the finished set.
        NameScope.SetNameScope(this, escopo);
        escopo.Complete();
    }

    /// <summary>
    /// Adds all window styles in sequence. Where two matching styles set the same property, the one
    /// added later wins, so each specific variant comes after its base style.
    /// </summary>
    private void AdicionarEstilos()
    {
        // Default font and text colour for every TextBlock in the window. A Foreground set
        // directly on a TextBlock, such as the white header titles, overrides this style because
        // local values take precedence.
        Styles.Add(Estilo(x => x.OfType<TextBlock>(),
            Definir(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI, Inter, sans-serif")),
            Definir(TextBlock.ForegroundProperty, Recurso("PdvTexto"))));

        // Outlined close button: panel background with a 1.5 px border and text in the
        // "PdvAtencao" brush.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("fechar"),
            Definir(Layoutable.HeightProperty, 44d),
            Definir(Layoutable.MinWidthProperty, 142d),
            Definir(TemplatedControl.PaddingProperty, new Thickness(16, 0, 16, 0)),
            Definir(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
            Definir(TemplatedControl.BackgroundProperty, Recurso("PdvPainel")),
            Definir(TemplatedControl.ForegroundProperty, Recurso("PdvAtencao")),
            Definir(TemplatedControl.BorderBrushProperty, Recurso("PdvAtencao")),
            Definir(TemplatedControl.BorderThicknessProperty, new Thickness(1.5)),
            Definir(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            Definir(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        // Main action button with brand fill and opaque white text. Its content alignment is also
        // set locally where the button is built.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("confirmar"),
            Definir(Layoutable.HeightProperty, 48d),
            Definir(Layoutable.MinWidthProperty, 248d),
            Definir(TemplatedControl.PaddingProperty, new Thickness(22, 0, 22, 0)),
            Definir(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            Definir(TemplatedControl.BackgroundProperty, Recurso("MarcaSecundaria")),
            Definir(TemplatedControl.ForegroundProperty, Cor(0xFFFFFFFFu)),
            Definir(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Definir(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            Definir(TemplatedControl.FontSizeProperty, 12.5),
            Definir(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Definir(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            Definir(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        // ":disabled" written through Class is the disabled pseudo-class. It dims the button to 48
        // % while TemSelecionados is false.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("confirmar").Class(":disabled"),
            Definir(Visual.OpacityProperty, 0.48)));

        // The hover colour is set on the ContentPresenter inside the button template, where theme
        // hover styles paint. Setting it on the Button alone would let the theme's hover brush
        // replace the brand fill while the pointer is over it.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("confirmar").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Definir(ContentPresenter.BackgroundProperty, Recurso("MarcaSecundaria")),
            Definir(TextElement.ForegroundProperty, Cor(0xFFFFFFFFu))));

        // Footer summary button, 52 px high so it fits two lines: item count and estimated total.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("resumoSelecionados"),
            Definir(Layoutable.HeightProperty, 52d),
            Definir(Layoutable.MinWidthProperty, 180d),
            Definir(TemplatedControl.PaddingProperty, new Thickness(12, 4, 12, 4)),
            Definir(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
            Definir(TemplatedControl.BackgroundProperty, Recurso("PdvPainelInterno")),
            Definir(TemplatedControl.BorderBrushProperty, Recurso("PdvBorda")),
            Definir(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Definir(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Definir(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            Definir(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        Styles.Add(Estilo(x => x.OfType<Button>().Class("resumoSelecionados").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Definir(ContentPresenter.BackgroundProperty, Recurso("MarcaSuave"))));

        Styles.Add(Estilo(x => x.OfType<Button>().Class("resumoSelecionados").Class(":disabled"),
            Definir(Visual.OpacityProperty, 0.52)));

        // 0x00FFFFFF has alpha 00, so the list background is fully transparent and the department
        // panel shows through.
        Styles.Add(Estilo(x => x.OfType<ListBox>().Class("secoes"),
            Definir(TemplatedControl.BackgroundProperty, Cor(0x00FFFFFFu)),
            Definir(TemplatedControl.BorderThicknessProperty, new Thickness(0))));

        // Descendant() reaches each ListBoxItem generated inside a "secoes" list. A 6 px bottom
        // margin separates the section rows.
        Styles.Add(Estilo(x => x.OfType<ListBox>().Class("secoes").Descendant().OfType<ListBoxItem>(),
            Definir(TemplatedControl.PaddingProperty, new Thickness(0)),
            Definir(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
            Definir(TemplatedControl.CornerRadiusProperty, new CornerRadius(10))));

        // The pointerover style below is added after this selected style, so a hovered item that
        // is also selected shows "MarcaHover".
        Styles.Add(Estilo(x => x.OfType<ListBox>().Class("secoes").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
            Definir(ContentPresenter.BackgroundProperty, Recurso("MarcaSuave"))));

        Styles.Add(Estilo(x => x.OfType<ListBox>().Class("secoes").Descendant().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
            Definir(ContentPresenter.BackgroundProperty, Recurso("MarcaHover"))));

        // Gives the department panel a 250 px width, which sets the size of the body grid's Auto
        // column.
        Styles.Add(Estilo(x => x.OfType<Border>().Class("departamentos"),
            Definir(Layoutable.WidthProperty, 250d)));

        // Base product card, 282 px wide. BoxShadows.Parse reads "0 2 8 0 #color" as x offset 0, y
        // offset 2, blur 8, spread 0, then the shadow colour.
        Styles.Add(Estilo(x => x.OfType<Border>().Class("cardProduto"),
            Definir(Layoutable.WidthProperty, 282d),
            Definir(Border.BackgroundProperty, Recurso("PdvPainel")),
            Definir(Border.BorderBrushProperty, Recurso("PdvBorda")),
            Definir(Border.BorderThicknessProperty, new Thickness(1)),
            Definir(Border.CornerRadiusProperty, new CornerRadius(13)),
            Definir(Border.BoxShadowProperty, BoxShadows.Parse("0 2 8 0 #120f172a"))));

        // Applies only when a card has both classes. It comes after the base card style, so its 2
        // px border, background and deeper shadow replace the base values.
        Styles.Add(Estilo(x => x.OfType<Border>().Class("cardProduto").Class("selecionado"),
            Definir(Border.BorderBrushProperty, Recurso("MarcaSecundaria")),
            Definir(Border.BorderThicknessProperty, new Thickness(2)),
            Definir(Border.BackgroundProperty, Recurso("MarcaSuave")),
            Definir(Border.BoxShadowProperty, BoxShadows.Parse("0 4 12 0 #241f2937"))));

        // These three styles apply only while the window has the estreita class. Departments
        // narrow from 250 to 190 px, cards from 282 to 256 px, and the footer explanation is
        // hidden.
        Styles.Add(Estilo(x => x.OfType<Window>().Class("estreita").Descendant().OfType<Border>().Class("departamentos"),
            Definir(Layoutable.WidthProperty, 190d)));

        Styles.Add(Estilo(x => x.OfType<Window>().Class("estreita").Descendant().OfType<Border>().Class("cardProduto"),
            Definir(Layoutable.WidthProperty, 256d)));

        Styles.Add(Estilo(x => x.OfType<Window>().Class("estreita").Descendant().OfType<StackPanel>().Class("explicacaoRodape"),
            Definir(Visual.IsVisibleProperty, false)));

        // Clickable card area, transparent and borderless. CornerRadius(12,12,0,0) rounds only the
        // top corners, so the area follows the card's upper edge.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("areaProduto"),
            Definir(TemplatedControl.PaddingProperty, new Thickness(10)),
            Definir(TemplatedControl.BackgroundProperty, Cor(0x00FFFFFFu)),
            Definir(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Definir(TemplatedControl.CornerRadiusProperty, new CornerRadius(12, 12, 0, 0)),
            Definir(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Definir(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
            Definir(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        // Hover tint with alpha 0x0D, about 13 out of 255, so the card area darkens only faintly
        // under the pointer.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("areaProduto").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Definir(ContentPresenter.BackgroundProperty, Cor(0x0D64748Bu))));

        // Shared 34 by 30 px shape for quantity step buttons. Colour comes from the passoMenos or
        // passoMais class combined with it.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("passo"),
            Definir(Layoutable.WidthProperty, 34d),
            Definir(Layoutable.HeightProperty, 30d),
            Definir(TemplatedControl.PaddingProperty, new Thickness(0)),
            Definir(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Definir(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            Definir(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            Definir(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Definir(TemplatedControl.FontSizeProperty, 17d),
            Definir(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            Definir(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        // The minus and plus classes each set matching background and border fills with white
        // text. Their hover styles below give each a separate fill.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("passoMenos"),
            Definir(TemplatedControl.BackgroundProperty, Cor(0xFFDC2626u)),
            Definir(TemplatedControl.ForegroundProperty, Cor(0xFFFFFFFFu)),
            Definir(TemplatedControl.BorderBrushProperty, Cor(0xFFDC2626u))));

        Styles.Add(Estilo(x => x.OfType<Button>().Class("passoMais"),
            Definir(TemplatedControl.BackgroundProperty, Cor(0xFF16A34Au)),
            Definir(TemplatedControl.ForegroundProperty, Cor(0xFFFFFFFFu)),
            Definir(TemplatedControl.BorderBrushProperty, Cor(0xFF16A34Au))));

        Styles.Add(Estilo(x => x.OfType<Button>().Class("passoMenos").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Definir(ContentPresenter.BackgroundProperty, Cor(0xFFB91C1Cu)),
            Definir(TextElement.ForegroundProperty, Cor(0xFFFFFFFFu))));

        Styles.Add(Estilo(x => x.OfType<Button>().Class("passoMais").Class(":pointerover").Template().OfType<ContentPresenter>(),
            Definir(ContentPresenter.BackgroundProperty, Cor(0xFF15803Du)),
            Definir(TextElement.ForegroundProperty, Cor(0xFFFFFFFFu))));

        // Dimming to 42 % is defined only for the minus class.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("passoMenos").Class(":disabled"),
            Definir(Visual.OpacityProperty, 0.42)));

        // Square 28 px remove button coloured with the error background and text resources.
        Styles.Add(Estilo(x => x.OfType<Button>().Class("remover"),
            Definir(Layoutable.WidthProperty, 28d),
            Definir(Layoutable.HeightProperty, 28d),
            Definir(TemplatedControl.PaddingProperty, new Thickness(0)),
            Definir(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            Definir(TemplatedControl.BackgroundProperty, Recurso("PdvErroFundo")),
            Definir(TemplatedControl.ForegroundProperty, Recurso("PdvErroTexto")),
            Definir(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Definir(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            Definir(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));
    }

    /// <summary>
    /// Header bar in row 0 with the "MarcaGradiente" background. It holds an icon, two title lines
    /// and a shortcut badge.
    /// </summary>
    private Border CriarCabecalho()
    {
        var cabecalho = new Border { Padding = new Thickness(22, 0, 22, 0) };
        Grid.SetRow(cabecalho, 0);
        cabecalho.Bind(Border.BackgroundProperty, Recurso("MarcaGradiente"));

        // Icon and badge take their natural widths; the title column takes the rest.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        // A translucent white rounded square holding a star outline. Stretch.Uniform scales the
        // path to fit 20 by 20 px without distortion.
        var icone = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            Background = Cor(0x2EFFFFFFu),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M12,3.5L14.6,9.2L20.5,9.9L16.1,14L17.3,20L12,17L6.7,20L7.9,14L3.5,9.9L9.4,9.2Z"),
                Stroke = Cor(0xFFFFFFFFu),
                StrokeThickness = 1.8,
                StrokeJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        grade.Children.Add(icone);

        var titulos = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(titulos, 1);
        titulos.Children.Add(new TextBlock
        {
            Text = "PRODUTOS FAVORITOS",
            Foreground = Cor(0xFFFFFFFFu),
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 1.2
        });
        titulos.Children.Add(new TextBlock
        {
            Text = "Escolha vários produtos e inclua tudo de uma vez",
            Foreground = Cor(0xEAFFFFFFu),
            FontSize = 11.5
        });
        grade.Children.Add(titulos);

        // The "F11" badge is only a label. No key handling is attached to it here.
        var atalho = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(11, 5, 11, 5),
            CornerRadius = new CornerRadius(8),
            Background = Cor(0x24FFFFFFu),
            Child = new TextBlock
            {
                Text = "F11",
                Foreground = Cor(0xFFFFFFFFu),
                FontSize = 11,
                FontWeight = FontWeight.Bold
            }
        };
        Grid.SetColumn(atalho, 2);
        grade.Children.Add(atalho);

        cabecalho.Child = grade;
        return cabecalho;
    }

    /// <summary>
    /// Body in row 1: the department panel in column 0, sized by its style width, and the product
    /// area filling column 1.
    /// </summary>
    private Grid CriarCorpo(NameScope escopo)
    {
        var corpo = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetRow(corpo, 1);

        corpo.Children.Add(CriarDepartamentos(escopo));
        corpo.Children.Add(CriarAreaProdutos(escopo));

        return corpo;
    }

    /// <summary>
    /// Left panel with a right-hand border only (Thickness 0,0,1,0) separating it from the
    /// products. Its width comes from the "departamentos" style.
    /// </summary>
    private Border CriarDepartamentos(NameScope escopo)
    {
        var departamentos = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(16, 16, 12, 14)
        };
        Grid.SetColumn(departamentos, 0);
        departamentos.Classes.Add("departamentos");
        departamentos.Bind(Border.BackgroundProperty, Recurso("PdvPainel"));
        departamentos.Bind(Border.BorderBrushProperty, Recurso("PdvBorda"));

        var grade = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

        var cabecalho = new StackPanel { Margin = new Thickness(4, 0, 0, 12), Spacing = 3 };
        var rotulo = new TextBlock
        {
            Text = "DEPARTAMENTOS",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 1.1
        };
        rotulo.Bind(TextBlock.ForegroundProperty, Recurso("PdvRotulo"));
        cabecalho.Children.Add(rotulo);

        var dica = new TextBlock
        {
            Text = "A seleção continua ao trocar de seção",
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap
        };
        dica.Bind(TextBlock.ForegroundProperty, Recurso("PdvTextoSuave"));
        cabecalho.Children.Add(dica);
        grade.Children.Add(cabecalho);

        // The template's factory ignores both arguments, the item and the name scope. Each section
        // row gets the item through its DataContext, and the template matches only
        // SecaoFavoritaItem items.
        var listaSecoes = new ListBox
        {
            Name = "ListaSecoes",
            ItemTemplate = new FuncDataTemplate<SecaoFavoritaItem>((_, _) => CriarItemSecao())
        };
        Grid.SetRow(listaSecoes, 1);
        // Registered by name in addition to setting Name, so it can be found by name through the
        // window's scope.
        escopo.Register("ListaSecoes", listaSecoes);
        listaSecoes.Classes.Add("secoes");
        listaSecoes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Secoes"));
        // TwoWay lets a click in the list update SecaoSelecionada, and a change made in the view
        // model move the list's selection.
        listaSecoes.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SecaoSelecionada") { Mode = BindingMode.TwoWay });
        grade.Children.Add(listaSecoes);

        departamentos.Child = grade;
        return departamentos;
    }

    /// <summary>
    /// Right-hand area: search bar with a result summary on top, and below it three overlapping
    /// panels of which the bindings choose which to show.
    /// </summary>
    private Grid CriarAreaProdutos(NameScope escopo)
    {
        var area = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(18, 14, 18, 12)
        };
        Grid.SetColumn(area, 1);

        var barraBusca = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(barraBusca, 0);

        var busca = new Grid();
        // The 42 px left padding leaves room for the magnifier placed over the box. The icon
        // starts at 14 px and is 17 px wide, ending at 31 px, so typed text begins clear of it.
        var campoBusca = new TextBox
        {
            Name = "CampoBusca",
            Height = 44,
            Padding = new Thickness(42, 0, 12, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 13,
            PlaceholderText = "Buscar por nome, PLU, código, EAN ou marca…"
        };
        escopo.Register("CampoBusca", campoBusca);
        // TwoWay sends each edit to Filtro and shows any value the view model writes back.
        campoBusca.Bind(TextBox.TextProperty, new Binding("Filtro") { Mode = BindingMode.TwoWay });
        busca.Children.Add(campoBusca);

        // Shares the single cell of the busca grid with the text box and is added after it, so it
        // draws on top at the box's left edge.
        var lupa = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M10.7 18.2a7.5 7.5 0 1 1 5.3-2.2L21 21 M10.7 5.2a5.5 5.5 0 1 0 0 11 5.5 5.5 0 0 0 0-11Z"),
            StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform,
            Width = 17,
            Height = 17,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0)
        };
        lupa.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, Recurso("PdvRotulo"));
        busca.Children.Add(lupa);
        barraBusca.Children.Add(busca);

        // Right-aligned column showing the results title and count text from the view model.
        var resumoSecao = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(resumoSecao, 1);

        var nomeSecao = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        nomeSecao.Bind(TextBlock.TextProperty, new Binding("TituloResultados"));
        nomeSecao.Bind(TextBlock.ForegroundProperty, Recurso("PdvTextoSuave"));
        resumoSecao.Children.Add(nomeSecao);

        var contagemSecao = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        contagemSecao.Bind(TextBlock.TextProperty, new Binding("ResultadosTexto"));
        contagemSecao.Bind(TextBlock.ForegroundProperty, Recurso("PdvRotulo"));
        resumoSecao.Children.Add(contagemSecao);
        barraBusca.Children.Add(resumoSecao);

        area.Children.Add(barraBusca);

        // Single-cell grid in which the results list, the empty-catalogue message and the no-match
        // message overlap. Each is shown by its own boolean binding, so the view model must keep
        // at most one of them true to avoid overlapping content.
        var conteudo = new Grid();
        Grid.SetRow(conteudo, 1);

        // With horizontal scrolling disabled, the items panel receives the viewport width as its
        // limit, so the cards are laid out within that width and only vertical scrolling appears.
        var rolagem = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        rolagem.Bind(Visual.IsVisibleProperty, new Binding("TemResultados"));

        // FuncTemplate supplies the panel the cards are laid out in, and each ProdutoFavoritoItem
        // gets a card built by CriarCardProduto, again ignoring the factory arguments.
        var produtos = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => CriarPainelProdutos()),
            ItemTemplate = new FuncDataTemplate<ProdutoFavoritoItem>((_, _) => CriarCardProduto())
        };
        produtos.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProdutosVisiveis"));
        rolagem.Content = produtos;
        conteudo.Children.Add(rolagem);

        // Shown while CatalogoVazio is true. It explains how products become favourites: mark
        // "Exibir na lista rápida do PDV" in the ERP, then run a product load.
        var semFavoritos = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };
        semFavoritos.Bind(Visual.IsVisibleProperty, new Binding("CatalogoVazio"));

        var estrela = new TextBlock
        {
            Text = "★",
            FontSize = 29,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        estrela.Bind(TextBlock.ForegroundProperty, Recurso("MarcaSecundaria"));
        // A 66 px square with corner radius 33, half its side, so the border draws as a circle
        // around the star.
        var circulo = new Border
        {
            Width = 66,
            Height = 66,
            CornerRadius = new CornerRadius(33),
            Child = estrela
        };
        circulo.Bind(Border.BackgroundProperty, Recurso("MarcaSuave"));
        semFavoritos.Children.Add(circulo);

        semFavoritos.Children.Add(new TextBlock
        {
            Text = "NENHUM PRODUTO FAVORITO",
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.8,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        var instrucao = new TextBlock
        {
            Text = "Marque “Exibir na lista rápida do PDV” no produto do ERP\ne execute uma carga de produtos.",
            TextAlignment = TextAlignment.Center,
            FontSize = 11.5
        };
        instrucao.Bind(TextBlock.ForegroundProperty, Recurso("PdvTextoSuave"));
        semFavoritos.Children.Add(instrucao);
        conteudo.Children.Add(semFavoritos);

        // Shown while SemResultados is true, when favourites exist but none match the search.
        var semResultados = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 7
        };
        semResultados.Bind(Visual.IsVisibleProperty, new Binding("SemResultados"));

        var simboloBusca = new TextBlock
        {
            Text = "⌕",
            FontSize = 31,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        simboloBusca.Bind(TextBlock.ForegroundProperty, Recurso("PdvRotulo"));
        semResultados.Children.Add(simboloBusca);

        semResultados.Children.Add(new TextBlock
        {
            Text = "Nenhum favorito corresponde à busca",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        });

        var sugestao = new TextBlock
        {
            Text = "Tente outro nome, código, EAN ou marca.",
            FontSize = 11.5
        };
        sugestao.Bind(TextBlock.ForegroundProperty, Recurso("PdvTextoSuave"));
        semResultados.Children.Add(sugestao);
        conteudo.Children.Add(semResultados);

        area.Children.Add(conteudo);
        return area;
    }

    /// <summary>
    /// Footer in row 2 with a top border only. From left to right it holds close, explanation,
    /// selection summary and confirm.
    /// </summary>
    private Border CriarRodape()
    {
        var rodape = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 12, 18, 12)
        };
        Grid.SetRow(rodape, 2);
        rodape.Bind(Border.BackgroundProperty, Recurso("PdvPainel"));
        rodape.Bind(Border.BorderBrushProperty, Recurso("PdvBorda"));

        // The explanation column absorbs the spare width, keeping the summary and confirm buttons
        // at the right edge.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 18
        };

        // IsCancel makes the Escape key click this button, which is what the "FECHAR (ESC)" label
        // promises. Both the click and Escape go to AoFechar.
        var fechar = new Button { IsCancel = true };
        fechar.Classes.Add("fechar");
        fechar.Click += AoFechar;
        var conteudoFechar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        conteudoFechar.Children.Add(new TextBlock { Text = "←", FontSize = 14 });
        conteudoFechar.Children.Add(new TextBlock { Text = "FECHAR (ESC)", VerticalAlignment = VerticalAlignment.Center });
        fechar.Content = conteudoFechar;
        grade.Children.Add(fechar);

        var explicacao = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 1
        };
        Grid.SetColumn(explicacao, 1);
        // This class is how the estreita style hides the explanation when the window is narrow.
        explicacao.Classes.Add("explicacaoRodape");

        var aviso = new TextBlock
        {
            Text = "REVISE A SELEÇÃO ANTES DE INCLUIR",
            FontSize = 9.5,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        aviso.Bind(TextBlock.ForegroundProperty, Recurso("PdvRotulo"));
        explicacao.Children.Add(aviso);

        var conferencia = new TextBlock
        {
            Text = "Preço e disponibilidade serão conferidos ao incluir",
            FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        conferencia.Bind(TextBlock.ForegroundProperty, Recurso("PdvTextoSuave"));
        explicacao.Children.Add(conferencia);
        grade.Children.Add(explicacao);

        // Summary button showing the count and estimated total. Clicking it opens the selected
        // items through AoAbrirSelecionados.
        var resumo = new Button();
        Grid.SetColumn(resumo, 2);
        resumo.Classes.Add("resumoSelecionados");
        // Disabled while TemSelecionados is false. Its :disabled style then dims it to 52 %.
        resumo.Bind(InputElement.IsEnabledProperty, new Binding("TemSelecionados"));
        ToolTip.SetTip(resumo, "Ver e editar os itens selecionados");
        resumo.Click += AoAbrirSelecionados;

        var conteudoResumo = new StackPanel
        {
            Spacing = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var linhaItens = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var iconeLista = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M4 5h2 M9 5h11 M4 12h2 M9 12h11 M4 19h2 M9 19h11"),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform,
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconeLista.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, Recurso("MarcaSecundaria"));
        linhaItens.Children.Add(iconeLista);

        var quantidadeItens = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        quantidadeItens.Bind(TextBlock.TextProperty, new Binding("ItensSelecionadosTexto"));
        quantidadeItens.Bind(TextBlock.ForegroundProperty, Recurso("MarcaSecundaria"));
        linhaItens.Children.Add(quantidadeItens);
        conteudoResumo.Children.Add(linhaItens);

        var total = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        total.Bind(TextBlock.TextProperty, new Binding("TotalEstimadoTexto"));
        total.Bind(TextBlock.ForegroundProperty, Recurso("PdvSucesso"));
        conteudoResumo.Children.Add(total);
        resumo.Content = conteudoResumo;
        grade.Children.Add(resumo);

        // The content alignment set here is a local value and overrides the same settings in the
        // "confirmar" style. Enabling follows TemSelecionados, the same flag as the summary
        // button.
        var confirmar = new Button
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(confirmar, 3);
        confirmar.Classes.Add("confirmar");
        confirmar.Bind(InputElement.IsEnabledProperty, new Binding("TemSelecionados"));
        confirmar.Click += AoConfirmar;

        var conteudoConfirmar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        conteudoConfirmar.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M3 4h2l2.2 9.2a2 2 0 0 0 2 1.6h8.1a2 2 0 0 0 2-1.6L21 7H6 M10 20h.01 M18 20h.01 M14 8v4 M12 10h4"),
            Stroke = Cor(0xFFFFFFFFu),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        });

        var textoConfirmar = new TextBlock
        {
            Foreground = Cor(0xFFFFFFFFu),
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The button caption comes from the view model, so the label can change with the
        // selection.
        textoConfirmar.Bind(TextBlock.TextProperty, new Binding("BotaoConfirmarTexto"));
        conteudoConfirmar.Children.Add(textoConfirmar);
        confirmar.Content = conteudoConfirmar;
        grade.Children.Add(confirmar);

        rodape.Child = grade;
        return rodape;
    }

    /// <summary>
    /// Wraps Avalonia's selector-function constructor and adds the setters in argument order. A
    /// style built with no setters matches controls but changes nothing.
    /// </summary>
    private static Style Estilo(Func<Selector?, Selector> seletor, params SetterBase[] setters)
    {
        var estilo = new Style(seletor);
        foreach (var setter in setters)
        {
            estilo.Setters.Add(setter);
        }
        return estilo;
    }

    /// <summary>
    /// The value is taken as object, so the compiler cannot check its type against the property.
    /// That is why sizes are written as double literals such as 44d for double-typed properties.
    /// </summary>
    private static Setter Definir(AvaloniaProperty propriedade, object valor) => new Setter(propriedade, valor);

    /// <summary>
    /// Returns a fresh extension for each call. It resolves the key at run time through the
    /// control's resource lookup, so keys are checked only then.
    /// </summary>
    private static DynamicResourceExtension Recurso(string chave) => new DynamicResourceExtension(chave);

    /// <summary>
    /// The uint is read as ARGB with alpha in the top byte. For example, 0xFFFFFFFF is opaque white
    /// and 0x00FFFFFF is fully transparent.
    /// </summary>
    private static IBrush Cor(uint argb) => new ImmutableSolidColorBrush(argb);
}
