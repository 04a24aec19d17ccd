/*
 * Code-behind for a quote window. It binds the view model, turns each scanned barcode into a
 * product addition, and maps F4, F5, F8, F9 and F10 to actions. Every other key goes to the
 * scanner service. F9 saves the quote and links it to the till only when the save returns a value.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Pdv.App.ViewModels;
using Pdv.Perifericos.Scanner;

namespace Pdv.App.Views;

public partial class OrcamentoWindow : Window
{
    private readonly OrcamentoWindowViewModel _vm;
    private readonly BarcodeScannerService _scanner;

    public OrcamentoWindow(OrcamentoWindowViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        _scanner = new BarcodeScannerService();
        // The code is written into CodigoAdicionar before AdicionarProdutoAsync runs, so the
        // addition uses it; focus returns to the search box afterwards.
        _scanner.CodigoEscaneado += async (_, cod) =>
        {
            _vm.CodigoAdicionar = cod;
            await _vm.AdicionarProdutoAsync();
            FocoBuscaPrincipal();
        };

        Opened += (_, _) => { FocoBuscaPrincipal(); TxtBusca.Focus(); };

        // Atalhos de teclado
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F4:
                    // The task is discarded, so the handler returns at once and any exception
                    // stays unobserved here.
                    _ = GerarProximoVencimentoOuAmarrarAsync(null);
                    e.Handled = true;
                    break;

                case Key.F5:
                    _ = AbrirNovoCadastroAsync();
                    e.Handled = true;
                    break;

                case Key.F8:
                    _vm.CarregarOuOrcamento(SidOuOrc());
                    e.Handled = true;
                    break;

                case Key.F9:
                    _ = AmarrarApenasAsync();
                    e.Handled = true;
                    break;

                case Key.F10:
                    _vm.Cancelar();
                    Close();
                    e.Handled = true;
                    break;

                default:
                    // Only keys not matched above reach the scanner.
                    _scanner.ProcessarTecla(e);
                    break;
            }
        };
    }

    private async Task AmarrarApenasAsync()
    {
        var idOrc = SidOuOrc();
        var salvo = await _vm.SalvarOrcamentoAsync(idOrc);
        // A null result closes the window without linking anything.
        if (salvo is null) { Close(); return; }

        // Dots, hyphens and slashes are stripped, so "123.456.789-09" becomes "12345678909"; a null box or
        // text gives "".
        var vincCliente = TxtCpfCnpj?.Text?.Replace(".", "").Replace("-", "").Replace("/", "").Trim() ?? "";
        await _vm.AmarrarNaCaixaAsync(salvo.Value, vincCliente);
        Close();
    }
}
