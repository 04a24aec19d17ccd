/*
 * Code-behind for a consignment window that builds one item row in code and sends its edits and
 * removals to the view model. CriarLinhaItem returns a Border holding a nine-column grid whose
 * controls bind to properties of the row's DataContext, so one control tree can show whichever
 * item is assigned to it. The three editable boxes bind one way and commit only through their
 * handlers. Leaving a box queues the matching Editar call on the UI dispatcher, while Enter or
 * Down commits at once through AoTeclarEdicao. The remove button hands the row item it inherits to
 * the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pdv.App.Utilitarios;
using Pdv.App.ViewModels;
using AvInput = Avalonia.Input;

namespace Pdv.App.Views;

public partial class ConsignadoWindow : Window
{
    /// <summary>
    /// InitializeComponent loads the window's markup and must run before any named control or event
    /// hookup from that markup is used.
    /// </summary>
    public ConsignadoWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Hooked to the Loaded event of every row's column grid, so Aplicar runs per row once that
    /// grid is in the visual tree; a sender that is not a Grid is ignored.
    /// </summary>
    private void AoCarregarColunas(object? sender, RoutedEventArgs e)
    {
        if (sender is Grid grid)
        {
            FormatarCabecalhoConsignado.Aplicar(grid);
        }
    }

    /// <summary>
    /// Runs on LostFocus of the quantity box. The edit is posted to the UI dispatcher instead of
    /// called directly, so it runs only after the current focus change has been handled; the
    /// captured box is read when the queued call runs. If no view model is set by then, nothing is
    /// committed.
    /// </summary>
    private void AoEditarQuantidade(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox caixa)
        {
            Dispatcher.UIThread.Post(() => ViewModel?.EditarQuantidade(caixa));
        }
    }

    /// <summary>
    /// Same deferred commit as the quantity handler, for the returned-quantity box.
    /// </summary>
    private void AoEditarDevolvida(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox caixa)
        {
            Dispatcher.UIThread.Post(() => ViewModel?.EditarDevolvida(caixa));
        }
    }

    /// <summary>
    /// Same deferred commit, for the per-item discount box.
    /// </summary>
    private void AoEditarDesconto(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox caixa)
        {
            Dispatcher.UIThread.Post(() => ViewModel?.EditarDesconto(caixa));
        }
    }

    /// <summary>
    /// Enter and Down are marked handled so the box does not act on them itself. Both commit
    /// through the edit method of the focused box, told apart by its class, because all three
    /// boxes share this handler.
    /// </summary>
    private void AoTeclarEdicao(object? sender, AvInput.KeyEventArgs e)
    {
        if (sender is TextBox caixa)
        {
            // Only Enter and Down commit; any other key, typing included, goes on to the box
            // untouched.
            if (e.Key == Key.Enter || e.Key == Key.Down)
            {
                e.Handled = true;
                // These class names are the ones CriarLinhaItem adds. The quantity box carries
                // neither, so it falls to the last branch, and renaming a class there without
                // changing it here sends that box's text to EditarQuantidade. This call is direct,
                // not posted, so the commit happens while the key is being handled.
                if (caixa.Classes.Contains("quantidadeDevolvida"))
                {
                    ViewModel?.EditarDevolvida(caixa);
                }
                else if (caixa.Classes.Contains("descontoItem"))
                {
                    ViewModel?.EditarDesconto(caixa);
                }
                else
                {
                    ViewModel?.EditarQuantidade(caixa);
                }
            }
        }
    }

    /// <summary>
    /// The button's DataContext is the row item it inherits from the row Border. If that item is
    /// not an ItemConsignadoLinha, or no ConsignadoViewModel is set, the pattern fails and nothing
    /// happens.
    /// </summary>
    private void AoRemover(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ItemConsignadoLinha linha } && ViewModel is ConsignadoViewModel viewModel)
        {
            viewModel.PedirRemoverLinha(linha);
        }
    }

    /// <summary>
    /// Every Binding here names a property on the row's DataContext, so the caller must set that
    /// context for the row to show anything. The columns, left to right, are code, barcode,
    /// description (the only star column, taking the leftover width), quantity, returned quantity,
    /// unit price, discounts, total and the remove button. Each child is placed with
    /// Grid.SetColumn, and one without it sits in column 0.
    /// </summary>
    private Control CriarLinhaItem()
    {
        var linha = new Border();
        linha.Classes.Add("linha");
        // BindClass keeps a style class in step with the bound boolean: "par" while LinhaPar is
        // true and "devolvida" while TotalmenteDevolvida is true, so styles can target these
        // states.
        linha.BindClass("par", new Binding("LinhaPar"), null!);
        linha.BindClass("devolvida", new Binding("TotalmenteDevolvida"), null!);

        var colunas = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("92,105,*,72,72,90,150,100,34"),
            ColumnSpacing = 8
        };
        colunas.Classes.Add("colunas");
        // Each row's grid gets its own Loaded hookup, so the column formatting runs for every row
        // created.
        colunas.Loaded += AoCarregarColunas;
        linha.Child = colunas;

        var codigo = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // No Grid.SetColumn call here, so the code stays in column 0.
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        colunas.Children.Add(codigo);

        var codigoBarras = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(codigoBarras, 1);
        codigoBarras.Bind(TextBlock.TextProperty, new Binding("CodigoBarras"));
        colunas.Children.Add(codigoBarras);

        var blocoDescricao = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        Grid.SetColumn(blocoDescricao, 2);
        colunas.Children.Add(blocoDescricao);

        var descricao = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descricao.Classes.Add("descricaoItem");
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        // The tooltip repeats the description because the text is cut with an ellipsis when column
        // 2 is too narrow.
        descricao.Bind(ToolTip.TipProperty, new Binding("Descricao"));
        blocoDescricao.Children.Add(descricao);

        var linhaStatus = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        blocoDescricao.Children.Add(linhaStatus);

        var detalhe = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        // GetResourceObservable keeps the brush tied to the resource key, so it follows changes to
        // that resource instead of being read once.
        detalhe.Bind(TextBlock.ForegroundProperty, detalhe.GetResourceObservable("PdvRotulo"));
        linhaStatus.Children.Add(detalhe);

        var chipStatus = new Border();
        Grid.SetColumn(chipStatus, 1);
        chipStatus.Classes.Add("chipStatus");
        // The chip gets "parcial" or "total" while the row's matching return flag is true;
        // StatusTexto supplies its text.
        chipStatus.BindClass("parcial", new Binding("ParcialmenteDevolvida"), null!);
        chipStatus.BindClass("total", new Binding("TotalmenteDevolvida"), null!);
        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusTexto"));
        chipStatus.Child = status;
        linhaStatus.Children.Add(chipStatus);

        var quantidade = new TextBox();
        Grid.SetColumn(quantidade, 3);
        quantidade.Classes.Add("numero");
        quantidade.Classes.Add("edicao");
        quantidade.Classes.Add("quantidadeItem");
        // OneWay means typed text is never written back to QuantidadeTexto. The value reaches the
        // view model only through EditarQuantidade, and a later change to QuantidadeTexto replaces
        // whatever was typed.
        quantidade.Bind(TextBox.TextProperty, new Binding("QuantidadeTexto") { Mode = BindingMode.OneWay });
        quantidade.LostFocus += AoEditarQuantidade;
        // All three edit boxes share AoTeclarEdicao, which picks out the other two by class; this
        // box is recognised by having neither.
        quantidade.KeyDown += AoTeclarEdicao;
        colunas.Children.Add(quantidade);

        var devolvida = new TextBox();
        Grid.SetColumn(devolvida, 4);
        devolvida.Classes.Add("numero");
        devolvida.Classes.Add("edicao");
        // AoTeclarEdicao checks this class to send Enter or Down to EditarDevolvida.
        devolvida.Classes.Add("quantidadeDevolvida");
        devolvida.Bind(TextBox.TextProperty, new Binding("QuantidadeDevolvidaTexto") { Mode = BindingMode.OneWay });
        ToolTip.SetTip(devolvida, "Quanto desta linha voltou para a loja");
        devolvida.LostFocus += AoEditarDevolvida;
        devolvida.KeyDown += AoTeclarEdicao;
        colunas.Children.Add(devolvida);

        var precoUnitario = new TextBlock();
        Grid.SetColumn(precoUnitario, 5);
        precoUnitario.Classes.Add("numero");
        precoUnitario.Bind(TextBlock.TextProperty, new Binding("PrecoUnitarioTexto"));
        colunas.Children.Add(precoUnitario);

        var blocoDescontos = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(blocoDescontos, 6);
        colunas.Children.Add(blocoDescontos);

        var linhaDescontoItem = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 4
        };
        blocoDescontos.Children.Add(linhaDescontoItem);

        var rotuloDescontoItem = new TextBlock
        {
            Text = "DESC. ITEM",
            VerticalAlignment = VerticalAlignment.Center
        };
        rotuloDescontoItem.Classes.Add("rotuloCelula");
        linhaDescontoItem.Children.Add(rotuloDescontoItem);

        var descontoItem = new TextBox();
        Grid.SetColumn(descontoItem, 1);
        descontoItem.Classes.Add("numero");
        descontoItem.Classes.Add("edicao");
        descontoItem.Classes.Add("compacta");
        // AoTeclarEdicao checks this class to send Enter or Down to EditarDesconto.
        descontoItem.Classes.Add("descontoItem");
        descontoItem.Bind(TextBox.TextProperty, new Binding("DescontoItemTexto") { Mode = BindingMode.OneWay });
        descontoItem.LostFocus += AoEditarDesconto;
        descontoItem.KeyDown += AoTeclarEdicao;
        linhaDescontoItem.Children.Add(descontoItem);

        var linhaDescontoTotal = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        // The discount-share line shows only while TemDescontoTotal is true; while it is hidden it
        // takes no space in the stack.
        linhaDescontoTotal.Bind(Visual.IsVisibleProperty, new Binding("TemDescontoTotal"));
        blocoDescontos.Children.Add(linhaDescontoTotal);

        var rotuloDescontoTotal = new TextBlock
        {
            Text = "DESC. TOTAL",
            VerticalAlignment = VerticalAlignment.Center
        };
        rotuloDescontoTotal.Classes.Add("rotuloCelula");
        linhaDescontoTotal.Children.Add(rotuloDescontoTotal);

        var descontoTotal = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(descontoTotal, 1);
        // StringFormat puts a minus sign before the bound text, so a bound value of 5,00 shows as
        // −5,00.
        descontoTotal.Bind(TextBlock.TextProperty, new Binding("DescontoTotalTexto") { StringFormat = "−{0}" });
        descontoTotal.Bind(TextBlock.ForegroundProperty, descontoTotal.GetResourceObservable("PdvErroTexto"));
        ToolTip.SetTip(descontoTotal, "Parcela do desconto geral (F6) nesta linha");
        linhaDescontoTotal.Children.Add(descontoTotal);

        var linhaAcrescimoTotal = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        // The same visibility rule applies to the surcharge share, driven by TemAcrescimoTotal.
        linhaAcrescimoTotal.Bind(Visual.IsVisibleProperty, new Binding("TemAcrescimoTotal"));
        blocoDescontos.Children.Add(linhaAcrescimoTotal);

        var rotuloAcrescimoTotal = new TextBlock
        {
            Text = "ACRÉSC. TOTAL",
            VerticalAlignment = VerticalAlignment.Center
        };
        rotuloAcrescimoTotal.Classes.Add("rotuloCelula");
        linhaAcrescimoTotal.Children.Add(rotuloAcrescimoTotal);

        var acrescimoTotal = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(acrescimoTotal, 1);
        // Here the prefix is a plus sign, so a bound 2,50 shows as +2,50.
        acrescimoTotal.Bind(TextBlock.TextProperty, new Binding("AcrescimoTotalTexto") { StringFormat = "+{0}" });
        acrescimoTotal.Bind(TextBlock.ForegroundProperty, acrescimoTotal.GetResourceObservable("PdvTextoSuave"));
        ToolTip.SetTip(acrescimoTotal, "Parcela do acréscimo geral (F6) nesta linha");
        linhaAcrescimoTotal.Children.Add(acrescimoTotal);

        var total = new TextBlock
        {
            FontWeight = FontWeight.Bold
        };
        Grid.SetColumn(total, 7);
        total.Classes.Add("numero");
        total.Bind(TextBlock.TextProperty, new Binding("TotalTexto"));
        total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("PdvTotalNumero"));
        colunas.Children.Add(total);

        var remover = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(remover, 8);
        remover.Classes.Add("remover");
        // AoRemover reads the item from this button's DataContext, which it takes from the row.
        remover.Click += AoRemover;
        ToolTip.SetTip(remover, "Excluir item do consignado");

        // The icon is stretched uniformly into 15 by 15. It has no Fill, so the stroke brush bound
        // below is what makes it visible.
        var icone = new Avalonia.Controls.Shapes.Path
        {
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M4 7h16 M9 7V4h6v3 M6 7l1 14h10l1-14 M10 11v6 M14 11v6")
        };
        icone.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, icone.GetResourceObservable("PdvErroTexto"));
        remover.Content = icone;
        colunas.Children.Add(remover);

        // The Border is returned rather than the grid, so the row classes bound at the top apply
        // to the whole row.
        return linha;
    }
}
