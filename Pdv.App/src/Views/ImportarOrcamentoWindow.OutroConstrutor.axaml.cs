/*
 * Builds the visuals for one quote row in code: a Border with class "linha" holding a nine-column
 * Grid whose cells bind to the row's data context (Selecionado and the Orcamento properties).
 * Texto creates the bound text cells. When each row grid loads, AoCarregarColunas rebuilds its
 * columns with the same widths. The constructor loads the XAML and then queues AoCarregar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.Dados.Repositorios;

namespace Pdv.App.Views;

/// <summary>
/// Janela da importação de orçamento. Cada linha da lista de orçamentos vira um
/// <see cref="Border"/> com a classe "linha".
/// </summary>
public partial class ImportarOrcamentoWindow : Window
{
    public ImportarOrcamentoWindow()
    {
        AvaloniaXamlLoader.Load(this);

        // Post queues AoCarregar on the UI thread, so it runs after the Loaded handler returns
        // rather than inside it.
        Loaded += (_, _) => Dispatcher.UIThread.Post(AoCarregar);
    }

    private void AoCarregarColunas(object? s, RoutedEventArgs e)
    {
        // Every row grid subscribes this handler. Senders that are not a Grid are ignored.
        if (s is not Grid g) return;
        // The widths match the string given at creation. For example, in a grid 1000 px wide, the
        // six fixed columns take 579 px and the eight 12 px gaps take 96 px, which leaves 325 px
        // split equally among the three star columns, about 108 px each.
        var cols = new System.Collections.Generic.List<ColumnDefinition>
        {
            Definicao(34, GridUnitType.Pixel),
            Definicao(125, GridUnitType.Pixel),
            Definicao(80, GridUnitType.Pixel),
            Definicao(135, GridUnitType.Pixel),
            Definicao(1, GridUnitType.Star),
            Definicao(110, GridUnitType.Pixel),
            Definicao(1, GridUnitType.Star),
            Definicao(1, GridUnitType.Star),
            Definicao(95, GridUnitType.Pixel),
        };
        // A fresh collection is assigned first. Otherwise the nine new definitions would be added
        // after the existing nine.
        g.ColumnDefinitions = new ColumnDefinitions();
        foreach (var def in cols) g.ColumnDefinitions.Add(def);
    }

    private static ColumnDefinition Definicao(double valor, GridUnitType tipo)
    {
        return new ColumnDefinition { Width = new GridLength(valor, tipo) };
    }

    /// <summary>
    /// Monta a linha de um orçamento na lista: seleção, data, número, documento, cliente,
    /// total, vendedor, observação e validade.
    /// </summary>
    private Border CriarLinhaOrcamento()
    {
        var linha = new Border();
        linha.Classes.Add("linha");

        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,125,80,135,*,110,*,*,95"),
        };
        grade.Classes.Add("colunas");
        grade.Loaded += AoCarregarColunas;
        grade.ColumnSpacing = 12;
        linha.Child = grade;

        var selecao = new CheckBox
        {
            Focusable = false,
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // TwoWay makes ticking the box write back to Selecionado. With no column set, the box
        // stays in column 0.
        selecao.Bind(CheckBox.IsCheckedProperty, new Binding("Selecionado") { Mode = BindingMode.TwoWay });
        grade.Children.Add(selecao);

        grade.Children.Add(Texto(1, "Orcamento.DataCriacao", 11.5, formato: "{0:dd/MM/yyyy HH:mm}"));
        grade.Children.Add(Texto(2, "Orcamento.Numero", 13, FontWeight.SemiBold));
        grade.Children.Add(Texto(3, "Orcamento.Documento", 11.5));
        grade.Children.Add(Texto(4, "Orcamento.Cliente", 12.5, FontWeight.SemiBold, cortar: true));

        var total = new TextBlock();
        Grid.SetColumn(total, 5);
        total.Classes.Add("numero");
        total.Bind(TextBlock.TextProperty, new Binding("Orcamento.Total") { StringFormat = "R$ {0:N2}" });
        total.FontWeight = FontWeight.Bold;
        // The observable follows the resource, so the brush updates if the resource changes.
        total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("PdvTotalNumero"));
        grade.Children.Add(total);

        grade.Children.Add(Texto(6, "Orcamento.Vendedor", 11.5, cortar: true));

        var observacao = Texto(7, "Orcamento.Observacao", 11.5, cortar: true);
        observacao.Bind(TextBlock.ForegroundProperty, observacao.GetResourceObservable("PdvRotulo"));
        grade.Children.Add(observacao);

        grade.Children.Add(Texto(8, "Orcamento.Validade", 11.5, formato: "{0:dd/MM/yyyy}"));

        return linha;
    }

    /// <summary>
    /// Binds Text to a path relative to the row's data context. Formatting, weight and ellipsis
    /// trimming are applied only when their arguments are given.
    /// </summary>
    private static TextBlock Texto(int coluna, string caminho, double tamanho,
        FontWeight? peso = null, string? formato = null, bool cortar = false)
    {
        var texto = new TextBlock();
        Grid.SetColumn(texto, coluna);
        texto.Bind(TextBlock.TextProperty, new Binding(caminho) { StringFormat = formato });
        texto.FontSize = tamanho;
        if (peso.HasValue) texto.FontWeight = peso.Value;
        if (cortar) texto.TextTrimming = TextTrimming.CharacterEllipsis;
        texto.VerticalAlignment = VerticalAlignment.Center;
        return texto;
    }
}
