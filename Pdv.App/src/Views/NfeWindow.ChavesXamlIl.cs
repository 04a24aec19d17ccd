/*
 * Builds four list-item layouts in code. Each static method creates new controls, binds their text
 * (and in places visibility or colour) by property name to whatever object becomes the data
 * context, and returns the root control. The methods share no state, so every call gives an
 * independent tree, and the provideValueTarget argument is never read. Names are resolved at
 * runtime, so renaming a property on the bound object leaves the text unset rather than raising an
 * error.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Pdv.App.Views;
partial class NfeWindow
{
    partial class XamlClosure_27
    {
        /// <summary>
        /// Horizontal row with a bold number followed by the key text; the key is vertically
        /// centred so its 11pt font lines up with the 12.5pt number.
        /// </summary>
        public static global::System.Object Build_9(global::System.IServiceProvider provideValueTarget)
        {
            var painel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 3, 0, 3)
            };

            var numero = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold
            };
            numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
            painel.Children.Add(numero);

            var chave = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            chave.Bind(TextBlock.TextProperty, new Binding("ChaveExibicao"));
            // GetResourceObservable resolves "PdvRotulo" from this control's place in the tree, so
            // the colour applies once the row is attached and follows later changes to the
            // resource.
            chave.Bind(TextBlock.ForegroundProperty, chave.GetResourceObservable("PdvRotulo"));
            painel.Children.Add(chave);

            return painel;
        }

        public static global::System.Object Build_10(global::System.IServiceProvider provideValueTarget)
        {
            // CharacterEllipsis cuts long status text with an ellipsis instead of wrapping,
            // keeping each row to one line.
            var texto = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            texto.Bind(TextBlock.TextProperty, new Binding("StatusProtocolo"));

            return texto;
        }

        public static global::System.Object Build_11(global::System.IServiceProvider provideValueTarget)
        {
            // Vertical stack with the URI in bold above its display form in smaller, muted text.
            var painel = new StackPanel
            {
                Margin = new Thickness(0, 3, 0, 3),
                Spacing = 2
            };

            var uri = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold
            };
            uri.Bind(TextBlock.TextProperty, new Binding("Uri"));
            painel.Children.Add(uri);

            var uriExibicao = new TextBlock
            {
                FontSize = 10.5
            };
            uriExibicao.Bind(TextBlock.TextProperty, new Binding("UriExibicao"));
            uriExibicao.Bind(TextBlock.ForegroundProperty, uriExibicao.GetResourceObservable("PdvRotulo"));
            painel.Children.Add(uriExibicao);

            return painel;
        }

        public static global::System.Object Build_12(global::System.IServiceProvider provideValueTarget)
        {
            // The star column takes whatever width remains and the auto column fits the number
            // exactly, so only the status side shrinks. For example, at 400px wide with a 60px
            // number and 10px spacing, the status stack gets 330px.
            var grade = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                ColumnSpacing = 10,
                Margin = new Thickness(0, 0, 0, 6)
            };

            var painel = new StackPanel
            {
                Spacing = 1
            };
            grade.Children.Add(painel);

            var status = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            painel.Children.Add(status);

            var serie = new TextBlock
            {
                FontSize = 10
            };
            serie.Bind(TextBlock.TextProperty, new Binding("Serie"));
            // When TemSerie is false the series line is hidden and takes no space in the stack, so
            // the status line stands alone without a gap.
            serie.Bind(Visual.IsVisibleProperty, new Binding("TemSerie"));
            serie.Bind(TextBlock.ForegroundProperty, serie.GetResourceObservable("PdvRotulo"));
            painel.Children.Add(serie);

            var numero = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(numero, 1);
            // The "numero" class lets styles defined elsewhere target this text block.
            numero.Classes.Add("numero");
            numero.Bind(TextBlock.TextProperty, new Binding("NumeroExibicao"));
            grade.Children.Add(numero);

            return grade;
        }
    }
}
