/*
 * Hosts a search control in a window that closes when the control raises OrdemServicoImportada,
 * returning the imported order as the dialog result. Escape and OnFechar close the window with no
 * result. CriarEtiqueta builds a rounded badge whose colors and texts come from bindings to the
 * item it displays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.Nucleo.Infraestrutura;

namespace Pdv.App.Views;

/// <summary>
/// Janela dedicada de Importar O.S.
/// </summary>
public partial class ImportarOrdemServicoWindow : Window
{
    public ImportarOrdemServicoWindow()
    {
        InitializeComponent();
        // Passing the order to Close makes it the value that a caller awaiting ShowDialog
        // receives.
        Buscador.OrdemServicoImportada += (_, os) => Close(os);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private void OnFechar(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Etiqueta com rótulo e valor; cores e textos vêm do item ligado.
    /// </summary>
    private static Control CriarEtiqueta()
    {
        var borda = new Border();
        // These bindings set no source, so they resolve against the DataContext the badge inherits
        // from the item it displays.
        borda.Bind(Border.BackgroundProperty, new Binding("CorFundo"));
        borda.CornerRadius = new CornerRadius(4);
        borda.Padding = new Thickness(7, 2, 7, 2);
        borda.Margin = new Thickness(0, 0, 6, 3);

        var painel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        borda.Child = painel;

        var rotulo = new TextBlock();
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        rotulo.FontSize = 8.5;
        rotulo.FontWeight = FontWeight.Bold;
        rotulo.Opacity = 0.65;
        rotulo.VerticalAlignment = VerticalAlignment.Center;
        // Label and value share CorTexto; the label stands apart only through its smaller size and
        // reduced opacity.
        rotulo.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        painel.Children.Add(rotulo);

        var valor = new TextBlock();
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.FontSize = 10.5;
        valor.FontWeight = FontWeight.SemiBold;
        valor.VerticalAlignment = VerticalAlignment.Center;
        valor.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        painel.Children.Add(valor);

        return borda;
    }
}
