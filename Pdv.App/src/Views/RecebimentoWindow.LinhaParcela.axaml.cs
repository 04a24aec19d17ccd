/*
 * Builds one row of the installment table for the receipt window as an eight-column grid whose
 * cells bind to properties of the row's data context. Read-only text cells come from CriarCelula,
 * while the selection checkbox and the editable received-amount box let the user change the bound
 * row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Pdv.App.Views;

public partial class RecebimentoWindow : Window
{
    private static Control CriarLinhaParcela()
    {
        // Eight fixed-width columns, indexed 0 to 7, match the cells placed below.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,64,96,64,110,100,110,120"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        // No Grid.SetColumn call is made, so the checkbox stays in column 0.
        var selecao = new CheckBox();
        selecao.Bind(ToggleButton.IsCheckedProperty, new Binding("Selecionada"));
        grade.Children.Add(selecao);

        grade.Children.Add(CriarCelula(1, "Documento", false));
        grade.Children.Add(CriarCelula(2, "Descricao", false));

        var vencimento = CriarCelula(3, "VencimentoTexto", false);
        // The resource observable re-applies the colour if the PdvAlerta resource changes.
        vencimento.Bind(TextBlock.ForegroundProperty, vencimento.GetResourceObservable("PdvAlerta"));
        grade.Children.Add(vencimento);

        grade.Children.Add(CriarCelula(4, "ValorOriginalTexto", true));
        grade.Children.Add(CriarCelula(5, "EncargosTexto", true));

        var valorRecebido = new TextBox
        {
            Height = 30,
            FontSize = 12.5,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(6, 0, 6, 0),
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(valorRecebido, 6);
        // Avalonia binds TextBox.Text two-way by default, so typed values flow back to
        // ValorRecebido.
        valorRecebido.Bind(TextBox.TextProperty, new Binding("ValorRecebido"));
        grade.Children.Add(valorRecebido);

        var saldo = CriarCelula(7, "SaldoTexto", true);
        saldo.FontWeight = FontWeight.Bold;
        grade.Children.Add(saldo);

        return grade;
    }

    private static TextBlock CriarCelula(int coluna, string caminho, bool numerica)
    {
        var celula = new TextBlock();
        Grid.SetColumn(celula, coluna);
        celula.Classes.Add("celula");
        // Numeric cells carry both classes, letting styles target them separately.
        if (numerica)
            celula.Classes.Add("num");
        celula.Bind(TextBlock.TextProperty, new Binding(caminho));
        return celula;
    }
}
