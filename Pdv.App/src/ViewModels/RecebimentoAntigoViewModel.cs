using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Financeiro;

namespace Pdv.App.ViewModels;

public partial class RecebimentoAntigoViewModel : ViewModelBase
{
    /// <summary>
    /// Shared pt-BR culture, so N2 formatting gives a comma decimal and dot grouping, e.g. 1234.5
    /// becomes "1.234,50".
    /// </summary>
    static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

    [ObservableProperty] private string codCliente = "";
    /// <summary>
    /// Changing the client re-raises TemCliente, NomeCliente and PodeBuscar, so bindings that
    /// depend on the client refresh together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemCliente), nameof(NomeCliente), nameof(PodeBuscar))]
    private ClienteFinanceiro? cliente;
    public bool TemCliente => Cliente != null;
    public string NomeCliente => Cliente?.Nome ?? "";
    [ObservableProperty] private string entradaDe = "";
    [ObservableProperty] private string entradaAte = "";
    [ObservableProperty] private bool apenasVencidos;
    [ObservableProperty] private string taxasTexto = "";
    /// <summary>
    /// The title count drives the filter lock: while any title is listed the filters and search are
    /// disabled, so a new search needs LimparPesquisa first.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemTitulos), nameof(FiltrosLiberados), nameof(PodeBuscar), nameof(PodeLimparPesquisa))]
    private int qtdTitulos;
    public bool TemTitulos => QtdTitulos > 0;
    public bool FiltrosLiberados => QtdTitulos == 0;
    /// <summary>
    /// Search needs an empty list, a chosen client and no running operation; changes to QtdTitulos,
    /// Cliente and Ocupado each notify this property.
    /// </summary>
    public bool PodeBuscar => FiltrosLiberados && TemCliente && !Ocupado;
    public bool PodeLimparPesquisa => TemTitulos && !Ocupado;
    [ObservableProperty] private string totalSelecionadoTexto = "0,00";

    public ObservableCollection<TituloRecebimentoAntigoItem> Titulos { get; } = new();

    /// <summary>
    /// Summed fresh on every read from the selected items' Liquido, with no change notification, so
    /// callers must run AtualizarTotal to refresh the displayed text.
    /// </summary>
    public decimal TotalSelecionado => Titulos.Where(t => t.Selecionado).Sum(t => t.Liquido);

    public void MostrarTitulos(IEnumerable<TituloRecebimentoAntigoItem> itens)
    {
        // Detach handlers from outgoing items before clearing, so discarded items can no longer
        // call AtualizarTotal or AvisarErro.
        foreach (var t in Titulos)
        {
            t.SelecaoMudou -= AtualizarTotal;
            t.Reclamou -= AvisarErro;
        }
        Titulos.Clear();
        foreach (var t in itens)
        {
            t.SelecaoMudou += AtualizarTotal;
            t.Reclamou += AvisarErro;
            Titulos.Add(t);
        }
        // The count is set only after the collection is filled, so the derived flags see the final
        // list; the total is then recomputed because incoming items may already be selected.
        QtdTitulos = Titulos.Count;
        AtualizarTotal();
    }

    public void AtualizarTotal() => TotalSelecionadoTexto = TotalSelecionado.ToString("N2", PtBr);

    public void MarcarTodos(bool marcado)
    {
        // Whatever each item raises as its selection changes, the total is refreshed once more at
        // the end so the text matches the final state.
        foreach (var t in Titulos) t.Selecionado = marcado;
        AtualizarTotal();
    }

    public event Action? PesquisaLimpa;

    public void LimparPesquisa()
    {
        // Showing an empty list detaches every item handler and sets the count to zero, which
        // unlocks the filters before the client and notice are cleared.
        MostrarTitulos(Array.Empty<TituloRecebimentoAntigoItem>());
        Cliente = null;
        CodCliente = "";
        Aviso = "";
        PesquisaLimpa?.Invoke();
    }

