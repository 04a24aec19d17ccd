using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

/// <summary>
/// Visao geral das vendas, com o grafico mensal de vendas, cancelamentos e descontos.
/// </summary>
public partial class VisaoGeralWindow : Window
{
    private static readonly Geometry IconeVoltar = StreamGeometry.Parse("M19 12H5 M12 19l-7-7 7-7");

    private static readonly Geometry IconeAtualizar = StreamGeometry.Parse("M21 12a9 9 0 1 1-2.6-6.4 M21 3v6h-6");

    /// <summary>
    /// Each month becomes one column: a star row with the three bars over a fixed 30-pixel axis
    /// row. Both the long and short value labels are always added; only their "longo" and "curto"
    /// classes tell them apart.
    /// </summary>
    private static readonly IDataTemplate ModeloDoMes = new FuncDataTemplate<MesDoGrafico>((_, _) =>
    {
        var coluna = new Grid { RowDefinitions = new RowDefinitions("*,30") };
        coluna.Classes.Add("coluna");
        // The tooltip sits on the whole column, so hovering any bar or label shows the month's
        // Dica.
        coluna.Bind(ToolTip.TipProperty, new Binding("Dica"));

        var barras = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 2 };
        barras.Classes.Add("barras");
        // Column indexes 0 to 2 must match the three equal columns declared above.
        barras.Children.Add(Barra(0, "ProporcaoVendas", "vendas"));
        barras.Children.Add(Barra(1, "ProporcaoCancelamentos", "cancelamentos"));
        barras.Children.Add(Barra(2, "ProporcaoDescontos", "descontos"));
        coluna.Children.Add(barras);

        var eixo = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetRow(eixo, 1);
        eixo.Children.Add(Texto("Rotulo", "eixo"));
        eixo.Children.Add(Texto("ValorLongo", "valorEixo", "longo"));
        eixo.Children.Add(Texto("ValorCurto", "valorEixo", "curto"));
        coluna.Children.Add(eixo);

        return coluna;
    });

    public VisaoGeralWindow()
    {
        InitializeComponent();
        Abriu += async () =>
        {
            // Without a view model there is nothing to refresh, so focus is left untouched.
            if (Vm is not { } lote) return;
            await lote.AtualizarAsync();

            // Depois de atualizar, o foco vai para o botao que faz sentido - tentar de
            // novo quando falhou -, mas so se nada tem foco ou se ele ja estava num dos
            // dois botoes: nao tiramos o foco do que o caixa ja esta usando.
            if (IsVisible && (DialogoModal.SemFoco(this)
                              || BotaoAtualizar.IsFocused || BotaoTentarDeNovo.IsFocused))
                (lote.TemErro ? BotaoTentarDeNovo : BotaoAtualizar).Focus();
        };
    }

    private static BarraProporcional Barra(int coluna, string proporcao, string tipo)
    {
        // Each border carries "barra" plus its series class, so styles can tell the three series
        // apart.
        var barra = new BarraProporcional { Child = new Border { Classes = { "barra", tipo } } };
        Grid.SetColumn(barra, coluna);
        barra.Bind(BarraProporcional.ProporcaoProperty, new Binding(proporcao));
        return barra;
    }

    private static TextBlock Texto(string caminho, params string[] classes)
    {
        var texto = new TextBlock();
        texto.Classes.AddRange(classes);
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        return texto;
    }
}
