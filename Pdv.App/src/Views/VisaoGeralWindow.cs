using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Pdv.App.Graficos;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class VisaoGeralWindow : Window
{
    /// <summary>Modelo de cada coluna do gráfico de vendas.</summary>
    private static readonly FuncDataTemplate<BarraGrafico> ModeloColunaVendas =
        new((_, _) => CriarColunaVendas());

    /// <summary>Painel de itens que reparte a largura em colunas iguais.</summary>
    private static ITemplate<Panel?> CriarPainelColunas() =>
        new FuncTemplate<Panel?>(() => new ColunasIguais());

    /// <summary>
    /// Coluna com a barra proporcional em cima e os rótulos longo e curto do eixo embaixo.
    /// </summary>
    private static Control CriarColunaVendas()
    {
        // Row 0 takes all height left after the fixed 18-pixel row 1, so the bar area shrinks as
        // the column shrinks while the axis labels keep their space.
        var coluna = new Grid
        {
            Classes = { "coluna" },
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(1, GridUnitType.Star),
                new RowDefinition(18, GridUnitType.Pixel),
            },
        };
        // Bound on the whole grid so hovering the bar or the label shows the tooltip.
        coluna.Bind(ToolTip.TipProperty, new Binding(nameof(BarraGrafico.Tooltip)));

        var barra = new BarraProporcional
        {
            Classes = { "simples" },
            Child = new Border { Classes = { "barra", "vendas" } },
        };
        // The bar height follows the item's Proporcao; the inner Border only supplies the look.
        barra.Bind(BarraProporcional.ProporcaoProperty, new Binding(nameof(BarraGrafico.Proporcao)));
        coluna.Children.Add(barra);

        var rotuloLongo = new TextBlock { Classes = { "eixo", "longo" } };
        // Both labels share row 1 and overlap; the "longo" and "curto" classes decide which one
        // shows.
        Grid.SetRow(rotuloLongo, 1);
        rotuloLongo.Bind(TextBlock.TextProperty, new Binding(nameof(BarraGrafico.Longo)));
        coluna.Children.Add(rotuloLongo);

        var rotuloCurto = new TextBlock { Classes = { "eixo", "curto" } };
        Grid.SetRow(rotuloCurto, 1);
        rotuloCurto.Bind(TextBlock.TextProperty, new Binding(nameof(BarraGrafico.Curto)));
        coluna.Children.Add(rotuloCurto);

        return coluna;
    }
}
