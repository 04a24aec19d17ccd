/*
 * Builds, in code, the visual for one row of the pre-sale import list: a Border with class "linha"
 * around a nine-column Grid whose controls bind to the row's data context. The checkbox writes
 * selection back to Selecionado two-way, while the text columns only display fields read from
 * PreVenda and from Situacao.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class ImportarPreVendaWindow : Window
{
    private Control CriarLinhaPreVenda()
    {
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,125,52,80,90,135,*,110,*"),
            ColumnSpacing = 12
        };
        grade.Classes.Add("colunas");
        // AoCarregarColunas is registered for both direct and bubbled Loaded events, so it
        // receives Loaded raised on the grid itself and on its descendants.
        grade.AddHandler(Control.LoadedEvent, AoCarregarColunas, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var selecao = new CheckBox
        {
            Focusable = false,
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        selecao.Bind(ToggleButton.IsCheckedProperty, new Binding("Selecionado") { Mode = BindingMode.TwoWay });
        grade.Children.Add(selecao);

        // Local helper that puts a TextBlock in the given column, binds its Text and adds it to
        // the grid, returning it so callers can set font and alignment.
        TextBlock AdicionarTexto(int coluna, Binding binding)
        {
            var texto = new TextBlock();
            Grid.SetColumn(texto, coluna);
            texto.Bind(TextBlock.TextProperty, binding);
            grade.Children.Add(texto);
            return texto;
        }

        var data = AdicionarTexto(1, new Binding("PreVenda.DataCriacao") { StringFormat = "{0:dd/MM/yyyy HH:mm}" });
        data.FontSize = 11.5;
        data.VerticalAlignment = VerticalAlignment.Center;

        var terminal = AdicionarTexto(2, new Binding("PreVenda.Terminal"));
        terminal.FontSize = 11.5;
        terminal.VerticalAlignment = VerticalAlignment.Center;

        var numero = AdicionarTexto(3, new Binding("PreVenda.Numero"));
        numero.FontSize = 13;
        numero.FontWeight = FontWeight.SemiBold;
        numero.VerticalAlignment = VerticalAlignment.Center;

        var situacao = AdicionarTexto(4, new Binding("Situacao"));
        situacao.FontSize = 12.5;
        situacao.VerticalAlignment = VerticalAlignment.Center;

        var vendedor = AdicionarTexto(5, new Binding("PreVenda.Vendedor"));
        vendedor.FontSize = 11.5;
        vendedor.VerticalAlignment = VerticalAlignment.Center;

        var cliente = AdicionarTexto(6, new Binding("PreVenda.Cliente"));
        cliente.FontSize = 12.5;
        cliente.FontWeight = FontWeight.SemiBold;
        cliente.TextTrimming = TextTrimming.CharacterEllipsis;
        cliente.VerticalAlignment = VerticalAlignment.Center;

        // Two decimals with group separators, e.g. 1234.5 shows as "R$ 1.234,50" under a pt-BR
        // culture.
        var total = AdicionarTexto(7, new Binding("PreVenda.Total") { StringFormat = "R$ {0:N2}" });
        total.Classes.Add("numero");
        total.FontWeight = FontWeight.Bold;
        // Foreground tracks the PdvTotalNumero resource through an observable, so it follows later
        // resource changes rather than a one-time lookup.
        total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("PdvTotalNumero"));

        var observacao = AdicionarTexto(8, new Binding("PreVenda.Observacao"));
        observacao.FontSize = 11.5;
        observacao.TextTrimming = TextTrimming.CharacterEllipsis;
        observacao.VerticalAlignment = VerticalAlignment.Center;

        var linha = new Border { Child = grade };
        linha.Classes.Add("linha");
        return linha;
    }
}
