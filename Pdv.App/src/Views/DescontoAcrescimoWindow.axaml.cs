using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Pdv.Nucleo.Venda;
using Pdv.App.ViewModels;

namespace Pdv.App.Views;

public partial class DescontoAcrescimoWindow : Window
{
    private static readonly CultureInfo PtBr = new("pt-BR");
    private decimal _subtotal;
    /// O que a janela escreveu no Valor Líquido (o que DIGITA prevalece — respinga no desconto).
    private string? _liquidoCalculado;
    /// Rateio nomeado (OS estilo legado): quando presente, os controles derivam da base do segmento.
    private BasesRateioOs? _bases;
    private RateioOs _rateio;
    private Func<Window, decimal, Task<bool>>? _autorizarDesconto;
    private bool _confirmandoOs;

    public DescontoAcrescimoWindow()
    {
        InitializeComponent();
        Opened += AoAbrir;
        KeyDown += AoTeclar;
    }

    /// Abre o modal; o resultado traz desconto e acréscimo já arredondados, ou null.
    public static async Task<DescontoAcrescimoPedido?> PedirAsync(Window dono, decimal subtotal)
    {
        var janela = new DescontoAcrescimoWindow { _subtotal = subtotal };
        janela.TextoSubtotal.Text = subtotal.ToString("#,##0.00", PtBr);
        janela.CampoLiquido.Text = subtotal.ToString("#,##0.00", PtBr);
        janela._liquidoCalculado = janela.CampoLiquido.Text;
        return await DialogoModal.MostrarAsync<DescontoAcrescimoPedido>(janela, dono);
    }

