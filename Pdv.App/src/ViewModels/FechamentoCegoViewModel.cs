/*
 * Keeps one editable counted-amount line per payment form for a blind cash close and gathers the
 * lines into one list on save. ContagemFormaItem parses and reformats its own pt-BR text.
 * FechamentoCegoViewModel builds the lines from the forms it is given. Salvar validates every line
 * and raises Salvou once with the description, type and counted value of each.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pdv.App.ViewModels;

// Uma linha da contagem: a operadora vê só a forma, não vê o esperado.
public partial class ContagemFormaItem : ObservableObject
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public ContagemFormaItem(string descricao, int tpoForma)
    {
        Descricao = descricao;
        TpoForma = tpoForma;
    }

    public string Descricao { get; }
    public int TpoForma { get; }
    public string Icone => FormaPagamentoItem.IconeDoTipo(TpoForma);

    [ObservableProperty]
    private string texto = "0,00";

    public bool TentarLer(out decimal valor)
    {
        // Strips the R$ prefix, so text like "R$ 1.234,50" parses as 1234.50.
        var limpo = (Texto ?? "").Trim().Replace("R$", "").Trim();
        // An empty box counts as zero rather than as an error.
        if (limpo.Length == 0)
        {
            valor = 0m;
            return true;
        }

        // Negative amounts fail here, and Salvar then reports them as invalid.
        return decimal.TryParse(limpo, NumberStyles.Any, PtBr, out valor) && valor >= 0;
    }

    public void Formatar()
    {
        // Invalid text is left as typed so the operator can correct it.
        if (TentarLer(out var valor))
            Texto = valor.ToString("#,##0.00", PtBr);
    }
}

// Modo cego do fechamento: a operadora só vê quanto contou em cada forma.
public partial class FechamentoCegoViewModel : ViewModelBase
{
    public ObservableCollection<ContagemFormaItem> Itens { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemErro))]
    private string erro = "";

    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);

    public bool Salvo { get; private set; }

    public event Action<IReadOnlyList<(string Descricao, int TpoForma, decimal Contado)>>? Salvou;

    public FechamentoCegoViewModel()
    {
    }

    public FechamentoCegoViewModel(IReadOnlyList<(string Descricao, int TpoForma)> formas)
    {
        foreach (var f in formas)
            Itens.Add(new ContagemFormaItem(f.Descricao, f.TpoForma));
    }

    public void Salvar()
    {
        // Once a save succeeds, later calls do nothing, so Salvou fires at most once.
        if (Salvo) return;
        Erro = "";
        var lista = new List<(string Descricao, int TpoForma, decimal Contado)>();
        foreach (var item in Itens)
        {
            // The first unreadable line stops the save with no event, and Salvo stays false.
            if (!item.TentarLer(out var valor))
            {
                Erro = $"Valor inválido em {item.Descricao}. Digite o valor contado, sem sinal de menos.";
                return;
            }

            lista.Add((item.Descricao, item.TpoForma, valor));
        }

        Salvo = true;
        Salvou?.Invoke(lista);
    }
}
