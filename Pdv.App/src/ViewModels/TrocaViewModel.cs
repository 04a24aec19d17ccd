/*
 * Holds the screen state for product returns and exchanges: the list of returned items, a form for
 * preparing one product entry, and the credit type chosen for the refund. Item edits go through
 * Adicionar, Incrementar, Decrementar, DefinirQuantidade and Remover. Each of them ends in
 * AtualizarResumo, which renumbers the row striping and raises change notifications for the
 * computed totals and summary texts. The entry form keeps quantity, unit price and total as pt-BR
 * text, and the Recalcular methods keep them consistent with each other. ValidarEntrada turns the
 * form into an EntradaProdutoTroca, and Validar checks the whole return before confirmation.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Dados.Repositorios;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Estado da tela de trocas/devoluções.
/// </summary>
public sealed partial class TrocaViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by every parse and format in the class, so the comma is the decimal separator and the
    /// dot groups thousands.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    public TrocaViewModel()
    {
        // A partial property cannot have an initializer, so the empty starting message is set
        // here.
        Erro = "";
    }

    /// <summary>
    /// Changing the type also runs OnTipoChanged, which clears or fills the client and the
    /// drawer-withdrawal payment form.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(EhTroca),
        nameof(EhHaver),
        nameof(EhSangria),
        nameof(TipoTitulo),
        nameof(TipoExplicacao),
        nameof(TextoConfirmar))]
    private TipoCreditoTroca tipo = TipoCreditoTroca.Troca;

    [ObservableProperty] private ClienteAmigavel? cliente;
    [ObservableProperty] private FormaPagamento? formaSangria;
    [ObservableProperty] private string motivo = "";
    [ObservableProperty] private ItemTrocaTela? itemSelecionado;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemProdutoEntrada), nameof(TemEntradaPreparada))]
    private ProdutoAmigavel? produtoEntrada;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
    private string codigoEntrada = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
    private string quantidadeEntrada = "1";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
    private string unitarioEntrada = "0,00";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
    private string totalEntrada = "0,00";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemErro))]
    public partial string Erro { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeInteragir))]
    private bool ocupado;
    [ObservableProperty] private string etapa = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemVendaOrigem))]
    private string vendaOrigem = "";

    public ObservableCollection<ItemTrocaTela> Itens { get; } = new();
    public ObservableCollection<FormaPagamento> FormasSangria { get; } = new();

    public bool EhTroca => Tipo == TipoCreditoTroca.Troca;
    public bool EhHaver => Tipo == TipoCreditoTroca.Haver;
    public bool EhSangria => Tipo == TipoCreditoTroca.Sangria;
    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);
    public bool PodeInteragir => !Ocupado;
    public bool TemItens => Itens.Count > 0;
    public bool SemItens => !TemItens;
    public bool TemVendaOrigem => !string.IsNullOrWhiteSpace(VendaOrigem);
    public bool TemProdutoEntrada => ProdutoEntrada is not null;
    /// <summary>
    /// Compares each field against the defaults that LimparEntrada writes, so any edit, even a
    /// blank-looking one such as "1,0" typed as the quantity, counts as a prepared entry.
    /// </summary>
    public bool TemEntradaPreparada =>
        ProdutoEntrada is not null ||
        !string.IsNullOrWhiteSpace(CodigoEntrada) ||
        QuantidadeEntrada != "1" ||
        UnitarioEntrada != "0,00" ||
        TotalEntrada != "0,00";
    public int QuantidadeProdutos => Itens.Count;
    public decimal QuantidadeUnidades => Itens.Sum(i => i.Quantidade);
    /// <summary>
    /// Item totals are summed first and rounded once to two places through RoundAbnt.
    /// </summary>
    public decimal Total => RoundAbnt.Arredondar(Itens.Sum(i => i.Total), 2);
    public string TotalTexto => $"R$ {Total.ToString("#,##0.00", PtBr)}";
    public string QuantidadeProdutosTexto => QuantidadeProdutos == 1 ? "1 produto" : $"{QuantidadeProdutos} produtos";
    public string QuantidadeUnidadesTexto => QuantidadeUnidades.ToString("0.###", PtBr) + " unidade(s)";
    public string ResumoItensTexto => SemItens
        ? "Nenhum produto selecionado"
        : $"{QuantidadeProdutosTexto} · {QuantidadeUnidadesTexto}";

    public string TipoTitulo => Tipo switch
    {
        TipoCreditoTroca.Haver => "CRÉDITO EM HAVER",
        TipoCreditoTroca.Sangria => "DEVOLUÇÃO EM DINHEIRO",
        _ => "VOUCHER DE TROCA"
    };

    public string TipoExplicacao => Tipo switch
    {
        TipoCreditoTroca.Haver => "O valor ficará no saldo do cliente selecionado.",
        TipoCreditoTroca.Sangria => "O valor sairá da gaveta e será registrado como sangria.",
        _ => "Será gerado um voucher para usar em uma próxima compra."
    };

    public string TextoConfirmar => Tipo switch
    {
        TipoCreditoTroca.Haver => "GERAR HAVER (F3)",
        TipoCreditoTroca.Sangria => "CONFIRMAR SANGRIA (F3)",
        _ => "CONFIRMAR TROCA (F3)"
    };

    /// <summary>
    /// Selects the new item and clears any earlier error, so the grid focuses on the last addition.
    /// </summary>
    public void Adicionar(ItemTrocaTela item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Itens.Add(item);
        ItemSelecionado = item;
        Erro = "";
        AtualizarResumo();
    }

    /// <summary>
    /// Selection moves to the last item in the whole list, which is the last one added when the
    /// sequence is not empty.
    /// </summary>
    public void AdicionarVarios(IEnumerable<ItemTrocaTela> itens)
    {
        foreach (var item in itens) Itens.Add(item);
        ItemSelecionado = Itens.LastOrDefault();
        Erro = "";
        AtualizarResumo();
    }

    /// <summary>
    /// With a limit the step is capped: a maximum of 2,5 and a current 2 gives 2,5, not 3.
    /// </summary>
    public void Incrementar(ItemTrocaTela item)
    {
        if (!Itens.Contains(item) || !item.PodeIncrementar) return;
        item.Quantidade = item.QuantidadeLimitada
            ? Math.Min(item.QuantidadeMaxima, item.Quantidade + 1m)
            : item.Quantidade + 1m;
        Erro = "";
        AtualizarResumo();
    }

    /// <summary>
    /// A quantity of 1 or less is not stepped down but removed, so 0,5 goes to -0,5 and the item
    /// leaves the list.
    /// </summary>
    public void Decrementar(ItemTrocaTela item)
    {
        if (!Itens.Contains(item)) return;
        var novaQuantidade = item.Quantidade - 1m;
        if (novaQuantidade <= 0)
        {
            Remover(item);
            return;
        }
        item.Quantidade = novaQuantidade;
        Erro = "";
        AtualizarResumo();
    }

    /// <summary>
    /// Dots become commas before parsing, so "1.5" is read as 1,5. Decimal places are counted after
    /// the last comma: "0,1234" has 4 and is rejected. On failure the item's text is restored and
    /// the quantity stays as it was.
    /// </summary>
    public bool DefinirQuantidade(ItemTrocaTela item, string? texto)
    {
        if (!Itens.Contains(item)) return false;
        var normalizado = (texto ?? "").Trim().Replace('.', ',');
        var posSeparador = normalizado.LastIndexOf(',');
        var casasDecimais = posSeparador < 0 ? 0 : normalizado.Length - posSeparador - 1;
        if (!decimal.TryParse(normalizado, System.Globalization.NumberStyles.Number, PtBr, out var quantidade) ||
            quantidade <= 0m ||
            casasDecimais > 3)
        {
            item.RestaurarQuantidadeTexto();
            Erro = "Quantidade inválida. Informe um valor maior que zero com até 3 casas decimais.";
            return false;
        }

        if (item.QuantidadeLimitada && quantidade > item.QuantidadeMaxima)
        {
            item.RestaurarQuantidadeTexto();
            Erro = $"A quantidade devolvida não pode ultrapassar {item.QuantidadeMaximaTexto}.";
            return false;
        }

        item.Quantidade = quantidade;
        Erro = "";
        AtualizarResumo();
        return true;
    }

    public void Remover(ItemTrocaTela item)
    {
        if (!Itens.Remove(item)) return;
        // The source sale is forgotten once no remaining item came from a receipt, that is, once
        // no Origem starts with "Cupom ".
        if (TemVendaOrigem && !Itens.Any(i => i.Origem.StartsWith("Cupom ", StringComparison.OrdinalIgnoreCase)))
            VendaOrigem = "";
        ItemSelecionado = Itens.LastOrDefault();
        Erro = "";
        // AtualizarResumo also restripes, so this extra pass only repeats the same result.
        AtualizarZebra();
        AtualizarResumo();
    }

    public void Limpar()
    {
        Itens.Clear();
        ItemSelecionado = null;
        VendaOrigem = "";
        Erro = "";
        AtualizarResumo();
    }

    /// <summary>
    /// Throws rather than setting Erro, so callers must pass a non-negative price and a positive
    /// quantity. The barcode is used as the code when present, otherwise the internal code. A fixed
    /// total replaces quantity times unit price: quantity 2 at 4,999 gives a unit of 5,00 and a
    /// total of 10,00.
    /// </summary>
    public void PrepararEntrada(
        ProdutoAmigavel produto,
        decimal precoResolvido,
        decimal quantidade = 1m,
        decimal? totalFixo = null)
    {
        ArgumentNullException.ThrowIfNull(produto);
        if (precoResolvido < 0m) throw new ArgumentOutOfRangeException(nameof(precoResolvido));
        if (quantidade <= 0m) throw new ArgumentOutOfRangeException(nameof(quantidade));
        if (totalFixo is < 0m) throw new ArgumentOutOfRangeException(nameof(totalFixo));

        var unitario = RoundAbnt.Arredondar(precoResolvido, 2);
        ProdutoEntrada = produto;
        CodigoEntrada = !string.IsNullOrWhiteSpace(produto.Produto.CodEan)
            ? produto.Produto.CodEan.Trim()
            : produto.Produto.CodInterno.Trim();
        QuantidadeEntrada = quantidade.ToString("0.###", PtBr);
        UnitarioEntrada = FormatarValorEntrada(unitario);
        TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(totalFixo ?? quantidade * unitario, 2));
        Erro = "";
    }

    /// <summary>
    /// Both inputs are read from the current form text, and the total becomes quantity times unit
    /// price rounded to two places. If either input is invalid, nothing is changed.
    /// </summary>
    public bool RecalcularTotalEntrada()
    {
        if (!TryLerQuantidadeEntrada(QuantidadeEntrada, out var quantidade))
        {
            Erro = "Quantidade inválida. Informe um valor maior que zero com até 3 casas decimais.";
            return false;
        }
        if (!TryLerValorEntrada(UnitarioEntrada, out var unitario) || unitario <= 0m)
        {
            Erro = "Valor unitário inválido. Informe um valor maior que zero.";
            return false;
        }

        TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(quantidade * unitario, 2));
        Erro = "";
        return true;
    }

    /// <summary>
    /// The unit price is derived from the total: a total of 10,00 for quantity 3 gives 3,33, while
    /// the total stays 10,00. A total of 0,01 for quantity 3 rounds to a unit price of 0,00 and is
    /// rejected.
    /// </summary>
    public bool RecalcularUnitarioEntrada()
    {
        if (!TryLerQuantidadeEntrada(QuantidadeEntrada, out var quantidade))
        {
            Erro = "Quantidade inválida. Informe um valor maior que zero com até 3 casas decimais.";
            return false;
        }
        if (!TryLerValorEntrada(TotalEntrada, out var total) || total <= 0m)
        {
            Erro = "Valor total inválido. Informe um valor maior que zero.";
            return false;
        }

        var unitario = RoundAbnt.Arredondar(total / quantidade, 2);
        if (unitario <= 0m)
        {
            Erro = "Valor unitário inválido. Informe um valor maior que zero.";
            return false;
        }

        UnitarioEntrada = FormatarValorEntrada(unitario);
        TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(total, 2));
        Erro = "";
        return true;
    }

    /// <summary>
    /// Quantity, unit price and total are each checked separately. They are not checked against
    /// each other, so a total edited by hand is kept as typed.
    /// </summary>
    public bool ValidarEntrada(out EntradaProdutoTroca? entrada)
    {
        entrada = null;
        if (ProdutoEntrada is null)
        {
            Erro = "Selecione um produto para incluir.";
            return false;
        }
        if (!TryLerQuantidadeEntrada(QuantidadeEntrada, out var quantidade))
        {
            Erro = "Quantidade inválida. Informe um valor maior que zero com até 3 casas decimais.";
            return false;
        }
        if (!TryLerValorEntrada(UnitarioEntrada, out var unitario) || unitario <= 0m)
        {
            Erro = "Valor unitário inválido. Informe um valor maior que zero.";
            return false;
        }
        if (!TryLerValorEntrada(TotalEntrada, out var total) || total <= 0m)
        {
            Erro = "Valor total inválido. Informe um valor maior que zero.";
            return false;
        }

        // Values with more than two decimals are rounded and checked again, because a typed 0,004
        // passes the first test and becomes 0,00.
        unitario = RoundAbnt.Arredondar(unitario, 2);
        total = RoundAbnt.Arredondar(total, 2);
        if (unitario <= 0m || total <= 0m)
        {
            Erro = "Quantidade, valor unitário e valor total precisam ser maiores que zero.";
            return false;
        }

        entrada = new EntradaProdutoTroca(ProdutoEntrada, quantidade, unitario, total);
        Erro = "";
        return true;
    }

    public void LimparEntrada()
    {
        ProdutoEntrada = null;
        CodigoEntrada = "";
        QuantidadeEntrada = "1";
        UnitarioEntrada = "0,00";
        TotalEntrada = "0,00";
        Erro = "";
    }

    /// <summary>
    /// Checks run in a fixed order, and only the first failure is reported in Erro. A client is
    /// required only for Haver, and a payment form only for Sangria.
    /// </summary>
    public bool Validar()
    {
        Erro = "";
        if (Itens.Count == 0)
        {
            Erro = "Adicione pelo menos um produto para confirmar a troca.";
            return false;
        }
        if (Itens.Any(i => i.Quantidade <= 0m || i.Total <= 0m))
        {
            Erro = "Todos os produtos precisam ter quantidade e valor positivos.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(Motivo))
        {
            Erro = "Informe o motivo da devolução.";
            return false;
        }
        if (EhHaver && Cliente is null)
        {
            Erro = "Selecione o cliente que receberá o haver.";
            return false;
        }
        if (EhSangria && FormaSangria is null)
        {
            Erro = "Selecione a forma de pagamento da sangria.";
            return false;
        }

        return true;
    }

    /// <summary>Verdadeiro quando a confirmação tem uma pendência; o Erro diz qual.</summary>
    public bool ResolverErroConfirmacao() => !Validar();

    /// <summary>
    /// Throws on a null message, because Trim is called on it directly.
    /// </summary>
    public void InformarErro(string mensagem) => Erro = mensagem.Trim();
    public void LimparErro() => Erro = "";

    /// <summary>
    /// Follows the same rules as DefinirQuantidade: dots become commas, the value must be above
    /// zero, and there can be at most 3 decimal places.
    /// </summary>
    private static bool TryLerQuantidadeEntrada(string? texto, out decimal quantidade)
    {
        var normalizado = (texto ?? "").Trim().Replace('.', ',');
        var posSeparador = normalizado.LastIndexOf(',');
        var casasDecimais = posSeparador < 0 ? 0 : normalizado.Length - posSeparador - 1;
        return decimal.TryParse(normalizado, System.Globalization.NumberStyles.Number, PtBr, out quantidade) &&
            quantidade > 0m &&
            casasDecimais <= 3;
    }

    /// <summary>
    /// The currency prefix is removed. A dot with no comma is taken as the decimal separator, so
    /// "12.50" is read as 12,50. When a comma is present, dots are thousands groups, so "1.234,56"
    /// is read as 1234,56.
    /// </summary>
    private static bool TryLerValorEntrada(string? texto, out decimal valor)
    {
        var normalizado = (texto ?? "").Replace("R$", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (!normalizado.Contains(',') && normalizado.Contains('.')) normalizado = normalizado.Replace('.', ',');
        return decimal.TryParse(normalizado, System.Globalization.NumberStyles.Number, PtBr, out valor);
    }

    private static string FormatarValorEntrada(decimal valor) => valor.ToString("#,##0.00", PtBr);

    /// <summary>
    /// Rows with an odd index are flagged, so three items get false, true, false.
    /// </summary>
    private void AtualizarZebra()
    {
        for (int i = 0; i < Itens.Count; i++) Itens[i].Par = i % 2 == 1;
    }

    /// <summary>
    /// The summary properties are computed from Itens and have no backing fields, so they must be
    /// raised by hand after every list or quantity change.
    /// </summary>
    private void AtualizarResumo()
    {
        AtualizarZebra();
        OnPropertyChanged(nameof(TemItens));
        OnPropertyChanged(nameof(SemItens));
        OnPropertyChanged(nameof(QuantidadeProdutos));
        OnPropertyChanged(nameof(QuantidadeUnidades));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalTexto));
        OnPropertyChanged(nameof(QuantidadeProdutosTexto));
        OnPropertyChanged(nameof(QuantidadeUnidadesTexto));
        OnPropertyChanged(nameof(ResumoItensTexto));
    }

    /// <summary>
    /// Runs after Tipo changes. The client is kept only for Haver and the payment form only for
    /// Sangria.
    /// </summary>
    partial void OnTipoChanged(TipoCreditoTroca value)
    {
        Erro = "";
        if (value != TipoCreditoTroca.Haver) Cliente = null;
        if (value != TipoCreditoTroca.Sangria)
        {
            FormaSangria = null;
        }
        else if (FormaSangria is null)
        {
            // A payment form already chosen is kept. Otherwise the first one with TpoForma 0 is
            // taken, or else the first in the list, which stays null when the list is empty.
            FormaSangria = FormasSangria.FirstOrDefault(f => f.TpoForma == 0) ?? FormasSangria.FirstOrDefault();
        }
    }
}
