/*
 * Builds the exchange window and the controls for one exchanged product, laid out as a row of
 * photo or initials, product data, unit price, quantity editor, line total and remove button. The
 * window loads its XAML and takes the exchange view model as its data context. The row builder
 * only wires bindings by property name, so every value comes from whatever data context the row
 * has. Colours and borders come from resource observables, so they follow resource changes without
 * rebuilding the row. Button clicks and quantity edits go to the window's handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Pdv.App.Views;

public partial class TrocaWindow : Window
{
    // Usado apenas pelo designer do Avalonia.
    public TrocaWindow() : this(null!, null!) { }

    public TrocaWindow(ViewModels.MainWindowViewModel pai,
        ViewModels.GestaoTrocaViewModel trocaVm)
    {
        // The XAML has to be loaded first so the controls it declares exist before the data
        // context reaches their bindings.
        AvaloniaXamlLoader.Load(this);
        DataContext = trocaVm;
    }

    // Linha de um produto da troca: foto, dados, quantidade, total e remoção.
    private Border CriarLinhaItem()
    {
        // A 1px bottom border only, so stacked rows are separated by a single line.
        var linha = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10)
        };
        linha.Bind(Border.BackgroundProperty, new Binding("Fundo"));
        // The brush is taken from the PdvBorda resource as an observable, so it follows that
        // resource's changes.
        linha.Bind(Border.BorderBrushProperty, linha.GetResourceObservable("PdvBorda"));

        // Six columns in pixels except the star column for the product data, which takes the
        // remaining width: photo 70, data *, price 116, quantity 142, total 104, remove 42.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("70,*,116,142,104,42"),
            ColumnSpacing = 8
        };
        linha.Child = grade;

        // Foto ou iniciais
        var moldura = new Border
        {
            Width = 58,
            Height = 58,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = true
        };
        // The 58px frame sits left-aligned in the 70px column, leaving 12px of space before the
        // data.
        Grid.SetColumn(moldura, 0);
        moldura.Bind(Border.BackgroundProperty, moldura.GetResourceObservable("PdvPainelInterno"));
        grade.Children.Add(moldura);

        // A grid with no definitions puts the photo and the placeholder in the same cell, one over
        // the other.
        var gradeFoto = new Grid();
        moldura.Child = gradeFoto;

        var foto = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(3)
        };
        foto.Bind(Image.SourceProperty, new Binding("Foto"));
        // The photo and the placeholder each have their own visibility flag, TemFoto and SemFoto,
        // so which one shows depends on those two values.
        foto.Bind(Visual.IsVisibleProperty, new Binding("TemFoto"));
        gradeFoto.Children.Add(foto);

        var semFoto = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        semFoto.Bind(Visual.IsVisibleProperty, new Binding("SemFoto"));
        gradeFoto.Children.Add(semFoto);

        var iniciais = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 17,
            FontWeight = FontWeight.Bold
        };
        iniciais.Bind(TextBlock.TextProperty, new Binding("Iniciais"));
        iniciais.Bind(TextBlock.ForegroundProperty, iniciais.GetResourceObservable("MarcaSecundaria"));
        semFoto.Children.Add(iniciais);

        // Fixed label with no binding, shown under the initials while the placeholder is visible.
        var rotuloSemFoto = new TextBlock
        {
            Text = "SEM FOTO",
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 6.5,
            FontWeight = FontWeight.Bold
        };
        rotuloSemFoto.Bind(TextBlock.ForegroundProperty, rotuloSemFoto.GetResourceObservable("PdvRotulo"));
        semFoto.Children.Add(rotuloSemFoto);

        // Dados do produto
        var dados = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        Grid.SetColumn(dados, 1);
        grade.Children.Add(dados);

        // Long descriptions are cut with an ellipsis instead of widening the data column.
        var descricao = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        dados.Children.Add(descricao);

        var codigos = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        dados.Children.Add(codigos);

        var codigoInterno = new TextBlock { FontSize = 9.5 };
        // StringFormat adds the prefix to the bound value, for example 123 is shown as "CÓD.
        // INTERNO 123".
        codigoInterno.Bind(TextBlock.TextProperty, new Binding("CodigoInterno") { StringFormat = "CÓD. INTERNO {0}" });
        codigoInterno.Bind(TextBlock.ForegroundProperty, codigoInterno.GetResourceObservable("PdvRotulo"));
        codigos.Children.Add(codigoInterno);

        var codigoEan = new TextBlock { FontSize = 9.5 };
        codigoEan.Bind(TextBlock.TextProperty, new Binding("CodigoBarras") { StringFormat = "CÓD. EAN {0}" });
        codigoEan.Bind(TextBlock.ForegroundProperty, codigoEan.GetResourceObservable("PdvRotulo"));
        codigos.Children.Add(codigoEan);

        var unidade = new TextBlock
        {
            FontSize = 9.5,
            FontWeight = FontWeight.SemiBold
        };
        unidade.Bind(TextBlock.TextProperty, new Binding("Unidade"));
        unidade.Bind(TextBlock.ForegroundProperty, unidade.GetResourceObservable("MarcaSecundaria"));
        codigos.Children.Add(unidade);

        var disponivel = new TextBlock { FontSize = 9.5 };
        disponivel.Bind(TextBlock.TextProperty, new Binding("QuantidadeDisponivel") { StringFormat = "Disponível para devolver: {0}" });
        // The available quantity line appears only when MostrarDisponivel is true.
        disponivel.Bind(Visual.IsVisibleProperty, new Binding("MostrarDisponivel"));
        disponivel.Bind(TextBlock.ForegroundProperty, disponivel.GetResourceObservable("PdvTextoSuave"));
        dados.Children.Add(disponivel);

        // Preço unitário
        var preco = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        Grid.SetColumn(preco, 2);
        // The price arrives already formatted as text, so no format is applied here.
        preco.Bind(TextBlock.TextProperty, new Binding("PrecoFormatado"));
        grade.Children.Add(preco);

        // Quantidade
        var gradeQuantidade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,64,34"),
            ColumnSpacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(gradeQuantidade, 3);
        grade.Children.Add(gradeQuantidade);

        var menos = new Button { Content = "−" };
        Grid.SetColumn(menos, 0);
        menos.Classes.Add("quantidade");
        menos.Classes.Add("menos");
        // Direct and Bubble make the handler run for clicks raised on the button itself or
        // bubbling up to it.
        menos.AddHandler(Button.ClickEvent, AoDecrementar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The button's enabled state follows PodeDecrementar, so the view model decides when
        // lowering the quantity is allowed.
        menos.Bind(InputElement.IsEnabledProperty, new Binding("PodeDecrementar"));
        gradeQuantidade.Children.Add(menos);

        var quantidade = new TextBox
        {
            Height = 34,
            Padding = new Thickness(4, 0, 4, 0),
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(quantidade, 1);
        // TextBox.Text binds two-way by default, so typed text flows back to QuantidadeTexto.
        quantidade.Bind(TextBox.TextProperty, new Binding("QuantidadeTexto"));
        // The edited quantity is also passed to AoEditarQuantidade when the field loses focus.
        quantidade.AddHandler(InputElement.LostFocusEvent, AoEditarQuantidade, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Key presses in the field go to AoTeclarQuantidade.
        quantidade.AddHandler(InputElement.KeyDownEvent, AoTeclarQuantidade, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        gradeQuantidade.Children.Add(quantidade);

        var mais = new Button { Content = "+" };
        Grid.SetColumn(mais, 2);
        mais.Classes.Add("quantidade");
        mais.Classes.Add("mais");
        mais.AddHandler(Button.ClickEvent, AoIncrementar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Mirrors the minus button, with PodeIncrementar controlling whether it can be clicked.
        mais.Bind(InputElement.IsEnabledProperty, new Binding("PodeIncrementar"));
        gradeQuantidade.Children.Add(mais);

        // Total da linha
        var total = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.5,
            FontWeight = FontWeight.Bold
        };
        Grid.SetColumn(total, 4);
        total.Bind(TextBlock.TextProperty, new Binding("TotalFormatado"));
        // Like the other coloured texts, the total takes its foreground from a resource instead of
        // a fixed colour.
        total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("PdvTotalNumero"));
        grade.Children.Add(total);

        // Remover
        var remover = new Button();
        Grid.SetColumn(remover, 5);
        remover.Classes.Add("remover");
        remover.AddHandler(Button.ClickEvent, AoRemover, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The button has no text, so the tooltip is its only written explanation.
        ToolTip.SetTip(remover, "Retirar produto da troca");
        // The icon is drawn from path data with a fixed stroke colour and round caps and joins,
        // scaled uniformly into 15x15.
        remover.Content = new Path
        {
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            Stroke = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFDC2626)),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M4 7h16 M9 7V4h6v3 M6 7l1 14h10l1-14 M10 11v6 M14 11v6")
        };
        grade.Children.Add(remover);

        // The caller gets the outer border and decides where to place it and which data context it
        // inherits.
        return linha;
    }
}
