/*
 * Builds in code the visual for one list entry: a round badge with initials beside a title and an
 * optional description. Texts and visibility come from bindings to Iniciais, Titulo, Descricao and
 * TemDescricao, resolved against the data context the returned control inherits. Colours come from
 * named resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Pdv.App.Views
{
    public partial class OrdemServicoWindow : Window
    {
        private static Control CriarItemLista()
        {
            var painel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 2, 0, 2)
            };

            // A radius of 13 is half the 26-pixel size, which makes the border a circle, so
            // changing one means changing the other.
            var marcador = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13, 13, 13, 13)
            };
            // The resource observable tracks resource lookup, so a replaced brush updates the
            // badge without rebuilding it.
            marcador.Bind(Border.BackgroundProperty, marcador.GetResourceObservable("PdvRosaSuave"));

            var iniciais = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iniciais.Bind(TextBlock.TextProperty, new Binding("Iniciais"));
            iniciais.Bind(TextBlock.ForegroundProperty, iniciais.GetResourceObservable("PdvMarcaRosa"));
            marcador.Child = iniciais;
            painel.Children.Add(marcador);

            var textos = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };

            var titulo = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            textos.Children.Add(titulo);

            var descricao = new TextBlock
            {
                FontSize = 10.5
            };
            descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
            descricao.Bind(TextBlock.ForegroundProperty, descricao.GetResourceObservable("PdvRotulo"));
            // When TemDescricao is false the description is hidden rather than left empty, so the
            // title stands alone.
            descricao.Bind(Visual.IsVisibleProperty, new Binding("TemDescricao"));
            textos.Children.Add(descricao);

            painel.Children.Add(textos);
            return painel;
        }
    }
}
