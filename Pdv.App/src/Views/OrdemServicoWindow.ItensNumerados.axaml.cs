/*
 * Builds the window's list rows and tags in code as small Avalonia control trees instead of
 * markup. Each static factory returns a new tree whose text and colours are bound by path to
 * whatever DataContext the tree inherits, so the bound object must expose those property names.
 * The two row factories share CriarCirculo for their round badge and differ in the text placed
 * beside it. Fixed colours come from theme resources looked up by key, while tag colours come from
 * the bound data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Pdv.App.Views;

/// <summary>Janela Ordens de Serviço.</summary>
public partial class OrdemServicoWindow : Window
{
    /// <summary>
    /// Loads the window's markup into this instance; the static factories below don't depend on it.
    /// </summary>
    public OrdemServicoWindow() => AvaloniaXamlLoader.Load(this);

    /// <summary>Etiqueta colorida com rótulo e valor.</summary>
    private static Control CriarEtiqueta()
    {
        var etiqueta = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 6, 3),
        };
        // The background comes from the item's CorFundo rather than a theme resource, so each tag
        // can carry its own colour.
        etiqueta.Bind(Border.BackgroundProperty, new Binding("CorFundo"));

        var painel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };

        var rotulo = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeight.Bold,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        // Label and value share CorTexto; only the smaller bold font and 0.65 opacity set the
        // label apart.
        rotulo.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        painel.Children.Add(rotulo);

        var valor = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        valor.Bind(TextBlock.TextProperty, new Binding("Valor"));
        valor.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        painel.Children.Add(valor);

        etiqueta.Child = painel;
        return etiqueta;
    }

    /// <summary>Círculo com o número do item seguido da descrição.</summary>
    private static Control CriarItemNumerado()
    {
        var linha = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 2, 0, 2),
        };

        // The badge shows the item's Quantidade, not its position in the list.
        linha.Children.Add(CriarCirculo("Quantidade"));

        var descricao = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Nested path: the description is read through the item's Produto property.
        descricao.Bind(TextBlock.TextProperty, new Binding("Produto.Descricao"));
        linha.Children.Add(descricao);

        return linha;
    }

    /// <summary>Círculo marcador com título e linha de detalhe opcional.</summary>
    private static Control CriarItemDetalhado()
    {
        var linha = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 2, 0, 2),
        };

        linha.Children.Add(CriarCirculo("Marcador"));

        var textos = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
        };

        var titulo = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        textos.Children.Add(titulo);

        var detalhe = new TextBlock
        {
            FontSize = 10.5,
        };
        detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
        // GetResourceObservable looks the key up from this control's place in the tree and pushes
        // new values when the resource changes.
        detalhe.Bind(TextBlock.ForegroundProperty, detalhe.GetResourceObservable("PdvRotulo"));
        // When TemDetalhe is false the detail takes no space, so the centred text stack leaves the
        // title alone beside the circle.
        detalhe.Bind(Visual.IsVisibleProperty, new Binding("TemDetalhe"));
        textos.Children.Add(detalhe);

        linha.Children.Add(textos);
        return linha;
    }

    /// <summary>
    /// The caller passes the binding path for the badge text, for example Quantidade or Marcador.
    /// </summary>
    private static Border CriarCirculo(string caminhoTexto)
    {
        var circulo = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
        };
        circulo.Bind(Border.BackgroundProperty, circulo.GetResourceObservable("PdvRosaSuave"));

        var texto = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        texto.Bind(TextBlock.TextProperty, new Binding(caminhoTexto));
        texto.Bind(TextBlock.ForegroundProperty, texto.GetResourceObservable("PdvMarcaRosa"));

        circulo.Child = texto;
        return circulo;
    }
}
