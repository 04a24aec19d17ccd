namespace Pdv.Nucleo.Venda;

/// <summary>
/// Um item persistido de uma venda — a linha do
/// <c>PRODUTOS_EMPRESA_X_LOJA</c>, com as colunas de serviço e aparelho.
/// </summary>
public sealed record ItemOrdemServico {
  /// <summary>
  /// All strings default to empty and all amounts and codes default to zero. The derived properties
  /// are computed on every read from these init values and are never stored.
  /// </summary>
  public ItemOrdemServico(
    long CodPlu,
    string CodInterno,
    string CodEan,
    string Descricao,
    string Marca,
    decimal Qtd,
    decimal ValUnitario,
    decimal ValCusto,
    decimal ValDescontoRateio = 0,
    decimal ValAcrescimoRateio = 0,
    long CodResponsavel = 0,
    string Problema = "",
    string Solucao = "",
    long CodItem = 0,
    string Unidade = "",
    string TpoRegistro = "",
    string NomeResponsavel = "",
    string DesObservacao = "",
    string DesAparelho = "",
    string DesModelo = "",
    string DesSerie = "",
    string DesSenha = "",
    string DesAcessorios = "",
    decimal ValDescontoItem = 0) {
    this.CodPlu = CodPlu;
    this.CodInterno = CodInterno;
    this.CodEan = CodEan;
    this.Descricao = Descricao;
    this.Marca = Marca;
    this.Qtd = Qtd;
    this.ValUnitario = ValUnitario;
    this.ValCusto = ValCusto;
    this.ValDescontoRateio = ValDescontoRateio;
    this.ValAcrescimoRateio = ValAcrescimoRateio;
    this.CodResponsavel = CodResponsavel;
    this.Problema = Problema;
    this.Solucao = Solucao;
    this.CodItem = CodItem;
    this.Unidade = Unidade;
    this.TpoRegistro = TpoRegistro;
    this.NomeResponsavel = NomeResponsavel;
    this.DesObservacao = DesObservacao;
    this.DesAparelho = DesAparelho;
    this.DesModelo = DesModelo;
    this.DesSerie = DesSerie;
    this.DesSenha = DesSenha;
    this.DesAcessorios = DesAcessorios;
    this.ValDescontoItem = ValDescontoItem;
  }

  public long CodPlu { get; init; }

  /// <summary>"COD. PRODUTO" do item (o interno).</summary>
  public string CodInterno { get; init; }

  public string CodEan { get; init; }

  public string Descricao { get; init; }

  public string Marca { get; init; }

  /// <summary>
  /// Quantidade do item.
  /// </summary>
  public decimal Qtd { get; init; }

  /// <summary>
  /// Preço unitário do item — o que cabe em
  /// <c>PRODUTOS_EMPRESA_X_LOJA.VAL_UNIT_SERVICO</c>.
  /// </summary>
  public decimal ValUnitario { get; init; }

  /// <summary>
  /// Custo na hora da venda, para <c>PRODUTOS_EMPRESA_X_LOJA.VAL_CUSTO_SERVICO</c>.
  /// </summary>
  public decimal ValCusto { get; init; }

  /// <summary>
  /// A fatia do rateio do desconto de cupom sobre este item.
  /// </summary>
  public decimal ValDescontoRateio { get; init; }

  /// <summary>A fatia do acréscimo do rateio — a simétrica do desconto.</summary>
  public decimal ValAcrescimoRateio { get; init; }

  /// <summary>
  /// Responsável do item dentro do cupom; zero quando não informado.
  /// </summary>
  public long CodResponsavel { get; init; }

  /// <summary>
  /// Problema relatado no atendimento — o <c>DESPROBLEMA</c>.
  /// </summary>
  public string Problema { get; init; }

  /// <summary>
  /// Solução/observação do atendimento — o <c>DESSOLUCAO</c>. Distinto de
  /// <see cref="DesObservacao"/>, que é só a observação livre do item de
  /// serviço.
  /// </summary>
  public string Solucao { get; init; }

  /// <summary>
  /// O número do item.
  /// </summary>
  public long CodItem { get; init; }

  /// <summary>A unidade do item, de <c>PRODUTOS.ABR_UNIDADE</c>.</summary>
  public string Unidade { get; init; }

  /// <summary>
  /// <c>"S"</c> quando o cadastro é um serviço (<c>TPO_REGISTRO</c>).
  /// </summary>
  public string TpoRegistro { get; init; }

