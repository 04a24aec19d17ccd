/*
 * Backs a quote screen: a list of line items, customer, seller, validity text, notes and a payment
 * section, plus a product entry box whose quantity, unit price and total are typed as
 * Brazilian-format text. The entry box is filled by PrepararEntrada, kept consistent by the two
 * Recalcular methods and turned into an EntradaProdutoOrcamento by ValidarEntrada. Items enter and
 * leave through Adicionar, AdicionarVarios, Remover and Limpar, which subscribe to or unsubscribe
 * from each item's changes; every change ends in AtualizarTotais, which re-stripes the rows,
 * notifies the computed totals and passes Total to the payment section. Validar checks the quote
 * in a fixed order and writes the first failure to Erro, and MontarDocumento turns a valid quote
 * into the document to save. Ocupado and Salvo together decide whether editing, invoicing and the
 * payment section are enabled.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels
{
    /// <summary>Tela de orçamento: cliente, itens, vendedor, validade e totais.</summary>
    public sealed partial class OrcamentoViewModel : ViewModelBase
    {
        // Quantidade máxima: não permite quantidade acima disso.
        private static readonly decimal QuantidadeMaxima = 99999999m;
        /// <summary>
        /// Error texts assigned to Erro by the validation methods below; being public constants,
        /// other code can compare Erro against them.
        /// </summary>
        public const string MsgProdutoNaoInformado = "Produto não informado.";
        public const string MsgTotalInvalido = "Valor Total nao pode ser zero ou negativo";
        public const string MsgQuantidadeInvalida = "Quantidade do Item nao pode ser zero ou negativo";
        public const string MsgUnitarioInvalido = "Valor Unitario nao pode ser zero ou negativo";
        public const string MsgQuantidadeMaxima = "Não permite quantidade do produto maior que 999999999!";
        public const string MsgLiquidoInvalido = "Valor Liquido nao pode ser negativo ou zerado";
        public const string MsgNenhumProduto = "Nenhum produto inserido.";
        public const string MsgVendedorObrigatorio = "Obrigatório informar Vendedor!";
        public const string MsgPendentes = "Existem orçamentos não sincronizados";
        public const string MsgValidadeInvalida = "Validade da proposta inválida. Informe dd/mm/aaaa.";

        /// <summary>
        /// Shared pt-BR culture: comma as decimal separator and dot as thousands separator, used
        /// for every parse and format in this class.
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr =
            new System.Globalization.CultureInfo("pt-BR");

        /// <summary>
        /// Adicionar, AdicionarVarios, Remover and Limpar keep each item's PropertyChanged
        /// subscription and the totals in step with this collection.
        /// </summary>
        public ObservableCollection<ItemOrcamentoTela> Itens { get; } = [];

        /// <summary>Seção de pagamentos do orçamento.</summary>
        public PagamentoSecaoViewModel Pagamento { get; } = new PagamentoSecaoViewModel();
        public ObservableCollection<VendedorAmigavel> Vendedores { get; } = [];
        [ObservableProperty] private VendedorAmigavel? vendedorSelecionado;
        [ObservableProperty] private bool vendedorTravado;
        [ObservableProperty] private ClienteAmigavel? cliente;
        [ObservableProperty] private string observacao = "";
        [ObservableProperty] private string observacaoInterna = "";
        // "Válido até" editado como texto dd/mm/aaaa.
        [NotifyPropertyChangedFor(nameof(Validade), nameof(ValidadeInvalida))]
        [ObservableProperty] private string validadeTexto = "";

        /// <summary>
        /// Accepts zero-padded or unpadded day and month with a four-digit year; an empty, partial
        /// or impossible date yields null, and any time part is dropped by Date.
        /// </summary>
        public DateTime? Validade =>
            DateTime.TryParseExact(
                ValidadeTexto.Trim(),
                ["dd/MM/yyyy", "d/M/yyyy"],
                PtBr,
                System.Globalization.DateTimeStyles.None,
                out var data)
                ? data.Date
                : null;

        /// <summary>
        /// An empty text means no validity was given and is allowed; only non-blank text that does
        /// not parse counts as invalid, which Validar then rejects.
        /// </summary>
        public bool ValidadeInvalida =>
            ValidadeTexto.Trim().Length > 0 && Validade is null;
        /// <summary>
        /// A value above zero marks an existing quote being edited; MontarDocumento passes it into
        /// the saved document, so a new quote carries 0.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(ModoTexto), nameof(EmEdicao))]
        [ObservableProperty] private long codOrcamentoEmEdicao;
        [NotifyPropertyChangedFor(nameof(ModoTexto))]
        [ObservableProperty] private long numOrcamentoEmEdicao;

        /// <summary>
        /// Zero or a negative code both count as a new quote.
        /// </summary>
        public bool EmEdicao => CodOrcamentoEmEdicao > 0;
        public string ModoTexto => !EmEdicao
            ? "NOVO ORÇAMENTO"
            : $"EDITANDO ORÇAMENTO Nº {NumOrcamentoEmEdicao}";

        /// <summary>
        /// Quando ligado, o orçamento só conclui com vendedor informado.
        /// </summary>
        public bool ObrigarVendedor { get; init; }

        /// <summary>
        /// Quando ligada, o orçamento só conclui com forma de pagamento.
        /// </summary>
        public bool ObrigarForma { get; init; }

        /// <summary>Exibe o quadro "Tabelas Preços".</summary>
        [ObservableProperty] private bool mostraTabelaPreco;

        /// <summary>
        /// Tabela de preços ativa:
        /// <c>true</c> → Tabela 1; <c>false</c> → Tabela 2
        /// (ver <see cref="TabelaAtiva"/>).
        /// </summary>
        [NotifyPropertyChangedFor(nameof(TabelaAtiva))]
        [ObservableProperty] private bool tabelaUmAtiva = true;

        /// <summary>
        /// Maps the two-state flag to a table number: true gives 1, false gives 2.
        /// </summary>
        public int TabelaAtiva => TabelaUmAtiva ? 1 : 2;
        /// <summary>
        /// Each entry-box field notifies TemEntradaPreparada, which compares them with the defaults
        /// LimparEntrada restores.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
        [ObservableProperty] private string codigoEntrada = "";
        // Produto escolhido na caixa de entrada.
        [NotifyPropertyChangedFor(nameof(TemProdutoEntrada), nameof(TemEntradaPreparada))]
        [ObservableProperty] private ProdutoAmigavel? produtoEntrada;
        [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
        [ObservableProperty] private string quantidadeEntrada = "1";
        [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
        [ObservableProperty] private string unitarioEntrada = "0,00";
        [NotifyPropertyChangedFor(nameof(TemEntradaPreparada))]
        [ObservableProperty] private string totalEntrada = "0,00";

        /// <summary>
        /// Lets the view react to whether a product has been chosen in the entry box, apart from
        /// any typed text.
        /// </summary>
        public bool TemProdutoEntrada => ProdutoEntrada is not null;

        /// <summary>Algo foi preparado na caixa de produto (pesquisado, digitado ou calculado).</summary>
        public bool TemEntradaPreparada =>
            ProdutoEntrada is not null
            || !string.IsNullOrWhiteSpace(CodigoEntrada)
            || QuantidadeEntrada != "1"
            || UnitarioEntrada != "0,00"
            || TotalEntrada != "0,00";
        [ObservableProperty] private ItemOrcamentoTela? itemSelecionado;
        /// <summary>
        /// Any count above zero turns on TemPendentes and shows MsgPendentes.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(TemPendentes), nameof(PendentesTexto))]
        [ObservableProperty] private int qtdPendentes;

        public bool TemPendentes => QtdPendentes > 0;
        public string PendentesTexto =>
            TemPendentes ? MsgPendentes : "";
        /// <summary>
        /// While a save or other operation runs, Ocupado switches off PodeInteragir, PodeEditar and
        /// PodeFaturar, and OnOcupadoChanged disables the payment section.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(PodeInteragir), nameof(PodeEditar), nameof(PodeFaturar))]
        [ObservableProperty] private bool ocupado;
        [ObservableProperty] private string etapa = "";
        /// <summary>Mensagem de erro exibida na tela.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TemErro))]
        public partial string Erro { get; private set; }

        public OrcamentoViewModel()
        {
            // The partial Erro property has no initializer, so it is set here to start empty
            // rather than null, which keeps TemErro false.
            Erro = "";
        }

        public bool TemErro => !string.IsNullOrWhiteSpace(Erro);
        public bool PodeInteragir => !Ocupado;
        public bool TemItens => Itens.Count > 0;
        public bool SemItens => !TemItens;

        /// <summary>
        /// A null message becomes empty and surrounding spaces are trimmed, so whitespace alone
        /// leaves TemErro false.
        /// </summary>
        public void InformarErro(string mensagem) => Erro = (mensagem ?? "").Trim();

        public void LimparErro() => Erro = "";

        /// <summary>
        /// Each total is computed afresh from the items on every read and rounded to two places
        /// with RoundAbnt; AtualizarTotais only raises the notifications.
        /// </summary>
        public decimal TotalBruto => RoundAbnt.Arredondar(Itens.Sum(i => i.Quantidade * i.ValUnitarioBruto), 2);
        /// <summary>
        /// Item discounts go through ItemVenda.DescontoDaLinha with quantity and the item's
        /// discount, so the line amount comes from that helper, not from a plain sum of
        /// DescontoItem.
        /// </summary>
        public decimal TotalDescontoItens => RoundAbnt.Arredondar(Itens.Sum(i => ItemVenda.DescontoDaLinha(i.Quantidade, i.DescontoItem)), 2);
        public decimal TotalDescontoVenda => RoundAbnt.Arredondar(Itens.Sum(i => i.DescontoVenda), 2);
        /// <summary>
        /// Adds the two already-rounded discount totals and rounds again.
        /// </summary>
        public decimal TotalDesconto => RoundAbnt.Arredondar(TotalDescontoItens + TotalDescontoVenda, 2);
        public decimal TotalAcrescimo => RoundAbnt.Arredondar(Itens.Sum(i => i.AcrescimoVenda), 2);
        /// <summary>
        /// Sums each item's own Total, not bruto minus discounts plus additions, so it follows
        /// however the item computes its total.
        /// </summary>
        public decimal Total => RoundAbnt.Arredondar(Itens.Sum(i => i.Total), 2);

        public string TotalBrutoTexto => Moeda(TotalBruto);
        public string TotalDescontoItensTexto => Moeda(TotalDescontoItens);
        public string TotalDescontoVendaTexto => Moeda(TotalDescontoVenda);
        public string TotalDescontoTexto => Moeda(TotalDesconto);
        public string TotalAcrescimoTexto => Moeda(TotalAcrescimo);
        public string TotalTexto => Moeda(Total);
        /// <summary>Quantidade de produtos diferentes no orçamento.</summary>
        public int QuantidadeProdutos => Itens.Count;
        /// <summary>Soma das quantidades dos itens.</summary>
        public decimal QuantidadeUnidades => Itens.Sum(i => i.Quantidade);

        /// <summary>
        /// Two items with quantities 1,5 and 2 give "2 produtos · 3,5 unidade(s)"; the unit count
        /// shows up to three decimals.
        /// </summary>
        public string ResumoItensTexto => SemItens
            ? "Nenhum item no orçamento"
            : (QuantidadeProdutos == 1 ? "1 produto" : $"{QuantidadeProdutos} produtos")
                + " · " + QuantidadeUnidades.ToString("#,##0.###", PtBr) + " unidade(s)";

        /// <summary>
        /// Subscribing to the item makes later edits to its quantity, price, discounts or additions
        /// refresh the totals through AoMudarItem.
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

        /// <summary>
        /// Adiciona vários itens recalculando os totais uma única vez.
        /// </summary>
        public void AdicionarVarios(IEnumerable<ItemOrcamentoTela> itens)
        {
            ArgumentNullException.ThrowIfNull(itens);
            foreach (var item in itens)
            {
                Itens.Add(item);
                item.PropertyChanged += AoMudarItem;
            }
            // Selects the last item in the list; if the sequence was empty, this is the previous
            // last item, or null when the list is empty.
            ItemSelecionado = Itens.LastOrDefault();
            Erro = "";
            AtualizarTotais();
        }

        public void Remover(ItemOrcamentoTela item)
        {
            // An item that is not in the list is ignored: no unsubscribe, no selection change and
            // no recalculation.
            if (!Itens.Remove(item)) return;
            item.PropertyChanged -= AoMudarItem;
            ItemSelecionado = Itens.LastOrDefault();
            Erro = "";
            AtualizarTotais();
        }

        public void Limpar()
        {
            // Unsubscribes before Clear so removed items no longer trigger recalculation here.
            foreach (var item in Itens)
                item.PropertyChanged -= AoMudarItem;
            Itens.Clear();
            ItemSelecionado = null;
            Erro = "";
            AtualizarTotais();
        }

        /// <summary>
        /// Returns false without changes when the item is not in this quote; otherwise every path
        /// writes a quantity, restores the item's texts and refreshes the totals.
        /// </summary>
        public bool DefinirQuantidade(ItemOrcamentoTela item, string texto)
        {
            if (!Itens.Contains(item)) return false;
            // Unreadable, zero or negative text quietly resets the quantity to 1 and leaves Erro
            // as it was; more than three decimals also counts as unreadable.
            if (!TryLerQuantidade(texto, out var quantidade) || quantidade <= 0)
            {
                item.Quantidade = 1m;
                item.RestaurarTextos();
                AtualizarTotais();
                return false;
            }
            if (quantidade > QuantidadeMaxima)
            {
                // Acima do máximo: restaura 1 e exibe a mensagem de quantidade máxima.
                item.Quantidade = 1m;
                item.RestaurarTextos();
                Erro = MsgQuantidadeMaxima;
                AtualizarTotais();
                return false;
            }
            // TryLerQuantidade already limits input to three decimals, so this rounding keeps the
            // stored value at that scale.
            item.Quantidade = RoundAbnt.Arredondar(quantidade, 3);
            item.RestaurarTextos();
            Erro = "";
            AtualizarTotais();
            return true;
        }

        /// <summary>
        /// Same pattern as DefinirQuantidade: any rejection resets the item's discount to zero and
        /// restores its texts.
        /// </summary>
        public bool DefinirDescontoItem(ItemOrcamentoTela item, string texto)
        {
            if (!Itens.Contains(item)) return false;
            if (!TryLerValor(texto, out var desconto) || desconto < 0)
            {
                item.DescontoItem = 0;
                item.RestaurarTextos();
                AtualizarTotais();
                return false;
            }
            // The discount is compared with the item's gross unit price: with a gross price of
            // 10,00, a discount of 10,00 leaves 0,00 and is rejected, while 9,99 leaves 0,01 and
            // is kept.
            desconto = RoundAbnt.Arredondar(desconto, 2);
            // O desconto tem de deixar o item não-gratuito: o líquido precisa ficar
            // estritamente positivo (compara em centavos o que é gravado e exibido).
            if (RoundAbnt.Arredondar(item.ValUnitarioBruto - desconto, 2) <= 0)
            {
                item.DescontoItem = 0;
                item.RestaurarTextos();
                Erro = MsgLiquidoInvalido;
                AtualizarTotais();
                return false;
            }
            item.DescontoItem = desconto;
            item.RestaurarTextos();
            Erro = "";
            AtualizarTotais();
            return true;
        }

        /// <summary>Aplica preço por quantidade de uma vez (ex.: volta do picker com faixas novas).</summary>
        public void AplicarPrecoPorQuantidade(long codPlu, long codPai, IReadOnlyList<FaixaPrecoQtd> faixas)
        {
            // The helper works on the collection directly, so the totals are refreshed once
            // afterwards.
            ItensDocumentoTela.AplicarPrecoPorQuantidade(Itens, codPlu, codPai, faixas);
            AtualizarTotais();
        }

        /// <summary>Desconto/acréscimo do rodapé zerou: verba de volta ao desconto do item.</summary>
        public void DesfazerDescontoAcrescimoGeral()
        {
            ItensDocumentoTela.DesfazerDescontoAcrescimoGeral(Itens);
            AtualizarTotais();
        }

        /// <summary>Rateia desconto/acréscimo do rodapé pelos itens (proporcional ao bruto).</summary>
        public void RatearDescontoAcrescimoGeral(decimal valDesconto, decimal valAcrescimo)
        {
            ItensDocumentoTela.RatearDescontoAcrescimoGeral(Itens, valDesconto, valAcrescimo);
            AtualizarTotais();
        }

        /// <summary>
        /// Fills the entry box from a resolved product and price without adding anything to the
        /// list; a negative price or total, or a quantity of zero or less, throws.
        /// </summary>
        public void PrepararEntrada(ProdutoAmigavel produto, decimal precoResolvido, decimal quantidade = 1m, decimal? totalFixo = null)
        {
            ArgumentNullException.ThrowIfNull(produto);
            if (precoResolvido < 0) throw new ArgumentOutOfRangeException(nameof(precoResolvido));
            if (quantidade <= 0) throw new ArgumentOutOfRangeException(nameof(quantidade));
            // A null totalFixo compares as false here, so only a negative fixed total throws.
            if (totalFixo < 0) throw new ArgumentOutOfRangeException(nameof(totalFixo));
            var preco = RoundAbnt.Arredondar(precoResolvido, 2);

            ProdutoEntrada = produto;
            // The code shown is the EAN when the product has one, otherwise the trimmed internal
            // code.
            CodigoEntrada = !string.IsNullOrWhiteSpace(produto.Produto.CodEan)
                ? produto.Produto.CodEan.Trim()
                : produto.Produto.CodInterno.Trim();
            QuantidadeEntrada = quantidade.ToString("0.###", PtBr);
            UnitarioEntrada = FormatarValorEntrada(preco);
            // With no fixed total, quantity 2 at 3,50 shows a total of 7,00; a given totalFixo is
            // shown as is after rounding, even if it differs from quantity times price.
            TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(totalFixo ?? quantidade * preco, 2));
            Erro = "";
        }

        /// <summary>
        /// Recomputes the total text from quantity times unit price after either is edited; on
        /// failure it sets Erro and leaves the total text unchanged.
        /// </summary>
        public bool RecalcularTotalEntrada()
        {
            if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
            { Erro = MsgQuantidadeInvalida; return false; }
            if (!TryLerValor(UnitarioEntrada, out var unitario) || unitario <= 0)
            { Erro = MsgUnitarioInvalido; return false; }
            TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(quantidade * unitario, 2));
            Erro = "";
            return true;
        }

        /// <summary>
        /// Works backwards from the typed total: a total of 10,00 over quantity 3 gives a unit
        /// price of 3,33.
        /// </summary>
        public bool RecalcularUnitarioEntrada(bool formatarTotal = true)
        {
            if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
            { Erro = MsgQuantidadeInvalida; return false; }
            if (!TryLerValor(TotalEntrada, out var total) || total <= 0)
            { Erro = MsgTotalInvalido; return false; }
            var unitario = RoundAbnt.Arredondar(total / quantidade, 2);
            // A small total over a large quantity can round to zero, such as 0,01 over 3, and is
            // rejected even though both inputs were positive.
            if (unitario <= 0) { Erro = MsgUnitarioInvalido; return false; }
            UnitarioEntrada = FormatarValorEntrada(unitario);
            // Passing false leaves the total text exactly as typed, without reformatting it to two
            // decimals.
            if (formatarTotal) TotalEntrada = FormatarValorEntrada(RoundAbnt.Arredondar(total, 2));
            Erro = "";
            return true;
        }

        /// <summary>
        /// Checks total, then quantity, then unit price, and reports the first failure; the entry
        /// keeps the typed total, which can differ from quantity times unit price.
        /// </summary>
        public bool ValidarEntrada(out EntradaProdutoOrcamento? entrada)
        {
            entrada = null;
            if (ProdutoEntrada is null) { Erro = MsgProdutoNaoInformado; return false; }
            if (!TryLerValor(TotalEntrada, out var total) || total <= 0)
            { Erro = MsgTotalInvalido; return false; }
            if (!TryLerQuantidade(QuantidadeEntrada, out var quantidade) || quantidade <= 0)
            { Erro = MsgQuantidadeInvalida; return false; }
            if (!TryLerValor(UnitarioEntrada, out var unitario) || unitario <= 0)
            { Erro = MsgUnitarioInvalido; return false; }

            unitario = RoundAbnt.Arredondar(unitario, 2);
            total = RoundAbnt.Arredondar(total, 2);
            // Checked again because a positive value below half a cent can round to zero.
            if (total <= 0) { Erro = MsgTotalInvalido; return false; }
            if (unitario <= 0) { Erro = MsgUnitarioInvalido; return false; }

            entrada = new EntradaProdutoOrcamento(ProdutoEntrada, quantidade, unitario, total);
            Erro = "";
            return true;
        }

        /// <summary>
        /// A lighter check for flows that need only the product and its quantity, without reading
        /// the price or total fields.
        /// </summary>
        public bool ValidarQuantidadeEntrada(out decimal quantidade)
        {
            quantidade = 0;
            if (ProdutoEntrada is null) { Erro = MsgProdutoNaoInformado; return false; }
            if (!TryLerQuantidade(QuantidadeEntrada, out quantidade) || quantidade <= 0)
            { Erro = MsgQuantidadeInvalida; return false; }
            Erro = "";
            return true;
        }

        /// <summary>
        /// Restores the same defaults TemEntradaPreparada compares against, so that flag turns
        /// false afterwards.
        /// </summary>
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
        /// Clears Erro first, then stops at the first failing rule in this order: no items, missing
        /// required seller, invalid validity text, payments.
        /// </summary>
        public bool Validar()
        {
            Erro = "";
            if (Itens.Count == 0)
            {
                Erro = MsgNenhumProduto;
                return false;
            }

            // Com a opção ligada, vendedor vira obrigatório.
            if (ObrigarVendedor && VendedorSelecionado is null)
            {
                Erro = MsgVendedorObrigatorio;
                return false;
            }
            if (ValidadeInvalida)
            {
                Erro = MsgValidadeInvalida;
                return false;
            }
            // The payments are checked against the current product total and against whether a
            // customer is chosen. Any verdict other than Ok blocks the quote and shows the
            // returned message.
            var forma = Pagamento.Pagamentos.ValidarParaDocumento(Total, Cliente is not null, ObrigarForma);
            if (forma.Veredicto != VeredictoRegistro.Ok)
            {
                Erro = forma.Mensagem;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Marca as linhas pares de <see cref="Itens"/> para a zebra da grade.
        /// </summary>
        private void AtualizarZebra()
        {
            // Index 1, 3 and so on, which are the second, fourth and later even rows when counted
            // from one, get Par set.
            for (var i = 0; i < Itens.Count; i++)
                Itens[i].Par = i % 2 == 1;
        }

        private void AoMudarItem(object? remetente, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes that affect the totals trigger a recalculation; other item property
            // changes are ignored.
            if (e.PropertyName is nameof(ItemOrcamentoTela.Quantidade)
                or nameof(ItemOrcamentoTela.ValUnitarioBruto)
                or nameof(ItemOrcamentoTela.DescontoItem)
                or nameof(ItemOrcamentoTela.DescontoVenda)
                or nameof(ItemOrcamentoTela.AcrescimoVenda))
                AtualizarTotais();
        }

        /// <summary>
        /// Without a comma, a dot is treated as the decimal mark, so "2.5" reads as 2,5 and "1.500"
        /// reads as 1,5, not 1500; more than three digits after the last comma fails, so "1,2345"
        /// is refused.
        /// </summary>
        private static bool TryLerQuantidade(string texto, out decimal quantidade)
        {
            var limpo = (texto ?? "").Trim();
            if (!limpo.Contains(',') && limpo.Contains('.'))
                limpo = limpo.Replace('.', ',');
            var indiceSeparador = limpo.LastIndexOf(',');
            var casas = indiceSeparador < 0 ? 0 : limpo.Length - indiceSeparador - 1;
            return decimal.TryParse(limpo, System.Globalization.NumberStyles.Number, PtBr, out quantidade)
                && casas <= 3;
        }

        private static bool TryLerValor(string texto, out decimal valor)
        {
            // Strips an "R$" prefix in any case; "R$ 1.234,56" keeps its dot as a thousands
            // separator because a comma is present, and there is no limit on decimals.
            var limpo = (texto ?? "").Replace("R$", "", StringComparison.OrdinalIgnoreCase).Trim();
            if (!limpo.Contains(',') && limpo.Contains('.'))
                limpo = limpo.Replace('.', ',');
            return decimal.TryParse(limpo, System.Globalization.NumberStyles.Number, PtBr, out valor);
        }

        /// <summary>
        /// 1234.5 is shown as "1.234,50"; Moeda adds the "R$ " prefix to the same format.
        /// </summary>
        private static string FormatarValorEntrada(decimal valor) => valor.ToString("#,##0.00", PtBr);

        private static string Moeda(decimal valor) => "R$ " + valor.ToString("#,##0.00", PtBr);

        private void AtualizarTotais()
        {
            // Re-stripes the rows first because adding or removing an item shifts the parity of
            // the rows below it.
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
            // A seção de pagamentos acompanha o total dos produtos.
            Pagamento.Refrescar(Total, false);
        }

        /// <summary>
        /// Free text typed for customer and seller; MontarDocumento refuses the quote when
        /// non-blank text does not match the selected name.
        /// </summary>
        [ObservableProperty] private string clienteTexto = "";
        [ObservableProperty] private string vendedorTexto = "";
        [ObservableProperty] private string produtoTexto = "";
        [ObservableProperty] private string situacao = "Novo orçamento";

        /// <summary>Marcado quando o orçamento já foi salvo: bloqueia edição.</summary>
        [NotifyPropertyChangedFor(nameof(PodeEditar), nameof(PodeFaturar))]
        [ObservableProperty] private bool salvo;

        /// <summary>
        /// The generated hooks run after the field is stored, so PodeEditar already reflects the
        /// new value when the payment section is enabled or disabled.
        /// </summary>
        partial void OnOcupadoChanged(bool value) => Pagamento.Habilitado = PodeEditar;

        partial void OnSalvoChanged(bool value) => Pagamento.Habilitado = PodeEditar;

        /// <summary>Editável só antes de salvar e sem operação em andamento.</summary>
        public bool PodeEditar => !Ocupado && !Salvo;

        /// <summary>Faturar ⇔ editável e com ao menos um item.</summary>
        public bool PodeFaturar => PodeEditar && TemItens;

        /// <summary>
        /// Valida o orçamento e monta o documento a gravar. Falha se o
        /// cliente/vendedor digitado não bate com a seleção.
        /// </summary>
        public OrcamentoParaGravar MontarDocumento()
        {
            // Validar's message becomes the exception text, so callers get the same wording the
            // screen would show.
            if (!Validar()) throw new InvalidOperationException(Erro);

            // Non-blank text with no customer selected also fails, because the null name never
            // equals the text; blank text is accepted and the selected customer, if any, is still
            // saved.
            if (!string.IsNullOrWhiteSpace(ClienteTexto)
                && ClienteTexto.Trim() != Cliente?.Nome.Trim())
                throw new InvalidOperationException("Cliente informado não existe.");

            if (!string.IsNullOrWhiteSpace(VendedorTexto)
                && VendedorTexto.Trim() != VendedorSelecionado?.Vendedor.Nome.Trim())
                throw new InvalidOperationException("Vendedor informado não existe.");

            // Each screen item becomes one ItemOrcamento carrying its prices, discounts, tax codes
            // and identifiers.
            var itens = Itens.Select(i => new ItemOrcamento(
                i.Produto.CodPlu, i.CodInterno, i.CodEan, i.Descricao, i.Unidade, i.Marca,
                i.Quantidade, i.ValUnitarioBruto, i.DescontoItem, i.DescontoVenda, i.AcrescimoVenda,
                i.Produto.ValCusto, i.Produto.CodImposto, i.Produto.CodNcm, i.Produto.Ncm,
                i.Produto.CodCest, i.Produto.Cest, i.DescricaoAdicional, i.CodItemErp, i.CodItem,
                false, "", i.QtdDevolvida, null)).ToArray();

            var doc = new OrcamentoParaGravar(
                Cliente?.Cliente.CodPessoa,
                VendedorSelecionado?.Vendedor.CodVendedor,
                Observacao, ObservacaoInterna, Validade, itens,
                CodOrcamentoEmEdicao, MontarFormas(), null, null);
            // The repository's own validation runs on the assembled document before it is
            // returned.
            OrcamentoRepositorio.Validar(doc);
            return doc;
        }

        /// <summary>
        /// Formas de pagamento escolhidas no orçamento.
        /// <c>null</c> = sem escolha.
        /// </summary>
        private IReadOnlyList<PagamentoOrcamento>? MontarFormas()
        {
            // An empty payment list is saved as null, meaning no choice, rather than as an empty
            // list.
            if (Pagamento.Pagamentos.Vazio) return null;
            return Pagamento.Pagamentos.Formas.Select(f => new PagamentoOrcamento(
                f.CodForma, f.DesForma, f.TpoForma, f.ValRecebido,
                f.DtaVencimento, f.QtdDias, f.NumParcela, f.QtdMeses,
                f.ValTroco, f.FlgBloqueiaTroco, f.FlgObrigaInformarCliente,
                f.ImprimeRecibo, 0L)).ToArray();
        }

        /// <summary>
        /// Substitui os itens da tela pelos itens de um carrinho de venda.
        /// </summary>
        public void CopiarCarrinho(CarrinhoVenda carrinho)
        {
            // Clears first so the quote holds only the cart's items; AdicionarVarios then
            // refreshes the totals once for the whole batch.
            Limpar();
            AdicionarVarios(carrinho.Itens.Select(i => new ItemOrcamentoTela(
                new ProdutoParaVenda(i.CodPlu, i.CodPai, i.CodInterno, i.CodEan, i.Descricao, i.Unidade,
                    i.ValVenda1, i.ValVenda2, i.ValVendaPromocao, null, null, i.ValCusto, false, false,
                    i.FlgDescricaoAdicional, "", i.CodImposto, i.CodNcm, i.Ncm, i.CodCest, i.Cest,
                    i.FlgDerivadoCombustivel, 0L, i.DesTamanho, i.DesCor, i.DesMarca, 0m, 0L, ""),
                i.Qtd, i.ValVendaBruto, i.ValDescontoItem, i.ValDescontoVenda, i.ValAcrescimoVenda,
                i.FlgDescricaoAdicional ? i.Descricao : null, 0L, 0m, false, 0L)));
        }
    }
}
