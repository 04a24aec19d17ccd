/*
 * Builds, in code rather than markup, the visual row shown for one entry of the item list. A
 * Border holds an eight-column Grid whose cells bind by path to the entry's properties, so the
 * same control tree works for whatever object becomes its DataContext. Quantity and per-item
 * discount are TextBoxes bound one way, with focus-loss and key handlers attached for editing. The
 * delete button and the grid's Loaded event are also wired to the window's handlers. Colours come
 * from named resources through Recurso, so they follow resource lookup instead of being fixed
 * values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Pdv.App.Views;

public partial class OrcamentoWindow : Avalonia.Controls.Window
{
    // --- Linha da lista de itens ---
    private Control CriarLinhaItem()
    {
        // The Border is the returned root, so the row's class and DataContext-driven bindings hang
        // from it.
        var linha = new Border();
        linha.Classes.Add("linha");
        // The class "par" is present only while the bound Par value is true, and is removed again
        // when it becomes false.
        linha.BindClass("par", new Binding("Par"), null);

        // Seven fixed widths plus one star column at index 2 for the product text. Fixed widths
        // sum to 643 and the seven gaps add 56, so in a 1000-pixel row the description column gets
        // 1000 − 699 = 301.
        var colunas = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("92,105,*,72,90,150,100,34"),
            ColumnSpacing = 8
        };
        colunas.Classes.Add("colunas");
        // This handler is attached once per row built, and each grid raises it when it is loaded.
        colunas.Loaded += AoCarregarColunas;
        linha.Child = colunas;

        var codigo = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Paths without an explicit source resolve against the DataContext inherited from the row.
        // The code cell has no Grid.SetColumn, so it stays in column 0.
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        colunas.Children.Add(codigo);

        var referencia = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(referencia, 1);
        referencia.Bind(TextBlock.TextProperty, new Binding("Referencia"));
        colunas.Children.Add(referencia);

        var produto = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        Grid.SetColumn(produto, 2);
        colunas.Children.Add(produto);

        var descricao = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        // The tooltip repeats the description so text cut off by the ellipsis can still be read in
        // full.
        descricao.Bind(ToolTip.TipProperty, new Binding("Descricao"));
        produto.Children.Add(descricao);

        var detalhe = new TextBlock { FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis };
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        Recurso(detalhe, TextBlock.ForegroundProperty, "PdvRotulo");
        produto.Children.Add(detalhe);

        var quantidade = new TextBox();
        Grid.SetColumn(quantidade, 3);
        quantidade.Classes.Add("numero");
        quantidade.Classes.Add("edicao");
        quantidade.Classes.Add("quantidadeItem");
        // OneWay means typed text is never written back through the binding. Edits reach the code
        // only via the LostFocus and KeyDown handlers attached below.
        quantidade.Bind(TextBox.TextProperty, new Binding("Quantidade") { Mode = BindingMode.OneWay });
        quantidade.LostFocus += AoEditarQuantidade;
        // The same key handler serves both editable cells, quantity and item discount.
        quantidade.KeyDown += AoTeclarEdicao;
        colunas.Children.Add(quantidade);

        var preco = new TextBlock();
        Grid.SetColumn(preco, 4);
        preco.Classes.Add("numero");
        preco.Bind(TextBlock.TextProperty, new Binding("PrecoUnitario"));
        colunas.Children.Add(preco);

        var descontos = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(descontos, 5);
        colunas.Children.Add(descontos);

        // The Auto column sizes to the label, and the star column lets the discount box take the
        // remaining cell width.
        var descontoItem = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 4 };
        descontos.Children.Add(descontoItem);

        var rotuloDescontoItem = new TextBlock { Text = "DESC. ITEM", VerticalAlignment = VerticalAlignment.Center };
        rotuloDescontoItem.Classes.Add("rotuloCelula");
        descontoItem.Children.Add(rotuloDescontoItem);

        var desconto = new TextBox();
        Grid.SetColumn(desconto, 1);
        desconto.Classes.Add("numero");
        desconto.Classes.Add("edicao");
        desconto.Classes.Add("compacta");
        desconto.Classes.Add("descontoItem");
        desconto.Bind(TextBox.TextProperty, new Binding("Desconto") { Mode = BindingMode.OneWay });
        desconto.LostFocus += AoEditarDesconto;
        desconto.KeyDown += AoTeclarEdicao;
        descontoItem.Children.Add(desconto);

        var descontoTotal = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // This line stays collapsed unless TemDescontoGeral is true. The acréscimo line below
        // works the same way with its own flag.
        descontoTotal.Bind(Visual.IsVisibleProperty, new Binding("TemDescontoGeral"));
        descontos.Children.Add(descontoTotal);

        var rotuloDescontoTotal = new TextBlock { Text = "DESC. TOTAL", VerticalAlignment = VerticalAlignment.Center };
        rotuloDescontoTotal.Classes.Add("rotuloCelula");
        descontoTotal.Children.Add(rotuloDescontoTotal);

        var valorDescontoTotal = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(valorDescontoTotal, 1);
        // The format prefixes the bound value with a typographic minus sign, not a hyphen. For
        // example, a value of 3,50 displays as −3,50.
        valorDescontoTotal.Bind(TextBlock.TextProperty, new Binding("DescontoGeral") { StringFormat = "−{0}" });
        Recurso(valorDescontoTotal, TextBlock.ForegroundProperty, "PdvErroTexto");
        ToolTip.SetTip(valorDescontoTotal, "Parcela do desconto geral (F6) nesta linha");
        descontoTotal.Children.Add(valorDescontoTotal);

        var acrescimoTotal = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        acrescimoTotal.Bind(Visual.IsVisibleProperty, new Binding("TemAcrescimoGeral"));
        descontos.Children.Add(acrescimoTotal);

        var rotuloAcrescimoTotal = new TextBlock { Text = "ACRÉSC. TOTAL", VerticalAlignment = VerticalAlignment.Center };
        rotuloAcrescimoTotal.Classes.Add("rotuloCelula");
        acrescimoTotal.Children.Add(rotuloAcrescimoTotal);

        var valorAcrescimoTotal = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(valorAcrescimoTotal, 1);
        // A plus sign prefix marks this amount as added to the line.
        valorAcrescimoTotal.Bind(TextBlock.TextProperty, new Binding("AcrescimoGeral") { StringFormat = "+{0}" });
        Recurso(valorAcrescimoTotal, TextBlock.ForegroundProperty, "PdvTextoSuave");
        ToolTip.SetTip(valorAcrescimoTotal, "Parcela do acréscimo geral (F6) nesta linha");
        acrescimoTotal.Children.Add(valorAcrescimoTotal);

        var total = new TextBlock { FontWeight = FontWeight.Bold };
        Grid.SetColumn(total, 6);
        total.Classes.Add("numero");
        total.Bind(TextBlock.TextProperty, new Binding("Total"));
        Recurso(total, TextBlock.ForegroundProperty, "PdvTotalNumero");
        colunas.Children.Add(total);

        var remover = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(remover, 7);
        remover.Classes.Add("remover");
        remover.Click += AoRemover;
        ToolTip.SetTip(remover, "Excluir item do orçamento");
        colunas.Children.Add(remover);

        // The icon is a stroke-only outline with no fill set. Its colour comes entirely from the
        // StrokeProperty resource bound below.
        var lixeira = new Path
        {
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M4 7h16 M9 7V4h6v3 M6 7l1 14h10l1-14 M10 11v6 M14 11v6")
        };
        Recurso(lixeira, Shape.StrokeProperty, "PdvErroTexto");
        remover.Content = lixeira;

        // Only the root is returned; the handlers attached above keep reacting through the
        // controls themselves.
        return linha;
    }

    /// <summary>
    /// This binds the property to the resource's observable instead of copying one lookup. The
    /// value is therefore re-resolved whenever the control's resource scope changes, for example
    /// when it is attached beneath the window or a dictionary entry is replaced.
    /// </summary>
    private static void Recurso(Control controle, AvaloniaProperty propriedade, string chave) =>
        controle.Bind(propriedade, controle.GetResourceObservable(chave));
}
