using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Conexao;
using Pdv.Dados.Repositorios;

namespace Pdv.App.ViewModels;

/// <summary>
/// Forma de pagamento adaptada para o recebimento, com os detalhes extras do PIX e o ícone da forma no
/// mesmo item da lista.
/// </summary>
public sealed record FormaRecebimentoAntigo(FormaPagamento Forma)
{
    public int CodForma => (int)Forma.CodForma;

    public string Descricao => Forma.DesForma;

    public int TpoForma => Forma.TpoForma;

    public bool BloqueiaTroco => Forma.FlgBloqueiaTroco;

    public long CodCidadePix => Forma.CodCidadePix;

    public string ChavePix => Forma.ChavePix;

    public string NomeBeneficiario => Forma.NomeBeneficiario;

    ///<summary>É forma PIX E ESTÁ totalmente configurada (cidade, chave e nome do beneficiário).</summary>
    public bool PedePix => TpoForma == 10
        && CodCidadePix > 0
        && ChavePix.Trim().Length > 0
        && NomeBeneficiario.Trim().Length > 0;

    ///<summary>Geometria de ícone genérica por tipo (para PathIcon); tipos sem ícone próprio caem no genérico.</summary>
    public string Icone => TpoForma switch
    {
        0 => "M2 7h20v10H2Z M12 9.5a2.5 2.5 0 1 0 0 5 2.5 2.5 0 0 0 0-5Z",
        2 or 3 => "M2 6h20v12H2Z M2 10h20",
        10 or 17 => "M12 3l9 9-9 9-9-9Z",
        5 => "M6 3h9l4 4v14H6Z M15 3v4h4",
        8 => "M4 9h13l-3-3 M20 15H7l3 3",
        _ => "M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18Z M8 12h.01 M12 12h.01 M16 12h.01",
    };

    public override string ToString() => Descricao;
}

/// <summary>
/// Confirmação do título da venda antiga: escolha da forma de pagamento, valor pago com troco calculado
/// ao vivo e uso opcional do saldo em haver do cliente.
/// </summary>
public partial class ConfirmaTituloAntigoViewModel : ViewModelBase
{
    private static readonly System.Globalization.CultureInfo PtBr =
        new("pt-BR");

