/*
 * Runs a modal dialog for reviewing the items selected in a product table. Each row lets the user
 * change quantity or price, step the quantity up or down, or remove the item, and keys trigger the
 * same actions. Every action first applies any text being edited; an invalid entry is reverted and
 * refocused, and further actions are blocked until it is corrected. The window closes with false
 * once the selection empties, while F2 closes with true only if items remain.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;
public partial class ItensSelecionadosTabelaProdutosWindow:Window
{
    /// <summary>
    /// Holds the last field whose entry was rejected. While it is set, ValidarEdicaoPendente blocks
    /// every action and sends focus back to it; it is cleared only when that same field later
    /// applies successfully.
    /// </summary>
    TextBox? _campoInvalido;
    TabelaProdutosViewModel? Vm=>DataContext as TabelaProdutosViewModel;

    public ItensSelecionadosTabelaProdutosWindow()
    {
        InitializeComponent();
        KeyDown+=AoTeclarJanela;
        Opened+=(_,_)=>FocarQuantidade(0);
    }

    public static async Task<bool> MostrarAsync(Window dono,TabelaProdutosViewModel vm)
    {
        var janela=new ItensSelecionadosTabelaProdutosWindow{DataContext=vm};
        // Sizes the dialog to the owner minus a 48 margin, clamped between the minimum and 900 by
        // 620. For example, an owner 1000 wide gives 900 and one 700 wide gives 652. This is
        // skipped when the owner's bounds are zero or not finite.
        if(double.IsFinite(dono.Bounds.Width)&&dono.Bounds.Width>0)janela.Width=Math.Clamp(dono.Bounds.Width-48,janela.MinWidth,900);
        if(double.IsFinite(dono.Bounds.Height)&&dono.Bounds.Height>0)janela.Height=Math.Clamp(dono.Bounds.Height-48,janela.MinHeight,620);
        return await DialogoModal.MostrarAsync<bool>(janela,dono);
    }

    void AoTeclarJanela(object? remetente,KeyEventArgs e)
    {
        // Delete typed inside a text box is left for editing text. Elsewhere it removes the row
        // the key came from, falling back to the list's selected item.
        if(e.Key==Key.Delete&&e.Source is not TextBox){
            e.Handled=true;if(!ValidarEdicaoPendente())return;
            var item=(e.Source as Control)?.DataContext as ProdutoTabelaItem??ListaSelecionados.SelectedItem as ProdutoTabelaItem;
            if(item is not null)Remover(item);return;
        }
        if(e.Key is not(Key.Escape or Key.F2))return;
        e.Handled=true;if(!ValidarEdicaoPendente())return;
        // F2 with nothing selected does not confirm and only moves focus to the back button.
        // Escape closes with false.
        if(e.Key==Key.F2&&Vm?.TemSelecionados!=true){BotaoVoltar.Focus();return;}
        Close(e.Key==Key.F2);
    }

    void AoIncrementarProduto(object? remetente,RoutedEventArgs e)
    {
        e.Handled=true;if(!ValidarEdicaoPendente())return;
        if((remetente as Control)?.DataContext is ProdutoTabelaItem item)Vm?.Incrementar(item);
    }

    void AoDiminuirProduto(object? remetente,RoutedEventArgs e)
    {
        e.Handled=true;if(!ValidarEdicaoPendente())return;
        if((remetente as Control)?.DataContext is not ProdutoTabelaItem item)return;
        Vm?.Decrementar(item);
        // If the item is still selected after the decrement, focus stays where it is. Otherwise
        // the row has left the list, so focus goes to the first row, or the dialog closes when
        // nothing is left.
        if(item.Selecionado)return;
        if(Vm?.TemSelecionados==true)FocarQuantidade(0);else Close(false);
    }

    void AoRemoverSelecionado(object? remetente,RoutedEventArgs e)
    {
        e.Handled=true;if(!ValidarEdicaoPendente())return;
        if((remetente as Control)?.DataContext is ProdutoTabelaItem item)Remover(item);
    }

    void AoEditarQuantidade(object? remetente,RoutedEventArgs e)=>AplicarCampo(remetente as TextBox);

    void AoEditarPreco(object? remetente,RoutedEventArgs e)=>AplicarCampo(remetente as TextBox);

    void AoTeclarCampo(object? remetente,KeyEventArgs e)
    {
        if(e.Key!=Key.Enter||remetente is not TextBox campo)return;
        var item=campo.DataContext as ProdutoTabelaItem;
        if(AplicarCampo(campo)){
            // After an applied Enter, an item that is still selected gets its text reselected for
            // another entry. Otherwise its row is gone, so focus moves to the back button.
            if(item?.Selecionado==true)campo.SelectAll();
            else Dispatcher.UIThread.Post(()=>BotaoVoltar.Focus());
        }
        e.Handled=true;
    }

    bool ValidarEdicaoPendente()
    {
        // Applies whatever the focused text box holds before any action runs. A rejected value
        // stops the action.
        if(TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox campo&&!AplicarCampo(campo))return false;
        if(_campoInvalido is null)return true;
        RefocarCampoInvalido(_campoInvalido);
        return false;
    }

    bool AplicarCampo(TextBox? campo)
    {
        if(campo?.DataContext is not ProdutoTabelaItem item||Vm is null)return true;
        // For items whose price cannot be edited, price fields count as valid without calling
        // DefinirPreco.
        var valido=campo.Classes.Contains("edicaoPreco")
            ?!item.PodeEditarPreco||Vm.DefinirPreco(item,campo.Text)
            :Vm.DefinirQuantidade(item,campo.Text);
        if(!valido)campo.Text=campo.Classes.Contains("edicaoPreco")?item.PrecoEditavelTexto:item.QuantidadeTexto;
        if(!valido){_campoInvalido=campo;RefocarCampoInvalido(campo);}
        else if(_campoInvalido==campo)_campoInvalido=null;
        // A valid entry that emptied the selection closes the dialog later. The IsVisible check
        // avoids closing again if another path already closed it.
        if(valido&&Vm.TemSelecionados==false)Dispatcher.UIThread.Post(()=>{if(IsVisible)Close(false);},DispatcherPriority.Background);
        return valido;
    }

    static void RefocarCampoInvalido(TextBox campo)=>Dispatcher.UIThread.Post(()=>{campo.Focus();campo.SelectAll();},DispatcherPriority.Background);

    void Remover(ProdutoTabelaItem produto)
    {
        // The index is read before removal so that focus lands on the row taking its place. If the
        // last row was removed, FocarQuantidade clamps the index to the new last row.
        var indice=Vm?.Selecionados.IndexOf(produto)??0;
        Vm?.Remover(produto);
        if(Vm?.TemSelecionados==true)FocarQuantidade(Math.Max(0,indice));
        else Close(false);
    }

    void FocarQuantidade(int indice)=>Dispatcher.UIThread.Post(()=>{
        if(Vm?.Selecionados.Count is not(>0)){BotaoVoltar.Focus();return;}
        indice=Math.Clamp(indice,0,Vm.Selecionados.Count-1);ListaSelecionados.SelectedIndex=indice;
        // When no row container exists for the index, the list itself takes focus. When the row
        // has no quantity box, the row takes focus.
        if(ListaSelecionados.ContainerFromIndex(indice)is not Control linha){ListaSelecionados.Focus();return;}
        if(linha.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(campo=>campo.Classes.Contains("edicaoQuantidade"))is not TextBox quantidade){linha.Focus();return;}
        quantidade.Focus();quantidade.SelectAll();
    },DispatcherPriority.Background);

    async void AoLimparSelecao(object? remetente,RoutedEventArgs e)
    {
        e.Handled=true;
        // With nothing selected, no confirmation is shown.
        if(Vm is not{TemSelecionados:true}vm)return;
        if(!ValidarEdicaoPendente())return;
        if(!await ConfirmacaoWindow.PerguntarAsync(this,"Limpar seleção",$"Remover {vm.ItensSelecionadosTexto}?\nVocê precisará selecioná-los novamente.",
            "M4 7h16 M9 7V4h6v3 M6 7l1 14h10l1-14 M10 11v6 M14 11v6"))return;
        vm.LimparSelecao();Close(false);
    }

    void AoFechar(object? remetente,RoutedEventArgs e){if(ValidarEdicaoPendente())Close(false);}
}
