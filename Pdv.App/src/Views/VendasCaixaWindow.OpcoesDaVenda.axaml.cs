/*
 * Builds and runs the per-sale actions popup of the cash-register sales window, plus two helpers
 * that keep a Calendar and a date text box in step. MostrarOpcoesVenda creates a ContextMenu
 * anchored on the tapped control, fills it through AdicionarAcao, and keeps it in _menuAcoes until
 * it closes. Each item's Click and the menu's F10 key lead to ExecutarAcaoAsync. While the menu is
 * open it listens to the view model's PropertyChanged, and it unsubscribes when it closes. Item
 * enablement and colours are bindings, so they follow view model and theme changes without
 * rebuilding the menu.
 */
using Pdv.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Data;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls.Shapes;
using Pdv.Nucleo.Modelos;

namespace Pdv.App.Views;

public partial class VendasCaixaWindow : Window
{
    enum AcaoVenda { Imprimir, Cancelar, Compartilhar }

    /// <summary>
    /// Writes the selected date to the field as yyyy-MM-dd. With no selection, the field is cleared
    /// only when ocultarQuandoVazio is true; otherwise it keeps its current text.
    /// </summary>
    private void AplicarData(Calendar calendario, TextBox campo, bool ocultarQuandoVazio)
    {
        if (calendario.SelectedDate is { } data)
        {
            campo.Text = data.ToString("yyyy-MM-dd");
            return;
        }

        if (ocultarQuandoVazio)
            campo.Text = "";
    }

    private void PrepararCalendario(Calendar calendario, TextBox campo)
    {
        // TryParse follows the current culture's rules and keeps only the date part. Empty or
        // unparseable text clears the selection and scrolls the calendar to today.
        if (DateTime.TryParse(campo.Text, out var data))
        {
            calendario.SelectedDate = data.Date;
            calendario.DisplayDate = data.Date;
            return;
        }

        calendario.SelectedDate = null;
        calendario.DisplayDate = DateTime.Today;
    }

    private void MostrarOpcoesVenda(Control origem, VendaCaixaItemViewModel venda, VendasCaixaViewModel vm, bool abrirAoTocar)
    {
        // semCupom marks a sale with no receipt and no action the view model offers for it; it
        // picks the placeholder item and the narrowest width.
        var semCupom = venda.TemCupom != true && !vm.PossuiAçãoPara(venda);
        // Tapping the same control while its menu is open closes the menu instead of reopening it.
        if (MenuAcoesAberto && abrirAoTocar && ReferenceEquals(_menuAcoes?.PlacementTarget, origem))
        {
            _menuAcoes?.Close();
            return;
        }

        // Only one actions menu exists at a time, so any previous menu is closed before this one
        // is stored.
        _menuAcoes?.Close();

        // MinWidth is 228 for a semCupom sale, 240 for a cancelled sale and 286 otherwise.
        var menu = new ContextMenu
        {
            MinWidth = semCupom ? 228 : (venda.Status == StatusVenda.Cancelada ? 240 : 286),
            HorizontalOffset = -176,
            VerticalOffset = 13,
            Background = TryFindResource("PdvPainel", out var bg) ? (IBrush)bg! : Avalonia.Media.Brushes.DarkSlateGray,
            BorderBrush = TryFindResource("PdvBorda", out var borda) ? (IBrush)borda! : Avalonia.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8),
            PlacementTarget = origem
        };

        // OuAoFecharMenu removes this subscription, so the view model lets go of the menu once it
        // closes.
        vm.PropertyChanged += AoMudarVendaMenu;
        menu.Closed += OuAoFecharMenu;
        _menuAcoes = menu;

        // Action items are added only when venda.Cupom is null. Cancelar also needs a sale without
        // a receipt that is not already cancelled.
        if (venda.Cupom is null)
        {
            AdicionarAcao(menu, venda, vm, "Imprimir 2ª via", "BotaoImpressora", AcaoVenda.Imprimir, nameof(vm.PodeImprimirSegundaVia));
            AdicionarAcao(menu, venda, vm, "Compartilhar via", "BotaoQr", AcaoVenda.Compartilhar, nameof(vm.PodeCompartilhar));

            if (venda.TemCupom != true && venda.Status != StatusVenda.Cancelada)
                AdicionarAcao(menu, venda, vm, "Cancelar venda", "BotaoAtencao", AcaoVenda.Cancelar, nameof(vm.PodeCancelarVenda));
        }

