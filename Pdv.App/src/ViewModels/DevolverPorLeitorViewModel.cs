using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

// Este view model guarda o que já foi lido na tela de devolução. Ele não baixa estoque e não
// escreve em caixa sozinho.

public sealed partial class DevolverPorLeitorViewModel : ViewModelBase
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public ObservableCollection<LinhaDevolucaoLeitor> Devolvidas { get; } = new();

    [ObservableProperty]
    private string codigoEntrada = "";

    [ObservableProperty]
    private string quantidadeEntrada = "1";

    public string Codigo => (CodigoEntrada ?? "").Trim();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemErro))]
    private string erro = "";

    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);

    public void InformarErro(string mensagem)
        => Erro = (mensagem ?? "").Trim();

    public void LimparErro()
        => Erro = "";

    [ObservableProperty]
    private LinhaDevolucaoLeitor? atual;

    public bool TemLinhas => Devolvidas.Count > 0;
    public bool SemLinhas => !TemLinhas;
    public int QuantidadeItens => Devolvidas.Count;

    public decimal QuantidadePecas
        => RoundAbnt.Arredondar(Devolvidas.Sum(l => l.QtdDevolvida), 3);

    public string ResumoTexto
        => SemLinhas
            ? "Nenhuma peça devolvida nesta sessão"
            : $"{QuantidadeItens} item(ns), {QuantidadePecas.ToString("#,##0.###", PtBr)} peça(s) devolvida(s)";

    public IReadOnlyDictionary<Guid, decimal> Rascunho
        => Devolvidas.ToDictionary(l => l.Item.Chave, l => l.QtdDevolvida);

    // Ordem em que as linhas foram reservadas: a mais antiga primeiro.
    public IReadOnlyList<LinhaDevolucaoLeitor> NaOrdemDaReserva
        => [.. Devolvidas.Reverse()];

    // Regra do lookup: mesmo item do orçamento soma na mesma linha.
    public void Reservar(ItemOrcamentoTela item, decimal qtd)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Lines match by reference, not by key, so two distinct item instances sharing a key get
        // two lines and Rascunho would then throw on the duplicate key.
        var linha = Devolvidas.FirstOrDefault(l => ReferenceEquals(l.Item, item));
        if (linha is null)
        {
            linha = new LinhaDevolucaoLeitor(item);
            // New lines go to the top, so the newest sits at index 0; NaOrdemDaReserva reverses
            // this to get the oldest first.
            Devolvidas.Insert(0, linha);
        }

        linha.Somar(qtd);
        Atual = linha;
        Erro = "";
        AtualizarTotais();
    }

    public bool Mais(LinhaDevolucaoLeitor linha)
    {
        ArgumentNullException.ThrowIfNull(linha);
        // A line no longer in the list is ignored, so a stale click after removal changes nothing
        // and returns false.
        if (!Devolvidas.Contains(linha)) return false;
        // Não dá pra adicionar mais do que a quantidade adicionada no orçamento
        if (linha.SaldoRestante < 1)
        {
            Erro = "Não é possivel devolver mais do que a quantidade de Item!";
            return false;
        }
        linha.Somar(1);
        Atual = linha;
        Erro = "";
        AtualizarTotais();
        return true;
    }

    public void Menos(LinhaDevolucaoLeitor linha)
    {
        ArgumentNullException.ThrowIfNull(linha);
        if (!Devolvidas.Contains(linha)) return;
        // When the subtraction does not succeed the line is removed from the list rather than kept
        // with zero.
        if (!linha.Subtrair(1)) Devolvidas.Remove(linha);  // se chegar a zero some da tela
        // Atual is cleared when the line was removed, so it never points at a line no longer
        // shown.
        Atual = Devolvidas.Contains(linha) ? linha : null;
        Erro = "";
        AtualizarTotais();
    }

    public bool TryLerQuantidade(out decimal quantidade)
    {
        // Quantidade usa no máximo 3 casas. Zero ou negativa é recusada já na caixa.
        if (!LerQuantidade(QuantidadeEntrada, out quantidade) || quantidade <= 0)
        {
            Erro = "Quantidade do Item nao pode ser zero ou negativo";
            return false;
        }

        // Rounding to 3 places keeps the quantity on the same scale as QuantidadePecas.
        quantidade = RoundAbnt.Arredondar(quantidade, 3);
        Erro = "";
        return true;
    }

    public void LimparEntrada()
    {
        CodigoEntrada = "";
        QuantidadeEntrada = "1";
    }

    private static bool LerQuantidade(string? texto, out decimal quantidade)
    {
        var limpo = (texto ?? "").Trim();
        // Código de barras usa ponto; a caixa de quantidade é pt-BR: 0,145 — não trocar vírgula.
        if (!limpo.Contains(',') && limpo.Contains('.'))
            limpo = limpo.Replace('.', ',');

        var posVirg = limpo.LastIndexOf(',');
        // Counts digits after the last comma: "0,1455" gives 4 places and is refused, "2" gives 0.
        var casas = posVirg < 0 ? 0 : limpo.Length - posVirg - 1;
        return decimal.TryParse(limpo, NumberStyles.Number, PtBr, out quantidade) && casas <= 3;
    }

    private void AtualizarTotais()
    {
        // Par alternates from the top after every change, because inserts at index 0 shift every
        // row's parity.
        for (var i = 0; i < Devolvidas.Count; i++) Devolvidas[i].Par = i % 2 == 1;
        // These properties are computed from the collection, so they must be raised by hand after
        // each change.
        OnPropertyChanged(nameof(TemLinhas));
        OnPropertyChanged(nameof(SemLinhas));
        OnPropertyChanged(nameof(QuantidadeItens));
        OnPropertyChanged(nameof(QuantidadePecas));
        OnPropertyChanged(nameof(ResumoTexto));
    }
}
