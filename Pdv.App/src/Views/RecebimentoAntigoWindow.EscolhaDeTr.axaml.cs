/*
 * Opens the dialog for picking receivable titles. Each list row is built in code, not markup: a
 * checkbox, read-only cells and two editable fields, all bound by property name to the row object.
 * The view-model constructor sets the data context and wires closing to return the checked titles.
 * Only after both are set does it load the data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Diálogo auxiliar do fluxo de recebimento: exibe os Títulos a Receber (TR)
/// do cliente com marcação múltipla. Retorna a lista dos TRs marcados.
/// </summary>
public partial class RecebimentoAntigoWindow : Window
{
    public RecebimentoAntigoWindow() => InitializeComponent();

    public RecebimentoAntigoWindow(RecebimentoAntigoVm vm) : this()
    {
        DataContext = vm;
        // The lambda reads TrMarcados when Fechar is invoked, so the dialog returns the titles
        // checked at that moment.
        vm.Fechar = () => Close(vm.TrMarcados);
        // Loading runs last, once the data context and the close callback are already in place.
        vm.Carregar();
    }

    /// <summary>Modelo de linha da lista de TRs.</summary>
    public static FuncDataTemplate<object> LinhaTrTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CriarLinhaTr());

    private static Grid CriarLinhaTr()
    {
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,72,*,90,58,100,100,100,110"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        // No column is set, so the checkbox stays in column 0, the default.
        var marcado = new CheckBox();
        marcado.Bind(CheckBox.IsCheckedProperty, new Binding("Marcado"));
        linha.Children.Add(marcado);

        var numero = Celula(1, "Numero", true);
        numero.TextAlignment = TextAlignment.Left;
        linha.Children.Add(numero);

        var cliente = Celula(2, "Cliente", false);
        cliente.Margin = new Thickness(0, 0, 8, 0);
        cliente.Bind(ToolTip.TipProperty, new Binding("Cliente"));
        linha.Children.Add(cliente);

        linha.Children.Add(Celula(3, "Vencimento", false));

        var atraso = Celula(4, "DiasAtraso", true);
        // The "atrasado" class is present only while the row's Atrasado value binds true.
        atraso.BindClass("atrasado", new Binding("Atrasado"), null);
        linha.Children.Add(atraso);

        linha.Children.Add(Celula(5, "Valor", true));
        linha.Children.Add(CampoValor(6, "Juros"));
        linha.Children.Add(CampoValor(7, "Desconto"));

        var total = Celula(8, "Total", true);
        total.FontWeight = FontWeight.Bold;
        linha.Children.Add(total);

        return linha;
    }

    /// <summary>
    /// Numeric cells get "num" besides "celula"; callers may still override alignment, as Numero
    /// does.
    /// </summary>
    private static TextBlock Celula(int coluna, string caminho, bool numerica)
    {
        var celula = new TextBlock();
        Grid.SetColumn(celula, coluna);
        celula.Classes.Add("celula");
        if (numerica)
            celula.Classes.Add("num");
        celula.Bind(TextBlock.TextProperty, new Binding(caminho));
        return celula;
    }

    private static TextBox CampoValor(int coluna, string caminho)
    {
        var campo = new TextBox
        {
            Height = 30,
            FontSize = 12,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(6, 0, 6, 0),
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(campo, coluna);
        // TextBox.Text binds two-way by default, so typed interest or discount is written back to
        // the row.
        campo.Bind(TextBox.TextProperty, new Binding(caminho));
        return campo;
    }
}
