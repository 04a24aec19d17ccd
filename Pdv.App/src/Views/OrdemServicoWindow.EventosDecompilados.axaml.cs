using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pdv.App.ViewModels;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    /// <summary>
    /// Enter em qualquer ponto da janela — devolve o foco ao item em edição
    /// (sem item selecionado: cai no primeiro da lista).
    /// </summary>
    private void AoEnterNaJanela(object? sender, KeyEventArgs e)
    {
        // Only acts when editing is allowed and there are items, so Itens[0] below is never read
        // on an empty list; otherwise Enter is left unhandled for other controls.
        if (e.Key != Key.Enter || Vm is not { PodeEditar: true, TemItens: true }) return;
        e.Handled = true;
        FocarCelula(Vm.ItemSelecionado ?? Vm.Itens[0], 0);
    }

    private void AoMudarTextoKm(object? sender, TextChangedEventArgs e)
    {
        // O movimento só aceita inteiro. O guard de igualdade evita reentrância.
        var texto = CampoKm.Text ?? "";
        var numerico = OrdemServicoViewModel.SoDigitos(texto);
        // Assigning Text fires this handler again; the second pass finds text already numeric and
        // stops, so pasted text is stripped once.
        if (numerico != texto) CampoKm.Text = numerico;
    }

    private void AoAbrirListaDeVeiculos(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != AutoCompleteBox.IsDropDownOpenProperty) return;
        // Remembers the vehicle only when a vehicle code above zero is chosen; otherwise null.
        if (e.NewValue is true)
            _veiculoAoAbrir = Vm is { CodVeiculoEscolhido: > 0 } vm ? vm.VeiculoSelecionado : null;
    }
}