  /// <summary>
  /// O nome do responsável, quando <see cref="CodResponsavel"/> não é zero.
  /// </summary>
  public string NomeResponsavel { get; init; }

  /// <summary>
  /// A observação livre do item de serviço.
  /// </summary>
  public string DesObservacao { get; init; }

  /// <summary>
  /// O aparelho do item de serviço.
  /// </summary>
  public string DesAparelho { get; init; }

  /// <summary>O modelo do aparelho (<c>DESMODELO</c>).</summary>
  public string DesModelo { get; init; }

  /// <summary>A serial do aparelho (<c>DESSERIE</c>).</summary>
  public string DesSerie { get; init; }

  /// <summary>A senha do aparelho (<c>DESSENHA</c>).</summary>
  public string DesSenha { get; init; }

  /// <summary>Os acessórios do atendimento (<c>DESACESSORIOS</c>), em texto livre.</summary>
  public string DesAcessorios { get; init; }

  /// <summary>
  /// O desconto do item em reais (<c>VAL_DESCONTO_SERVICO</c>), total da linha.
  /// </summary>
  public decimal ValDescontoItem { get; init; }

  /// <summary>
  /// <c>Qtd * ValUnitario</c>, arredondado a 2 casas — o <i>valor líquido</i> do item.
  /// </summary>
  public decimal ValLiquidoItem { get => RoundAbnt.Arredondar(Qtd * ValUnitario, 2); }

  /// <summary>
  /// O bruto do item: o líquido mais o desconto da linha.
  /// </summary>
  public decimal ValBruto { get => ValLiquidoItem + DescontoItemDaLinha; }

  /// <summary>
  /// O total do item: o líquido menos o rateio do desconto, mais o do
  /// acréscimo, arredondado a 2 casas.
  /// </summary>
  public decimal Total { get => RoundAbnt.Arredondar(ValLiquidoItem - ValDescontoRateio + ValAcrescimoRateio, 2); }

  /// <summary>
  /// O desconto do item por unidade — a parcela a somar a
  /// <see cref="ValUnitario"/> para voltar ao unitário de tabela.
  /// </summary>
  public decimal DescontoItemPorUnidade { get => DescontoPorUnidade(Qtd, ValUnitario, ValDescontoItem); }

  /// <summary>
  /// O unitário <i>de tabela</i>: <c>ValUnitario + DescontoItemPorUnidade</c>.
  /// </summary>
  public decimal ValUnitarioBruto { get => ValUnitario + DescontoItemPorUnidade; }

  /// <summary>
  /// O desconto em reais deste item <i>para os totalizadores</i>: o
  /// <see cref="ValDescontoItem"/> quando há desconto por unidade positivo,
  /// senão zero.
  /// </summary>
  public decimal DescontoItemDaLinha {
    // When the per-unit discount comes out zero, for instance when no candidate matched, the
    // recorded line discount is left out of ValBruto. This keeps ValBruto consistent with
    // ValUnitarioBruto.
    get => DescontoItemPorUnidade > 0 ? ValDescontoItem : 0; 
  }

