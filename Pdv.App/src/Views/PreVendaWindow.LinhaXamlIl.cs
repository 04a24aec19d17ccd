/*
 * Builds the visual tree for one pre-sale item row: a Border wrapping an eight-column Grid with
 * text cells, editable quantity and item-discount boxes, per-row shares of the general discount
 * and surcharge, the row total and a remove button. Each element goes through the same sequence:
 * BeginInit, attach to its parent, PushParent on the shared context, set classes, properties and
 * bindings, PopParent, then EndInit. This keeps the context's parent stack in step with the
 * nesting. Data bindings go through Vincular, and theme colours go through Recurso. Event handlers
 * are methods of the PreVendaWindow reached through context.RootObject.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace Pdv.App.Views;

public partial class PreVendaWindow : Window
{
    private partial class XamlClosure_31
    {
        /// <summary>
        /// Handlers registered with this strategy fire for events raised on the element itself and
        /// for events bubbling up from its descendants. The tunnel phase is excluded.
        /// </summary>
        private const RoutingStrategies Roteamento = RoutingStrategies.Direct | RoutingStrategies.Bubble;

        // Linha de item da pré-venda
        public static object Build_8(IServiceProvider? serviceProvider)
        {
            // The context carries the parent stack, the root window and the current target
            // property. Every binding helper and handler registration below depends on it.
            XamlIlContext.Context<PreVendaWindow> context = CreateContext(serviceProvider);

            var linha = new Border();
            // The border is recorded as the root under construction before any child exists.
            context.IntermediateRoot = linha;
            ((ISupportInitialize)linha).BeginInit();
            // Each PushParent in this method has a matching PopParent, 19 of each. The border's
            // pop is the last one before its EndInit. Adding an element without its pop would
            // leave later children resolving against the wrong parent.
            context.PushParent(linha);
            linha.Classes.Add("linha");
            // Toggles the "par" class on the border from the bound boolean. The target here is the
            // string "class:par" rather than an AvaloniaProperty, which is why Vincular takes its
            // target as object.
            linha.BindClass("par", Vincular(context, XamlIlHelpers.suc(), "class:par"), null);

            // Grade de 8 colunas
            var grade = new Grid();
            ((ISupportInitialize)grade).BeginInit();
            linha.Child = grade;
            context.PushParent(grade);
            grade.Classes.Add("colunas");
            // The seven fixed columns add up to 643 px, and the seven 8 px gaps add 56 px, so 699
            // px is fixed. In a 1000 px row the star column (index 2) gets the remaining 301 px.
            // The Grid.SetColumn indexes below must stay aligned with this list.
            grade.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(92, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(105, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(72, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(34, GridUnitType.Pixel)),
            };
            // AoCarregarColunas on the window receives this grid's Loaded event, so it runs once
            // the grid is in the live tree.
            grade.AddHandler(Control.LoadedEvent, context.RootObject.AoCarregarColunas, Roteamento, false);
            grade.ColumnSpacing = 8;

            // coluna 0
            var coluna0 = new TextBlock();
            ((ISupportInitialize)coluna0).BeginInit();
            // No Grid.SetColumn call, so this cell stays in the default column 0.
            grade.Children.Add(coluna0);
            context.PushParent(coluna0);
            // The target argument repeats the property being bound, so ProvideValue sees the
            // correct target during creation.
            coluna0.Bind(TextBlock.TextProperty, Vincular(context, XamlIlHelpers.sug(), TextBlock.TextProperty));
            coluna0.FontSize = 11.5;
            coluna0.VerticalAlignment = VerticalAlignment.Center;
            coluna0.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)coluna0).EndInit();

            // coluna 1
            var coluna1 = new TextBlock();
            ((ISupportInitialize)coluna1).BeginInit();
            grade.Children.Add(coluna1);
            context.PushParent(coluna1);
            Grid.SetColumn(coluna1, 1);
            coluna1.Bind(TextBlock.TextProperty, Vincular(context, XamlIlHelpers.sui(), TextBlock.TextProperty));
            coluna1.FontSize = 11.5;
            coluna1.VerticalAlignment = VerticalAlignment.Center;
            coluna1.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)coluna1).EndInit();

            // coluna 2 — texto principal e detalhe
            var coluna2 = new StackPanel();
            ((ISupportInitialize)coluna2).BeginInit();
            grade.Children.Add(coluna2);
            context.PushParent(coluna2);
            Grid.SetColumn(coluna2, 2);
            coluna2.VerticalAlignment = VerticalAlignment.Center;
            coluna2.Spacing = 4;

            var textoPrincipal = new TextBlock();
            ((ISupportInitialize)textoPrincipal).BeginInit();
            coluna2.Children.Add(textoPrincipal);
            context.PushParent(textoPrincipal);
            // The same path is bound to both Text and ToolTip. When the ellipsis cuts the text,
            // the full value is still available on hover.
            textoPrincipal.Bind(TextBlock.TextProperty, Vincular(context, XamlIlHelpers.suk(), TextBlock.TextProperty));
            textoPrincipal.FontSize = 12.5;
            textoPrincipal.FontWeight = FontWeight.SemiBold;
            textoPrincipal.TextTrimming = TextTrimming.CharacterEllipsis;
            textoPrincipal.Bind(ToolTip.TipProperty, Vincular(context, XamlIlHelpers.suk(), ToolTip.TipProperty));
            context.PopParent();
            ((ISupportInitialize)textoPrincipal).EndInit();

            var textoDetalhe = new TextBlock();
            ((ISupportInitialize)textoDetalhe).BeginInit();
            coluna2.Children.Add(textoDetalhe);
            context.PushParent(textoDetalhe);
            textoDetalhe.Bind(TextBlock.TextProperty, Vincular(context, XamlIlHelpers.sum(), TextBlock.TextProperty));
            textoDetalhe.FontSize = 10.5;
            // A dynamic resource, so the colour follows any later change to the "PdvRotulo"
            // resource without rebuilding the row.
            textoDetalhe.Bind(TextBlock.ForegroundProperty, Recurso(context, "PdvRotulo", TextBlock.ForegroundProperty));
            textoDetalhe.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)textoDetalhe).EndInit();

            context.PopParent();
            ((ISupportInitialize)coluna2).EndInit();

            // coluna 3 — quantidade editável
            var quantidade = new TextBox();
            ((ISupportInitialize)quantidade).BeginInit();
            grade.Children.Add(quantidade);
            context.PushParent(quantidade);
            Grid.SetColumn(quantidade, 3);
            quantidade.Classes.Add("numero");
            quantidade.Classes.Add("edicao");
            quantidade.Classes.Add("quantidadeItem");
            // OneWay means the binding never writes typed text back to the source. Whatever
            // happens to an edit is left to the LostFocus and KeyDown handlers registered next.
            quantidade.Bind(TextBox.TextProperty, Vincular(context, XamlIlHelpers.sus(), TextBox.TextProperty, BindingMode.OneWay));
            quantidade.AddHandler(InputElement.LostFocusEvent, context.RootObject.AoEditarQuantidade, Roteamento, false);
            // AoTeclarEdicao is shared with the item discount box, so key handling is the same for
            // both editable cells.
            quantidade.AddHandler(InputElement.KeyDownEvent, context.RootObject.AoTeclarEdicao, Roteamento, false);
            context.PopParent();
            ((ISupportInitialize)quantidade).EndInit();

            // coluna 4
            var coluna4 = new TextBlock();
            ((ISupportInitialize)coluna4).BeginInit();
            grade.Children.Add(coluna4);
            context.PushParent(coluna4);
            Grid.SetColumn(coluna4, 4);
            coluna4.Classes.Add("numero");
            coluna4.Bind(TextBlock.TextProperty, Vincular(context, XamlIlHelpers.suw(), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)coluna4).EndInit();

            // coluna 5 — desconto do item e parcelas do desconto/acréscimo geral (F6)
            var coluna5 = new StackPanel();
            ((ISupportInitialize)coluna5).BeginInit();
            grade.Children.Add(coluna5);
            context.PushParent(coluna5);
            Grid.SetColumn(coluna5, 5);
            coluna5.VerticalAlignment = VerticalAlignment.Center;
            coluna5.Spacing = 3;
            // The 16 px left margin is taken from inside the 150 px column 5.
            coluna5.Margin = new Thickness(16, 0, 0, 0);

            var gradeDescontoItem = new Grid();
            ((ISupportInitialize)gradeDescontoItem).BeginInit();
            coluna5.Children.Add(gradeDescontoItem);
            context.PushParent(gradeDescontoItem);
            // ColunasRotuloValor builds a fresh collection on every call, so the three label/value
            // grids never share column definitions.
            gradeDescontoItem.ColumnDefinitions = ColunasRotuloValor();
            // Only this grid sets a 4 px gap. The two total grids below keep the default spacing.
            gradeDescontoItem.ColumnSpacing = 4;

            // Rotulo has already called BeginInit. The label has no bindings, so it is added
            // without PushParent and closed with EndInit right away. It stays in column 0.
            var rotuloDescontoItem = Rotulo("DESC. ITEM");
            gradeDescontoItem.Children.Add(rotuloDescontoItem);
            ((ISupportInitialize)rotuloDescontoItem).EndInit();

            var descontoItem = new TextBox();
            ((ISupportInitialize)descontoItem).BeginInit();
            gradeDescontoItem.Children.Add(descontoItem);
            context.PushParent(descontoItem);
            Grid.SetColumn(descontoItem, 1);
            descontoItem.Classes.Add("numero");
            descontoItem.Classes.Add("edicao");
            descontoItem.Classes.Add("compacta");
            descontoItem.Classes.Add("descontoItem");
            descontoItem.Bind(TextBox.TextProperty, Vincular(context, XamlIlHelpers.suy(), TextBox.TextProperty, BindingMode.OneWay));
            // The box's text is read back only through these handlers, since its binding is
            // OneWay.
            descontoItem.AddHandler(InputElement.LostFocusEvent, context.RootObject.AoEditarDesconto, Roteamento, false);
            descontoItem.AddHandler(InputElement.KeyDownEvent, context.RootObject.AoTeclarEdicao, Roteamento, false);
            context.PopParent();
            ((ISupportInitialize)descontoItem).EndInit();

            context.PopParent();
            ((ISupportInitialize)gradeDescontoItem).EndInit();

            var gradeDescontoTotal = new Grid();
            ((ISupportInitialize)gradeDescontoTotal).BeginInit();
            coluna5.Children.Add(gradeDescontoTotal);
            context.PushParent(gradeDescontoTotal);
            gradeDescontoTotal.ColumnDefinitions = ColunasRotuloValor();
            // The whole label-and-value pair is hidden while the bound value is false.
            gradeDescontoTotal.Bind(Visual.IsVisibleProperty, Vincular(context, XamlIlHelpers.sva(), Visual.IsVisibleProperty));

            var rotuloDescontoTotal = Rotulo("DESC. TOTAL");
            gradeDescontoTotal.Children.Add(rotuloDescontoTotal);
            ((ISupportInitialize)rotuloDescontoTotal).EndInit();

            var descontoTotal = new TextBlock();
            ((ISupportInitialize)descontoTotal).BeginInit();
            gradeDescontoTotal.Children.Add(descontoTotal);
            context.PushParent(descontoTotal);
            Grid.SetColumn(descontoTotal, 1);
            // StringFormat supplies the sign. A value that formats as 5.00 is shown as −5.00.
            descontoTotal.Bind(TextBlock.TextProperty, Vincular(context, XamlIlHelpers.svc(), TextBlock.TextProperty, formato: "−{0}"));
            descontoTotal.FontSize = 10.5;
            descontoTotal.FontWeight = FontWeight.SemiBold;
            descontoTotal.TextAlignment = TextAlignment.Right;
            descontoTotal.Bind(TextBlock.ForegroundProperty, Recurso(context, "PdvErroTexto", TextBlock.ForegroundProperty));
            // A plain string tip with no binding, fixed for every row.
            ToolTip.SetTip(descontoTotal, "Parcela do desconto geral (F6) nesta linha");
            context.PopParent();
            ((ISupportInitialize)descontoTotal).EndInit();

            context.PopParent();
            ((ISupportInitialize)gradeDescontoTotal).EndInit();

            var gradeAcrescimoTotal = new Grid();
            ((ISupportInitialize)gradeAcrescimoTotal).BeginInit();
            coluna5.Children.Add(gradeAcrescimoTotal);
            context.PushParent(gradeAcrescimoTotal);
            gradeAcrescimoTotal.ColumnDefinitions = ColunasRotuloValor();
            // Mirrors the discount pair above, with visibility driven by its own bound value.
            gradeAcrescimoTotal.Bind(Visual.IsVisibleProperty, Vincular(context, XamlIlHelpers.sve(), Visual.IsVisibleProperty));

            var rotuloAcrescimoTotal = Rotulo("ACRÉSC. TOTAL");
            gradeAcrescimoTotal.Children.Add(rotuloAcrescimoTotal);
            ((ISupportInitialize)rotuloAcrescimoTotal).EndInit();

            var acrescimoTotal = new TextBlock();
            ((ISupportInitialize)acrescimoTotal).BeginInit();
            gradeAcrescimoTotal.Children.Add(acrescimoTotal);
            context.PushParent(acrescimoTotal);
            Grid.SetColumn(acrescimoTotal, 1);
            // Same pattern as the discount share, with the format prefixing "+": a value
            // formatting as 2.50 shows as +2.50.
            acrescimoTotal.Bind(TextBlock.TextProperty, Vincular(context, XamlIlHelpers.svg(), TextBlock.TextProperty, formato: "+{0}"));
            acrescimoTotal.FontSize = 10.5;
            acrescimoTotal.FontWeight = FontWeight.SemiBold;
            acrescimoTotal.TextAlignment = TextAlignment.Right;
            // The surcharge uses the softer "PdvTextoSuave" brush, while the discount share uses
            // "PdvErroTexto".
            acrescimoTotal.Bind(TextBlock.ForegroundProperty, Recurso(context, "PdvTextoSuave", TextBlock.ForegroundProperty));
            ToolTip.SetTip(acrescimoTotal, "Parcela do acréscimo geral (F6) nesta linha");
            context.PopParent();
            ((ISupportInitialize)acrescimoTotal).EndInit();

            context.PopParent();
            ((ISupportInitialize)gradeAcrescimoTotal).EndInit();

            context.PopParent();
            ((ISupportInitialize)coluna5).EndInit();

            // coluna 6 — total da linha
            var total = new TextBlock();
            ((ISupportInitialize)total).BeginInit();
            grade.Children.Add(total);
            context.PushParent(total);
            Grid.SetColumn(total, 6);
            total.Classes.Add("numero");
            // Right-aligned numeric styling comes from the "numero" class shared with the quantity
            // and discount boxes.
            total.Bind(TextBlock.TextProperty, Vincular(context, XamlIlHelpers.svi(), TextBlock.TextProperty));
            total.FontWeight = FontWeight.Bold;
            total.Bind(TextBlock.ForegroundProperty, Recurso(context, "PdvTotalNumero", TextBlock.ForegroundProperty));
            context.PopParent();
            ((ISupportInitialize)total).EndInit();

            // coluna 7 — remoção do item
            var remover = new Button();
            ((ISupportInitialize)remover).BeginInit();
            grade.Children.Add(remover);
            context.PushParent(remover);
            Grid.SetColumn(remover, 7);
            remover.Classes.Add("remover");
            // AoRemover on the window handles the click, and the button is passed as the sender.
            remover.AddHandler(Button.ClickEvent, context.RootObject.AoRemover, Roteamento, false);
            ToolTip.SetTip(remover, "Excluir item da pré-venda");
            remover.VerticalAlignment = VerticalAlignment.Center;

            var icone = new Path();
            ((ISupportInitialize)icone).BeginInit();
            // The icon path is the button's only content.
            remover.Content = icone;
            context.PushParent(icone);
            icone.Width = 15;
            icone.Height = 15;
            // The path spans roughly x 4–20 and y 4–21. Uniform stretch scales it by about 15/17
            // to fit the 15×15 box while keeping its proportions.
            icone.Stretch = Stretch.Uniform;
            icone.Bind(Shape.StrokeProperty, Recurso(context, "PdvErroTexto", Shape.StrokeProperty));
            icone.StrokeThickness = 1.8;
            icone.StrokeLineCap = PenLineCap.Round;
            icone.StrokeJoin = PenLineJoin.Round;
            // The stroke brush, thickness, caps and joins above define how this outline-only
            // geometry is drawn. No fill is set.
            icone.Data = Geometry.Parse("M4 7h16 M9 7V4h6v3 M6 7l1 14h10l1-14 M10 11v6 M14 11v6");
            context.PopParent();
            ((ISupportInitialize)icone).EndInit();

            context.PopParent();
            ((ISupportInitialize)remover).EndInit();

            context.PopParent();
            ((ISupportInitialize)grade).EndInit();

            context.PopParent();
            ((ISupportInitialize)linha).EndInit();
            // The row is returned as object once every EndInit has run, innermost elements first.
            return linha;
        }

        /// <summary>
        /// The Auto column sizes to the label text, and the Star column gives the value all
        /// remaining width.
        /// </summary>
        private static ColumnDefinitions ColunasRotuloValor()
        {
            return new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            };
        }

        // Devolve o rótulo já com BeginInit; quem chama adiciona e encerra
        private static TextBlock Rotulo(string texto)
        {
            var rotulo = new TextBlock();
            ((ISupportInitialize)rotulo).BeginInit();
            // The text is fixed and styled only through the "rotuloCelula" class. No resource or
            // binding is involved.
            rotulo.Classes.Add("rotuloCelula");
            rotulo.Text = texto;
            rotulo.VerticalAlignment = VerticalAlignment.Center;
            return rotulo;
        }

        /// <summary>
        /// Builds a compiled binding over a single-step path to the given property. The step reads
        /// through an INotifyPropertyChanged accessor, so the target updates when the source raises
        /// PropertyChanged.
        /// </summary>
        private static CompiledBinding Vincular(
            XamlIlContext.Context<PreVendaWindow> context,
            IPropertyInfo propriedade,
            object alvo,
            BindingMode modo = BindingMode.Default,
            string? formato = null)
        {
            var extensao = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(propriedade, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // Default leaves the mode to the target property's own default. Only an explicit mode
            // such as OneWay overrides it.
            if (modo != BindingMode.Default)
                extensao.Mode = modo;
            // A null format leaves values converted without any prefix.
            if (formato != null)
                extensao.StringFormat = formato;
            // The target is set only for the duration of ProvideValue and cleared straight after.
            // This keeps the next Vincular or Recurso call from seeing a stale target property.
            context.ProvideTargetProperty = alvo;
            CompiledBinding binding = extensao.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        private static BindingBase Recurso(
            XamlIlContext.Context<PreVendaWindow> context,
            string chave,
            AvaloniaProperty alvo)
        {
            // The resource is looked up by key at runtime. A missing key gives no error here,
            // because resolution is deferred to the dynamic resource binding.
            var extensao = new DynamicResourceExtension(chave);
            // Uses the same set-then-clear pattern as Vincular, so both helpers leave
            // ProvideTargetProperty null between calls.
            context.ProvideTargetProperty = alvo;
            BindingBase binding = extensao.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }
    }
}