    /// <summary>
    /// The timestamp is taken once, when the view model is created, not when it is confirmed.
    /// </summary>
    public string DataQuitacaoTexto { get; } = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr);

    ///<summary>ItemsSource do ComboBox de forma de pagamento.</summary>
    public ObservableCollection<FormaRecebimentoAntigo> Formas { get; } = new();

    public ConfirmaTituloAntigoViewModel()
    {
    }

    public ConfirmaTituloAntigoViewModel(decimal totalTitulo)
    {
        TotalTitulo = totalTitulo;
        // The paid value starts equal to the total, so the change starts at 0.
        ValorPagoTexto = totalTitulo.ToString("N2", PtBr);
    }

    ///<summary>Total do título a receber.</summary>
    public decimal TotalTitulo { get; }

    public string TotalTituloTexto => TotalTitulo.ToString("N2", PtBr);

    [ObservableProperty] private FormaRecebimentoAntigo? formaSelecionada;

    ///<summary>Texto digitado, sem arredondamento; <see cref="ValorPago"/> arredonda com ToEven.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TrocoTexto), nameof(Troco))] private string valorPagoTexto = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeEditar))] private bool usouHaver;

    public bool PodeEditar => !UsouHaver;

    ///<summary>Aviso mostrado quando o saldo em haver do cliente foi usado.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemAvisoHaver))] private string avisoHaver = "";

    public bool TemAvisoHaver => !string.IsNullOrWhiteSpace(AvisoHaver);

    public decimal ValorPagoBruto
    {
        get
        {
            var t = (ValorPagoTexto ?? "").Trim();
            // With NumberStyles.Any and pt-BR, "1.234,56" parses to 1234.56. Empty or unparseable
            // text gives 0, which Validar rejects.
            return decimal.TryParse(t, System.Globalization.NumberStyles.Any, PtBr, out var v) ? v : 0m;
        }
    }

    /// <summary>
    /// Banker's rounding to cents: 10,125 becomes 10,12 and 10,135 becomes 10,14.
    /// </summary>
    public decimal ValorPago => System.Math.Round(ValorPagoBruto, 2, System.MidpointRounding.ToEven);

    /// <summary>
    /// Change is never negative. For example, total 87,50 and paid 100,00 give 12,50, while paying
    /// less than the total gives 0.
    /// </summary>
    public decimal Troco => ValorPago > TotalTitulo
        ? System.Math.Round(ValorPago - TotalTitulo, 2, System.MidpointRounding.ToEven)
        : 0m;

    public string TrocoTexto => Troco.ToString("N2", PtBr);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemErro))] private string erro = "";

    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);

    ///<summary>Carrega o catálogo de FormaPagamento, sem as formas dos tipos 4 a 6; erro de banco deixa a lista como está.</summary>
    public async Task CarregarFormasAsync(FabricaConexao fabrica, int codEmpresa, int codLoja)
    {
        // A database error leaves Formas as it was. The list may be empty, or partly filled if the
        // error happens while reading.
        try
        {
            var repo = new FormaPagamentoRepositorio(fabrica, codEmpresa, codLoja);
            var catalogo = await repo.ListarAsync();
            // Forms of types 4, 5 and 6 are never offered on this screen.
            foreach (var forma in catalogo.Where(f => f.TpoForma is not (>= 4 and <= 6)))
            {
                Formas.Add(new FormaRecebimentoAntigo(forma));
            }
        }
        catch (global::Npgsql.NpgsqlException)
        {
        }
    }

    public FormaRecebimentoAntigo? PrimeiraDoFiltro(string? texto)
        => FiltroDaForma.Primeira(Formas, texto);

    public void OrdenarPeloFiltro(string? texto) => FiltroDaForma.Reordenar(Formas, texto);

    ///<summary>Usa haver: a forma de pagamento vira a do TIPO 8 (TROCA), o valor pago volta ao valor do título e o aviso é preenchido. Retorna falso quando não existe forma TIPO 8 cadastrada.</summary>
    public bool AplicarHaver()
    {
        // The first type-8 form in the current list order is used, so reordering by the filter can
        // change which one is chosen.
        var forma = Formas.FirstOrDefault(f => f.TpoForma == 8);
        if (forma is null) { Erro = "Não existe cadastrada forma de pagamento do tipo TROCA."; return false; }
        FormaSelecionada = forma;
        // Resetting the paid value to the title total makes the change 0, so blocking and
        // high-change checks cannot fire.
        ValorPagoTexto = TotalTitulo.ToString("N2", PtBr);
        UsouHaver = true;
        AvisoHaver = "Saldo em haver do cliente utilizado neste recebimento.";
        return true;
    }

    public VereditoQuitacao Validar(bool trocoAltoConfirmado = false)
    {
        Erro = "";
        if (FormaSelecionada is null)
        {
            Erro = "Deve-se escolher uma forma de pagamento";
            return VereditoQuitacao.Invalido;
        }

        if (ValorPagoBruto <= 0m)
        {
            // Only the raw parsed value is checked here, before the two-decimal rounding applied
            // in ValorPago.
            Erro = "Campo Valor Pago deve ser maior que 0.";
            return VereditoQuitacao.Invalido;
        }

        // The high-change check runs before the change-blocking check. An unconfirmed call on a
        // form that blocks change returns TrocoAlto first, and only the confirmed retry returns
        // Invalido. The 200 limit includes 200.00 itself.
        if (!trocoAltoConfirmado && Troco >= 200m)
        {
            return VereditoQuitacao.TrocoAlto;
        }

        if (FormaSelecionada.BloqueiaTroco && Troco > 0m)
        {
            Erro = "Forma de pagamento configurada para não permitir Troco!";
            return VereditoQuitacao.Invalido;
        }

        return VereditoQuitacao.Ok;
    }

    public event System.Action<FormaRecebimentoAntigo, decimal, decimal, bool>? Confirmou;

    public event System.Action? Cancelou;

    /// <summary>
    /// The null-forgiving operator relies on Validar having returned Ok or TrocoAlto first. Without
    /// a selected form, handlers receive null.
    /// </summary>
    public void ConfirmarDefinitivo() => Confirmou?.Invoke(FormaSelecionada!, ValorPago, Troco, UsouHaver);

    public void Cancelar() => Cancelou?.Invoke();
}
