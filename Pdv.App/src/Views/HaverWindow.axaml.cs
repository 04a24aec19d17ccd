using Avalonia.Controls;
using Avalonia.Input;
using System.Globalization;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

// Janela do haver (credito pre-pago) do cliente. Avalonia nao tem dialogo nativo de texto,
// entao esta janela pede o valor e devolve.
public partial class HaverWindow : Window
{
    private static readonly CultureInfo PtBr = new("pt-BR");
    private decimal _saldo;
    private decimal _totalCompra;

    public HaverWindow()
    {
        InitializeComponent();
        Opened += (_, _) => { CampoValor.Focus(); CampoValor.SelectAll(); }; // foco no valor
        // Handled stops Enter from reaching other handlers. Confirmar keeps the window open on
        // error.
        CampoValor.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Confirmar(); } };
    }

    private void AoConfirmar(object? r, Avalonia.Interactivity.RoutedEventArgs e) => Confirmar();
    private void AoVoltar(object? r, Avalonia.Interactivity.RoutedEventArgs e) => Close(null);

    private void Confirmar()
    {
        decimal valor = Dinheiro(CampoValor.Text ?? "");
        // Both sides are rounded to 2 places before comparing, so digits beyond the cents never
        // trip the limits. The value returned is the unrounded one.
        if (RoundAbnt.Arredondar(valor, 2) > RoundAbnt.Arredondar(_totalCompra, 2))
        {
            MostrarErro("Valor a Utilizar nao pode ser maior que o Total da compra.");
        }
        else if (RoundAbnt.Arredondar(valor, 2) > RoundAbnt.Arredondar(_saldo, 2))
        {
            MostrarErro("Valor a Utilizar nao pode ser maior que o Saldo.");
        }
        else if (valor < 0) MostrarErro("Valor a Utilizar nao pode ser negativo.");
        else Close(valor);
    }

    // Erro na própria janela (Avalonia nao tem "balao" como o WinForms) — continua aberta
    // para corrigir o valor.
    private void MostrarErro(string mensagem)
    {
        TextoErro.Text = mensagem;
        TextoErro.IsVisible = true;
        CampoValor.Focus();
        CampoValor.SelectAll();
    }

    //-----------------------------------------------------------------------
    // Abre sobre a janela de venda e devolve o valor, ou null se cancelar.
    //-----------------------------------------------------------------------
    public static async Task<decimal?> PedirAsync(Window dono, decimal saldoHaver, decimal totalCompra)
    {
        var janela = new HaverWindow
        {
            _saldo = saldoHaver,
            _totalCompra = totalCompra,
            TextoSaldo = { Text = "TOTAL: " + saldoHaver.ToString("#,##0.00", PtBr) },
            CampoValor = { Text = Math.Min(saldoHaver, totalCompra).ToString("#,##0.00", PtBr) },
        };
        return await DialogoModal.MostrarAsync<decimal?>(janela, dono);
    }

    // "R$ 1.234,57" -> 1234,57
    private static decimal Dinheiro(string texto)
    {
        // Strips the "R$" symbol and the pt-BR thousands dots, so "R$ 1.234,57" parses as 1234.57
        // with the comma as decimal separator. Text that still fails to parse becomes 0, which
        // passes every check and closes with zero.
        string s = texto.Trim().Replace("R$", "").Replace(".", "").Trim();
        return decimal.TryParse(s, NumberStyles.Number, PtBr, out decimal v) ? v : 0m;
    }
}
