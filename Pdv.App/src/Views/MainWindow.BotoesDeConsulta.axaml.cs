/*
 * Builds in code the item template and items panel for the main window's list of query buttons.
 * Each item becomes a rounded chip whose background, small caption and label are bound by property
 * name to the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Pdv.App.Dialogs;
using Pdv.Dados.Repositorios;
using Pdv.Sync.Worker;
using Pdv.Tef.Abstrações;
using Pdv.Tef.Persistencia;
using Pdv.App.ViewModels;
using Pdv.Dados.Modelos;
using Pdv.Dados;
using Pdv.App.Util;
using Pdv.Fiscal.DANFCE;
using Pdv.Sync.Modelos;
using Pdv.Perifericos.Implementacoes;
using Pdv.Fiscal.Abstrações;
using Pdv.Nucleo;
using Pdv.Nucleo.Abstrações;
using Pdv.App.Rede;
using Pdv.Fiscal.Nfe;

namespace Pdv.App.Views;

public partial class MainWindow : Window
{
    private static FuncDataTemplate<object> CriarTemplateBotaoConsulta()
    {
        // The item argument is unused; bindings resolve Fundo, Contexto, Rotulo and CorTexto by
        // name against the item's data context at runtime, so renaming those properties breaks
        // them without a compile error.
        return new FuncDataTemplate<object>((item, _) =>
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 3),
                Margin = new Thickness(0,0,6,4),
            };
            border.Bind(Border.BackgroundProperty, new Binding("Fundo"));
            var sp = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 5 };
            border.Child = sp;

            // Smaller, faded caption shown before the label; both texts bind to CorTexto so they
            // share one colour over the Fundo background.
            var contexto = new TextBlock { FontSize=9.5, FontWeight=FontWeight.Bold, Opacity=0.65, VerticalAlignment = VerticalAlignment.Center };
            contexto.Bind(TextBlock.TextProperty, new Binding("Contexto"));
            contexto.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
            sp.Children.Add(contexto);

            var rotulo = new TextBlock { FontSize=12, FontWeight=FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            rotulo.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
            sp.Children.Add(rotulo);

            return border;
        });
    }

    private static FuncTemplate<Panel?> CriarPainelBotoesConsulta()
    {
        // A StackPanel keeps its default vertical orientation, so chips stack one per row,
        // separated by each border's bottom margin of 4.
        return new FuncTemplate<Panel?>(() => new StackPanel());
    }
}
