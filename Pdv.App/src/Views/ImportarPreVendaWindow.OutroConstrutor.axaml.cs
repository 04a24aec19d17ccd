/*
 * Loads the pre-sale import window from its markup, then wires its behaviour in code. The code box
 * accepts typed digits only, and the client and seller auto-complete boxes get name-based
 * filtering and code-built item templates. The templates bind item properties by path and take
 * their brushes from resources. A helper moves focus onward after a combo choice, deferring that
 * work to the UI dispatcher.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Pdv.App.Frente;
using Pdv.Dados.Repositorios;

namespace Pdv.App.Views;

public partial class ImportarPreVendaWindow : Window
{
    public ImportarPreVendaWindow()
    {
        // The controls used below come from the markup, so loading must happen before they are
        // touched.
        AvaloniaXamlLoader.Load(this);
        // Tunnel routing sees the text before the box inserts it, so marking it handled drops the
        // input; a chunk like "1a" is rejected whole, while "7" or empty text passes.
        txtCodigo.AddHandler(TextInputEvent, (_, e) =>
        { if (!string.IsNullOrEmpty(e.Text) && !e.Text.All(char.IsDigit)) e.Handled = true; },
            RoutingStrategies.Tunnel);
        // The "as" cast makes the selector yield null for items of any other type instead of
        // throwing.
        ConfigurarFiltroPesquisavel(cmbCliente, item => (item as PessoaLinha)?.Nome);
        ConfigurarFiltroPesquisavel(cmbVendedor, item => (item as VendedorLinha)?.Nome);
        cmbCliente.ItemTemplate = CriarModeloCliente();
        cmbVendedor.ItemTemplate = CriarModeloVendedor();
        LigarNavegacaoPorEnter();
    }

    /// <summary>Com um item escolhido no combo, leva o foco para o próximo campo
    /// (selecionando o texto, se for uma caixa de texto).</summary>
    private static void AvancarAoEscolher(AutoCompleteBox campo, Control proximo)
    {
        // Posting defers the check until the current event handling finishes, so it sees the
        // settled selection and focus.
        Dispatcher.UIThread.Post(() =>
        {
            if (campo.SelectedItem == null || !proximo.IsEffectivelyEnabled)
            {
                return;
            }
            // Advances only while focus is still in the box or its list, so a selection made
            // elsewhere doesn't pull focus away.
            if (!campo.IsKeyboardFocusWithin && !EscolhaNoCombo.FocoNaLista(campo))
            {
                return;
            }
            proximo.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            if (proximo is TextBox texto)
            {
                // Selecting the existing text lets the next keystroke replace it.
                texto.SelectAll();
            }
        });
    }

    /// <summary>Item da lista de clientes: nome em destaque, o código num selo e uma linha
    /// de dados complementares.</summary>
    private static IDataTemplate CriarModeloCliente() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var painel = new StackPanel { Margin = new Thickness(2, 4, 2, 4), Spacing = 5 };

            var nome = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
            nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
            painel.Children.Add(nome);

            var detalhes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            painel.Children.Add(detalhes);

            var selo = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 2, 7, 2),
            };
            // The resource observable keeps the brush following the resource if it changes, e.g.
            // on a theme switch.
            selo.Bind(Border.BackgroundProperty, selo.GetResourceObservable("MarcaSuave"));
            var codigo = new TextBlock { FontSize = 10 };
            // A client with Codigo 42 shows "CÓD. 42".
            codigo.Bind(TextBlock.TextProperty, new Binding("Codigo") { StringFormat = "CÓD. {0}" });
            codigo.Bind(TextBlock.ForegroundProperty, codigo.GetResourceObservable("MarcaSecundaria"));
            selo.Child = codigo;
            detalhes.Children.Add(selo);

            detalhes.Children.Add(CriarRotulo("Documento"));
            detalhes.Children.Add(CriarRotulo("Cidade"));
            detalhes.Children.Add(CriarRotulo("Telefone"));

            return painel;
        });

    /// <summary>
    /// Builds the small secondary text used for the document, city and phone in each client row.
    /// </summary>
    private static TextBlock CriarRotulo(string caminho)
    {
        var rotulo = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
        rotulo.Bind(TextBlock.TextProperty, new Binding(caminho));
        rotulo.Bind(TextBlock.ForegroundProperty, rotulo.GetResourceObservable("PdvRotulo"));
        return rotulo;
    }

    /// <summary>Item da lista de vendedores: só o nome, em destaque.</summary>
    private static IDataTemplate CriarModeloVendedor() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var nome = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(2, 6, 2, 6),
            };
            nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
            return nome;
        });
}
