/*
 * Builds one three-column Grid row: a fixed 40-pixel column, a star column that takes the leftover
 * width, and an auto column sized to its content. Each column holds an 11-point TextBlock whose
 * Text is a compiled binding to one property of the data context. The outer two TextBlocks carry
 * the "numero" style class, and the middle one is vertically centred and colored from the
 * "PdvTextoSuave" resource. One XAML context, made from the given service provider, is shared by
 * every step: each element is pushed as parent while it is configured and popped afterwards. The
 * finished grid is returned as object.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Pdv.App.ViewModels;
using Pdv.Fiscal;

namespace Pdv.App.Views;

public partial class NfeWindow : Window
{
    private partial class XamlClosure_27
    {
        /// <summary>
        /// Each call creates a new grid, so callers get a separate row per call and must cast the
        /// object result. The service provider passed to CreateContext is what the bindings and the
        /// dynamic resource resolve against.
        /// </summary>
        public static object Build_13(System.IServiceProvider nfeServiceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<NfeWindow> nfeXamlContext = CreateContext(nfeServiceProvider);
            Avalonia.Controls.Grid nfeRoot = new Avalonia.Controls.Grid();
            // The root is recorded before any children exist, so markup extensions run further
            // down can reach the object being built.
            nfeXamlContext.IntermediateRoot = nfeRoot;
            object nfeGridRoot = nfeRoot;
            (nfeGridRoot as global::System.ComponentModel.ISupportInitialize)?.BeginInit();
            Avalonia.Controls.Grid nfeGrid = (Avalonia.Controls.Grid)nfeGridRoot;
            // The grid stays on the parent stack while its children are built and is popped by the
            // last PopParent before its EndInit.
            nfeXamlContext.PushParent(nfeGrid);
            Avalonia.Controls.Grid nf2ColDefs = (nfeGrid);
            Avalonia.Controls.ColumnDefinitions nfColumnDefinitions = new Avalonia.Controls.ColumnDefinitions();
            // Capacity 3 matches the three definitions added next.
            nfColumnDefinitions.Capacity = 3;
            nfColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(40.0, Avalonia.Controls.GridUnitType.Pixel)));
            nfColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1.0, Avalonia.Controls.GridUnitType.Star)));
            // With a 300-pixel grid, a 60-pixel-wide third column and two 8-pixel gaps, the star
            // column gets 300 - 40 - 60 - 16 = 184 pixels.
            nfColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(0.0, Avalonia.Controls.GridUnitType.Auto)));
            nf2ColDefs.ColumnDefinitions = nfColumnDefinitions;
            (nfeGrid).ColumnSpacing = 8.0;
            nfeGrid.Margin = new Avalonia.Thickness(0.0, 0.0, 0.0, 3.0);
            Avalonia.Controls.Controls nf2Children = (nfeGrid).Children;
            Avalonia.Controls.TextBlock nfTextBlock = new Avalonia.Controls.TextBlock();
            Avalonia.Controls.TextBlock nf2item = (nfTextBlock);
            (nfTextBlock as global::System.ComponentModel.ISupportInitialize)?.BeginInit();
            // No Grid.SetColumn is called for this TextBlock, so it stays in column 0, the
            // 40-pixel column.
            nf2Children.Add(nfTextBlock);
            Avalonia.Controls.TextBlock nfeTextBlock = nf2item;
            nfeXamlContext.PushParent(nfeTextBlock);
            Avalonia.Controls.TextBlock nfTextBlock2 = (nfeTextBlock);
            nfTextBlock2.Classes.Add("numero");
            Avalonia.Controls.TextBlock nfTextBlock3 = (nfTextBlock2);
            Avalonia.StyledProperty<string> property = Avalonia.Controls.TextBlock.TextProperty;
            // The path has a single property step whose info comes from utg(). The INPC accessor
            // makes the text refresh when the source raises PropertyChanged.
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension nfeCompiledBindingExtension = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.utg(), new global::System.Func<global::System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<NfeWindow> intermediateRoot = nfeXamlContext;
            // The target property is set only around ProvideValue, so the extension knows which
            // property it serves. It is cleared afterwards so the next extension does not see a
            // stale target.
            nfeXamlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding nfeCompiledBinding = nfeCompiledBindingExtension.ProvideValue(intermediateRoot);
            nfeXamlContext.ProvideTargetProperty = null;
            // The result is applied with Bind rather than assigned, so Text keeps following the
            // source instead of taking one snapshot.
            nfTextBlock3.Bind((Avalonia.AvaloniaProperty)property, nfeCompiledBinding);
            nfeTextBlock.TextAlignment = Avalonia.Media.TextAlignment.Left;
            nfeTextBlock.FontSize = 11.0;
            nfeXamlContext.PopParent();
            (nfTextBlock as global::System.ComponentModel.ISupportInitialize)?.EndInit();
            Avalonia.Controls.Controls nf2Children21 = (nfeGrid).Children;
            Avalonia.Controls.TextBlock nfTextBlock4 = new Avalonia.Controls.TextBlock();
            Avalonia.Controls.TextBlock nf2item2 = (nfTextBlock4);
            (nfTextBlock4 as global::System.ComponentModel.ISupportInitialize)?.BeginInit();
            nf2Children21.Add(nfTextBlock4);
            // The same variable is reused for the second TextBlock. The first one is not touched
            // again after its EndInit.
            nfeTextBlock = nf2item2;
            nfeXamlContext.PushParent(nfeTextBlock);
            // Column 1 is the star column, so this text gets whatever width the other two columns
            // leave.
            Avalonia.Controls.Grid.SetColumn(nfeTextBlock, 1);
            Avalonia.Controls.TextBlock nfTextBlock5 = (nfeTextBlock);
            Avalonia.Controls.TextBlock nfTextBlock6 = (nfTextBlock5);
            Avalonia.StyledProperty<string> property2 = Avalonia.Controls.TextBlock.TextProperty;
            // Same pattern as the first binding, but the property step comes from utj().
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension nfeCompiledBindingExtension2 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.utj(), new global::System.Func<global::System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<NfeWindow> intermediateRoot2 = nfeXamlContext;
            nfeXamlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding nfeCompiledBinding2 = nfeCompiledBindingExtension2.ProvideValue(intermediateRoot2);
            nfeXamlContext.ProvideTargetProperty = null;
            nfTextBlock6.Bind((Avalonia.AvaloniaProperty)property2, nfeCompiledBinding2);
            nfeTextBlock.FontSize = 11.0;
            nfeTextBlock.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Avalonia.StyledProperty<Avalonia.Media.IBrush> property3 = Avalonia.Controls.TextBlock.ForegroundProperty;
            // The brush is looked up by key through the context, and because it is dynamic the
            // foreground follows later changes to that resource.
            Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension nfeDynamicResourceExtension = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PdvTextoSuave");
            CompiledAvaloniaXaml.XamlIlContext.Context<NfeWindow> intermediateRoot3 = nfeXamlContext;
            nfeXamlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
            global::Avalonia.Data.BindingBase nfeBindingBase = nfeDynamicResourceExtension.ProvideValue(intermediateRoot3);
            nfeXamlContext.ProvideTargetProperty = null;
            // The brush is bound rather than set, which is how the dynamic lookup stays live.
            nfTextBlock5.Bind((Avalonia.AvaloniaProperty)property3, nfeBindingBase);
            nfeXamlContext.PopParent();
            (nfTextBlock4 as global::System.ComponentModel.ISupportInitialize)?.EndInit();
            Avalonia.Controls.Controls nf2Children22 = (nfeGrid).Children;
            Avalonia.Controls.TextBlock nfTextBlock7 = new Avalonia.Controls.TextBlock();
            Avalonia.Controls.TextBlock nf2item3 = (nfTextBlock7);
            (nfTextBlock7 as global::System.ComponentModel.ISupportInitialize)?.BeginInit();
            nf2Children22.Add(nfTextBlock7);
            nfeTextBlock = nf2item3;
            nfeXamlContext.PushParent(nfeTextBlock);
            // Column 2 is auto-sized, so this text's measured width decides how much the star
            // column loses.
            Avalonia.Controls.Grid.SetColumn(nfeTextBlock, 2);
            Avalonia.Controls.TextBlock nfTextBlock8 = (nfeTextBlock);
            // It shares the "numero" class with the first column, so any style aimed at that class
            // affects both.
            nfTextBlock8.Classes.Add("numero");
            Avalonia.Controls.TextBlock nfTextBlock9 = (nfTextBlock8);
            Avalonia.StyledProperty<string> property4 = Avalonia.Controls.TextBlock.TextProperty;
            // The property step for this binding comes from utm().
            Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension nfeCompiledBindingExtension3 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.utm(), new global::System.Func<global::System.WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<NfeWindow> intermediateRoot4 = nfeXamlContext;
            nfeXamlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding nfeCompiledBinding3 = nfeCompiledBindingExtension3.ProvideValue(intermediateRoot4);
            nfeXamlContext.ProvideTargetProperty = null;
            nfTextBlock9.Bind((Avalonia.AvaloniaProperty)property4, nfeCompiledBinding3);
            nfeTextBlock.FontSize = 11.0;
            nfeXamlContext.PopParent();
            (nfTextBlock7 as global::System.ComponentModel.ISupportInitialize)?.EndInit();
            // This pop balances the push of the grid, leaving no element from this row on the
            // context's parent stack.
            nfeXamlContext.PopParent();
            (nfeGridRoot as global::System.ComponentModel.ISupportInitialize)?.EndInit();
            // The grid is returned only after its EndInit, with all three children configured.
            return nfeGridRoot;
        }
    }
}
