/*
 * Builds the pre-sale window's shortcut button strips, sends every key press to the view model and
 * upper-cases typed text. The constructor fills four strips with buttons that pass their key text
 * to the view model's BotaoCommand, hooks editable text boxes, and loads the cash-register status
 * once the window has loaded. A helper builds a bound badge of label and value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Pdv.App.Infrastructure;
using Pdv.App.ViewModels;
using System;

namespace Pdv.App.Views;

public partial class PreVendaWindow : Window
{
    private readonly PreVendaViewModel vm;

    public PreVendaWindow(PreVendaViewModel vm) { InitializeComponent(); this.vm = vm; DataContext = vm;
        // The buttons read the vm field, so they are built only after it is assigned; a key such
        // as F6 appears in several strips and sends the same parameter from each.
        BotoesTopo.ItemsSource = new[]{MakeHdrBtn("F3","Cupom"),MakeHdrBtn("F4","Federal"),MakeHdrBtn("F6","Pedido"),MakeHdrBtn("F7","SAT"),MakeHdrBtn("F8","NFCe"),MakeHdrBtn("F9","Desc.")};
        BotoesEsq.ItemsSource=new[]{MakeBtn("F5","+ Item"),MakeBtn("F6","- Item"),MakeBtn("F12","Alterar"),MakeBtn("▲","Mover")};
        BotoesRight.ItemsSource=new[]{MakeBtn("Insert","Nova"),MakeBtn("Delete","Excluir"),MakeBtn("Ctrl+F4","Fechar"),MakeBtn("F2","VendaR")};
        BotoesImprimir.ItemsSource=new[]{MakeBtn("F6","Não imprime"),MakeBtn("F5","Imprime")};
        // Runs once at construction, so text boxes added to the tree later are not hooked.
        HookTextBoxAutoUppercase(this);
        Loaded+=async(_,_)=>await vm.CarregarCaixaStatusAsync();
    }
    /// <summary>
    /// Recurses only through Panel children and ContentControl content, so boxes inside other
    /// container types are not reached.
    /// </summary>
    private static void HookTextBoxAutoUppercase(Control c) {
        // Tunnel routing lets the handler run before the TextBox inserts the text itself.
        if(c is TextBox tb && tb.IsReadOnly==false) tb.AddHandler(InputElement.TextInputEvent,OnTextBoxPreviewInput,RoutingStrategies.Tunnel);
        if(c is Panel p)foreach(var ch in p.Children)if(ch is Control cc)HookTextBoxAutoUppercase(cc);
        if(c is ContentControl cc2&&cc2.Content is Control inner)HookTextBoxAutoUppercase(inner);
    }
    private static void OnTextBoxPreviewInput(object? sender, TextInputEventArgs e) {
        if(sender is TextBox tb&&!tb.IsReadOnly&&!string.IsNullOrEmpty(e.Text)){e.Text=e.Text.ToUpperInvariant();
            // The selection bounds are ordered and clamped to the text length, so a backwards or
            // stale selection still gives a valid range.
            var atual=tb.Text??"";var ini=Math.Clamp(Math.Min(tb.SelectionStart,tb.SelectionEnd),0,atual.Length);var fim=Math.Clamp(Math.Max(tb.SelectionStart,tb.SelectionEnd),0,atual.Length);
            // Example: text "ab" with "b" selected and "c" typed gives "aC" with the caret at 2.
            var pos=fim>ini?ini:Math.Clamp(tb.CaretIndex,0,atual.Length);if(fim>ini)atual=atual.Remove(ini,fim-ini);
            // Marking the event handled stops the TextBox from also inserting the original
            // lower-case text.
            tb.Text=atual.Insert(pos,e.Text);tb.SelectionStart=tb.SelectionEnd=pos+e.Text.Length;tb.CaretIndex=pos+e.Text.Length;e.Handled=true;}
    }
    private Button MakeBtn(string key,string label) => BtnFactory(key,label,false);
    private Button MakeHdrBtn(string key,string label) => BtnFactory(key,label,true);
    private Button BtnFactory(string key,string label,bool tab)
    {
        var b=new Button{DataContext=vm,Content=$"{key} {label}",Command=vm.BotaoCommand,CommandParameter=key,Classes={"sidebtn","dlfocus"},Height=26,FontSize=10,FontWeight=Avalonia.Media.FontWeight.SemiBold,MinWidth=0,Padding=new Avalonia.Thickness(5,2)};
        if(tab)b.Classes.Add("topbtn");
        return b;
    }
    /// <summary>
    /// Opaque colours lose their "FF" alpha, so "#FF112233" becomes "#112233".
    /// </summary>
    private string HexOr(string? h,string fb)=>UiTema.ParseOr(h,Avalonia.Media.Color.Parse(fb)).ToString().Replace("#FF","#");
    /// <summary>
    /// Every key is marked handled whether or not the view model acted on it.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e) { vm.KeyDownHandler(e); e.Handled=true; }

    /// <summary>
    /// The bindings need a data context that exposes Fundo, Rotulo, Valor and CorTexto.
    /// </summary>
    private static Control CriarIndicador()
    {
        var b=new Border{CornerRadius=new Avalonia.CornerRadius(4),Padding=new Avalonia.Thickness(7,2),Margin=new Avalonia.Thickness(0,0,6,3)};
        b.Bind(Border.BackgroundProperty,new Binding("Fundo"));
        var rotulo=new TextBlock{FontSize=8.5,FontWeight=Avalonia.Media.FontWeight.Bold,Opacity=0.65,VerticalAlignment=VerticalAlignment.Center};
        rotulo.Bind(TextBlock.TextProperty,new Binding("Rotulo"));
        rotulo.Bind(TextBlock.ForegroundProperty,new Binding("CorTexto"));
        var valor=new TextBlock{FontSize=10.5,FontWeight=Avalonia.Media.FontWeight.SemiBold,VerticalAlignment=VerticalAlignment.Center};
        valor.Bind(TextBlock.TextProperty,new Binding("Valor"));
        valor.Bind(TextBlock.ForegroundProperty,new Binding("CorTexto"));
        b.Child=new StackPanel{Orientation=Orientation.Horizontal,Spacing=5,Children={rotulo,valor}};
        return b;
    }
}
