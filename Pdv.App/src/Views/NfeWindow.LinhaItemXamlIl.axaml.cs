/*
 * Builds, in code, the control tree for one item row of the invoice window and returns it to
 * whatever asks for a row template. Build_2 wraps a seven-column Grid in a Border. Every cell
 * binds to properties of the row's data context, by name. The number, description, metadata and
 * money cells are read-only text; only the CFOP cell is an editable box. The window is looked up
 * once through the service provider and is used only to hook the CFOP box's focus-loss handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Pdv.App.Views
{
    public partial class NfeWindow : Window
    {
        private sealed partial class XamlClosure_27
        {
            /// <summary>
            /// The service provider is asked only for the root object; everything else comes from
            /// the data context the row receives after it is returned.
            /// </summary>
            public static object Build_2(IServiceProvider serviceProvider)
            {
                var raiz = (IRootObjectProvider?)serviceProvider.GetService(typeof(IRootObjectProvider));
                // If no provider or root is available, or the root is not an NfeWindow, janela
                // stays null and the row is still built, just without the CFOP focus handler.
                var janela = (NfeWindow?)raiz?.RootObject;

                var linha = new Border();
                linha.Classes.Add("linhaItem");
                // BindClass adds or removes "par" and "recusada" as the bound values change, so
                // styles keyed on those classes restyle the whole row.
                linha.BindClass("par", new Binding("Par"), null!);
                linha.BindClass("recusada", new Binding("Recusada"), null!);

                var grade = new Grid();
                linha.Child = grade;
                // Each row is its own Grid, so Auto columns would size per row; the fixed Width
                // given to cells in columns 2 to 6 keeps them aligned from row to row.
                grade.ColumnDefinitions = new ColumnDefinitions("30,*,Auto,Auto,Auto,Auto,Auto");

                var numero = new TextBlock();
                grade.Children.Add(numero);
                numero.Classes.Add("numero");
                numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
                numero.TextAlignment = TextAlignment.Left;
                numero.FontSize = 11.5;
                // A resource observable, not a one-time lookup, keeps the colour in step if the
                // resource is replaced later.
                numero.Bind(TextBlock.ForegroundProperty, numero.GetResourceObservable("PdvRotulo"));

                var produto = new StackPanel();
                grade.Children.Add(produto);
                Grid.SetColumn(produto, 1);
                produto.Classes.Add("produtoItem");
                produto.VerticalAlignment = VerticalAlignment.Center;
                produto.Spacing = 3d;

                var descricao = new TextBlock();
                produto.Children.Add(descricao);
                descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
                descricao.FontSize = 12.5;
                descricao.FontWeight = FontWeight.SemiBold;
                descricao.TextTrimming = TextTrimming.CharacterEllipsis;
                // The description is trimmed with an ellipsis, so the tooltip is where a long text
                // can still be read in full.
                descricao.Bind(ToolTip.TipProperty, new Binding("Descricao"));

                var meta = new TextBlock();
                produto.Children.Add(meta);
                meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
                meta.FontSize = 9.5;
                meta.Bind(TextBlock.ForegroundProperty, meta.GetResourceObservable("PdvRotulo"));
                meta.TextTrimming = TextTrimming.CharacterEllipsis;

                var estreita = new TextBlock();
                produto.Children.Add(estreita);
                // This block has no column of its own; its class and the "soLarga" class on the
                // unit price and discount cells are the hooks that styles can use to choose what
                // shows.
                estreita.Classes.Add("soEstreita");
                estreita.Bind(TextBlock.TextProperty, new Binding("LinhaEstreita"));
                estreita.FontSize = 10d;
                estreita.FontFamily = new FontFamily("Consolas, Menlo, monospace");
                estreita.Bind(TextBlock.ForegroundProperty, estreita.GetResourceObservable("PdvTextoSuave"));

                var cfop = new TextBox();
                grade.Children.Add(cfop);
                Grid.SetColumn(cfop, 2);
                cfop.Classes.Add("celula");
                cfop.BindClass("recusada", new Binding("CfopInvalido"), null!);
                cfop.Width = 76d;
                cfop.Margin = new Thickness(8d, 0d, 0d, 0d);
                cfop.VerticalAlignment = VerticalAlignment.Center;
                // TwoWay writes what the user types back into Cfop; when the box is empty, the
                // placeholder shows CfopPadrao instead.
                cfop.Bind(TextBox.TextProperty, new Binding("Cfop") { Mode = BindingMode.TwoWay });
                cfop.Bind(TextBox.PlaceholderTextProperty, new Binding("CfopPadrao"));
                if (janela != null)
                {
                    // Listening on Direct and Bubble lets AoSairDaCelula run for the box's own
                    // focus loss and for any that bubbles up from inside it.
                    cfop.AddHandler(InputElement.LostFocusEvent,
                        new EventHandler<RoutedEventArgs>(janela.AoSairDaCelula),
                        RoutingStrategies.Direct | RoutingStrategies.Bubble);
                }
                ToolTip.SetTip(cfop, "CFOP do item; vazio = o da regra fiscal");

                var quantidade = new TextBlock();
                grade.Children.Add(quantidade);
                Grid.SetColumn(quantidade, 3);
                quantidade.Classes.Add("numero");
                quantidade.Width = 66d;
                quantidade.Margin = new Thickness(8d, 0d, 0d, 0d);
                quantidade.Bind(TextBlock.TextProperty, new Binding("Quantidade"));

                var unitario = new TextBlock();
                grade.Children.Add(unitario);
                Grid.SetColumn(unitario, 4);
                unitario.Classes.Add("numero");
                unitario.Classes.Add("soLarga");
                unitario.Width = 86d;
                unitario.Margin = new Thickness(8d, 0d, 0d, 0d);
                unitario.Bind(TextBlock.TextProperty, new Binding("ValorUnitario"));

                var desconto = new TextBlock();
                grade.Children.Add(desconto);
                Grid.SetColumn(desconto, 5);
                desconto.Classes.Add("numero");
                desconto.Classes.Add("soLarga");
                desconto.Width = 80d;
                desconto.Margin = new Thickness(8d, 0d, 0d, 0d);
                desconto.Bind(TextBlock.TextProperty, new Binding("Desconto"));

                var total = new TextBlock();
                grade.Children.Add(total);
                Grid.SetColumn(total, 6);
                total.Classes.Add("numero");
                total.Width = 92d;
                total.Margin = new Thickness(8d, 0d, 0d, 0d);
                total.Bind(TextBlock.TextProperty, new Binding("Total"));
                total.FontWeight = FontWeight.Bold;
                total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("PdvTotalNumero"));

                // The Border is the row's root, so the classes bound at the top govern every cell
                // inside it.
                return linha;
            }
        }
    }
}