        if (semCupom)
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Sem ação disponível",
                Icon = new Avalonia.Controls.Shapes.Path
                {
                    Data = (Avalonia.Media.Geometry)this.Resources["BotaoAtencao"]!,
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                    Stroke = TryFindResource("PdvAmareloTexto", out var amareloIcone) ? (IBrush)amareloIcone! : Avalonia.Media.Brushes.Yellow,
                    StrokeThickness = 1.8,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round
                },
                IsEnabled = false,
                MinHeight = 38,
                Foreground = TryFindResource("PdvAmareloTexto", out var fg) ? (IBrush)fg! : Avalonia.Media.Brushes.Yellow,
                FontFamily = new Avalonia.Media.FontFamily("Segoe UI, Inter, sans-serif"),
                FontSize = 11.5,
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            });
        }

        // F10 cancels the sale straight from the open menu when the Cancelar item was added and
        // PodeCancelarVenda allows it.
        menu.KeyDown += async (_, args) =>
        {
            if (args.Key != Key.F10) return;
            // These checks repeat the conditions under which Cancelar was added, so F10 does
            // nothing on a menu that lacks that item.
            if (venda.Cupom is not null || venda.TemCupom == true || venda.Status == StatusVenda.Cancelada || vm.PodeCancelarVenda != true) return;
            // The key is marked handled before the menu closes, so no other handler reacts to it.
            args.Handled = true;
            menu.Close();
            await ExecutarAcaoAsync(venda, AcaoVenda.Cancelar);
        };

        menu.Open(origem);

        void AoMudarVendaMenu(object? sender, PropertyChangedEventArgs args)
        {
            // Every property change triggers this check. The menu closes once another sale is
            // selected or actions are no longer allowed.
            if (!ReferenceEquals(vm.VendaSelecionada, venda) || !vm.PodeAbrirAcoes)
                menu.Close();
        }

        void OuAoFecharMenu(object? sender, RoutedEventArgs args)
        {
            vm.PropertyChanged -= AoMudarVendaMenu;
            // This guard stops an older menu that closes late from clearing a newer menu stored in
            // _menuAcoes.
            if (ReferenceEquals(_menuAcoes, menu))
                _menuAcoes = null;
        }
    }

    private async Task ExecutarAcaoAsync(VendaCaixaItemViewModel venda, AcaoVenda acao)
    {
        switch (acao)
        {
            case AcaoVenda.Compartilhar:
                // Sharing needs an issued receipt. _janelaCompartilhamento points to the dialog
                // only while the modal dialog is open.
                if (venda.TemCupom != true) return;
                _janelaCompartilhamento = null;
                var janelaCompartilhamento = new CompartilharVendaWindow(venda.Id);
                _janelaCompartilhamento = janelaCompartilhamento;
                await janelaCompartilhamento.ShowDialog(this);
                _janelaCompartilhamento = null;
                break;
            case AcaoVenda.Imprimir:
            case AcaoVenda.Cancelar:
                // Printing and cancelling go through the window's _vm, not through the vm the menu
                // was built with.
                var tarefa = acao == AcaoVenda.Cancelar
                    ? _vm.CancelarVendaAsync(venda)
                    : _vm.ImprimirSegundaViaAsync(venda);
                // ConfigureAwait(true) resumes on the UI thread once the view model work finishes.
                await tarefa.ConfigureAwait(true);
                break;
        }
    }

    private void AdicionarAcao(ContextMenu menu, VendaCaixaItemViewModel venda, VendasCaixaViewModel vm, string titulo, string recursoIcone, AcaoVenda acao, string disponibilidade)
    {
        var recurso = acao == AcaoVenda.Cancelar ? "PdvErroTexto" : "PdvTexto";
        var icone = new Avalonia.Controls.Shapes.Path
        {
            Data = (Avalonia.Media.Geometry)this.Resources[recursoIcone]!,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        // The stroke and foreground follow the resource through an observable, so a theme change
        // recolours the item. Cancelar uses the error colour.
        icone.Bind(Avalonia.Controls.Shapes.Path.StrokeProperty, this.GetResourceObservable(recurso));

        var item = new MenuItem
        {
            Header = titulo,
            Icon = icone,
            MinHeight = 38,
            FontFamily = new Avalonia.Media.FontFamily("Segoe UI, Inter, sans-serif"),
            FontSize = 11.5,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        };
        item.Bind(TemplatedControl.ForegroundProperty, this.GetResourceObservable(recurso));
        // Enablement binds to the vm property named by disponibilidade, such as PodeCancelarVenda,
        // so the item enables and disables as that value changes.
        item.Bind(MenuItem.IsEnabledProperty, new Binding(disponibilidade) { Source = vm });

        if (acao == AcaoVenda.Cancelar)
            item.InputGesture = new KeyGesture(Key.F10);
        if (acao == AcaoVenda.Compartilhar && venda.DicaCompartilhar.Length > 0)
        {
            ToolTip.SetTip(item, venda.DicaCompartilhar);
            // The hint stays visible even while the item is disabled.
            ToolTip.SetShowOnDisabled(item, true);
        }

        item.Click += async (_, args) =>
        {
            // The menu closes before the action runs, so a modal dialog or a long task does not
            // leave it open.
            args.Handled = true;
            menu.Close();
            await ExecutarAcaoAsync(venda, acao);
        };

        menu.Items.Add(item);
    }
}
