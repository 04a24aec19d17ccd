using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Financeiro;

namespace Pdv.App.ViewModels;

/// <summary>Reimpressao do comprovante de um recebimento antigo que ja foi feito.</summary>
public partial class RecebimentoAntigoReimpressaoViewModel : ViewModelBase
{
    static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Cliente escolhido, ou null para pesquisar todos.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NomeCliente))]
    public partial ClienteFinanceiro? Cliente { get; set; }

    /// <summary>
    /// The text shown when no customer is chosen and the search covers every customer.
    /// </summary>
    public string NomeCliente => Cliente?.Nome ?? "Todos os clientes";

    /// <summary>Termo da janela de recebimento: "30/05/2025". Vazio = aquela ponta sem limite.</summary>
    [ObservableProperty] public partial string DataDe { get; set; } = "";
    [ObservableProperty] public partial string DataAte { get; set; } = "";

    public ObservableCollection<LoteReimpressaoItem> Lotes { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemSelecionado), nameof(PodeReimprimir))]
    public partial LoteReimpressaoItem? Selecionado { get; set; }

    public bool TemSelecionado => Selecionado is not null;
    /// <summary>
    /// Recomputed whenever Selecionado or Ocupado changes, through their NotifyPropertyChangedFor
    /// attributes.
    /// </summary>
    public bool PodeReimprimir => TemSelecionado && !Ocupado;

    /// <summary>Enquanto <c>true</c>, a reimpressao fica bloqueada.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeReimprimir))]
    public partial bool Ocupado { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemAviso))]
    public partial string? Aviso { get; set; } = "";

    [ObservableProperty] public partial bool AvisoEhErro { get; set; }

    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    public void AvisarErro(string texto) { Aviso = texto; AvisoEhErro = true; }
    public void AvisarSucesso(string texto) { Aviso = texto; AvisoEhErro = false; }

    public void MostrarLotes(IEnumerable<LoteRecebidoAntigo> lotes)
    {
        Lotes.Clear();
        foreach (var l in lotes)
            Lotes.Add(new LoteReimpressaoItem(l));
        // Selects the first batch so reprint is enabled straight away; on an empty result this
        // sets null and disables it.
        Selecionado = Lotes.FirstOrDefault();
    }

    /// <summary>Comeca de novo: limpa o cliente, a tabela e o aviso.</summary>
    public void LimparPesquisa()
    {
        // The table is cleared before the selection is nulled; the collection's Clear does not
        // itself reset Selecionado.
        Lotes.Clear();
        Selecionado = null;
        Cliente = null;
        Aviso = "";
    }

    /// <summary>A janela informada. Se nao vier nada numa ponta, aquela ponta fica sem limite.</summary>
    public (DateTime? Inicio, DateTime? Fim) Janela()
    {
        DateTime? Le(string texto)
        {
            // Both padded and unpadded day and month are accepted, so "5/3/2025" reads like
            // "05/03/2025"; anything else, including empty or blank text, yields null and leaves
            // that end of the window open.
            return DateTime.TryParseExact(texto.Trim(), ["dd/MM/yyyy", "d/M/yyyy"], PtBr, DateTimeStyles.None, out var d)
                ? d
                : null;
        }
        return (Le(DataDe), Le(DataAte));
    }

    public event Func<Task>? BuscaPedida;
    public event Func<Task>? ReimpressaoPedida;

    /// <summary>
    /// With no handler attached the request completes immediately and does nothing, so the screen
    /// can call these before the search and reprint work is wired up.
    /// </summary>
    public Task PedirBuscaAsync() => BuscaPedida?.Invoke() ?? Task.CompletedTask;
    public Task PedirReimpressaoAsync() => ReimpressaoPedida?.Invoke() ?? Task.CompletedTask;
}
