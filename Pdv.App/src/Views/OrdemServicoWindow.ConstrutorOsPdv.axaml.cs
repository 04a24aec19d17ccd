/*
 * Window for editing a service order, with a view model that supplies the data and asks the window
 * to close through its Fechar event. The optional OsPdv constructor hands the order to that view
 * model after the close handler is in place. Keyboard handling maps arrow keys to gateway and
 * payment-method changes and Enter to the QR command. Vehicle list items are built in code, with
 * each element bound by property name to the item's data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Pdv.App.ViewModels;
using Pdv.Dados;
using Pdv.Dados.Entidades;

namespace Pdv.App.Views;

public partial class OrdemServicoWindow : Window
{
    public OrdemServicoWindow()
    {
        InitializeComponent();
        ((OrdemServicoViewModel)DataContext!).Fechar += (_, __) => Close();
    }

    /// <summary>
    /// Chaining to this() wires Fechar before Inicializar runs, so a close raised during
    /// initialization still closes the window.
    /// </summary>
    public OrdemServicoWindow(OsPdv os) : this()
    {
        ((OrdemServicoViewModel)DataContext!).Inicializar(os);
    }

    protected override void OnOpened(EventArgs e)
    {
        // Focus moves to the credit search box as soon as the window opens.
        BuscaCreditoBox.Focus();
        base.OnOpened(e);
    }

    // Setas/Enter do ComboBox de gateway + forma de pagamento + QR de TEF.
    private void EditorGateway_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not OrdemServicoViewModel vm) return;
        // Only these five keys set Handled, so any other key keeps its normal routing through the
        // control.
        switch (e.Key)
        {
            case Key.Down:
                vm.GatewaySelecionado = DataLoader.ProximoGateway(vm.GatewaySelecionado);
                e.Handled = true;
                break;
            case Key.Up:
                vm.GatewaySelecionado = DataLoader.GatewayAnterior(vm.GatewaySelecionado);
                e.Handled = true;
                break;
            case Key.Left:
                // Left passes -1 and Right passes 1 to the view model, which decides how the
                // payment method moves.
                vm.RotacionarFormaPagamento(-1);
                e.Handled = true;
                break;
            case Key.Right:
                vm.RotacionarFormaPagamento(1);
                e.Handled = true;
                break;
            case Key.Enter:
                vm.MostrarQrCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    // Item da lista de veículos: placa, descrição e chips de cor, ano/modelo, km e chassi.
    private static Control CriarItemVeiculo()
    {
        var placaTexto = new TextBlock();
        placaTexto.Bind(TextBlock.TextProperty, new Binding("Placa"));
        var placa = new Border { Child = placaTexto };
        placa.Classes.Add("placaVeiculo");

        var descricao = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(descricao, 1);
        // Marca and Modelo are joined with one space, so "X" and "Y" display as "X Y".
        descricao.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} {1}",
            Bindings = { new Binding("Marca"), new Binding("Modelo") }
        });

        var cabecalho = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 7,
            Children = { placa, descricao }
        };

        var chips = new WrapPanel
        {
            Children =
            {
                CriarChip("COR", "Cor", true),
                CriarChip("ANO/MODELO", "AnoModelo", true),
                CriarChip("KM", "Km", false, "{0:0}"),
                CriarChip("CHASSI", "Chassi", true)
            }
        };

        return new StackPanel
        {
            Margin = new Thickness(0, 3, 0, 3),
            Spacing = 4,
            Children = { cabecalho, chips }
        };
    }

    private static Border CriarChip(string rotulo, string caminho, bool ocultarSeVazio, string? formato = null)
    {
        var rotuloTexto = new TextBlock { Text = rotulo };
        rotuloTexto.Classes.Add("rotuloChip");

        var valor = new TextBlock();
        // A null formato leaves StringFormat unset, so the bound value is displayed without
        // formatting.
        valor.Bind(TextBlock.TextProperty, new Binding(caminho) { StringFormat = formato });

        var chip = new Border
        {
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children = { rotuloTexto, valor }
            }
        };
        chip.Classes.Add("chipVeiculo");
        // Visibility reads the same path as the value, so the chip hides when that value is null
        // or an empty string.
        if (ocultarSeVazio)
            chip.Bind(Visual.IsVisibleProperty, new Binding(caminho) { Converter = StringConverters.IsNotNullOrEmpty });
        return chip;
    }
}
