using System;
using System.Globalization;
using Pdv.Nucleo.Venda;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pdv.App.ViewModels;

/// <summary>
/// Linha do carrinho na tela de venda: o item de venda com preços editáveis
/// em tela. Vale enquanto a venda está aberta.
/// Desconto em valor (<see cref="DescontoItem"/>, por unidade) e descrição
/// adicional do item (vale para este item só).
/// </summary>
public sealed partial class ItemOrcamentoTela : ObservableObject
{
    /// <summary>
    /// All screen texts use pt-BR, comma as decimal separator and dot for thousands, regardless of
    /// the machine culture.
    /// </summary>
    private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

    public ItemOrcamentoTela(
        ProdutoParaVenda produto,
        decimal quantidade,
        decimal valUnitarioBruto,
        decimal descontoItem = 0,
        decimal descontoVenda = 0,
        decimal acrescimoVenda = 0,
        string? descricaoAdicional = null,
        long codItemErp = 0,
        decimal qtdDevolvida = 0,
        bool veioDoDocumento = false,
        long codItem = 0)
    {
        Produto = produto ?? throw new ArgumentNullException(nameof(produto));
        // Quantity must be positive at creation only; later sets through the property are not
        // checked here.
        if (quantidade <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantidade));
        }

        Quantidade = quantidade;
        ValUnitarioBruto = valUnitarioBruto;
        // Base do desconto pelo valor relativo ao bruto de abertura. Nunca
        // recalculada — vale mesmo que o preço unitário mude depois.
        BrutoDeAbertura = valUnitarioBruto;
        DescontoItem = descontoItem;
        DescontoVenda = descontoVenda;
        AcrescimoVenda = acrescimoVenda;
        CodItemErp = codItemErp;
        // Sem codItem próprio, cai no fallback em codItemErp.
        CodItem = codItem > 0 ? codItem : codItemErp;
        QtdDevolvida = qtdDevolvida;
        // The snapshot is taken here only; later writes to QtdDevolvida never reach this value, so
        // it tells apart what the document already had returned from what this session returned.
        QtdDevolvidaDoDocumento = qtdDevolvida;
        VeioDoDocumento = veioDoDocumento;
        // A blank or whitespace-only extra description counts as none, and the product description
        // is used instead.
        DescricaoAdicional = !string.IsNullOrWhiteSpace(descricaoAdicional);
        Descricao = DescricaoAdicional
            ? descricaoAdicional!.Trim()
            : produto.Descricao.Trim();
    }

    /// <summary>
    /// Chave estável desta linha do carrinho: a mesma linha é a mesma chave
    /// enquanto a venda estiver aberta, sem depender de ordem nem índice.
    /// </summary>
    public Guid Chave { get; } = Guid.NewGuid();

    public ProdutoParaVenda Produto { get; }

    public string CodInterno => Produto.CodInterno.Trim();

    public string CodEan => Produto.CodEan.Trim();

    /// <summary>
    /// Descrição exibida neste item do carrinho: a do produto, ou a
    /// adicional digitada para esta venda.
    /// </summary>
    public string Descricao { get; }

    public string Marca => Produto.DesMarca.Trim();

    /// <summary>
    /// An empty product unit shows as UN, so the screen never shows a blank unit.
    /// </summary>
    public string Unidade => string.IsNullOrWhiteSpace(Produto.Unidade)
        ? "UN"
        : Produto.Unidade.Trim();

    /// <summary>True quando a descrição foi editada só para este item.</summary>
    public bool DescricaoAdicional { get; }

    /// <summary>
    /// cod_item do legado, 0 quando o item não veio do legado.
    /// </summary>
    public long CodItemErp { get; }

    /// <summary>
    /// cod_item usado para abertura da venda e reconhecimento de itens no
    /// documento aberto; sem valor próprio, é o <see cref="CodItemErp"/>.
    /// </summary>
    public long CodItem { get; }

    /// <summary>
    /// True quando o item veio de um documento do legado já aberto.
    /// </summary>
    public bool VeioDoDocumento { get; }

    /// <summary>
    /// Snapshot da QtdDevolvida vinda na leitura do documento — nunca muda
    /// depois daí, mesmo com devolução nova sendo gravada.
    /// </summary>
    public decimal QtdDevolvidaDoDocumento { get; }

    /// <summary>
    /// Preço bruto da abertura, intocado — base do desconto pelo valor.
    /// </summary>
    public decimal BrutoDeAbertura { get; }

    /// <summary>
    /// Preço 1 da tabela de preço — exibido como referência na tela, nunca
    /// alterado. Arredondado em dois decimais.
    /// </summary>
    public decimal Preco1 => RoundAbnt.Arredondar(Produto.ValVenda, 2);

    /// <summary>Preço 2 da tabela de preço — exibido como referência na tela, nunca alterado.</summary>
    public decimal Preco2 => RoundAbnt.Arredondar(Produto.ValVendaDois, 2);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Saldo), nameof(Subtotal), nameof(Total),
        nameof(StatusCondicional), nameof(StatusTexto), nameof(DevolvidoTotal),
        nameof(DevolvidoParcial), nameof(QuantidadeTexto), nameof(TotalTexto))]
    private decimal quantidade;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValUnitarioLiquido), nameof(Subtotal), nameof(Total),
        nameof(UnitarioTexto), nameof(UnitarioLiquidoTexto), nameof(TotalTexto))]
    private decimal valUnitarioBruto;

    /// <summary>
    /// Desconto por unidade, em valor. Qualquer mudança dele desliga o
    /// <see cref="DescontoPorQuantidade"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValUnitarioLiquido), nameof(Subtotal), nameof(Total),
        nameof(DescontoItemTexto), nameof(UnitarioLiquidoTexto), nameof(TotalTexto))]
    private decimal descontoItem;

    /// <summary>
    /// True quando o <see cref="DescontoItem"/> está ancorado na quantidade.
    /// Desligado por qualquer mudança do desconto.
    /// </summary>
    public bool DescontoPorQuantidade { get; set; }

    /// <summary>
    /// True quando o preço foi trocado manualmente.
    /// </summary>
    public bool PrecoFixo { get; set; }

    /// <summary>
    /// Desconto de venda cujo rateio cai neste item.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total), nameof(DescontoVendaTexto),
        nameof(DescAcrescimoVendaTexto), nameof(TemDescontoVenda), nameof(TemDescontoOuAcrescimoVenda),
        nameof(TotalTexto))]
    private decimal descontoVenda;

    /// <summary>Par do <see cref="DescontoVenda"/>: rateio do acréscimo, em sentido oposto.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total), nameof(AcrescimoTexto), nameof(DescAcrescimoVendaTexto),
        nameof(TemAcrescimoVenda), nameof(TemDescontoOuAcrescimoVenda), nameof(TotalTexto))]
    private decimal acrescimoVenda;

    public bool TemDescontoVenda => DescontoVenda != 0m;

    public bool TemAcrescimoVenda => AcrescimoVenda != 0m;

    public bool TemDescontoOuAcrescimoVenda => TemDescontoVenda || TemAcrescimoVenda;

    [ObservableProperty]
    private bool par;

    /// <summary>
    /// Quantidades já devolvidas deste item. <c>Saldo</c> é o que ainda
    /// resta.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Saldo), nameof(Subtotal), nameof(Total),
        nameof(StatusCondicional), nameof(StatusTexto), nameof(DevolvidoTotal),
        nameof(DevolvidoParcial), nameof(QtdDevolvidaTexto), nameof(TotalTexto))]
    private decimal qtdDevolvida;

    /// <summary>
    /// Saldo can go negative if more is returned than sold; DevolvidoTotal then stays true and the
    /// subtotal becomes negative.
    /// </summary>
    public decimal Saldo => Quantidade - QtdDevolvida;

    /// <summary>
    /// Status condicional do item dentro de uma devolução:
    /// <c>Devolvido Total</c>/<c>Devolvido Parcial</c>, ou em aberto.
    /// </summary>
    public string StatusCondicional
    {
        get
        {
            if (QtdDevolvida <= 0)
            {
                return "Em Aberto";
            }

            // Returning more than the quantity also counts as a total return, in line with
            // DevolvidoTotal using Saldo <= 0.
            return QtdDevolvida >= Quantidade ? "Devolvido Total" : "Devolvido Parcial";
        }
    }

    public bool DevolvidoTotal => Saldo <= 0;

    public bool DevolvidoParcial => QtdDevolvida > 0 && Saldo > 0;

    /// <summary>Preço unitário líquido: bruto menos o desconto por unidade.</summary>
    public decimal ValUnitarioLiquido => RoundAbnt.Arredondar(ValUnitarioBruto - DescontoItem, 2);

    public decimal Subtotal
    {
        get
        {
            // A typed subtotal wins over the formula even when the quantity left, the price or the
            // discount would give another number; it is cleared in the change hooks below.
            if (SubtotalDigitado.HasValue)
            {
                return SubtotalDigitado.Value;
            }

            // Only the quantity not yet returned is charged. Example: 5 units, 2 returned, net
            // 10,00 gives 3 × 10,00 = 30,00.
            return RoundAbnt.Arredondar(Saldo * ValUnitarioLiquido, 2);
        }
    }

    /// <summary>
    /// The sale discount and surcharge shares are applied after the per-line subtotal, so a fully
    /// returned line with a share still shows a non-zero total.
    /// </summary>
    public decimal Total => RoundAbnt.Arredondar(Subtotal - DescontoVenda + AcrescimoVenda, 2);

    /// <summary>
    /// Up to three decimals for fractional units, pt-BR grouping: 1234,5 shows as 1.234,5.
    /// </summary>
    public string QuantidadeTexto => Quantidade.ToString("#,##0.###", PtBr);

    public string QtdDevolvidaTexto => QtdDevolvida.ToString("#,##0.###", PtBr);

    /// <summary>
    /// Maps the text of StatusCondicional; those three strings must stay in step with the ones
    /// returned there, or the default branch shows EM ABERTO.
    /// </summary>
    public string StatusTexto => StatusCondicional switch
    {
        "Devolvido Parcial" => "DEV. PARCIAL",
        "Devolvido Total" => "DEV. TOTAL",
        _ => "EM ABERTO",
    };

    public string UnitarioTexto => ValUnitarioBruto.ToString("#,##0.00", PtBr);

    public string DescontoItemTexto => DescontoItem.ToString("#,##0.00", PtBr);

    /// <summary>
    /// Parcela do desconto total da venda que cai nesta linha.
    /// </summary>
    public string DescontoVendaTexto => DescontoVenda.ToString("#,##0.00", PtBr);

    /// <summary>
    /// Parcela do acréscimo total da venda que cai nesta linha.
    /// </summary>
    public string AcrescimoTexto => AcrescimoVenda.ToString("#,##0.00", PtBr);

    /// <summary>Subtotal menos o desconto e mais o acréscimo da venda que caem nesta linha.</summary>
    public string TotalTexto => Total.ToString("#,##0.00", PtBr);

    /// <summary>
    /// Desconto e acréscimo da venda juntos, em uma string só. O desconto
    /// vem primeiro.
    /// </summary>
    public string DescAcrescimoVendaTexto
    {
        get
        {
            // With neither share present the cell shows a plain zero rather than an empty string.
            if (DescontoVenda == 0m && AcrescimoVenda == 0m)
            {
                return "0,00";
            }

            var partes = new System.Collections.Generic.List<string>(2);
            if (DescontoVenda != 0m)
            {
                // The minus sign is the Unicode minus, not a hyphen, so matching on this text
                // needs that character.
                partes.Add("−" + DescontoVendaTexto);
            }

            if (AcrescimoVenda != 0m)
            {
                partes.Add("+" + AcrescimoTexto);
            }

            // Two spaces keep the discount and surcharge parts apart; the discount always comes
            // first.
            return string.Join("  ", partes);
        }
    }

    /// <summary>
    /// Preço líquido unitário na mesma exibição do bruto.
    /// </summary>
    public string UnitarioLiquidoTexto => ValUnitarioLiquido.ToString("#,##0.00", PtBr);

    /// <summary>
    /// Subtotal digitado pelo operador, quando ele sobrescreveu o cálculo
    /// padrão. Guarda o valor digitado literalmente em vez de recalcular.
    /// null = em uso o cálculo padrão (qtd restante × unitário líquido).
    /// Volta a null quando quantidade, preço, desconto ou devolvido mudam.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal), nameof(Total), nameof(TotalTexto))]
    private decimal? subtotalDigitado;

    /// <summary>
    /// Item da ordem de serviço de origem, quando o item veio de uma.
    /// </summary>
    public Pdv.Nucleo.Venda.ItemOrdemServico? ItemOsDeOrigem { get; init; }

    /// <summary>
    /// Serviço = produto com TpoRegistro 'S'.
    /// </summary>
    public bool EhServico => string.Equals(Produto.TpoRegistro.Trim(), "S", StringComparison.OrdinalIgnoreCase);

    public string TipoTexto => EhServico ? "SERVIÇO" : "PRODUTO";

    /// <summary>
    /// True quando o item tem problema ou solução preenchidos.
    /// </summary>
    public bool TemProblemaOuSolucao => Problema.Trim().Length > 0 || Solucao.Trim().Length > 0;

    /// <summary>Problema e Solução juntos, para a dica de detalhe no carrinho.</summary>
    public string DicaDetalhe
    {
        get
        {
            // With nothing filled in, the tip explains what the detail holds instead of being
            // empty.
            if (!TemProblemaOuSolucao)
            {
                return "Detalhe do item: responsável, problema e solução";
            }

            var partes = new System.Collections.Generic.List<string>(2);
            if (Problema.Trim().Length > 0)
            {
                partes.Add("PROBLEMA: " + Problema.Trim());
            }

            if (Solucao.Trim().Length > 0)
            {
                partes.Add("SOLUÇÃO: " + Solucao.Trim());
            }

            return string.Join("\n", partes);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DicaResponsavel))]
    private long codResponsavel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DicaResponsavel))]
    private string nomeResponsavel = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemProblemaOuSolucao), nameof(DicaDetalhe))]
    private string problema = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemProblemaOuSolucao), nameof(DicaDetalhe))]
    private string solucao = "";

    public string DicaResponsavel => NomeResponsavel.Trim().Length > 0
        ? "Responsável: " + NomeResponsavel.Trim()
        : "Sem responsável: digite o nome ou abra a lista";

    /// <summary>Avisa a tela para reler os textos formatados da linha.</summary>
    internal void RestaurarTextos()
    {
        // Raises change for the formatted texts without changing any value, so bound text boxes
        // throw away partial edits and show the stored numbers again.
        OnPropertyChanged(nameof(QuantidadeTexto));
        OnPropertyChanged(nameof(QtdDevolvidaTexto));
        OnPropertyChanged(nameof(DescontoItemTexto));
        OnPropertyChanged(nameof(UnitarioTexto));
        OnPropertyChanged(nameof(UnitarioLiquidoTexto));
        OnPropertyChanged(nameof(TotalTexto));
    }

    /// <summary>
    /// Setting the quantity, even back to the same value, drops a typed subtotal, so the computed
    /// subtotal (remaining quantity × net unit price) comes back; the toolkit only runs this hook
    /// when the value actually changes.
    /// </summary>
    partial void OnQuantidadeChanged(decimal value) => SubtotalDigitado = null;

    partial void OnValUnitarioBrutoChanged(decimal value) => SubtotalDigitado = null;

    /// <summary>
    /// The constructor also runs this hook when the initial discount is non-zero, so
    /// DescontoPorQuantidade starts false in every case and must be set after construction by the
    /// caller.
    /// </summary>
    partial void OnDescontoItemChanged(decimal value)
    {
        // Qualquer mudança do desconto desliga o ancoramento na quantidade.
        DescontoPorQuantidade = false;
        SubtotalDigitado = null;
    }

    partial void OnQtdDevolvidaChanged(decimal value) => SubtotalDigitado = null;
}