    /// Abre o rateio nomeado (OS estilo legado): base Total Geral/Produtos/Serviços, com
    /// autorização supervisionada do desconto. O resultado traz o nome escolhido + rateio pronto.
    public static async Task<DescontoAcrescimoOsResultado?> PedirOsAsync(
        Window dono, BasesRateioOs bases, RateioOs rateio,
        Func<Window, decimal, Task<bool>> autorizarDesconto)
    {
        ArgumentNullException.ThrowIfNull(bases);
        ArgumentNullException.ThrowIfNull(autorizarDesconto);

        var janela = new DescontoAcrescimoWindow { _bases = bases, _autorizarDesconto = autorizarDesconto };
        janela.TextoTitulo.Text = "DESCONTO / ACRÉSCIMO DA OS";
        janela.RotuloSubtotal.Text = "VALOR A RATEAR R$";
        janela.TextoTotalProdutos.Text = bases.TotalProdutos.ToString("#,##0.00", PtBr);
        janela.TextoTotalServicos.Text = bases.TotalServicos.ToString("#,##0.00", PtBr);
        janela.TextoTotalGeral.Text = bases.TotalGeral.ToString("#,##0.00", PtBr);
        janela.BlocoOs.IsVisible = true;
        janela.TextoErro.TextWrapping = TextWrapping.Wrap; // mensagens de autorização são longas

        // Checking the radio raises AoTrocarRateio, which sets _rateio, _subtotal and the fields,
        // so this line must come after _bases is assigned.
        janela.RadioDo(rateio).IsChecked = true; // o AoTrocarRateio define base/subtotal/campos

        // Enter nos RadioButtons do rateio confirma (são focáveis).
        foreach (var rb in new[] { janela.RateioTotalGeral, janela.RateioProdutos, janela.RateioServicos })
        {
            // A tunnelling handler catches Enter before the focused radio button handles it.
            rb.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Avalonia.Input.Key.Enter)
                {
                    return;
                }
                e.Handled = true;
                janela.Confirmar();
            }, RoutingStrategies.Tunnel);
        }

        var pedido = await DialogoModal.MostrarAsync<DescontoAcrescimoPedido>(janela, dono);
        // The chosen segment is read after the dialog closes, so it reflects the operator's last
        // switch.
        return pedido is null ? null : new DescontoAcrescimoOsResultado(janela._rateio, pedido);
    }

    private RadioButton RadioDo(RateioOs rateio) => rateio switch
    {
        RateioOs.Produtos => RateioProdutos,
        RateioOs.Servicos => RateioServicos,
        _ => RateioTotalGeral,
    };

    /// Trocar o segmento recalcula a base e os percentuais a partir dos valores já digitados.
    private void AoTrocarRateio(object? remetente, RoutedEventArgs e)
    {
        if (_bases is null || remetente is not RadioButton rb || rb.IsChecked != true)
        {
            return;
        }

        // The base comes from the checked button, and the typed amounts are kept while the
        // percentages are recomputed against the new base.
        _rateio = rb == RateioProdutos ? RateioOs.Produtos
            : rb == RateioServicos ? RateioOs.Servicos : RateioOs.TotalGeral;
        _subtotal = _bases.Base(_rateio);
        TextoSubtotal.Text = _subtotal.ToString("#,##0.00", PtBr);
        // The values are kept and the percentages follow, so switching segments never changes the
        // amounts the operator typed.
        CampoDescPerc.Text = PercentualDaBase(Valor(CampoDescValor));
        CampoAcrPerc.Text = PercentualDaBase(Valor(CampoAcrValor));
        TextoErro.IsVisible = false; // mensagens de autorização são do segmento anterior
        AtualizarLiquido();
    }

    /// Percentual que restaura um valor dentro da base do rateio atual.
    private string PercentualDaBase(decimal valor) => (_subtotal > 0 ? valor / _subtotal * 100m : 0m).ToString("0.00", PtBr);

    /// Sair do percentual: o valor nasce do % digitado (truncado em 2 casas) e
    /// o resto segue a cadeia.
    private void AoSairDescPerc(object? remetente, RoutedEventArgs e)
    {
        // The discount value is truncated while the surcharge is rounded, so a percentage never
        // produces a discount larger than its exact share. Example: 33,33 % of 10,00 is 3,333 and
        // becomes 3,33.
        CampoDescValor.Text = RoundAbnt.Truncar(_subtotal * Valor(CampoDescPerc) / 100m, 2).ToString("#,##0.00", PtBr);
        AtualizarLiquido();
    }

    /// Sair do valor: o percentual nasce do valor sobre o subtotal.
    private void AoSairDescValor(object? remetente, RoutedEventArgs e)
    {
        // With a zero subtotal the percentage is left as it was to avoid dividing by zero.
        if (_subtotal > 0)
        {
            CampoDescPerc.Text = (Valor(CampoDescValor) / _subtotal * 100m).ToString("0.00", PtBr);
        }

        AtualizarLiquido();
    }

    private void AoSairAcrPerc(object? remetente, RoutedEventArgs e)
    {
        CampoAcrValor.Text = RoundAbnt.Arredondar(_subtotal * Valor(CampoAcrPerc) / 100m, 2).ToString("#,##0.00", PtBr);
        AtualizarLiquido();
    }

    private void AoSairAcrValor(object? remetente, RoutedEventArgs e)
    {
        if (_subtotal > 0)
        {
            CampoAcrPerc.Text = (Valor(CampoAcrValor) / _subtotal * 100m).ToString("0.00", PtBr);
        }

        AtualizarLiquido();
    }

    private void AtualizarLiquido()
    {
        CampoLiquido.Text = (_subtotal - Valor(CampoDescValor) + Valor(CampoAcrValor)).ToString("#,##0.00", PtBr);
        _liquidoCalculado = CampoLiquido.Text;
    }

    /// Legado (desconto.prg, entrada do V_LIQUIDO): editar o líquido zera os campos e
    /// respinga a diferença no desconto ou no acréscimo.
    private void AoSairLiquido(object? remetente, RoutedEventArgs e)
    {
        // Returning when the text still equals what the window itself wrote means only an operator
        // edit triggers the redistribution; focus passing through the field leaves the typed
        // discount and surcharge intact.
        if (CampoLiquido.Text == _liquidoCalculado)
        {
            return;
        }

        var liquido = Valor(CampoLiquido);
        // A zero or negative net is rejected by rewriting the net from the current fields instead
        // of redistributing.
        if (liquido <= 0)
        {
            AtualizarLiquido();
            return;
        }

        // All four fields are zeroed first so the difference lands in exactly one of discount or
        // surcharge. Example: subtotal 100,00 and net typed 90,00 give discount 10,00 and 10,00 %;
        // net 100,00 leaves both at zero.
        CampoDescPerc.Text = CampoDescValor.Text = "0,00";
        CampoAcrPerc.Text = CampoAcrValor.Text = "0,00";
        if (liquido < _subtotal)
        {
            CampoDescValor.Text = (_subtotal - liquido).ToString("#,##0.00", PtBr);
            AoSairDescValor(remetente, e);
        }
        else if (liquido > _subtotal)
        {
            CampoAcrValor.Text = (liquido - _subtotal).ToString("#,##0.00", PtBr);
            AoSairAcrValor(remetente, e);
        }

        AtualizarLiquido();
    }

    /// Deriva o campo em edição: o Enter confirma sem que o campo perca o foco.
    private void DerivarCampoEmEdicao()
    {
        // Enter confirms while a field still has focus, so LostFocus has not run; deriving here
        // makes the confirmed values match what was typed.
        var receptor = FocusManager?.GetFocusedElement();
        if (receptor == CampoDescPerc) AoSairDescPerc(null, null!);
        else if (receptor == CampoDescValor) AoSairDescValor(null, null!);
        else if (receptor == CampoAcrPerc) AoSairAcrPerc(null, null!);
        else if (receptor == CampoAcrValor) AoSairAcrValor(null, null!);
        else if (receptor == CampoLiquido) AoSairLiquido(null, null!);
    }

    private void Confirmar()
    {
        DerivarCampoEmEdicao();
        var desconto = RoundAbnt.Arredondar(Valor(CampoDescValor), 2);
        var acrescimo = RoundAbnt.Arredondar(Valor(CampoAcrValor), 2);

        if (_bases is not null)
        {
            // The OS path is fire-and-forget; errors are shown inside ConfirmarNaOsAsync and the
            // flag below blocks a second Enter while authorisation is pending.
            _ = ConfirmarNaOsAsync(desconto, acrescimo);
            return;
        }

        // Outside the OS path only a positive net is accepted.
        if (_subtotal - desconto + acrescimo <= 0)
        {
            TextoErro.IsVisible = true; // Valor Liquido deve ser maior que 0
            return;
        }

        Close(new DescontoAcrescimoPedido(desconto, acrescimo));
    }

    /// Rateio da OS: valida o segmento; havendo desconto, pede a autorização
    /// supervisionada antes de fechar o diálogo.
    private async Task ConfirmarNaOsAsync(decimal desconto, decimal acrescimo)
    {
        // Re-entry is ignored while an authorisation is in progress.
        if (_confirmandoOs || _bases is null)
        {
            return;
        }

        var erro = RateioDaOrdemServico.Validar(_bases, _rateio, desconto, acrescimo);
        if (erro is not null)
        {
            MostrarErro(erro);
            return;
        }

        _confirmandoOs = true;
        try
        {
            // Authorisation is asked only when there is a discount; a surcharge alone closes
            // straight away.
            var autorizado = desconto <= 0 || _autorizarDesconto is null
                || await _autorizarDesconto(this, RateioDaOrdemServico.PercentualDoDesconto(desconto, _subtotal));
            if (autorizado)
            {
                Close(new DescontoAcrescimoPedido(desconto, acrescimo));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MostrarErro(ex.Message);
        }
        finally
        {
            // Cleared in every outcome, so a denied or failed authorisation lets the operator try
            // again.
            _confirmandoOs = false;
        }
    }

    private void MostrarErro(string texto)
    {
        TextoErro.Text = texto;
        TextoErro.IsVisible = true;
    }

    private void AoConfirmar(object? remetente, RoutedEventArgs e) => Confirmar();

    private void AoCancelar(object? remetente, RoutedEventArgs e) => Close(null);

    private static decimal Valor(TextBox campo) =>
        decimal.TryParse((campo.Text ?? "").Trim().Replace(".", ""), NumberStyles.Number, PtBr, out var v) ? v : 0m;

    private void AoAbrir(object? remetente, EventArgs e)
    {
        CampoDescPerc.Focus();
        CampoDescPerc.SelectAll();
    }

    private void AoTeclar(object? remetente, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Confirmar();
            e.Handled = true;
        }

        if (e.Key == Key.Escape)
        {
            Close(null);
            e.Handled = true;
        }
    }
}
