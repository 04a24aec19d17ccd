using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.Sync.Api;

namespace Pdv.App.Views;

/// <summary>Modal para o operador informar o número do voucher de troca.
/// A busca ao ERP é assíncrona, sem travar a UI.</summary>
public partial class BuscaTrocaWindow : Window
{
    /// <summary>
    /// Set only through the PedirAsync initializer. A window built any other way keeps it null, and
    /// ConfirmarAsync then does nothing.
    /// </summary>
    private ServicoTroca _servico = default!;
    private decimal _restante;
    private bool _formaTrocaBloqueiaTroco;
    private bool _buscando;

    public BuscaTrocaWindow()
    {
        InitializeComponent();
        Opened += (_, _) => CampoNumero.Focus();
        CampoNumero.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Marks Enter as handled so the key press does not also reach other handlers in the
            // window.
            e.Handled = true;
            await ConfirmarAsync();
        };
    }

    private async void AoConfirmar(object? remetente, RoutedEventArgs e)
    {
        try { await ConfirmarAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { MostrarErro(mensagem: $"Erro ao consultar a troca: {ex.Message}"); }
    }

    private async Task ConfirmarAsync()
    {
        // Enter and the confirm button both lead here. The flag drops a second lookup while one is
        // still running.
        if (_servico is null || _buscando) return;
        var id = (CampoNumero.Text ?? "").Trim();
        if (id.Length == 0) { MostrarErro("Campo numero da troca não pode ser vazio."); return; }

        _buscando = true;
        PainelBuscando.IsVisible = true;
        TextoErro.IsVisible = false;
        try
        {
            VoucherErp? resultado;
            try
            {
                // Fora da Task.Run: falha de rede deve cair no feedback da tela.
                resultado = await _servico.ConsultarAsync(id);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure of the lookup is shown to the operator as this connectivity message.
                MostrarErro("Computador sem acesso a Internet, nao sera possivel consultar a troca");
                return;
            }

            if (resultado is null || resultado.Quitado)
            {
                // Inválido, inexistente ou já baixado: limpa o campo e refoca para o
                // operador corrigir.
                CampoNumero.Text = "";
                CampoNumero.Focus();
                MostrarErro("TROCA não encontrada ou ja utilizada.");
                return;
            }

            // Forma de pagamento sem troco: o voucher não pode passar do restante.
            if (_formaTrocaBloqueiaTroco && resultado.ValCupom > _restante)
            {
                // The comparison is strict, so a voucher equal to the amount due is accepted. With
                // 50.00 due, a 50.00 voucher passes and a 50.01 voucher is refused.
                MostrarErro("Não Permitido troco para essa forma de pagamento.");
                return;
            }

            // Válido: valor cheio do ERP.
            Close(new VoucherAceito(resultado.IdTroca, id, resultado.ValCupom, resultado.NumCaixa));
        }
        finally
        {
            // Runs on every early return too, so the operator can correct the number and search
            // again.
            _buscando = false;
            PainelBuscando.IsVisible = false;
        }
    }

    /// <summary>
    /// A null result tells the caller of PedirAsync that the operator cancelled.
    /// </summary>
    private void AoVoltar(object? remetente, RoutedEventArgs e) => Close(null);

    private void MostrarErro(string mensagem)
    {
        TextoErro.Text = mensagem;
        TextoErro.IsVisible = true;
    }

    /// <summary>Abre a busca como modal filha da janela do PDV.</summary>
    public static Task<VoucherAceito?> PedirAsync(Window dono, ServicoTroca servico, decimal restante, bool formaTrocaBloqueiaTroco) =>
        DialogoModal.MostrarAsync<VoucherAceito?>(new BuscaTrocaWindow { _servico = servico, _restante = restante, _formaTrocaBloqueiaTroco = formaTrocaBloqueiaTroco }, dono);
}
