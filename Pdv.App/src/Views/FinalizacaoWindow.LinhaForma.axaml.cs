/*
 * Builds, in code, one row of the payment-method grid for the finalization window: a
 * bottom-bordered Grid with seven columns holding editable days, value and due-date fields, a
 * bound description, two read-only figures and a remove button. Every binding path is relative to
 * the row's DataContext. Edits flow back through two-way bindings, and the field's LostFocus and
 * KeyDown events hand control to the window's AoEditarForma and AoTeclarNaGrade handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Pdv.App.Views;

public partial class FinalizacaoWindow : Window
{
    /// <summary>
    /// A comma-separated fallback list, so the first of these fonts found on the machine is used.
    /// </summary>
    private static readonly FontFamily FonteMonoespacada = new("Consolas, Menlo, monospace");

    // Linha de forma de pagamento: dias, forma, valor, vencimento, duas colunas de leitura e botão de remover.
    private Control CriarLinhaForma()
    {
        var borda = new Border
        {
            Padding = new Thickness(12, 1, 12, 1),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // A dynamic resource binding, so the separator line picks up changes to the "PdvBorda"
        // resource instead of copying its value once.
        borda.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("PdvBorda"));

        // Fixed pixel widths keep the numeric columns aligned from row to row, while the star
        // column gives the description whatever width is left.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(54, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(84, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(84, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(36, GridUnitType.Pixel))
            },
            ColumnSpacing = 6
        };
        borda.Child = grade;

        // No Grid.SetColumn call is made here, so this field stays in column 0 by default.
        var dias = CriarCampo("Dias", "dias", 12.5, null, null);
        grade.Children.Add(dias);

        var descricao = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        Grid.SetColumn(descricao, 1);
        grade.Children.Add(descricao);

        var valor = CriarCampo("Valor", "valor", 13.5, TextAlignment.Right, FonteMonoespacada);
        Grid.SetColumn(valor, 2);
        grade.Children.Add(valor);

        var vencimento = CriarCampo("Vencimento", "venc", 12.5, TextAlignment.Center, FonteMonoespacada);
        Grid.SetColumn(vencimento, 3);
        grade.Children.Add(vencimento);

        var parcela = CriarTextoMonoespacado("Parcela");
        Grid.SetColumn(parcela, 4);
        grade.Children.Add(parcela);

        var saldo = CriarTextoMonoespacado("Saldo");
        Grid.SetColumn(saldo, 5);
        grade.Children.Add(saldo);

        // Focusable false keeps the button out of keyboard focus, so tabbing moves between the
        // text fields only.
        var remover = new Button
        {
            Content = "✕",
            HorizontalAlignment = HorizontalAlignment.Center,
            Focusable = false
        };
        remover.Classes.Add("excluirForma");
        ToolTip.SetTip(remover, "Remover");
        remover.Click += AoRemoverForma;
        Grid.SetColumn(remover, 6);
        grade.Children.Add(remover);

        return borda;
    }

    /// <summary>
    /// The tag string is stored on the TextBox, so shared handlers can tell which field raised an
    /// event.
    /// </summary>
    private TextBox CriarCampo(string caminho, string tag, double tamanhoFonte, TextAlignment? alinhamento, FontFamily? fonte)
    {
        var campo = new TextBox
        {
            FontSize = tamanhoFonte,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 4, 2, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Tag = tag
        };
        // When alignment or font is null, the TextBox keeps its default alignment or font.
        if (alinhamento is { } a)
            campo.TextAlignment = a;
        if (fonte is not null)
            campo.FontFamily = fonte;
        // Two-way binding writes typed text back to the bound property.
        campo.Bind(TextBox.TextProperty, new Binding(caminho) { Mode = BindingMode.TwoWay });
        campo.LostFocus += AoEditarForma;
        campo.KeyDown += AoTeclarNaGrade;
        return campo;
    }

    /// <summary>
    /// One-way display only; these cells have no edit handlers.
    /// </summary>
    private static TextBlock CriarTextoMonoespacado(string caminho)
    {
        var texto = new TextBlock
        {
            FontSize = 12.5,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = FonteMonoespacada
        };
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        return texto;
    }
}
