/*
 * Builds the configuration window and a control theme, defined in code, that makes RadioButtons
 * look like rounded tab buttons. The constructor loads the XAML, hooks a tunnelling key handler,
 * and stores the theme in the window's resources under "TemaAba". CriarTemaAba sets the sizes, the
 * state colours and a template from CriarModeloAba. That template's Border and ContentPresenter
 * take their values from the RadioButton through template bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.Fiscal;
using Pdv.Nucleo;

namespace Pdv.App.Views;

public partial class ConfiguracaoWindow : Window
{
    public ConfiguracaoWindow()
    {
        InitializeComponent();
        // Tunnel routing lets the window see each key press before the focused child control
        // handles it.
        AddHandler(KeyDownEvent, AoTeclarTunel, RoutingStrategies.Tunnel);
        // The theme is added after InitializeComponent, so it is absent while the XAML loads; only
        // lookups made after that point can find the key.
        Resources["TemaAba"] = CriarTemaAba();
    }

    private static ControlTheme CriarTemaAba()
    {
        return new ControlTheme(typeof(RadioButton))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(Layoutable.MinWidthProperty, 104d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 0, 16, 0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty, CriarModeloAba()),
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover"))
                {
                    // Hover and checked colours are dynamic resources looked up when applied, and
                    // the checked style is declared later, so it wins on a hovered checked tab.
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PdvBorda")),
                    },
                },
                new Style(x => x.Nesting().Class(":checked"))
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("MarcaSecundaria")),
                    },
                },
            },
        };
    }

    private static FuncControlTemplate<RadioButton> CriarModeloAba()
    {
        return new FuncControlTemplate<RadioButton>((_, escopo) =>
        {
            var borda = new Border
            {
                CornerRadius = new CornerRadius(6),
            };
            // These bindings carry the theme setters and pseudo-class backgrounds onto the border,
            // which is what actually draws the tab.
            borda.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            borda.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var apresentador = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
            };
            borda.Child = apresentador;
            // Registering the presenter under this name in the template scope lets the
            // ContentControl find its content part.
            escopo.Register("PART_ContentPresenter", apresentador);
            apresentador.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            // The content alignment properties drive the presenter's own alignment, which centres
            // the label inside the padded border.
            apresentador.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            apresentador.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            return borda;
        });
    }
}
