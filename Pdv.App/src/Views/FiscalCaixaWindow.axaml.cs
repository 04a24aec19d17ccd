using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pdv.Nucleo.Venda;

namespace Pdv.App.Views;

/// <summary>
/// Fiscal de caixa: autoriza uma operacao. Pede Código + Senha ou, por cartão, o cartão.
/// O modal devolve o codigo do fiscal autorizado (CodFiscal) ou null se ele desistiu.
/// O motivo (rotulo da funcao) aparece no cabecalho.
/// </summary>
public partial class FiscalCaixaWindow : Window
{
    private FiscalCaixaRepositorio? _fiscais;
    private FuncaoFiscal _funcao;
    private decimal _percentualDesconto;
    private bool _porCartao;
    private bool _buscando;

    public FiscalCaixaWindow()
    {
        InitializeComponent();
        CampoCodigo.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Focus moves to the password before the name lookup is awaited, so typing can go on
            // while the name loads; leaving the field fires the same lookup through LostFocus.
            CampoSenha.Focus();
            await MostrarNomeAsync();
        };
        CampoCodigo.LostFocus += async (_, _) => await MostrarNomeAsync();
        CampoSenha.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; await ConfirmarAsync(); }
        };
        CampoCartao.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; await ConfirmarAsync(); }
        };
        Opened += (_, _) => (_porCartao ? CampoCartao : CampoCodigo).Focus();
    }

    private void AoVoltar(object? r, RoutedEventArgs e) => Close(null);

    private async void AoConfirmar(object? r, RoutedEventArgs e)
    {
        try { await ConfirmarAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { MostrarErro("Erro ao Buscar Fiscal: " + ex.Message); }
    }

    private async System.Threading.Tasks.Task ConfirmarAsync()
    {
        // _buscando drops a second confirm while a lookup is still awaiting, so Enter in the
        // password field and a click on the button cannot run two lookups or close the window
        // twice.
        if (_fiscais is null || _buscando) return;
        _buscando = true;
        try
        {
            FiscalCaixa? fiscal;
            if (_porCartao)
            {
                var cartao = CampoCartao.Text;
                if (cartao is not { Length: > 0 }) { MostrarErro("Cartão nao pode ser vazio!"); return; }
                fiscal = await _fiscais.BuscarPorCartaoAsync(cartao.Trim());
            }
            else
            {
                // Both fields must parse as long; an empty, blank or non-numeric code or password
                // gives the same message, and a value beyond the range of long fails here too.
                if (!long.TryParse(CampoCodigo.Text?.Trim(), out var codigo)
                    || !long.TryParse(CampoSenha.Text?.Trim(), out var senha))
                { MostrarErro("Codigo do Fiscal e senha nao pode ser vazio!"); return; }
                fiscal = await _fiscais.BuscarAsync(codigo, senha);
            }
            if (fiscal is null) { MostrarErro("NENHUM REGISTRO ENCONTRADO CONFORME CRITERIOS INFORMADOS!"); return; }

            // A autoridade decide se o fiscal pode autorizar a funcao; a recusa traz o motivo.
            var recusa = AutorizacaoFiscal.Recusar(fiscal, _funcao, _percentualDesconto);
            if (recusa != null) { MostrarErro(recusa); return; }

            // The dialog result is the supervisor's code only after the authority has accepted the
            // operation; Voltar and Escape close with null, so the caller treats null as
            // cancelled.
            Close(fiscal.CodFiscal);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { MostrarErro("Erro ao Buscar Fiscal: " + ex.Message); }
        finally { _buscando = false; }
    }

    /// <summary>
    /// Mostra o nome do fiscal do codigo digitado, para conferir antes da senha. So consulta.
    /// </summary>
    private async System.Threading.Tasks.Task MostrarNomeAsync()
    {
        if (_fiscais is null) return;
        try
        {
            string? nome = null;
            // A code that does not parse is not looked up, and the name line is hidden.
            if (long.TryParse(CampoCodigo.Text?.Trim(), out var codigo))
                nome = await _fiscais.NomeAsync(codigo);
            TextoNome.Text = nome ?? "";
            TextoNome.IsVisible = !string.IsNullOrWhiteSpace(nome);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { TextoNome.IsVisible = false; }
    }

    private void MostrarErro(string mensagem)
    {
        TextoErro.Text = mensagem;
        TextoErro.IsVisible = true;
        TextoNome.IsVisible = false;
        // After any error the entered secret is cleared and focus returns to the first field of
        // the current mode, so the next attempt starts over.
        if (_porCartao) { CampoCartao.Text = ""; CampoCartao.Focus(); }
        else { CampoSenha.Text = ""; CampoCodigo.Text = ""; CampoCodigo.Focus(); }
    }

    internal FuncaoFiscal Funcao => _funcao;

    /// <summary>
    /// Pede a autorizacao de um fiscal. Devolve o codigo do fiscal autorizado, null se desistiu.
    /// </summary>
    /// <param name="funcao">A funcao que o fiscal autoriza.</param>
    /// <param name="percentualDesconto">O percentual de desconto a autorizar.</param>
    /// <param name="rotulo">O motivo mostrado; nulo usa o rotulo da funcao.</param>
    public static async Task<long?> PedirAsync(Window dono, FiscalCaixaRepositorio fiscais, bool porCartao,
        FuncaoFiscal funcao = default, decimal percentualDesconto = 0m, string? rotulo = null)
    {
        // The fields are set before the window opens, so the Opened handler already sees
        // _porCartao when it picks the field to focus.
        var janela = new FiscalCaixaWindow { _fiscais = fiscais, _funcao = funcao, _percentualDesconto = percentualDesconto, _porCartao = porCartao };
        janela.TextoMotivo.Text = rotulo ?? AutorizacaoFiscal.Rotulo(funcao);
        janela.PainelCodigoSenha.IsVisible = !porCartao;
        janela.PainelCartao.IsVisible = porCartao;
        return await DialogoModal.MostrarAsync<long?>(janela, dono);
    }
}