  /// <summary>O desconto por unidade de um item de venda.</summary>
  /// <remarks>
  /// Entre os candidatos em centavos ao redor de <c>desconto / quantidade</c>,
  /// escolhe o que reconstrói o total da linha
  /// (<c>qtd * unitarioLiquido</c> arredondado mais o desconto), deixando o
  /// unitário com o menor número de casas e, no empate, o mais próximo do
  /// desconto por unidade. Zero quando nenhum serve.
  /// </remarks>
  public static decimal DescontoPorUnidade(decimal qtd, decimal unitarioLiquido, decimal descontoDaLinha) {
    // Zero or negative discount or quantity, or a negative unit price, yields no discount; the
    // quantity check also keeps the division below from dividing by zero.
    if (descontoDaLinha <= 0 || qtd <= 0 || unitarioLiquido < 0) {
      return 0;
    }
    // This is the line total that every candidate must reproduce exactly: the rounded net line
    // plus the line discount. For example, qtd 2, unit 10.00 and discount 1.00 give 21.00.
    decimal valTotal = RoundAbnt.Arredondar(qtd * unitarioLiquido, 2) + descontoDaLinha;
    // This is the exact share per unit, used only to center the search window and to break ties.
    // It need not be a whole cent.
    decimal parcialBruto = descontoDaLinha / qtd;
    // The margin is one cent plus one cent spread over the quantity, so small quantities get a
    // wider window. For qtd 2 that is 0.015.
    decimal erro = 0.01m / qtd + 0.01m;
    // The lower bound never goes below one cent, so a zero or negative per-unit discount is never
    // tried. For qtd 2 and discount 1.00 the window runs from 0.48 to 0.52.
    decimal candMin = System.Math.Max(0.01m, decimal.Floor((parcialBruto - erro) * 100) / 100);
    decimal candMax = decimal.Ceiling((parcialBruto + erro) * 100) / 100;

    // If no candidate matches, this stays zero, and callers treat zero as having no per-unit
    // discount.
    decimal melhor = 0;
    // This starts above any real count, so the first matching candidate always becomes the current
    // best.
    int melhorCasas = int.MaxValue;
    decimal melhorDist = decimal.MaxValue;
    // Decimal steps of 0.01 are exact, so the loop reaches candMax without drift.
    for (decimal cand = candMin; cand <= candMax; cand += 0.01m) {
      // Only candidates that rebuild the total to the cent are kept. With qtd 2, 0.50 gives 21.00
      // and matches, while 0.48 gives 20.96 and is skipped. With qtd 3, unit 10.00 and discount
      // 1.00, no candidate from 0.32 to 0.35 reaches 31.00, so the result is zero.
      if (RoundAbnt.Arredondar(qtd * (unitarioLiquido + cand), 2) != valTotal) {
        continue;
      }
      int casas = Casas(unitarioLiquido + cand);
      decimal dist = System.Math.Abs(cand - parcialBruto);
      // The number of decimal places in the resulting table unit price is compared first.
      // Closeness to the exact share only breaks ties, and an equal distance keeps the earlier,
      // smaller candidate.
      if (casas < melhorCasas || (casas == melhorCasas && dist < melhorDist)) {
        melhor = cand;
        melhorCasas = casas;
        melhorDist = dist;
      }
    }
    return melhor;
  }


  /// <summary>
  /// Quantas casas decimais o valor carrega de fato, até 4.
  /// </summary>
  private static int Casas(decimal valor) {
    // The loop tries 0, 1, 2 and 3 places. Any value needing four or more places falls through to
    // 4, so deeper precision is not told apart.
    for (int i = 0; i < 4; i++) {
      if (decimal.Round(valor, i) == valor) {
        return i;
      }
    }
    return 4;
  }

  /// <summary>
  /// <c>true</c> quando o item é um serviço — <c>TPO_REGISTRO</c> do catálogo.
  /// </summary>
  public bool EhServico { get => string.Equals((TpoRegistro ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase); }

  public void Deconstruct(
    out long CodPlu,
    out string CodInterno,
    out string CodEan,
    out string Descricao,
    out string Marca,
    out decimal Qtd,
    out decimal ValUnitario,
    out decimal ValCusto,
    out decimal ValDescontoRateio,
    out decimal ValAcrescimoRateio,
    out long CodResponsavel,
    out string Problema,
    out string Solucao,
    out long CodItem,
    out string Unidade,
    out string TpoRegistro,
    out string NomeResponsavel,
    out string DesObservacao,
    out string DesAparelho,
    out string DesModelo,
    out string DesSerie,
    out string DesSenha,
    out string DesAcessorios,
    out decimal ValDescontoItem) {
    CodPlu = this.CodPlu;
    CodInterno = this.CodInterno;
    CodEan = this.CodEan;
    Descricao = this.Descricao;
    Marca = this.Marca;
    Qtd = this.Qtd;
    ValUnitario = this.ValUnitario;
    ValCusto = this.ValCusto;
    ValDescontoRateio = this.ValDescontoRateio;
    ValAcrescimoRateio = this.ValAcrescimoRateio;
    CodResponsavel = this.CodResponsavel;
    Problema = this.Problema;
    Solucao = this.Solucao;
    CodItem = this.CodItem;
    Unidade = this.Unidade;
    TpoRegistro = this.TpoRegistro;
    NomeResponsavel = this.NomeResponsavel;
    DesObservacao = this.DesObservacao;
    DesAparelho = this.DesAparelho;
    DesModelo = this.DesModelo;
    DesSerie = this.DesSerie;
    DesSenha = this.DesSenha;
    DesAcessorios = this.DesAcessorios;
    ValDescontoItem = this.ValDescontoItem;
  }
}
