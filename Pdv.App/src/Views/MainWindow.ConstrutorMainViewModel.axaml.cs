/*
 * Builds the main window of the point of sale, with a new MainViewModel as its data context, and
 * creates command buttons in code whose look comes from bindings to their own data context.
 * Clicking such a button records its string Tag as the pending action in EstadoGlobal and closes
 * the window, so the outcome is read after the window is gone.
 */
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.Dados;
using Pdv.Tef;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
    private enum DestinoDaCelula
    {
        Padrao = 0,
        Quantidade = 1,
        Desconto = 2,
        LinhaDeBaixo = 3,
    }

    public MainWindow()
    {
        // The view model is assigned before InitializeComponent so that markup bindings resolve
        // against it as soon as they are created.
        DataContext = new MainViewModel();
        InitializeComponent();
        // Topmost is set only once the window has opened, not during construction.
        Opened += (_, _) => Topmost = true;
    }

    /// <summary>
    /// Buttons whose Tag is not a string are ignored and their click keeps routing.
    /// </summary>
    private void AoClicarComando(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string comando })
        {
            // Marking the event handled stops it from bubbling further to ancestor controls once a
            // command is taken.
            e.Handled = true;
            EstadoGlobal.GetAcaoPendente = comando;
            Close();
        }
    }

    private Button CriarBotaoDeComando()
    {
        var botao = new Button
        {
            Margin = new Thickness(3, 0, 3, 0)
        };
        botao.Classes.Add("acao");
        // These bindings have no source, so they resolve against the button's DataContext, which
        // must offer CorDeFundo, Dica, Icone, Atalho, TemAtalho, Rotulo and Destacado.
        botao.Bind(TemplatedControl.BackgroundProperty, new Binding("CorDeFundo"));
        botao.AddHandler(Button.ClickEvent, AoClicarComando, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        botao.Bind(ToolTip.TipProperty, new Binding("Dica"));

        var grade = new Grid();
        botao.Content = grade;

        var conteudo = new StackPanel
        {
            Spacing = 1
        };
        grade.Children.Add(conteudo);

        var cabecalho = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        conteudo.Children.Add(cabecalho);

        var icone = new Avalonia.Controls.Shapes.Path
        {
            Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF),
            StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        icone.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icone"));
        cabecalho.Children.Add(icone);

        var atalho = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center
        };
        atalho.Bind(TextBlock.TextProperty, new Binding("Atalho"));
        // The shortcut text is shown only while TemAtalho is true.
        atalho.Bind(Visual.IsVisibleProperty, new Binding("TemAtalho"));
        cabecalho.Children.Add(atalho);

        var rotulo = new TextBlock
        {
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xE8FFFFFF),
            TextWrapping = TextWrapping.Wrap
        };
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        conteudo.Children.Add(rotulo);

        // A 5 by 5 dot pinned top right, with negative margins nudging it slightly past the
        // corner, visible while Destacado is true.
        var destaque = new Ellipse
        {
            Width = 5,
            Height = 5,
            Fill = new ImmutableSolidColorBrush(0x99FFFFFF),
            Margin = new Thickness(0, -2, -1, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        destaque.Bind(Visual.IsVisibleProperty, new Binding("Destacado"));
        grade.Children.Add(destaque);

        return botao;
    }
}
