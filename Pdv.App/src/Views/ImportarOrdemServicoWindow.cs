/*
 * Builds in code the display for one vehicle entry, with a bold title bound to Veiculo above a row
 * of labelled chips for colour, year/model, km and chassis. Each chip is a Border with the
 * "chipVeiculo" class holding a horizontal pair: a fixed label with the "rotuloChip" class and a
 * value bound to the data context. The colour, year/model and chassis chips hide when their string
 * is null or empty, while the km chip has no visibility binding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;
using Pdv.Fiscal;

namespace Pdv.App.Views;

#nullable disable
public partial class ImportarOrdemServicoWindow : Window
{
    private partial class XamlClosure_20
    {
        /// <summary>
        /// Each call creates a new, independent control tree. None of the bindings names a Source,
        /// so they all resolve against the DataContext that the returned panel inherits.
        /// </summary>
        public static object Build_4(IServiceProvider serviceProvider)
        {
            StackPanel stackPanel = new StackPanel
            {
                Margin = new Thickness(0.0, 3.0, 0.0, 3.0),
                Spacing = 5.0
            };

            // Wrapping lets a long vehicle description break onto further lines rather than being
            // clipped.
            TextBlock textoVeiculo = new TextBlock
            {
                FontSize = 13.0,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            textoVeiculo.Bind(TextBlock.TextProperty, new Binding("Veiculo"));
            stackPanel.Children.Add(textoVeiculo);

            // The wrap panel moves chips onto a new row when the available width runs out.
            WrapPanel wrapPanel = new WrapPanel();
            stackPanel.Children.Add(wrapPanel);

            Border chipCor = new Border();
            chipCor.Classes.Add("chipVeiculo");
            // IsNotNullOrEmpty turns the Cor string into a bool. For example, Cor = "" gives
            // false, which hides the chip so the wrap panel leaves no gap.
            chipCor.Bind(Visual.IsVisibleProperty, new Binding("Cor")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            StackPanel painelCor = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5.0
            };
            TextBlock rotuloCor = new TextBlock { Text = "COR" };
            rotuloCor.Classes.Add("rotuloChip");
            painelCor.Children.Add(rotuloCor);
            TextBlock valorCor = new TextBlock();
            valorCor.Bind(TextBlock.TextProperty, new Binding("Cor"));
            painelCor.Children.Add(valorCor);
            chipCor.Child = painelCor;
            wrapPanel.Children.Add(chipCor);

            Border chipAnoModelo = new Border();
            chipAnoModelo.Classes.Add("chipVeiculo");
            chipAnoModelo.Bind(Visual.IsVisibleProperty, new Binding("AnoModelo")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            StackPanel painelAnoModelo = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5.0
            };
            TextBlock rotuloAnoModelo = new TextBlock { Text = "ANO/MODELO" };
            rotuloAnoModelo.Classes.Add("rotuloChip");
            painelAnoModelo.Children.Add(rotuloAnoModelo);
            TextBlock valorAnoModelo = new TextBlock();
            valorAnoModelo.Bind(TextBlock.TextProperty, new Binding("AnoModelo"));
            painelAnoModelo.Children.Add(valorAnoModelo);
            chipAnoModelo.Child = painelAnoModelo;
            wrapPanel.Children.Add(chipAnoModelo);

            // This chip has no IsVisible binding, so it shows even when Km is zero.
            Border chipKm = new Border();
            chipKm.Classes.Add("chipVeiculo");
            StackPanel painelKm = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5.0
            };
            TextBlock rotuloKm = new TextBlock { Text = "KM" };
            rotuloKm.Classes.Add("rotuloChip");
            painelKm.Children.Add(rotuloKm);
            TextBlock valorKm = new TextBlock();
            // The custom format "0" rounds to a whole number without group separators. For
            // example, 12345.6 displays as 12346, not 12.345,6.
            valorKm.Bind(TextBlock.TextProperty, new Binding("Km")
            {
                StringFormat = "{0:0}"
            });
            painelKm.Children.Add(valorKm);
            chipKm.Child = painelKm;
            wrapPanel.Children.Add(chipKm);

            Border chipChassi = new Border();
            chipChassi.Classes.Add("chipVeiculo");
            chipChassi.Bind(Visual.IsVisibleProperty, new Binding("Chassi")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            StackPanel painelChassi = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5.0
            };
            TextBlock rotuloChassi = new TextBlock { Text = "CHASSI" };
            rotuloChassi.Classes.Add("rotuloChip");
            painelChassi.Children.Add(rotuloChassi);
            TextBlock valorChassi = new TextBlock();
            valorChassi.Bind(TextBlock.TextProperty, new Binding("Chassi"));
            painelChassi.Children.Add(valorChassi);
            chipChassi.Child = painelChassi;
            wrapPanel.Children.Add(chipChassi);

            // Only the outer panel is returned, and it carries every chip and binding created
            // above.
            return stackPanel;
        }
    }
}
