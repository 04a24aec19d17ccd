/*
 * Holds the state of a pre-sale cart for the UI and turns it into an OrcamentoParaGravar: the
 * observable item list, the product entry fields, seller, customer, notes and a payment section.
 * Items enter through Adicionar, AdicionarVarios or CopiarCarrinho, which subscribe to each item's
 * PropertyChanged, so later edits to an item call AtualizarTotais. AtualizarTotais restripes the
 * rows, raises change notifications for every derived count and total, and pushes the new Total
 * into Pagamento. Entry and grid text is parsed with pt-BR rules by TryLerQuantidade and
 * TryLerValor. Validation methods report a problem by setting Erro and returning false, while
 * MontarDocumento throws instead. Ocupado and Salvo decide PodeEditar, which also enables or
 * disables the payment section.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>
/// Carrinho da pré-venda: itens, entrada de produto, totais, vendedor/cliente e pagamento,
/// montados num <see cref="OrcamentoParaGravar"/> para gravar.
/// </summary>
public sealed partial class PreVendaViewModel : ViewModelBase
{
    /// <summary>
    /// Messages placed in Erro by the checks below; each failing check sets one of them and returns
    /// false.
    /// </summary>
    public const string MsgProdutoNaoInformado = "Produto não informado.";
    public const string MsgTotalInvalido = "Valor Total nao pode ser zero ou negativo";
    public const string MsgQuantidadeInvalida = "Quantidade do Item nao pode ser zero ou negativo";
    public const string MsgUnitarioInvalido = "Valor Unitario nao pode ser zero ou negativo";
    public const string MsgQuantidadeMaxima = "Não permite quantidade do produto maior que 999999999!";
    public const string MsgLiquidoInvalido = "Valor Liquido nao pode ser negativo ou zerado";
    public const string MsgNenhumProduto = "Nenhum produto inserido.";
    public const string MsgVendedorObrigatorio = "Obrigatório informar Vendedor!";
    public const string MsgPendentes = "Existem pré-vendas não sincronizadas";

    /// <summary>
    /// Used for both parsing and formatting, so a comma is the decimal separator and a dot groups
    /// thousands, for example 1.234,56.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    private static readonly decimal QuantidadeMaxima = 99999999m;

    /// <summary>
    /// Items must be added and removed through Adicionar, AdicionarVarios, Remover and Limpar,
    /// because only those attach or detach AoMudarItem and refresh the totals.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ItemOrcamentoTela> Itens { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<VendedorAmigavel> Vendedores { get; } = new();

    [ObservableProperty] private VendedorAmigavel? vendedorSelecionado;
    [ObservableProperty] private bool vendedorTravado;
    [ObservableProperty] private ClienteAmigavel? cliente;
    [ObservableProperty] private string observacao = "";
    [ObservableProperty] private string observacaoInterna = "";

    /// <summary>0 = pré-venda nova; maior que 0 = edição de uma pré-venda existente.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ModoTexto), nameof(EmEdicao))]
    private long codPreVendaEmEdicao;

    /// <summary>
    /// Only feeds the ModoTexto banner; edit mode itself and the code sent in the document come
    /// from CodPreVendaEmEdicao.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ModoTexto))]
    private long numPreVendaEmEdicao;

    public bool EmEdicao => CodPreVendaEmEdicao > 0;

    public string ModoTexto => EmEdicao ? $"EDITANDO PRÉ-VENDA Nº {NumPreVendaEmEdicao}" : "NOVA PRÉ-VENDA";

    /// <summary>
    /// Init-only switches read by Validar: ObrigarVendedor requires a selected seller, and
    /// ObrigarForma is passed on to the payment check.
    /// </summary>
    public bool ObrigarVendedor { get; init; }
    public bool ObrigarForma { get; init; }
    [ObservableProperty] private bool mostraTabelaPreco;

    /// <summary>Tabela 1 ativa; false = tabela 2.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TabelaAtiva))]
    private bool tabelaUmAtiva = true;
    /// <summary>
    /// Maps the boolean to a table number: true gives 1, false gives 2.
    /// </summary>
    public int TabelaAtiva => TabelaUmAtiva ? 1 : 2;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
    private string codigoEntrada = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemProdutoEntrada), nameof(TemEntradaPreparada))]
    private ProdutoAmigavel? produtoEntrada;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
    private string quantidadeEntrada = "1";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
    private string unitarioEntrada = "0,00";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
    private string totalEntrada = "0,00";

    public bool TemProdutoEntrada => ProdutoEntrada is not null;

    /// <summary>
    /// True as soon as any entry field differs from the defaults set by LimparEntrada. The
    /// comparison is on text, so a quantity typed as "1,0" counts as prepared even though it equals
    /// 1.
    /// </summary>
    public bool TemEntradaPreparada =>
        ProdutoEntrada is not null
        || !string.IsNullOrWhiteSpace(CodigoEntrada)
        || QuantidadeEntrada != "1" || UnitarioEntrada != "0,00" || TotalEntrada != "0,00";

    [ObservableProperty] private ItemOrcamentoTela? itemSelecionado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemPendentes), nameof(PendentesTexto))]
    private int qtdPendentes;

    public bool TemPendentes => QtdPendentes > 0;

    public string PendentesTexto => TemPendentes ? MsgPendentes : "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeInteragir), nameof(PodeEditar), nameof(PodeFaturar))]
    private bool ocupado;

    [ObservableProperty] private string etapa = "";

    /// <summary>
    /// Only this class can write Erro; other code goes through InformarErro or LimparErro.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemErro))]
    public partial string Erro { get; private set; } = "";

    /// <summary>
    /// A message made only of whitespace counts as no error.
    /// </summary>
    public bool TemErro => !string.IsNullOrWhiteSpace(Erro);

    public bool PodeInteragir => !Ocupado;

    public bool TemItens => Itens.Count > 0;
    public bool SemItens => !TemItens;

    /// <summary>
    /// A null message is stored as an empty string, which clears the error.
    /// </summary>
    public void InformarErro(string mensagem) => Erro = (mensagem ?? "").Trim();
    public void LimparErro() => Erro = "";

    /// <summary>
    /// Each line's quantity times its gross unit price is summed first, and RoundAbnt rounds the
    /// sum once to 2 places, not each line.
    /// </summary>
    public decimal TotalBruto =>
        RoundAbnt.Arredondar(Itens.Sum(i => i.Quantidade * i.ValUnitarioBruto), 2);

    /// <summary>
    /// DescontoItem is a per-unit amount; ItemVenda.DescontoDaLinha turns it into the line's
    /// discount using the quantity.
    /// </summary>
    public decimal TotalDescontoItens =>
        RoundAbnt.Arredondar(Itens.Sum(i => ItemVenda.DescontoDaLinha(i.Quantidade, i.DescontoItem)), 2);

    /// <summary>
    /// DescontoVenda and AcrescimoVenda are already line amounts, so they are summed without
    /// multiplying by quantity.
    /// </summary>
    public decimal TotalDescontoVenda =>
        RoundAbnt.Arredondar(Itens.Sum(i => i.DescontoVenda), 2);

    public decimal TotalDesconto =>
        RoundAbnt.Arredondar(TotalDescontoItens + TotalDescontoVenda, 2);

    public decimal TotalAcrescimo =>
        RoundAbnt.Arredondar(Itens.Sum(i => i.AcrescimoVenda), 2);

    /// <summary>
    /// Sums each item's own Total rather than combining the totals above, so it can differ from
    /// TotalBruto minus TotalDesconto plus TotalAcrescimo by rounding.
    /// </summary>
    public decimal Total =>
        RoundAbnt.Arredondar(Itens.Sum(i => i.Total), 2);

    public string TotalBrutoTexto => Moeda(TotalBruto);
    public string TotalDescontoItensTexto => Moeda(TotalDescontoItens);
    public string TotalDescontoVendaTexto => Moeda(TotalDescontoVenda);
    public string TotalDescontoTexto => Moeda(TotalDesconto);
    public string TotalAcrescimoTexto => Moeda(TotalAcrescimo);
    public string TotalTexto => Moeda(Total);

    public int QuantidadeProdutos => Itens.Count;
    /// <summary>
    /// Adds raw quantities across all units, fractions included, so 2 pieces plus 1,5 weighed units
    /// gives 3,5.
    /// </summary>
    public decimal QuantidadeUnidades => Itens.Sum(i => i.Quantidade);

    /// <summary>
    /// With two items of quantity 1 and 2,5 this gives "2 produtos · 3,5 unidade(s)".
    /// </summary>
    public string ResumoItensTexto => SemItens
        ? "Nenhum item na pré-venda"
        : (QuantidadeProdutos == 1 ? "1 produto" : $"{QuantidadeProdutos} produtos")
          + $" · {QuantidadeUnidades.ToString("#,##0.###", PtBr)} unidade(s)";

    /// <summary>
    /// A null item throws. The new item becomes the selection, and any previous error is cleared.
    /// </summary>
    public void Adicionar(ItemOrcamentoTela item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Itens.Add(item);
        item.PropertyChanged += AoMudarItem;
        ItemSelecionado = item;
        Erro = "";
        AtualizarTotais();
    }

    /// <summary>Vários itens numa operação só — os totais são recalculados uma única vez no fim.</summary>
    public void AdicionarVarios(IEnumerable<ItemOrcamentoTela> itens)
    {
        ArgumentNullException.ThrowIfNull(itens);
        // Totals are not refreshed inside the loop; a single AtualizarTotais call follows it.
        foreach (var itemTela in itens)
        {
            Itens.Add(itemTela);
            itemTela.PropertyChanged += AoMudarItem;
        }
        // With an empty sequence the selection moves to the last existing item, or to null if the
        // cart is empty.
        ItemSelecionado = Itens.LastOrDefault();
        Erro = "";
        AtualizarTotais();
    }

    public void Remover(ItemOrcamentoTela item)
    {
        // An item that is not in the cart changes nothing, and the current error message is kept.
        if (!Itens.Remove(item)) return;
        item.PropertyChanged -= AoMudarItem;
        ItemSelecionado = Itens.LastOrDefault();
        Erro = "";
        AtualizarTotais();
    }

    public void Limpar()
    {
        // Handlers are detached before Clear, since after it the items are no longer reachable
        // through Itens.
        foreach (var i in Itens) i.PropertyChanged -= AoMudarItem;
        Itens.Clear();
        ItemSelecionado = null;
        Erro = "";
        AtualizarTotais();
    }

    /// <summary>Quantidade digitada no grid; valor vazio/zerado volta a 1 e devolve falso para o grid refletir o retorno.</summary>
    public bool DefinirQuantidade(ItemOrcamentoTela item, string? texto)
    {
        // Returns false for an item outside this cart without touching it.
        if (!Itens.Contains(item)) return false;
        // Unreadable, zero or negative text silently resets the quantity to 1 with no message; the
        // false result tells the grid its text was replaced.
        if (!TryLerQuantidade(texto, out var quantidade) || quantidade <= 0)
        {
            item.Quantidade = 1m;
            item.RestaurarTextos();
            AtualizarTotais();
            return false;
        }
        // Above QuantidadeMaxima the quantity also falls back to 1, and this case does set a
        // message.
        if (quantidade > QuantidadeMaxima)
        {
            item.Quantidade = 1m;
            item.RestaurarTextos();
            Erro = MsgQuantidadeMaxima;
            AtualizarTotais();
            return false;
        }
        // Typed "2.5" arrives here as 2,5; rounding to 3 places matches the 3-place limit enforced
        // by TryLerQuantidade.
        item.Quantidade = RoundAbnt.Arredondar(quantidade, 3);
        item.RestaurarTextos();
        Erro = "";
        AtualizarTotais();
        return true;
    }

    public bool DefinirDescontoItem(ItemOrcamentoTela item, string? texto)
    {
        if (!Itens.Contains(item)) return false;
        // Unreadable or negative input clears the unit discount to 0 and returns false without a
        // message.
        if (!TryLerValor(texto, out var valor) || valor < 0m)
        {
            item.DescontoItem = 0m;
            item.RestaurarTextos();
            AtualizarTotais();
            return false;
        }
        valor = RoundAbnt.Arredondar(valor, 2);
        // The net unit price must stay above zero: with a gross unit price of 10,00, a discount of
        // 10,00 is rejected and reset to 0, while 9,99 is kept.
        if (RoundAbnt.Arredondar(item.ValUnitarioBruto - valor, 2) <= 0m)
        {
            item.DescontoItem = 0m;
            item.RestaurarTextos();
            Erro = MsgLiquidoInvalido;
            AtualizarTotais();
            return false;
        }
        item.DescontoItem = valor;
        item.RestaurarTextos();
        Erro = "";
        AtualizarTotais();
        return true;
    }

    /// <summary>A regra do preço por quantidade fica em <see cref="ItensDocumentoTela"/>.</summary>
    public void AplicarPrecoPorQuantidade(long codPlu, long codPai, IReadOnlyList<FaixaPrecoQtd> faixas)
    {
        // Prices are changed inside ItensDocumentoTela; the totals refresh here afterwards.
        ItensDocumentoTela.AplicarPrecoPorQuantidade(Itens, codPlu, codPai, faixas);
        AtualizarTotais();
    }

    /// <summary>O rateio do desconto/acréscimo geral fica em <see cref="ItensDocumentoTela"/>.</summary>
    public void DesfazerDescontoAcrescimoGeral()
    {
        ItensDocumentoTela.DesfazerDescontoAcrescimoGeral(Itens);
        AtualizarTotais();
    }

    public void RatearDescontoAcrescimoGeral(decimal valDesconto, decimal valAcrescimo)
    {
        ItensDocumentoTela.RatearDescontoAcrescimoGeral(Itens, valDesconto, valAcrescimo);
        AtualizarTotais();
    }

    /// <summary>
    /// Fills the entry fields for a chosen product. The code shown is the trimmed EAN when there is
    /// one, otherwise the trimmed internal code. With quantity 2 and a price of 4,50 the total
    /// becomes 9,00, unless totalFixo is given, in which case that value is used as the total
    /// instead. A price of zero passes here, but ValidarEntrada will reject it later.
    /// </summary>
    public void PrepararEntrada(ProdutoAmigavel produto, decimal precoResolvido,
        decimal quantidade = 1, decimal? totalFixo = null)
    {
        ArgumentNullException.ThrowIfNull(produto);
        if (precoResolvido < 0m) throw new ArgumentOutOfRangeException(nameof(precoResolvido));
        if (quantidade <= 0m) throw new ArgumentOutOfRangeException(nameof(quantidade));
        // A null totalFixo makes this lifted comparison false, so only a negative value throws.
        if (totalFixo < 0m) throw new ArgumentOutOfRangeException(nameof(totalFixo));

        var unitario = RoundAbnt.Arredondar(precoResolvido, 2);

        ProdutoEntrada = produto;
        CodigoEntrada = !string.IsNullOrWhiteSpace(produto.Produto.CodEan)
            ? produto.Produto.CodEan.Trim()
            : produto.Produto.CodInterno.Trim();
        // "0.###" under pt-BR shows 2 as "2" and 1,5 as "1,5".
        QuantidadeEntrada = quantidade.ToString("0.###", PtBr);
        UnitarioEntrada = FormatarValorEntrada(unitario);
        TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(totalFixo ?? (quantidade * unitario), 2));
        Erro = "";
    }

    public bool RecalcularTotalEntrada()
    {
        // Forward calculation, quantity times unit price. "3" and "1,25" give "3,75". On failure
        // the total text is left as it was.
        if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0m)
        {
            Erro = MsgQuantidadeInvalida;
            return false;
        }

        if (!TryLerValor(UnitarioEntrada, out var unitario) || unitario <= 0m)
        {
            Erro = MsgUnitarioInvalido;
            return false;
        }

        TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(quantidade * unitario, 2));
        Erro = "";
        return true;
    }

    /// <summary>Cálculo inverso: quantidade + valor total → unitário.</summary>
    public bool RecalcularUnitarioEntrada(bool formatarTotal = true)
    {
        if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0m)
        {
            Erro = MsgQuantidadeInvalida;
            return false;
        }
        if (!TryLerValor(TotalEntrada, out var total) || total <= 0m)
        {
            Erro = MsgTotalInvalido;
            return false;
        }
        // Reverse calculation: a total of 10,00 over quantity 3 gives 3,33, so unit times quantity
        // no longer equals the kept total.
        var unitario = RoundAbnt.Arredondar(total / quantidade, 2);
        // Rounding can reach zero; for example, a total of 0,01 over quantity 3 gives 0,00 and is
        // rejected.
        if (unitario <= 0m)
        {
            Erro = MsgUnitarioInvalido;
            return false;
        }
        UnitarioEntrada = FormatarValorEntrada(unitario);
        // When false, the total text is left exactly as typed.
        if (formatarTotal)
            TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(total, 2));
        Erro = "";
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order (product, total, quantity, unit price), and only the first
    /// failure is reported. Total and unit price are not checked against each other; the entry
    /// carries both as given.
    /// </summary>
    public bool ValidarEntrada(out EntradaProdutoOrcamento entrada)
    {
        entrada = null!;
        if (ProdutoEntrada is null)
        {
            Erro = MsgProdutoNaoInformado;
            return false;
        }
        if (!TryLerValor(TotalEntrada, out var total) || total <= 0m)
        {
            Erro = MsgTotalInvalido;
            return false;
        }
        if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0m)
        {
            Erro = MsgQuantidadeInvalida;
            return false;
        }
        if (!TryLerValor(UnitarioEntrada, out var unitario) || unitario <= 0m)
        {
            Erro = MsgUnitarioInvalido;
            return false;
        }
        // Re-checked after rounding, because a positive value such as 0,004 rounds to 0.
        unitario = RoundAbnt.Arredondar(unitario, 2);
        total = RoundAbnt.Arredondar(total, 2);
        if (total <= 0m)
        {
            Erro = MsgTotalInvalido;
            return false;
        }
        if (unitario <= 0m)
        {
            Erro = MsgUnitarioInvalido;
            return false;
        }
        entrada = new EntradaProdutoOrcamento(ProdutoEntrada, quantidade, unitario, total);
        Erro = "";
        return true;
    }

    /// <summary>
    /// Checks only the product and the quantity; the price fields are ignored.
    /// </summary>
    public bool ValidarQuantidadeEntrada(out decimal quantidade)
    {
        quantidade = 0m;
        if (ProdutoEntrada is null)
        {
            Erro = MsgProdutoNaoInformado;
            return false;
        }
        if (!TryLerQuantidade(QuantidadeEntrada, out quantidade) || quantidade <= 0m)
        {
            Erro = MsgQuantidadeInvalida;
            return false;
        }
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
    /// Clearing Erro first means a passing run leaves no message. Only the first failing rule is
    /// reported, and the payment rule runs only when the cart has items and the seller rule passes.
    /// </summary>
    public bool Validar()
    {
        Erro = "";
        if (Itens.Count == 0)
            Erro = MsgNenhumProduto;
        else if (ObrigarVendedor && VendedorSelecionado is null)
            Erro = MsgVendedorObrigatorio;
        else
        {
            // The payment section judges the current Total, whether a customer is selected, and
            // whether a payment method is required.
            var checagem = Pagamento.Pagamentos.ValidarParaDocumento(
                Total, Cliente is not null, ObrigarForma);
            if (checagem.Veredicto != VeredictoRegistro.Ok)
                Erro = checagem.Mensagem;
        }
        return Erro.Length == 0;
    }

    /// <summary>
    /// Only properties that affect money or quantity trigger a refresh. This also keeps the Par
    /// writes made by AtualizarZebra from re-entering AtualizarTotais.
    /// </summary>
    private void AoMudarItem(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ItemOrcamentoTela.Quantidade) or nameof(ItemOrcamentoTela.ValUnitarioBruto)
            or nameof(ItemOrcamentoTela.DescontoItem) or nameof(ItemOrcamentoTela.DescontoVenda)
            or nameof(ItemOrcamentoTela.AcrescimoVenda))
            AtualizarTotais();
    }

    /// <summary>
    /// A dot is read as the decimal separator only when there is no comma: "1.5" becomes 1,5, but
    /// "1.234" becomes 1,234, not 1234, while "1.234,5" keeps the dot as a thousands separator.
    /// </summary>
    private static bool TryLerQuantidade(string? texto, out decimal quantidade)
    {
        var bruto = (texto ?? "").Trim();
        // "1.5" no grid vale 1,5 — sem isso virava 15 unidades.
        if (!bruto.Contains(',') && bruto.Contains('.'))
            bruto = bruto.Replace('.', ',');
        // Só até 3 casas decimais.
        var virgula = bruto.LastIndexOf(',');
        // Counts the characters after the last comma, so "1,2345" parses but is refused for having
        // 4 decimal places.
        var casas = virgula < 0 ? 0 : bruto.Length - virgula - 1;
        return decimal.TryParse(bruto, System.Globalization.NumberStyles.Number, PtBr, out quantidade)
            && casas <= 3;
    }

    private static bool TryLerValor(string? texto, out decimal valor)
    {
        // Strips "R$" in any letter case and applies the same dot rule, so "R$ 1.234,56" gives
        // 1234,56 and "12.5" gives 12,5. There is no limit on decimal places; callers round.
        var bruto = (texto ?? "").Replace("R$", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (!bruto.Contains(',') && bruto.Contains('.'))
            bruto = bruto.Replace('.', ',');
        return decimal.TryParse(bruto, System.Globalization.NumberStyles.Number, PtBr, out valor);
    }

    /// <summary>
    /// Has no currency symbol, so TryLerValor can read the result back; 1234,5 becomes "1.234,50".
    /// </summary>
    private static string FormatarValorEntrada(decimal valor) => valor.ToString("#,##0.00", PtBr);

    private static string Moeda(decimal valor) => "R$ " + valor.ToString("#,##0.00", PtBr);

    /// <summary>
    /// Marks the 2nd, 4th and later even-numbered rows. It is recomputed on every refresh because
    /// removing an item shifts the positions after it.
    /// </summary>
    private void AtualizarZebra()
    {
        for (var i = 0; i < Itens.Count; i++)
            Itens[i].Par = i % 2 == 1;
    }

    /// <summary>
    /// Every derived value here is a computed getter with no cache, so these notifications are the
    /// only signal for the view to read them again. The final call hands the new Total to the
    /// payment section.
    /// </summary>
    private void AtualizarTotais()
    {
        AtualizarZebra();
        OnPropertyChanged(nameof(TemItens));
        OnPropertyChanged(nameof(SemItens));
        OnPropertyChanged(nameof(PodeFaturar));
        OnPropertyChanged(nameof(QuantidadeProdutos));
        OnPropertyChanged(nameof(QuantidadeUnidades));
        OnPropertyChanged(nameof(TotalBruto));
        OnPropertyChanged(nameof(TotalDescontoItens));
        OnPropertyChanged(nameof(TotalDescontoVenda));
        OnPropertyChanged(nameof(TotalDesconto));
        OnPropertyChanged(nameof(TotalAcrescimo));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalBrutoTexto));
        OnPropertyChanged(nameof(TotalDescontoItensTexto));
        OnPropertyChanged(nameof(TotalDescontoVendaTexto));
        OnPropertyChanged(nameof(TotalDescontoTexto));
        OnPropertyChanged(nameof(TotalAcrescimoTexto));
        OnPropertyChanged(nameof(TotalTexto));
        OnPropertyChanged(nameof(ResumoItensTexto));
        Pagamento.Refrescar(Total, false);
    }

    [ObservableProperty] private string clienteTexto = "";
    [ObservableProperty] private string vendedorTexto = "";
    [ObservableProperty] private string produtoTexto = "";
    [ObservableProperty] private string situacao = "Nova pré-venda";
    public PagamentoSecaoViewModel Pagamento { get; } = new();

    /// <summary>
    /// A saved pre-sale can no longer be edited or invoiced until Salvo is cleared.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PodeEditar), nameof(PodeFaturar))] private bool salvo;
    public bool PodeEditar => Ocupado == false && !Salvo;
    public bool PodeFaturar => PodeEditar && TemItens;

    /// <summary>
    /// Runs Validar first and throws with its message. It then requires the customer and seller
    /// text boxes to match the selected entities: a typed name with no customer selected throws,
    /// while empty text skips that check. Items are copied field by field into ItemOrcamento, and
    /// CodPreVendaEmEdicao tells a new document from an edit.
    /// </summary>
    public OrcamentoParaGravar MontarDocumento()
    {
        if (!Validar())
            throw new InvalidOperationException(Erro);
        if (!string.IsNullOrWhiteSpace(ClienteTexto) && ClienteTexto.Trim() != Cliente?.Nome.Trim())
            throw new InvalidOperationException("Cliente informado não existe.");
        if (!string.IsNullOrWhiteSpace(VendedorTexto) && VendedorTexto.Trim() != VendedorSelecionado?.Vendedor.Nome.Trim())
            throw new InvalidOperationException("Vendedor informado não existe.");
        var documento = new OrcamentoParaGravar(
            Cliente?.Cliente.CodPessoa,
            VendedorSelecionado?.Vendedor.CodVendedor,
            Observacao,
            ObservacaoInterna,
            null,
            Itens.Select(i => new ItemOrcamento(
                i.Produto.CodPlu, i.CodInterno, i.CodEan, i.Descricao, i.Unidade, i.Marca,
                i.Quantidade, i.ValUnitarioBruto, i.DescontoItem, i.DescontoVenda, i.AcrescimoVenda,
                i.Produto.ValCusto, i.Produto.CodImposto, i.Produto.CodNcm, i.Produto.Ncm,
                i.Produto.CodCest, i.Produto.Cest,
                i.DescricaoAdicional, i.CodItemErp, i.CodItem, false, "", i.QtdDevolvida, null)).ToArray(),
            CodPreVendaEmEdicao,      // 0 = pré-venda nova; > 0 = edição
            MontarFormas(),
            null, null);
        // The built document also goes through OrcamentoRepositorio.Validar before it is returned.
        OrcamentoRepositorio.Validar(documento);
        return documento;
    }

    /// <summary>Formas informadas viram os pagamentos gravados no orçamento.</summary>
    private IReadOnlyList<PagamentoOrcamento>? MontarFormas() =>
        Pagamento.Pagamentos.Vazio
            ? null
            : Pagamento.Pagamentos.Formas.Select(f => new PagamentoOrcamento(
                f.CodForma, f.DesForma, f.TpoForma, f.ValRecebido, f.DtaVencimento, f.QtdDias,
                f.NumParcela, f.QtdMeses, f.ValTroco, f.FlgBloqueiaTroco, f.FlgObrigaInformarCliente,
                f.ImprimeRecibo, 0)).ToArray();

    /// <summary>
    /// Replaces the whole cart with the lines of a CarrinhoVenda, rebuilding each product from the
    /// line data and keeping each line's gross price, discounts and surcharge. The description is
    /// carried as additional description only when the line's flag is set.
    /// </summary>
    public void CopiarCarrinho(CarrinhoVenda carrinho)
    {
        Limpar();
        AdicionarVarios(carrinho.Itens.Select(i => new ItemOrcamentoTela(
            new ProdutoParaVenda(
                i.CodPlu, i.CodPai, i.CodInterno, i.CodEan, i.Descricao, i.Unidade,
                i.ValVenda1, i.ValVenda2, i.ValVendaPromocao, null, null, i.ValCusto,
                false, false, i.FlgDescricaoAdicional, "", i.CodImposto, i.CodNcm, i.Ncm,
                i.CodCest, i.Cest, i.FlgDerivadoCombustivel, 0, i.DesTamanho, i.DesCor, i.DesMarca,
                0m, 0, ""),
            i.Qtd,
            i.ValVendaBruto,
            i.ValDescontoItem,
            i.ValDescontoVenda,
            i.ValAcrescimoVenda,
            i.FlgDescricaoAdicional ? i.Descricao : null,
            0, 0m, false, 0)));
    }

    /// <summary>
    /// Pagamento.Habilitado follows PodeEditar whenever Ocupado or Salvo changes; nothing in this
    /// class sets it at construction.
    /// </summary>
    partial void OnOcupadoChanged(bool value) => Pagamento.Habilitado = PodeEditar;
    partial void OnSalvoChanged(bool value) => Pagamento.Habilitado = PodeEditar;
}
