using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.App;

namespace Pdv.App.ViewModels;

/// <summary>
/// Diálogo "Faturar itens do consignado": os itens AINDA ABERTOS de uma venda consignada, com a quantidade
/// a faturar editável até o saldo de cada item. O que não é faturado volta para o estoque.
/// </summary>
public sealed partial class ConsignadoItensViewModel : ViewModelBase
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public const string MsgFaturarMais =
        "Não é possivel faturar mais do que o saldo do item!";
    public const string MsgInformeQuantidade =
        "Informe a quantidade a faturar de ao menos um item.";
    public const string MsgSaldoVolta =
        "O saldo não faturado volta para o estoque.";

    public ObservableCollection<LinhaBaixaConsignado> Linhas { get; } = new();

    // Erro exibido no diálogo.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemErro))]
    public partial string Erro { get; private set; } = "";

    /// <summary>
    /// A message of only spaces counts as no error.
    /// </summary>
    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);

    /// <summary>
    /// A null message becomes empty, so TemErro turns false.
    /// </summary>
    public void InformarErro(string mensagem) => Erro = (mensagem ?? "").Trim();

    public void LimparErro() => Erro = "";

    /// <summary>A linha atual do diálogo — começa na primeira.</summary>
    [ObservableProperty] private LinhaBaixaConsignado? _atual;

    /// <summary>Total do que <b>fica na venda nova</b>.</summary>
    public decimal TotalSelecionado => Nucleo.Venda.RoundAbnt.Arredondar(Linhas.Sum(l => l.TotalFaturar), 2);
    public string TotalSelecionadoTexto => TotalSelecionado.ToString("#,##0.00", PtBr);

    /// <summary>Quantas peças voltam para o estoque nesta baixa.</summary>
    public decimal QtdDevolver => Linhas.Sum(l => l.QtdDevolver);
    public string QtdDevolverTexto => QtdDevolver.ToString("#,##0.###", PtBr);
    /// <summary><c>true</c> quando algo será devolvido agora.</summary>
    public bool TemDevolucao => QtdDevolver > 0m;

    /// <summary>Ao menos um item com quantidade a faturar.</summary>
    public bool PodeConfirmar => Linhas.Any(l => l.QtdFaturar > 0m);

    /// <summary>Há itens para listar.</summary>
    public bool TemLinhas => Linhas.Count > 0;

    /// <summary>Carrega os itens abertos de uma venda consignada; cada linha começa faturando o saldo
    /// inteiro.</summary>
    public void Carregar(IReadOnlyList<Nucleo.Venda.ItemOrcamento> abertos)
    {
        ArgumentNullException.ThrowIfNull(abertos);
        Linhas.Clear();
        foreach (var i in abertos)
        {
            Linhas.Add(new LinhaBaixaConsignado(i));
        }
        // Atual is null when there are no open items.
        Atual = Linhas.FirstOrDefault();
        Erro = "";
        AtualizarTotais();
    }

    /// <summary>Edição da quantidade a faturar de uma linha — <c>true</c> se aceita; senão a linha
    /// volta ao saldo.</summary>
    public bool DefinirQtdFaturar(LinhaBaixaConsignado linha, string texto)
    {
        // A line that is not in this dialog is refused without touching any quantity or total.
        if (!Linhas.Contains(linha))
        {
            return false;
        }
        if (!TryLerQuantidade(texto, out var q))
        {
            // Unreadable text also resets to the full balance, but it leaves Erro as it was, so an
            // earlier message stays on screen.
            linha.QtdFaturar = linha.Item.Saldo;
            linha.RestaurarTextos();
            AtualizarTotais();
            return false;
        }
        // Rounding to 3 places comes before the range check, so 2.0004 against a balance of 2 is
        // accepted as 2. The display format also shows at most 3 decimals.
        q = Nucleo.Venda.RoundAbnt.Arredondar(q, 3);
        // Zero is allowed, which returns the whole line to stock. A negative value and a value
        // above the balance both reset the line to the full balance and show the same message.
        if (q < 0m || q > linha.Item.Saldo)
        {
            linha.QtdFaturar = linha.Item.Saldo;
            linha.RestaurarTextos();
            Erro = MsgFaturarMais;
            AtualizarTotais();
            return false;
        }
        linha.QtdFaturar = q;
        linha.RestaurarTextos();
        Erro = "";
        AtualizarTotais();
        return true;
    }

    /// <summary>A baixa — uma por linha, com o que fica na venda nova.</summary>
    public IReadOnlyList<Nucleo.Venda.BaixaItemConsignado> Baixa() =>
        Linhas.Select(l => new Nucleo.Venda.BaixaItemConsignado(l.Item.CodItem, l.QtdFaturar)).ToArray();

    /// <summary>Pergunta de confirmação com as peças que voltam para o estoque.</summary>
    public string PerguntaDaDevolucao => $"{QtdDevolverTexto} peça(s) não faturada(s) voltam para o estoque agora. Confirma?";

    /// <summary>Número em pt-BR; ponto sem vírgula é aceito como separador decimal.</summary>
    private static bool TryLerQuantidade(string? texto, out decimal quantidade)
    {
        var mostrado = (texto ?? "").Trim();
        // A dot with no comma is read as the decimal separator, so "1.5" becomes 1,5 and "1.000"
        // becomes 1, not one thousand. Text that has a comma is parsed as pt-BR, where the dot
        // groups thousands.
        if (!mostrado.Contains(',') && mostrado.Contains('.'))
        {
            mostrado = mostrado.Replace('.', ',');
        }
        return decimal.TryParse(mostrado, NumberStyles.Number, PtBr, out quantidade);
    }

    private void AtualizarTotais()
    {
        // The stripe flag is recomputed for every row by its position and assigned only when it
        // differs, so unchanged rows raise no notification.
        for (var k = 0; k < Linhas.Count; k++)
        {
            if (Linhas[k].Par != (k % 2 == 1))
            {
                Linhas[k].Par = k % 2 == 1;
            }
        }
        // The totals are computed from the lines and have no setters, so they must be renotified
        // by hand after every change to Linhas or to any quantity.
        OnPropertyChanged(nameof(TemLinhas));
        OnPropertyChanged(nameof(TotalSelecionado));
        OnPropertyChanged(nameof(TotalSelecionadoTexto));
        OnPropertyChanged(nameof(QtdDevolver));
        OnPropertyChanged(nameof(QtdDevolverTexto));
        OnPropertyChanged(nameof(TemDevolucao));
        OnPropertyChanged(nameof(PodeConfirmar));
        OnPropertyChanged(nameof(PerguntaDaDevolucao));
    }
}
