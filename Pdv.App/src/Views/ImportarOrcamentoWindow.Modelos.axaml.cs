/*
 * Builds this window's item templates in code. Person and seller entries for the autocomplete
 * lists each get a fresh control tree bound to the item's Nome and other properties. A budget row
 * is laid out as a nine-column grid with a two-way checkbox. Helpers give an item's display name,
 * move focus onward once a list choice is made, and build a style include for the shared form
 * styles. Colors are bound to theme resources through observables, so they follow resource
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;
using Pdv.Dados.Repositorios;

namespace Pdv.App.Views;

public partial class ImportarOrcamentoWindow : Window
{
    /// <summary>
    /// Built once and shared. Each time the template is applied it calls the factory, so every list
    /// item gets its own controls.
    /// </summary>
    private static readonly FuncDataTemplate<object> ModeloPessoa = new((_, _) => CriarItemPessoa());

    private static readonly FuncDataTemplate<object> ModeloVendedor = new((_, _) => CriarItemVendedor());

    /// <summary>
    /// Returns null for any item that is not a PessoaLinha. The seller version below behaves the
    /// same way for VendedorLinha.
    /// </summary>
    private static string? NomeDaPessoa(object item) => (item as PessoaLinha)?.Nome;

    private static string? NomeDoVendedor(object item) => (item as VendedorLinha)?.Nome;

    /// <summary>Depois de escolher um item na lista, leva o foco ao próximo campo.</summary>
    private static void FocarProximoSeEscolhido(AutoCompleteBox campo, Control proximo)
    {
        if (campo.SelectedItem is null || !proximo.IsEffectivelyEnabled) return;
        // Focus moves only while the user is inside the box or in its list; a selection on its own
        // is not enough.
        if (!campo.IsKeyboardFocusWithin && !EscolhaNoCombo.FocoNaLista(campo)) return;

        proximo.Focus();
        // Selecting the text lets the next typed value replace what is already there.
        if (proximo is TextBox caixa)
            caixa.SelectAll();
    }

    private static Control CriarItemPessoa()
    {
        var painel = new StackPanel { Margin = new Thickness(2, 4, 2, 4), Spacing = 5 };

        var nome = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        painel.Children.Add(nome);

        var linha = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        painel.Children.Add(linha);

        var codigo = new TextBlock { FontSize = 10 };
        // A Codigo of 42 shows as "CÓD. 42".
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo") { StringFormat = "CÓD. {0}" });
        // Bound to the resource observable rather than read once, so the brush updates when the
        // resource changes.
        codigo.Bind(TextBlock.ForegroundProperty, codigo.GetResourceObservable("MarcaSecundaria"));

        var selo = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            Child = codigo
        };
        selo.Bind(Border.BackgroundProperty, selo.GetResourceObservable("MarcaSuave"));
        linha.Children.Add(selo);

        // Each detail binds one property of the item by path and uses the shared label color.
        linha.Children.Add(CriarDetalhe("Documento"));
        linha.Children.Add(CriarDetalhe("Cidade"));
        linha.Children.Add(CriarDetalhe("Telefone"));

        return painel;
    }

    private static TextBlock CriarDetalhe(string caminho)
    {
        var detalhe = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
        detalhe.Bind(TextBlock.TextProperty, new Binding(caminho));
        detalhe.Bind(TextBlock.ForegroundProperty, detalhe.GetResourceObservable("PdvRotulo"));
        return detalhe;
    }

    /// <summary>As nove colunas da grade: marca, data, cupom, CPF/CNPJ, cliente, total, observações e validade.</summary>
    private const string Colunas = "34,125,80,135,*,110,*,*,95";

    /// <summary>
    /// The first URI is the base that the included Source is resolved against.
    /// </summary>
    private static Avalonia.Styling.IStyle EstilosCompartilhados() =>
        new Avalonia.Markup.Xaml.Styling.StyleInclude(new System.Uri("avares://Pdv.App/Views/ImportarOrcamentoWindow.axaml"))
        {
            Source = new System.Uri("avares://Pdv.App/Estilos/EstilosFormulario.axaml")
        };

    /// <summary>Uma linha da grade: a marcação e os dados do orçamento nas colunas do cabeçalho.</summary>
    private static FuncDataTemplate<LinhaOrcamentoImportar> ModeloOrcamento() => new((_, _) =>
    {
        // Column 0 holds the checkbox and field i goes to column i + 1. For example, ValTotal (i =
        // 4) lands in column 5, which is 110 wide.
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions(Colunas), ColumnSpacing = 12 };
        // Not focusable, so a click toggles Selecionado through the two-way binding without taking
        // keyboard focus.
        grade.Children.Add(new CheckBox
        {
            Focusable = false,
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            [!CheckBox.IsCheckedProperty] = new Binding("Selecionado") { Mode = BindingMode.TwoWay }
        });
        string[] caminhos = ["DataOrcamento", "NumOrcamento", "CpfCliente", "NomeCliente", "ValTotal", "Observacao",
            "ObservacaoInterna", "ValidadeProposta"];
        // Matches caminhos by index. A null entry leaves the value unformatted, and N2 gives two
        // decimals in the current culture.
        string?[] formatos = ["{0:dd/MM/yyyy HH:mm}", null, null, null, "R$ {0:N2}", null, null, "{0:dd/MM/yyyy}"];
        for (var i = 0; i < caminhos.Length; i++)
        {
            var texto = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!TextBlock.TextProperty] = new Binding("Orcamento." + caminhos[i]) { StringFormat = formatos[i] }
            };
            if (caminhos[i] == "ValTotal")
                texto.Classes.Add("numero");
            Grid.SetColumn(texto, i + 1);
            grade.Children.Add(texto);
        }
        // The "linha" class lets the window's styles target each row as a whole.
        var linha = new Border { Child = grade };
        linha.Classes.Add("linha");
        return linha;
    });

    /// <summary>
    /// A seller entry is only its name, unlike the richer person entry.
    /// </summary>
    private static Control CriarItemVendedor()
    {
        var nome = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(2, 6, 2, 6)
        };
        nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
        return nome;
    }
}