    public (DateTime? De, DateTime? Ate) JanelaEntrada()
    {
        DateTime? Le(string texto)
        {
            // Accepts day/month/four-digit year with or without leading zeros; blank or invalid
            // text gives null for that bound only, so each end of the window is independent.
            return DateTime.TryParseExact(texto.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy" },
                PtBr, DateTimeStyles.None, out var data) ? data : null;
        }
        return (Le(EntradaDe), Le(EntradaAte));
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeBuscar), nameof(PodeLimparPesquisa))]
    private bool ocupado;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemAviso))]
    private string aviso = "";
    [ObservableProperty] private bool avisoEhErro;
    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    /// <summary>
    /// Errors and successes share the single Aviso text; AvisoEhErro only tells the view which
    /// style to use.
    /// </summary>
    public void AvisarErro(string texto) { Aviso = texto; AvisoEhErro = true; }
    public void AvisarSucesso(string texto) { Aviso = texto; AvisoEhErro = false; }

    public event Func<Task>? BuscaPedida;
    public event Func<Task>? QuitacaoPedida;
    public event Func<Task>? ReimpressaoPedida;
    public event Func<Task>? ExtratoPedido;
    public event Func<Task>? ExtratoWhatsAppPedido;

    /// <summary>
    /// With no subscriber a completed task is returned so callers can always await; with several
    /// subscribers only the last handler's task is returned.
    /// </summary>
    public Task PedirBuscaAsync() => BuscaPedida?.Invoke() ?? Task.CompletedTask;
    public Task PedirQuitacaoAsync() => QuitacaoPedida?.Invoke() ?? Task.CompletedTask;
    public Task PedirReimpressaoAsync() => ReimpressaoPedida?.Invoke() ?? Task.CompletedTask;
    public Task PedirExtratoAsync() => ExtratoPedido?.Invoke() ?? Task.CompletedTask;
    public Task PedirExtratoWhatsAppAsync() => ExtratoWhatsAppPedido?.Invoke() ?? Task.CompletedTask;


    public RecebimentoAntigoViewModel()
    {
    }
}

public partial class TituloRecebimentoItem : ObservableObject
{
    static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

    public TituloRecebimentoItem(TituloAberto titulo, decimal acrescimo)
    {
        Dados = titulo;
        Acrescimo = acrescimo;
        // The starting balance is computed with zero discount.
        Saldo = CalculoRecebimento.Saldo(titulo.ValRestante, acrescimo, 0);
    }

    public TituloAberto Dados { get; }
    public decimal Acrescimo { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaldoTexto))]
    private decimal saldo;

    [ObservableProperty] private bool selecionado;
    [ObservableProperty] private string descontoTexto = "0,00";
    public event Action? SelecaoMudou;
    partial void OnSelecionadoChanged(bool value) => SelecaoMudou?.Invoke();
    /// <summary>
    /// Every edit of the discount text recomputes Saldo, which in turn notifies SaldoTexto.
    /// </summary>
    partial void OnDescontoTextoChanged(string value) =>
        Saldo = CalculoRecebimento.Saldo(Dados.ValRestante, Acrescimo, Desconto);

    public decimal Desconto =>
        decimal.TryParse((DescontoTexto ?? "").Trim(), NumberStyles.Any, PtBr, out var valor) && valor >= 0
            ? valor : 0;

    public string Parcela => $"{Dados.NumParcela}/{Dados.QtdParcela}";
    public string Vencimento => Dados.DtaVencimento?.ToString("dd/MM/yyyy", PtBr) ?? "";
    /// <summary>
    /// Empty when the title is not overdue, matching Vencido being false.
    /// </summary>
    public string Atraso => Dados.DiasAtraso > 0 ? $"{Dados.DiasAtraso} d" : "";
    public bool Vencido => Dados.DiasAtraso > 0;
    public string ValorTexto => Dados.ValRestante.ToString("N2", PtBr);
    public string JurosTexto => Acrescimo.ToString("N2", PtBr);
    public string SaldoTexto => Saldo.ToString("N2", PtBr);
}

/// <summary>
/// Wraps a client for display; ToString returns the name so list controls show it.
/// </summary>
public sealed record ClienteAmigavel(ClienteFinanceiro Cliente)
{
    public string Nome => Cliente.Nome;
    /// <summary>
    /// Recomputed on each read; this variant passes empty strings in place of the mobile and phone
    /// numbers that ChipsComFones supplies.
    /// </summary>
    public IReadOnlyList<ChipInfo> Chips =>
        ChipsDeCliente.Montar(Cliente.Nome, Cliente.CodInterno, Cliente.Cpf, Cliente.Fantasia,
            Cliente.Endereco, Cliente.Complemento, Cliente.Bairro, Cliente.Cep, Cliente.Cidade,
            Cliente.Uf, Cliente.Observacao, 0m, "", "");

    public IReadOnlyList<ChipInfo> ChipsComFones =>
        ChipsDeCliente.Montar(Cliente.Nome, Cliente.CodInterno, Cliente.Cpf, Cliente.Fantasia,
            Cliente.Endereco, Cliente.Complemento, Cliente.Bairro, Cliente.Cep, Cliente.Cidade,
            Cliente.Uf, Cliente.Observacao, 0m, Cliente.Celular, Cliente.Telefone);

    public override string ToString() => Cliente.Nome;
}
